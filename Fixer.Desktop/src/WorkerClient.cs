/*
 * Runs a repair request in a separate worker executable and turns its line-by-line JSON output
 * into a RepairResult. ExecuteAsync creates a per-job workspace under the cache and writes the
 * request file into it. It hands the cancel-flag path to the caller, then starts the worker with
 * redirected streams inside an OwnedProcessJob. A polling loop forwards progress envelopes, keeps
 * the last result envelope, and kills the worker on timeout or after a cancel grace period. Every
 * failure path builds a synthetic result through Failure, and the finally block clears the
 * workspace whichever way the call ends.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Fixer.Core;

namespace Fixer.Desktop
{
    /// <summary>
    /// Shape of each worker stdout line. The kind value decides whether progress or result is used,
    /// and the lower-case names match the JSON keys.
    /// </summary>
    internal sealed class WorkerEnvelope
    {
        public string kind { get; set; }
        public RepairProgress progress { get; set; }
        public RepairResult result { get; set; }
    }

    internal static class WorkerClient
    {
        internal static Task<RepairResult> ExecuteAsync(RepairRequest request, string cache, Action<RepairProgress> progress, Action<string> cancelPath, Func<bool> cancelRequested)
        {
            return Task.Run(async () =>
            {
                // A fresh id on every call gives concurrent jobs separate workspace folders and
                // cancel flags.
                request.WorkspaceId = Guid.NewGuid().ToString("N");
                var workspace = Path.Combine(cache, "jobs", request.WorkspaceId);
                var requestPath = Path.Combine(workspace, "request.json");
                request.CancellationFile = Path.Combine(workspace, "cancel.flag");
                try
                {
                    Directory.CreateDirectory(workspace);
                    // The caller receives the flag path before the worker starts. The loop below
                    // treats the existence of that file as a cancel request.
                    cancelPath(request.CancellationFile);
                    File.WriteAllText(requestPath, Json.Serialize(request), new UTF8Encoding(false));
                    var worker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fixer.Worker.exe");
                    if (!File.Exists(worker))
                        return Failure(request, "WORKER_MISSING", "修复工作程序缺失，请重新解压完整软件包。");
                    using (var process = new Process())
                    {
                        process.StartInfo = new ProcessStartInfo(worker, "--request " + ProcessRunner.Quote(requestPath))
                        {
                            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                        };
                        process.Start();
                        using (var job = new OwnedProcessJob(process, 0L))
                        {
                        // Stderr is drained concurrently so the worker cannot stall writing to a
                        // full pipe. Its text is awaited but never used.
                        var stderr = process.StandardError.ReadToEndAsync();
                        var timer = Stopwatch.StartNew();
                        DateTime? cancelledAt = null;
                        RepairResult result = null;
                        var lineTask = process.StandardOutput.ReadLineAsync();
                        while (true)
                        {
                            // The ?? keeps the first detection time, so the 3-second grace period
                            // counts from the first time cancellation was seen.
                            if (File.Exists(request.CancellationFile) || cancelRequested()) cancelledAt = cancelledAt ?? DateTime.UtcNow;
                            // The worker gets 10 seconds beyond its own limit; with TimeoutSeconds
                            // 60 it is killed after 70 s.
                            var timedOut = timer.Elapsed.TotalSeconds > request.TimeoutSeconds + 10;
                            var overrun = cancelledAt.HasValue && (DateTime.UtcNow - cancelledAt.Value).TotalSeconds > 3;
                            if (timedOut || overrun)
                            {
                                // Kill is a fallback after the job termination.
                                // InvalidOperationException, raised when the process has already
                                // gone, is ignored.
                                job.Terminate();
                                try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
                                return Failure(request, timedOut ? "OPERATION_TIMEOUT" : "CHECK_CANCELLED", timedOut ? "处理超时，原文件未修改。" : "已取消，原文件未修改。", timedOut ? RecoveryState.Failed : RecoveryState.Cancelled);
                            }
                            // Waiting at most 100 ms lets the timeout and cancel checks run even
                            // while the worker is silent. The pending lineTask is kept rather than
                            // restarted, because only one ReadLineAsync may be outstanding on the
                            // stream.
                            if (await Task.WhenAny(lineTask, Task.Delay(100)) == lineTask)
                            {
                                // A null line means stdout has closed, which ends the loop.
                                var line = await lineTask; if (line == null) break;
                                try
                                {
                                    // Lines that fail to deserialize with ArgumentException are
                                    // skipped. Unknown kinds are ignored, and a later result
                                    // replaces an earlier one.
                                    var envelope = Json.Deserialize<WorkerEnvelope>(line);
                                    if (envelope.kind == "progress") progress(envelope.progress);
                                    if (envelope.kind == "result") result = envelope.result;
                                }
                                catch (ArgumentException) { }
                                lineTask = process.StandardOutput.ReadLineAsync();
                            }
                        }
                        process.WaitForExit();
                        await stderr;
                        // If the worker exits without sending a result envelope, the call reports
                        // WORKER_NO_RESULT.
                        return result ?? Failure(request, "WORKER_NO_RESULT", "工作进程未返回有效结果，原件保留。");
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is Win32Exception || ex is UnauthorizedAccessException)
                {
                    // The filter converts only I/O, Win32 (for example a failed start) and access
                    // errors into a result. Any other exception faults the returned Task.
                    return Failure(request, "WORKER_START_FAILED", "无法启动或读取修复工作程序：" + ex.Message);
                }
                finally
                {
                    JobWorkspace.Cleanup(request.OutputDirectory, request.WorkspaceId);
                    // Delete errors are swallowed, so a locked workspace stays on disk rather than
                    // failing the call.
                    try { Directory.Delete(workspace, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            });
        }
        /// <summary>
        /// Builds a result with a single finding for code. Its severity is "info" when cancelled
        /// and "error" otherwise, and ReportDetails.Complete finishes the result.
        /// </summary>
        private static RepairResult Failure(RepairRequest request, string code, string message, RecoveryState state = RecoveryState.Failed)
        {
            var result = new RepairResult { InputPath = request.InputPath, State = state, Message = message };
            result.Diagnosis.Findings.Add(new DiagnosticFinding { Code = code, Title = ReportCatalog.Title(code), Evidence = "隔离工作程序未完成本次操作，原始完整性未知。", SuggestedAction = ReportCatalog.Advice(code), Severity = state == RecoveryState.Cancelled ? "info" : "error" });
            return ReportDetails.Complete(request, result, code);
        }
    }
}
