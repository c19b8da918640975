using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Fixer.Core
{
    /// <summary>
    /// Owns a started tool and every process it starts. On Windows the tool joins a job object that
    /// ends the whole tree (and holds the memory limit); on Linux a watcher records the tool's
    /// descendants from /proc every 20 ms, so a child that outlives its parent is still ended; this
    /// process adopts such orphans (a child subreaper), knows an orphan that the watcher missed by the
    /// Marker variable that ProcessRunner gives the tool, and reaps the ones it ends, so none is left
    /// as a zombie when the machine's init does not reap.
    /// </summary>
    public sealed class OwnedProcessJob : IDisposable
    {
        readonly Process process;
        readonly IntPtr job;
        readonly HashSet<int> owned = new HashSet<int>();
        readonly Timer watcher;
        readonly int self = Process.GetCurrentProcess().Id;
        readonly string marker;
        public const string Marker = "FIXER_OWNED_JOB";
        public bool IsAssigned { get; }

        public OwnedProcessJob(Process started, long memoryLimitBytes)
        {
            process = started; owned.Add(started.Id);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                job = CreateJobObject(IntPtr.Zero, null);
                var limits = new ExtendedLimits { Basic = new BasicLimits { LimitFlags = 0x2000 | (memoryLimitBytes > 0 ? 0x200u : 0) }, JobMemoryLimit = (UIntPtr)(ulong)Math.Max(0, memoryLimitBytes) };
                IsAssigned = job != IntPtr.Zero && SetInformationJobObject(job, 9, ref limits, Marshal.SizeOf(typeof(ExtendedLimits))) && AssignProcessToJobObject(job, started.Handle);
            }
            else
            {
                // No per-tree memory limit is applied here, so a requested limit is reported as not
                // assigned.
                IsAssigned = memoryLimitBytes <= 0;
                prctl(36, 1, 0, 0, 0);
                string value = started.StartInfo.EnvironmentVariables[Marker];
                if (value != Environment.GetEnvironmentVariable(Marker)) marker = Marker + "=" + value;
                Collect();
                watcher = new Timer(delegate { Collect(); }, null, 20, 20);
            }
        }

        void Collect()
        {
            lock (owned)
                try
                {
                    for (bool found = true; found; )
                    {
                        found = false;
                        foreach (string directory in Directory.GetDirectories("/proc"))
                        {
                            int id;
                            if (int.TryParse(Path.GetFileName(directory), out id) && !owned.Contains(id) && (owned.Contains(Parent(id)) || Adopted(id))) { owned.Add(id); found = true; }
                        }
                    }
                }
                catch (IOException) { }
        }

        public void Terminate()
        {
            if (job != IntPtr.Zero && IsAssigned) { TerminateJobObject(job, 1); return; }
            if (watcher != null) Collect();
            int[] ids; lock (owned) ids = new List<int>(owned).ToArray();
            foreach (int id in ids)
                try { if (id == process.Id) { if (!process.HasExited) process.Kill(); } else using (var other = Process.GetProcessById(id)) other.Kill(); }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            if (watcher == null) return;
            // An ended orphan turns into this process's zombie once its own parent is gone.
            for (int round = 0; round < 50 && ids.Any(id => id != process.Id && Parent(id) >= 0); round++)
            {
                foreach (int id in ids) if (id != process.Id && Parent(id) == self) waitpid(id, IntPtr.Zero, 1);
                Thread.Sleep(20);
            }
        }

        bool Adopted(int id)
        {
            try { return marker != null && Parent(id) == self && File.ReadAllText("/proc/" + id + "/environ").Split('\0').Contains(marker); }
            catch (IOException) { return false; }
        }

        static int Parent(int id)
        {
            try { string stat = File.ReadAllText("/proc/" + id + "/stat"); return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]); }
            catch (IOException) { return -1; }
        }

        public void Dispose()
        {
            if (watcher != null) { watcher.Dispose(); Terminate(); }
            if (job != IntPtr.Zero) CloseHandle(job);
        }

        [StructLayout(LayoutKind.Sequential)]
        struct BasicLimits { public long PerProcessUserTimeLimit, PerJobUserTimeLimit; public uint LimitFlags; public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize; public uint ActiveProcessLimit; public UIntPtr Affinity; public uint PriorityClass, SchedulingClass; }
        [StructLayout(LayoutKind.Sequential)]
        struct ExtendedLimits { public BasicLimits Basic; public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount; public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed; }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, int length);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool TerminateJobObject(IntPtr job, uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(IntPtr handle);
        [DllImport("libc")] static extern int prctl(int option, ulong value, ulong unused1, ulong unused2, ulong unused3);
        [DllImport("libc")] static extern int waitpid(int id, IntPtr status, int options);
    }
}
