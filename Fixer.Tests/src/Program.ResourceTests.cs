/*
 * Tests resource limits and failure handling. The test executable starts itself with flags such as
 * --sleep, --spawn-child, --detach-child and --flood so that it acts as the child tool for
 * ProcessRunner. These runs check that cancellation and monitor failures kill the owned process
 * tree but no unrelated process, and that captured output stays bounded. Other cases cover the
 * disk-space guard, per-job workspace cleanup, and RepairEngine runs on a video sample. In those
 * runs a progress callback injects a timeout, a cancellation flag, an out-of-memory error or a
 * disk-full error. Each injected failure must leave the result unverified, with a stable finding
 * code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Fixer.Core;

namespace Fixer.Tests
{
    internal static partial class Program
    {
        private static void RunResourceTests()
        {
            // The path of this test assembly is started as the child process, so the helper
            // behaviors come from this same binary and are selected by the flags passed below.
            var exe = typeof(Program).Assembly.Location;
            Test("space check rejects unavailable capacity without writing files", delegate
            {
                // The directory is never created. The code asks for 1 MiB (1048576 bytes) more
                // than AvailableBytes reports, so RequireSpace must fail with
                // OUTPUT_SPACE_INSUFFICIENT. The directory must still be absent afterwards, which
                // shows the check runs before anything is written.
                var empty = Path.Combine(root, "never-created", "output");
                try
                {
                    SafeFiles.RequireSpace(empty, SafeFiles.AvailableBytes(empty) + 1048576);
                    throw new Exception("Expected insufficient space");
                }
                catch (ResourceException error) { Equal("OUTPUT_SPACE_INSUFFICIENT", error.Code); }
                True(!Directory.Exists(empty));
            });

            Test("cancellation stops owned child process and preserves unrelated process", delegate
            {
                // A separately started --sleep process plays the unrelated process. It must still
                // be running after the owned tree is cancelled, and the finally block kills it
                // only if it has not exited.
                var bystander = new ProcessStartInfo(exe, "--sleep") { UseShellExecute = false, CreateNoWindow = true };
                using (var other = Process.Start(bystander))
                    try
                    {
                        // The token fires after 700 ms. The helper prints a process id to its
                        // output, and that process must be dead once Run returns with Cancelled
                        // set.
                        using (var cancellation = new CancellationTokenSource(700))
                        {
                            var result = ProcessRunner.Run(exe, new[] { "--spawn-child" }, 5, cancellation.Token);
                            True(result.Cancelled);
                            True(!Alive(int.Parse(result.Output.Trim())));
                            True(!other.HasExited);
                        }
                    }
                    finally { if (!other.HasExited) other.Kill(); other.WaitForExit(); }
            });

            Test("resource monitor failure terminates owned process tree", delegate
            {
                var pidFile = Path.Combine(root, "child.pid");
                var watch = Stopwatch.StartNew();
                // The last argument is a monitor callback that throws ResourceException once 700
                // ms have passed. Run must surface that exception, and the child whose id was
                // written to pidFile must no longer be alive.
                Throws<ResourceException>(() => ProcessRunner.Run(exe, new[] { "--spawn-child", pidFile }, 5, CancellationToken.None, "", "", delegate
                {
                    if (watch.ElapsedMilliseconds > 700) throw new ResourceException("OUTPUT_SPACE_INSUFFICIENT", "Test resource failure");
                }));
                True(File.Exists(pidFile));
                True(!Alive(int.Parse(File.ReadAllText(pidFile))));
            });

            Test("exited tool cannot leave a child holding the output pipe", delegate
            {
                var watch = Stopwatch.StartNew();
                // With --detach-child, the tool exits while a child it started may still hold the
                // output pipe. Run must still return exit code 0 within 3 seconds, and the child
                // whose id was printed must be dead.
                var result = ProcessRunner.Run(exe, new[] { "--detach-child" }, 2);
                Equal(0, result.ExitCode);
                True(watch.Elapsed.TotalSeconds < 3);
                True(!Alive(int.Parse(result.Output.Trim())));
            });

            Test("bounded process output retains final long-running progress", delegate
            {
                // With --flood, the tool writes a large volume of output. The captured text is
                // capped at 2 MiB, yet it must still end with the last progress line frame=42, so
                // the tail of the output is what gets kept.
                var result = ProcessRunner.Run(exe, new[] { "--flood" }, 10);
                Equal(0, result.ExitCode);
                True(result.Output.Length <= 2 * 1024 * 1024);
                True(result.Output.TrimEnd().EndsWith("frame=42", StringComparison.Ordinal));
            });

            Test("workspace cleanup deletes only the supplied job", delegate
            {
                // Two workspaces share the same root. Cleanup receives only the directory name of
                // the first and must remove it without touching the second. A name of ../escape
                // must leave the second job's file in place.
                using (var job = new JobWorkspace(root))
                using (var other = new JobWorkspace(root))
                {
                    File.WriteAllText(job.FilePath("partial.tmp"), "partial");
                    File.WriteAllText(other.FilePath("other.tmp"), "other");
                    JobWorkspace.Cleanup(root, Path.GetFileName(job.Root));
                    True(!Directory.Exists(job.Root));
                    True(File.Exists(other.FilePath("other.tmp")));
                    JobWorkspace.Cleanup(root, "../escape");
                    True(File.Exists(other.FilePath("other.tmp")));
                }
            });

            // The source root is five directory levels above the base directory.
            // FIXER_VIDEO_TOOLS, when set, replaces the default folder holding ffmpeg, ffprobe and
            // untrunc.
            var source = Path.Combine(new[] { AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".." });
            var toolDir = Environment.GetEnvironmentVariable("FIXER_VIDEO_TOOLS") ??
                          Path.Combine(Path.GetFullPath(source), ".runtime", "media-tools");
            var tools = new ToolSettings
            {
                FfmpegPath = Path.Combine(toolDir, "ffmpeg.exe"),
                FfprobePath = Path.Combine(toolDir, "ffprobe.exe"),
                UntruncPath = Path.Combine(toolDir, "untrunc.exe")
            };
            // The sample file name contains non-ASCII characters and a space, so every video run
            // below also goes through such a path.
            var sample = Path.Combine(root, "正常 视频.mp4");

            Test("video timeout covers all processing stages without export", delegate
            {
                var output = Path.Combine(root, "deadline-output");
                // Each decode progress report sleeps 5.1 s, past the 5-second TimeoutSeconds. The
                // run must fail with OPERATION_TIMEOUT, keep the source hash unchanged, and leave
                // the output directory absent or free of files.
                var original = Hash(sample);
                var result = RepairEngine.Execute(new RepairRequest
                {
                    InputPath = sample,
                    OutputDirectory = output,
                    Tools = tools,
                    TimeoutSeconds = 5,
                    ForceRepair = true
                }, progress =>
                {
                    if (progress.Stage == "decode") Thread.Sleep(5100);
                });
                Equal(RecoveryState.Failed, result.State);
                True(!result.Verified);
                Equal("", result.OutputPath);
                True(result.Diagnosis.Findings.Any(item => item.Code == "OPERATION_TIMEOUT"));
                Equal(original, Hash(sample));
                True(!Directory.Exists(output) || !Directory.EnumerateFiles(output, "*", SearchOption.AllDirectories).Any());
            });

            Test("video cancellation removes partial workspace and preserves saved results", delegate
            {
                var output = Path.Combine(root, "cancelled-output");
                // A file already in the output directory must keep its content after the run is
                // cancelled.
                Directory.CreateDirectory(output);
                var saved = Path.Combine(output, "existing.mp4");
                File.WriteAllText(saved, "existing result");
                var request = new RepairRequest
                {
                    InputPath = sample,
                    OutputDirectory = output,
                    Tools = tools,
                    ForceRepair = true,
                    CancellationFile = Path.Combine(root, "video-cancel.flag")
                };
                var original = Hash(sample);
                // Writing the cancellation file during remux progress cancels the run part-way
                // through. The job's .fixer-work subfolder named by WorkspaceId must then be gone,
                // while the source hash stays the same.
                var result = RepairEngine.Execute(request, progress =>
                {
                    if (progress.Stage == "remux") File.WriteAllText(request.CancellationFile, "cancel");
                });
                Equal(RecoveryState.Cancelled, result.State);
                True(!result.Verified);
                Equal("existing result", File.ReadAllText(saved));
                Equal(original, Hash(sample));
                True(!Directory.Exists(Path.Combine(output, ".fixer-work", request.WorkspaceId)));
            });

            Test("memory allocation failure is reported without success or export", delegate
            {
                var output = Path.Combine(root, "memory-output");
                // The callback throws whenever it is called, so the allocation failure comes from
                // inside the engine. It must map to a Failed result with MEMORY_INSUFFICIENT and
                // an empty OutputPath.
                var result = RepairEngine.Execute(new RepairRequest { InputPath = sample, OutputDirectory = output, Tools = tools },
                    delegate { throw new OutOfMemoryException("Test allocation failure"); });
                Equal(RecoveryState.Failed, result.State);
                True(!result.Verified);
                Equal("", result.OutputPath);
                True(result.Diagnosis.Findings.Any(item => item.Code == "MEMORY_INSUFFICIENT"));
            });

            Test("disk-full write error has stable code and cannot report success", delegate
            {
                var output = Path.Combine(root, "disk-full-output");
                // DiskFullWriteException must map to the same OUTPUT_SPACE_INSUFFICIENT code that
                // the space check uses, and the result must not be verified or exported.
                var result = RepairEngine.Execute(new RepairRequest { InputPath = sample, OutputDirectory = output, Tools = tools },
                    delegate { throw new DiskFullWriteException(); });
                Equal(RecoveryState.Failed, result.State);
                True(!result.Verified);
                Equal("", result.OutputPath);
                True(result.Diagnosis.Findings.Any(item => item.Code == "OUTPUT_SPACE_INSUFFICIENT"));
            });
        }
    }
}
