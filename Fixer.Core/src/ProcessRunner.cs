/*
 * Runs an external tool with quoted arguments, capturing its standard output and error, and polls
 * it until it exits, times out or is cancelled. Run starts the process and puts it in an
 * OwnedProcessJob with an optional memory limit. Every 100 ms it checks cancellation, timeout,
 * peak working set and failures from the line callback, and it terminates the job on every exit
 * path. ProcessResult carries the exit code, flags, peak memory and captured text back to the
 * caller.
 */
namespace Fixer.Core
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Outcome of one Run call; Output and Error hold at most the last 2,097,152 characters of each
    /// stream.
    /// </summary>
    public sealed class ProcessResult
    {
        public int ExitCode { get; set; }
        public bool TimedOut { get; set; }
        public bool Cancelled { get; set; }
        /// <summary>
        /// Largest PeakWorkingSet64 sampled from the started process itself; other processes in the
        /// job are not counted.
        /// </summary>
        public long PeakWorkingSetBytes { get; set; }
        public bool JobMemoryLimitApplied { get; set; }
        public string Output { get; set; } = "";
        public string Error { get; set; } = "";
    }

    public static class ProcessRunner
    {
        /// <summary>
        /// Quotes one argument by the Windows command-line convention: backslashes are literal
        /// unless they precede a quote, so runs before an embedded quote or the closing quote are
        /// doubled. Example: C:\dir\ becomes "C:\dir\\", and a"b becomes "a\"b"; an empty string
        /// becomes "" so the argument is not lost.
        /// </summary>
        public static string Quote(string value)
        {
            StringBuilder b = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') slashes++;
                else if (c == '"') { b.Append('\\', slashes * 2 + 1).Append('"'); slashes = 0; }
                else { b.Append('\\', slashes).Append(c); slashes = 0; }
            }
            return b.Append('\\', slashes * 2).Append('"').ToString();
        }

        public static ProcessResult Run(string executable, System.Collections.Generic.IEnumerable<string> arguments, int timeoutSeconds, CancellationToken token = default(CancellationToken), string cancellationFile = "", string workingDirectory = "", Action monitor = null, long memoryLimitBytes = 0, Action<string> outputLine = null)
        {
            if (!File.Exists(executable)) throw new FileNotFoundException("处理工具不存在，请检查工具设置。", executable);
            ProcessResult result = new ProcessResult();
            StringBuilder stdout = new StringBuilder(), stderr = new StringBuilder();
            Exception callbackFailure = null;
            object callbackGate = new object();
            // Output and error events arrive on separate threads, so each buffer is locked; once a
            // buffer passes the cap its oldest characters are removed, keeping the tail.
            Action<StringBuilder, string> append = (StringBuilder buffer, string line) =>
            {
                // A null line marks the end of the stream and adds nothing.
                if (line == null) return;
                lock (buffer)
                {
                    buffer.AppendLine(line);
                    if (buffer.Length > 2097152) buffer.Remove(0, buffer.Length - 2097152);
                }
            };
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(executable, string.Join(" ", arguments.Select<string, string>(Quote))) {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                    WorkingDirectory = string.IsNullOrEmpty(workingDirectory) ? Path.GetDirectoryName(executable) : workingDirectory
                };
                // Each run puts a fresh random value under OwnedProcessJob.Marker in the child's
                // environment.
                process.StartInfo.EnvironmentVariables[OwnedProcessJob.Marker] = Guid.NewGuid().ToString("N");
                process.OutputDataReceived += (object sender, DataReceivedEventArgs e) =>
                {
                    append(stdout, e.Data);
                    if (e.Data != null && outputLine != null)
                    {
                        // The callback runs under callbackGate, so calls never overlap; an
                        // exception it throws is stored and rethrown by the polling thread instead
                        // of being lost on the event thread.
                        lock (callbackGate)
                        {
                            try { outputLine(e.Data); }
                            catch (Exception exception) { callbackFailure = exception; }
                        }
                    }
                };
                process.ErrorDataReceived += (object sender, DataReceivedEventArgs e) => append(stderr, e.Data);
                // The timer starts before monitor and Start, so the timeout includes startup time.
                Stopwatch timer = Stopwatch.StartNew();
                if (monitor != null) monitor();
                process.Start();
                using (OwnedProcessJob job = new OwnedProcessJob(process, memoryLimitBytes))
                {
                    result.JobMemoryLimitApplied = memoryLimitBytes > 0 && job.IsAssigned;
                    // When a memory limit is asked for but the job could not be assigned, the
                    // already started process is terminated and the run fails instead of running
                    // unlimited.
                    if (memoryLimitBytes > 0 && !job.IsAssigned)
                    {
                        job.Terminate();
                        throw new InvalidOperationException("无法应用本次测试的进程组内存限制。");
                    }
                    // Output is read only after the job check, so a run rejected above captures
                    // nothing.
                    process.BeginOutputReadLine(); process.BeginErrorReadLine();
                    try
                    {
                        // Each poll overwrites Cancelled and TimedOut, so they stay true only when
                        // the loop ended because of them; a timeout of zero or less fires on the
                        // first poll while the process is still running.
                        while (!process.WaitForExit(100))
                        {
                            process.Refresh();
                            // PeakWorkingSet64 can throw once the process has exited; that sample
                            // is then skipped.
                            try { result.PeakWorkingSetBytes = Math.Max(result.PeakWorkingSetBytes, process.PeakWorkingSet64); }
                            catch (InvalidOperationException) { }
                            if (monitor != null) monitor();
                            lock (callbackGate) if (callbackFailure != null) throw new InvalidOperationException("流式输出读取失败。", callbackFailure);
                            // Cancellation comes either from the token or from cancellationFile
                            // appearing on disk.
                            result.Cancelled = token.IsCancellationRequested || (!string.IsNullOrEmpty(cancellationFile) && File.Exists(cancellationFile));
                            result.TimedOut = timer.Elapsed.TotalSeconds > timeoutSeconds;
                            if (result.Cancelled || result.TimedOut) { job.Terminate(); break; }
                        }
                    }
                    catch
                    {
                        // Any failure in the loop, including a callback failure or a throwing
                        // monitor, terminates the job and waits up to three seconds before
                        // rethrowing.
                        job.Terminate();
                        process.WaitForExit(3000);
                        throw;
                    }
                    // Terminate runs after a normal exit as well as after cancellation or timeout.
                    job.Terminate();
                    if (!process.WaitForExit(3000)) throw new InvalidOperationException("处理工具未能在停止后退出。");
                    // The untimed WaitForExit also waits for the redirected streams to reach end
                    // of file, so the buffers and any late callback failure are final before they
                    // are read.
                    process.WaitForExit();
                    lock (callbackGate) if (callbackFailure != null) throw new InvalidOperationException("流式输出读取失败。", callbackFailure);
                    try { result.PeakWorkingSetBytes = Math.Max(result.PeakWorkingSetBytes, process.PeakWorkingSet64); } catch (InvalidOperationException) { }
                    result.ExitCode = process.ExitCode;
                    lock (stdout) result.Output = stdout.ToString();
                    lock (stderr) result.Error = stderr.ToString();
                }
            }
            return result;
        }
    }
}
