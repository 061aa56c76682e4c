/*
 * Puts the worker into a job object that kills every process in it when its last handle closes.
 * winws.exe, started directly by Engine, joins the job too, so it ends with the worker even when
 * the worker crashes or is killed, as the task's description promises.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace VMMonitor.Zapret
{
    internal static class WorkerJob
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(IntPtr job, int type, ref ExtendedLimits info, int length);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// JOBOBJECT_EXTENDED_LIMIT_INFORMATION: the basic limits, the I/O counters and four memory
        /// sizes; only LimitFlags is set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct ExtendedLimits
        {
            public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass, SchedulingClass;
            public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes;
            public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }

        /// <summary>
        /// The job handle is never closed: the process's exit closes it and that ends the job.
        /// </summary>
        private static IntPtr job;

        /// <summary>
        /// Creates the kill-on-close job and assigns the current process to it; failures throw.
        /// </summary>
        internal static void Attach()
        {
            job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) throw new Win32Exception();
            var limits = new ExtendedLimits { LimitFlags = 0x2000 }; // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
            if (!SetInformationJobObject(job, 9, ref limits, Marshal.SizeOf(limits)) || // JobObjectExtendedLimitInformation
                !AssignProcessToJobObject(job, GetCurrentProcess())) throw new Win32Exception();
        }
    }
}
