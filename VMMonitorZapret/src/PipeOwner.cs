/*
 * Confirms who serves the worker's pipe: the token check of the folder-audit helper's
 * WindowsAudit.IsExpectedServer without its image-path check, because this worker runs from
 * Storage\<hash>\ and not beside VMMonitor.exe. The pipe's DACL owner is not used either, since it
 * is BUILTIN\Administrators when the dashboard runs elevated.
 */
using Microsoft.Win32.SafeHandles;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace VMMonitor.Zapret
{
    internal static class PipeOwner
    {
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern SafeFileHandle OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(System.IntPtr process, uint access, out SafeFileHandle token);

        /// <summary>
        /// True only when the server process of the connected pipe runs as sid.
        /// </summary>
        internal static bool Matches(NamedPipeClientStream pipe, string sid)
        {
            uint pid;
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out pid)) return false;
            using (SafeFileHandle process = OpenProcess(0x1000, false, pid)) // PROCESS_QUERY_LIMITED_INFORMATION
            {
                SafeFileHandle token;
                if (process.IsInvalid || !OpenProcessToken(process.DangerousGetHandle(), 0x0008, out token)) return false; // TOKEN_QUERY
                using (token) using (WindowsIdentity identity = new WindowsIdentity(token.DangerousGetHandle()))
                    return new SecurityIdentifier(sid).Equals(identity.User);
            }
        }
    }
}
