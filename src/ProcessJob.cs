using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// A Windows job object with kill-on-job-close. Closing its handle, or the window's process dying,
/// ends every process in the job, so the Node server cannot outlive the window.
/// </summary>
sealed class ProcessJob : IDisposable {
    private IntPtr handle;

    internal ProcessJob() {
        // Without kernel32 (Mono on Linux) there is no job, and LocalServer.Dispose's Kill ends the server.
        try { handle = CreateJobObject(IntPtr.Zero, null); } catch (DllNotFoundException) { return; } catch (EntryPointNotFoundException) { return; }
        var limits = new ExtendedLimits { LimitFlags = 0x2000 }; // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
        SetInformationJobObject(handle, 9, ref limits, Marshal.SizeOf(limits)); // 9 is JobObjectExtendedLimitInformation.
    }

    internal void Add(Process process) {
        if (handle != IntPtr.Zero) AssignProcessToJobObject(handle, process.Handle);
    }

    public void Dispose() {
        if (handle != IntPtr.Zero) CloseHandle(handle); handle = IntPtr.Zero;
    }

    // JOBOBJECT_EXTENDED_LIMIT_INFORMATION, with its basic limits and I/O counters laid out inline.
    [StructLayout(LayoutKind.Sequential)]
    private struct ExtendedLimits {
        internal long PerProcessUserTimeLimit, PerJobUserTimeLimit; internal uint LimitFlags; internal UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
        internal uint ActiveProcessLimit; internal UIntPtr Affinity; internal uint PriorityClass, SchedulingClass;
        internal ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes;
        internal UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, int length);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr handle);
}
