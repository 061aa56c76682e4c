/*
 * Checks who owns the server end of a pipe and which program it runs, reads and sets the system
 * audit setting for the file-system subcategory, and adds or removes one failure-audit rule on a
 * folder. Raw paths go through Normalize or EventPath to reach plain drive-letter form.
 * DirectoryAudit then checks the folder's scope and volume, opens and holds every folder from the
 * root down, and checks the owner while it reads the SACL. Its OwnAceIndex, AddAce and RemoveAce
 * change that SACL in memory and write it back through the handle to the target folder. Opening
 * with AccessSystemSecurity needs the security privilege, so EnableSecurityPrivilege must run
 * before a DirectoryAudit is built.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32.SafeHandles;

namespace VMMonitor.FolderAudit {
    internal static class WindowsAudit {
        /// <summary>
        /// Access mask of the audit rule this code installs; OwnAceIndex matches it exactly, so if
        /// this value changes, rules already written are no longer recognised.
        /// </summary>
        internal const int WriteMask = 0x10000 | 0x100 | 0x40 | 0x10 | 4 | 2;
        internal const uint SystemFailure = 2;
        /// <summary>
        /// WriteSystemPolicy sends this when asked for flags 0, so the call always carries an
        /// explicit setting.
        /// </summary>
        internal const uint SystemDisabled = 4;
        /// <summary>
        /// The one subcategory queried and set here; ReadSystemPolicy rejects a result that names
        /// any other subcategory.
        /// </summary>
        private static readonly Guid FileSystem = new("0cce921d-69ae-11d9-bed3-505054503030");
        private const uint ReadControl = 0x00020000;
        private const uint AccessSystemSecurity = 0x01000000;
        private const uint ReadAttributes = 0x80;
        private const uint OpenDirectoryNoFollow = 0x00200000 | 0x02000000;
        private const uint OwnerInformation = 1;
        private const uint SaclInformation = 8;
        private const int FileObject = 1;
        /// <summary>
        /// The rule passes down to files and subfolders and audits failed access; OwnAceIndex needs
        /// these exact flags, so a rule with other flags is not counted as this code's own.
        /// </summary>
        private const AceFlags AuditFlags = AceFlags.ObjectInherit
            | AceFlags.ContainerInherit | AceFlags.FailedAccess;
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeFileHandle OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(SafeFileHandle process,
            uint flags, StringBuilder image, ref uint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(SafeFileHandle process, out long creation,
            out long exit, out long kernel, out long user);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access,
            out SafeFileHandle token);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string system, string name, out Luid luid);
        private struct Luid { public uint Low; public int High; }
        /// <summary>
        /// The native privilege list holds one entry inline, so Count must stay 1 to match this
        /// layout.
        /// </summary>
        private struct TokenPrivileges { public uint Count; public Luid Luid; public uint Attributes; }
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(SafeFileHandle token, bool disable,
            ref TokenPrivileges privileges, uint length, IntPtr previous, IntPtr returned);
        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool AuditQuerySystemPolicy(Guid[] subcategories,
            uint count, out IntPtr policy);
        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool AuditSetSystemPolicy(ref AuditPolicy policy, uint count);
        [DllImport("advapi32.dll")]
        private static extern void AuditFree(IntPtr memory);
        /// <summary>
        /// Sequential layout must match the native audit-policy record, because it is both read
        /// with PtrToStructure and passed by ref.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AuditPolicy {
            public Guid Subcategory;
            public uint Flags;
            public Guid Category;
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string path, uint access, uint share,
            IntPtr attributes, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string root, IntPtr label,
            uint labelSize, out uint serial, out uint component, out uint flags,
            StringBuilder fileSystem, uint size);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetWindowsDirectory(StringBuilder directory, uint size);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint QueryDosDevice(string name, StringBuilder target, uint size);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle file,
            StringBuilder path, uint size, uint flags);
        /// <summary>
        /// Volume, IndexHigh, IndexLow and Creation from this record make up
        /// DirectoryAudit.Identity.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileInformation {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Creation;
            public System.Runtime.InteropServices.ComTypes.FILETIME Access;
            public System.Runtime.InteropServices.ComTypes.FILETIME Write;
            public uint Volume, LengthHigh, LengthLow, Links, IndexHigh, IndexLow;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file,
            out FileInformation info);
        [DllImport("advapi32.dll")]
        private static extern uint GetSecurityInfo(SafeFileHandle handle, int type,
            uint sections, out IntPtr owner, out IntPtr group, out IntPtr dacl,
            out IntPtr sacl, out IntPtr descriptor);
        [DllImport("advapi32.dll")]
        private static extern uint SetSecurityInfo(SafeFileHandle handle, int type, uint sections,
            IntPtr owner, IntPtr group, IntPtr dacl, byte[] sacl);
        [DllImport("advapi32.dll")]
        private static extern uint GetSecurityDescriptorLength(IntPtr descriptor);
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        /// <summary>
        /// Returns true only if the pipe's server process passes every check: its pid matches
        /// expectedPid when one is given (0 skips that test), its token user equals sid, and its
        /// full image path equals serverPath, or BaseDirectory\VMMonitor.exe when serverPath is
        /// null, compared without case. Any failed open or query gives false, not an exception.
        /// </summary>
        internal static bool IsExpectedServer(NamedPipeClientStream pipe,
            SecurityIdentifier sid, string serverPath = null, uint expectedPid = 0) {
            uint pid;
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out pid) ||
                expectedPid != 0 && pid != expectedPid) return false;
            using (var process = OpenProcess(0x1000, false, pid)) {
                if (process.IsInvalid || !OpenProcessToken(
                    process.DangerousGetHandle(), 8, out SafeFileHandle handle)) return false;
                using (handle)
                using (var identity = new WindowsIdentity(handle.DangerousGetHandle())) {
                    if (!sid.Equals(identity.User)) return false;
                    // 32768 characters covers long extended paths; size goes in as the capacity
                    // and comes back as the length written.
                    var buffer = new StringBuilder(32768);
                    uint size = (uint)buffer.Capacity;
                    return QueryFullProcessImageName(process, 0, buffer, ref size)
                        && string.Equals(buffer.ToString(),
                            serverPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                "VMMonitor.exe"), StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Turns on SeSecurityPrivilege in this process token, which reading or writing a SACL
        /// requires; throws Win32Exception on failure.
        /// </summary>
        internal static void EnableSecurityPrivilege() {
            if (!OpenProcessToken(GetCurrentProcess(), 0x20 | 8, out SafeFileHandle token))
                throw new Win32Exception();
            using (token) {
                if (!LookupPrivilegeValue(null, "SeSecurityPrivilege", out Luid luid))
                    throw new Win32Exception();
                var privileges = new TokenPrivileges { Count = 1, Luid = luid, Attributes = 2 };
                if (!AdjustTokenPrivileges(token, false, ref privileges, 0,
                    IntPtr.Zero, IntPtr.Zero)) throw new Win32Exception();
                // AdjustTokenPrivileges also reports success when the privilege is not held, so
                // the last error must be checked as well; any nonzero value is thrown.
                int error = Marshal.GetLastWin32Error();
                if (error != 0) throw new Win32Exception(error);
            }
        }
        /// <summary>
        /// Returns the image file name of pid only when that process could have done something at
        /// time operation: it started at or before that time, it was still running then (exit 0
        /// means it has not exited), and its token user is owner. Otherwise it returns null, so a
        /// later process that reuses the pid is not named.
        /// </summary>
        internal static string ConfirmProcessImage(uint pid, DateTime operation,
            SecurityIdentifier owner) {
            using (var process = OpenProcess(0x1000, false, pid)) {
                // Process times are UTC file times, so the operation time is turned into the same
                // units before they are compared.
                long operationTime = operation.ToFileTimeUtc();
                if (process.IsInvalid || !GetProcessTimes(process, out long start,
                    out long exit, out _, out _) || start == 0 || start > operationTime
                    || exit != 0 && exit < operationTime
                    || !OpenProcessToken(process.DangerousGetHandle(), 8, out SafeFileHandle handle))
                    return null;
                using (handle)
                using (var identity = new WindowsIdentity(handle.DangerousGetHandle())) {
                    if (!owner.Equals(identity.User)) return null;
                    var buffer = new StringBuilder(32768);
                    uint size = (uint)buffer.Capacity;
                    return QueryFullProcessImageName(process, 0, buffer, ref size)
                        ? Path.GetFileName(buffer.ToString()) : null;
                }
            }
        }
        /// <summary>
        /// Reads the current audit flags for the file-system subcategory; the native buffer is
        /// always freed with AuditFree, even when the subcategory check throws.
        /// </summary>
        internal static uint ReadSystemPolicy() {
            if (!AuditQuerySystemPolicy(new[] { FileSystem }, 1, out IntPtr policy))
                throw new Win32Exception();
            try {
                var value = Marshal.PtrToStructure<AuditPolicy>(policy);
                if (value.Subcategory != FileSystem) throw new InvalidOperationException(
                    "Unknown audit subcategory");
                return value.Flags;
            } finally { AuditFree(policy); }
        }
        /// <summary>
        /// Example: flags 0 is written as SystemDisabled (4), while SystemFailure (2) is written
        /// unchanged.
        /// </summary>
        internal static void WriteSystemPolicy(uint flags) {
            var value = new AuditPolicy {
                Subcategory = FileSystem, Flags = flags == 0 ? SystemDisabled : flags
            };
            if (!AuditSetSystemPolicy(ref value, 1)) throw new Win32Exception();
        }
        /// <summary>
        /// Accepts only drive-letter paths such as C:\Data\Logs\ that are 4 to 1024 characters
        /// long, and throws ArgumentException("unsupported_folder") otherwise. Trailing backslashes
        /// are dropped, then every component is checked. Example: C:\Data\Logs\ becomes
        /// C:\Data\Logs, while C:\a\\b fails on the empty component between the two backslashes.
        /// </summary>
        internal static string Normalize(string path) {
            if (string.IsNullOrEmpty(path) || path.Length > 1024 ||
                path.Length < 4 || path[1] != ':' || path[2] != '\\' ||
                !(path[0] >= 'A' && path[0] <= 'Z' || path[0] >= 'a' && path[0] <= 'z'))
                throw new ArgumentException("unsupported_folder");
            string trimmed = path.TrimEnd('\\');
            foreach (string name in trimmed.Substring(3).Split('\\')) {
                // Names that start with '$', end in '.' or ' ', or hold invalid file-name
                // characters are rejected.
                if (name.Length == 0 || name[0] == '$' || name.EndsWith(".")
                    || name.EndsWith(" ") || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new ArgumentException("unsupported_folder");
            }
            return Path.GetFullPath(trimmed);
        }
        /// <summary>
        /// True when path is root or lies under it. The added backslash keeps C:\Data2 from
        /// counting as inside C:\Data.
        /// </summary>
        private static bool Within(string path, string root) {
            return path.Equals(root, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Rejects a folder that is the Windows directory or any listed special folder, or that
        /// lies above or below one. The user profile is checked in one direction only: the profile
        /// and its parents are refused, but folders inside the profile are allowed.
        /// </summary>
        private static void ValidateFolderScope(string path) {
            if (Within(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path))
                throw new ArgumentException("unsupported_folder");
            var buffer = new StringBuilder(1024);
            uint length = GetWindowsDirectory(buffer, (uint)buffer.Capacity);
            // A zero result or one that reaches the capacity means the call failed or the value
            // did not fit, so the path is not trusted.
            if (length == 0 || length >= buffer.Capacity) throw new Win32Exception();
            if (Within(path, buffer.ToString()) || Within(buffer.ToString(), path))
                throw new ArgumentException("unsupported_folder");
            foreach (var folder in new[] {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.ApplicationData
            }) {
                string protectedPath = Environment.GetFolderPath(folder);
                // A special folder that is not set on this system comes back empty and is skipped.
                if (!string.IsNullOrEmpty(protectedPath) && (Within(path, protectedPath)
                    || Within(protectedPath, path))) throw new ArgumentException("unsupported_folder");
            }
        }
        /// <summary>
        /// Maps a drive such as C: to its first device target; the native result is a list
        /// separated by nulls, so only the part before the first null is kept. Returns null if the
        /// query fails.
        /// </summary>
        internal static string DosDevice(string drive) {
            var buffer = new StringBuilder(1024);
            return QueryDosDevice(drive, buffer, (uint)buffer.Capacity) == 0
                ? null : buffer.ToString().Split('\0')[0];
        }
        /// <summary>
        /// Turns a path taken from an event into Normalize form, or returns null. Example: with
        /// drive C: mapping to \Device\VolumeA, \Device\VolumeA\Data\x becomes C:\Data\x, and
        /// \??\C:\Data becomes C:\Data.
        /// </summary>
        internal static string EventPath(string input, string drive) {
            if (string.IsNullOrEmpty(input)) return null;
            if (input.StartsWith("\\??\\") || input.StartsWith("\\\\?\\"))
                input = input.Substring(4);
            if (input.StartsWith("\\Device\\", StringComparison.OrdinalIgnoreCase)) {
                string root = DosDevice(drive);
                // The device prefix must be followed by a backslash, so \Device\VolumeA does not
                // also match \Device\VolumeA1; a path on another device gives null.
                if (root == null || !input.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                    return null;
                input = drive + input.Substring(root.Length);
            }
            // Any path Normalize rejects becomes null, so a caller never gets an exception from
            // this method.
            try { return Normalize(input); } catch (ArgumentException) { return null; }
        }
        /// <summary>
        /// Holds open handles to one folder and every folder above it for its whole lifetime, and
        /// keeps a copy of the folder's SACL for editing. The path is expected in the form
        /// Normalize returns. The constructor throws ArgumentException codes for an unusable folder
        /// or volume, and Dispose releases every handle.
        /// </summary>
        internal sealed class DirectoryAudit : IDisposable {
            /// <summary>
            /// Volume serial, file index and creation time in hex, e.g.
            /// 0000abcd:0000000100000002:01d0000000000000, naming this exact folder apart from its
            /// path.
            /// </summary>
            internal string Identity { get; }
            /// <summary>
            /// In-memory copy of the SACL; AddAce replaces it with a fresh read after writing,
            /// while RemoveAce keeps the edited copy.
            /// </summary>
            private RawAcl Sacl { get; set; }
            private readonly SecurityIdentifier owner;
            /// <summary>
            /// Handles in opening order, root side first; the last one is the target folder.
            /// </summary>
            private readonly System.Collections.Generic.List<SafeFileHandle> locks =
                new System.Collections.Generic.List<SafeFileHandle>();
            /// <summary>
            /// The target folder's handle, the only one opened with ReadControl and
            /// AccessSystemSecurity; every security read and write goes through it.
            /// </summary>
            private SafeFileHandle File => locks[locks.Count - 1];
            /// <summary>
            /// The path as given, used by ContainsTarget for its prefix tests.
            /// </summary>
            private readonly string originalPath;
            internal DirectoryAudit(string path, SecurityIdentifier owner) {
                this.owner = owner;
                originalPath = path;
                ValidateFolderScope(path);
                string root = Path.GetPathRoot(path);
                var fileSystem = new StringBuilder(16);
                // Only fixed and removable drives are allowed; a drive with no root or of unknown
                // type reports volume_unavailable instead.
                var drive = new DriveInfo(root).DriveType;
                if (drive == DriveType.NoRootDirectory || drive == DriveType.Unknown)
                    throw new ArgumentException("volume_unavailable");
                if (drive != DriveType.Fixed && drive != DriveType.Removable)
                    throw new ArgumentException("unsupported_volume");
                if (!GetVolumeInformation(root, IntPtr.Zero, 0, out _, out _, out _,
                    fileSystem, (uint)fileSystem.Capacity)) ThrowPathError();
                if (fileSystem.ToString() != "NTFS") throw new ArgumentException("unsupported_volume");
                try {
                    string current = root;
                    FileInformation information = default;
                    // Walks from the root down, opening every component without following it.
                    // Example: for C:\Data\Logs, C:\Data is opened, then C:\Data\Logs.
                    foreach (string component in path.Substring(root.Length).Split('\\')) {
                        current = Path.Combine(current, component);
                        uint access = ReadAttributes;
                        // Only the full path gets the extra rights needed to read and write
                        // security; length equality picks out the last component.
                        if (current.Length == path.Length) access |= ReadControl | AccessSystemSecurity;
                        var handle = CreateFile(@"\\?\" + current, access, 3, IntPtr.Zero, 3,
                            OpenDirectoryNoFollow, IntPtr.Zero);
                        // The handle is stored before it is checked, so an invalid or unsuitable
                        // handle is still released by Dispose in the catch below.
                        locks.Add(handle);
                        if (handle.IsInvalid || !GetFileInformationByHandle(handle, out information))
                            ThrowPathError();
                        // Every component must have attribute 0x10 set and 0x400 clear, or the
                        // folder is refused.
                        if ((information.Attributes & (0x10 | 0x400)) != 0x10)
                            throw new ArgumentException("unsupported_folder");
                    }
                    var resolved = new StringBuilder(2048);
                    uint final = GetFinalPathNameByHandle(File, resolved, (uint)resolved.Capacity, 0);
                    // The final path must equal the requested path apart from case; a path that
                    // resolves to another location or spelling is refused.
                    if (final == 0 || final >= resolved.Capacity || !resolved.ToString()
                        .Equals(@"\\?\" + path, StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("unsupported_folder");
                    Identity = string.Format("{0:x8}:{1:x8}{2:x8}:{3:x8}{4:x8}", information.Volume,
                        information.IndexHigh, information.IndexLow,
                        information.Creation.dwHighDateTime, information.Creation.dwLowDateTime);
                    // Reading the SACL also confirms that owner owns the folder, so construction
                    // fails when it does not.
                    Sacl = ReadSacl();
                } catch { Dispose(); throw; }
            }
            /// <summary>
            /// Decides whether path is the audited folder or a place below it that the walk can
            /// reach. Components below the folder are opened one by one without following; a
            /// missing last component (error 2) still counts. Example: for C:\Data and
            /// C:\Data\a\b.txt, a must be a folder, and b.txt may be a file or may not exist yet.
            /// </summary>
            internal bool ContainsTarget(string path) {
                if (path.Equals(originalPath, StringComparison.OrdinalIgnoreCase)) return true;
                if (!Within(path, originalPath)) return false;
                string[] components = path.Substring(originalPath.Length + 1).Split('\\');
                var probe = new System.Collections.Generic.List<SafeFileHandle>();
                string current = originalPath;
                try {
                    for (int i = 0; i < components.Length; i++) {
                        current = Path.Combine(current, components[i]);
                        bool last = i == components.Length - 1;
                        var handle = CreateFile(@"\\?\" + current, ReadAttributes, 3, IntPtr.Zero,
                            3, OpenDirectoryNoFollow, IntPtr.Zero);
                        // The error is read straight after CreateFile, before any other call can
                        // change it.
                        int error = Marshal.GetLastWin32Error();
                        probe.Add(handle);
                        if (handle.IsInvalid) return last && error == 2;
                        // A component with attribute 0x400 gives false, and so does one above the
                        // last that lacks 0x10.
                        if (!GetFileInformationByHandle(handle, out var information)
                            || (information.Attributes & 0x400) != 0
                            || !last && (information.Attributes & 0x10) == 0) return false;
                    }
                    return true;
                } finally { for (int i = probe.Count - 1; i >= 0; i--) probe[i].Dispose(); }
            }
            /// <summary>
            /// Reads the owner and the SACL in one call, then copies the descriptor into managed
            /// memory. The owner is compared before LocalFree, because ownerPointer points into
            /// that descriptor. A folder owned by anyone other than owner throws not_folder_owner.
            /// </summary>
            private RawAcl ReadSacl() {
                uint status = GetSecurityInfo(File, FileObject,
                    OwnerInformation | SaclInformation, out IntPtr ownerPointer, out _, out _,
                    out _, out IntPtr descriptor);
                if (status != 0) throw new Win32Exception((int)status);
                try {
                    if (ownerPointer == IntPtr.Zero || !owner.Equals(new SecurityIdentifier(ownerPointer)))
                        throw new ArgumentException("not_folder_owner");
                    var bytes = new byte[(int)GetSecurityDescriptorLength(descriptor)];
                    Marshal.Copy(descriptor, bytes, 0, bytes.Length);
                    // A descriptor with no SACL gives an empty ACL, so callers always have a list
                    // to search and edit.
                    return new RawSecurityDescriptor(bytes, 0).SystemAcl
                        ?? new RawAcl(GenericAcl.AclRevision, 1);
                } finally { LocalFree(descriptor); }
            }
            /// <summary>
            /// Turns the last Win32 error into the codes the constructor reports: unavailable
            /// volume errors become volume_unavailable, errors 2 and 3 become folder_missing, and
            /// anything else becomes Win32Exception.
            /// </summary>
            private static void ThrowPathError() {
                const int invalidDrive = 15, notReady = 21, deviceNotConnected = 1167;
                int error = Marshal.GetLastWin32Error();
                if (error == invalidDrive || error == notReady || error == deviceNotConnected)
                    throw new ArgumentException("volume_unavailable");
                if (error == 2 || error == 3) throw new ArgumentException("folder_missing");
                throw new Win32Exception(error);
            }
            /// <summary>
            /// Index of the first ACE that matches the rule AddAce creates in every field (flags,
            /// audit type, not a callback, mask and SID), or -1; RemoveAce takes this result
            /// directly.
            /// </summary>
            internal int OwnAceIndex() {
                for (int i = 0; i < Sacl.Count; i++) {
                    if (Sacl[i] is CommonAce ace && ace.AceFlags == AuditFlags
                        && ace.AceQualifier == AceQualifier.SystemAudit && !ace.IsCallback
                        && ace.AccessMask == WriteMask && owner.Equals(ace.SecurityIdentifier)) return i;
                }
                return -1;
            }
            internal void AddAce() {
                // The new ACE goes in front of the first inherited ACE, keeping explicit entries
                // ahead of inherited ones. Example: [explicit, inherited, inherited] gives
                // position 1.
                int position = 0;
                while (position < Sacl.Count && !Sacl[position].IsInherited) position++;
                Sacl.InsertAce(position, new CommonAce(AuditFlags, AceQualifier.SystemAudit,
                    WriteMask, owner, false, null));
                Commit();
                // The SACL is read back after the write, and the rule is looked for again, so a
                // rule that Windows did not keep is reported, not assumed.
                Sacl = ReadSacl();
                if (OwnAceIndex() < 0) throw new InvalidOperationException(
                    "Windows did not retain the failure audit rule");
            }
            internal void RemoveAce(int index) {
                // A negative index, as OwnAceIndex returns when no rule exists, does nothing.
                if (index < 0) return;
                Sacl.RemoveAce(index);
                Commit();
            }
            /// <summary>
            /// Writes the whole in-memory SACL as the folder's SACL; the owner, group and DACL
            /// arguments are zero, so only the SACL section is sent.
            /// </summary>
            private void Commit() {
                var bytes = new byte[Sacl.BinaryLength];
                Sacl.GetBinaryForm(bytes, 0);
                uint status = SetSecurityInfo(File, FileObject, SaclInformation,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, bytes);
                if (status != 0) throw new Win32Exception((int)status);
            }
            /// <summary>
            /// Releases the handles in reverse order, target folder first.
            /// </summary>
            public void Dispose() {
                for (int i = locks.Count - 1; i >= 0; i--) locks[i].Dispose();
            }
        }
    }
}
