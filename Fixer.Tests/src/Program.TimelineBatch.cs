using System;
using System.IO;
using System.Linq;
using Fixer.Core;

namespace Fixer.Tests
{
    internal static partial class Program
    {
        internal static ToolSettings TestTools()
        {
            string project = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
            string folder = Environment.GetEnvironmentVariable("FIXER_VIDEO_TOOLS") ?? Path.Combine(project, ".runtime", "media-tools");
            return new ToolSettings
            {
                FfmpegPath = Path.Combine(folder, "ffmpeg.exe"),
                FfprobePath = Path.Combine(folder, "ffprobe.exe"),
                UntruncPath = Path.Combine(folder, "untrunc.exe")
            };
        }

        private static void RunTimelineBatchTests()
        {
            ToolSettings tools = TestTools();
            string video = Path.Combine(root, "batch-windows.mp4");
            Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[]
            {
                "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=64x64:rate=2",
                "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=16000",
                "-t", "35", "-c:v", "mpeg4", "-g", "2", "-c:a", "aac", video
            }, 20).ExitCode);
            RepairRequest scan = Request(video);
            scan.Tools = tools;
            scan.Operation = "timeline";
            scan.Timeline = new TimelineOptions { Mode = "full", WindowSeconds = 10 };
            scan.TimelineStore = Path.Combine(root, "batch-checkpoints");
            RepairResult inspected = RepairEngine.Execute(scan);
            True(inspected.Timeline.WindowScanFinished);
            // Taken after the scan; each test compares it to prove the source is unchanged.
            string original = Hash(video);
            Func<RepairRequest> create = delegate
            {
                // A JSON round trip gives each test its own copy, so changes to the selection or
                // options never reach the scan request or other tests.
                RepairRequest request = Json.Deserialize<RepairRequest>(Json.Serialize(scan));
                request.Operation = "timeline-export-many";
                request.ResumeTimeline = true;
                // A 35-second clip in 10-second windows gives at most four windows; the tests need
                // three.
                request.TimelineSelection = inspected.Timeline.Ranges.Where(r => r.Kind == "readable-window").Take(3).ToList();
                return request;
            };
            Test("batch exports three independently decoded video and audio windows with unique paths", delegate
            {
                RepairResult result = RepairEngine.Execute(create());
                Equal(3, result.Exports.Count);
                True(result.Verified);
                Equal(3, result.Exports.Select(e => e.Path).Distinct().Count());
                foreach (ContentExport export in result.Exports)
                {
                    True(export.Verified && File.Exists(export.Path));
                    // With -xerror and explode any decode error gives a nonzero exit, and both
                    // maps fail if the export lacks a video or an audio stream.
                    ProcessResult decode = ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-xerror", "-err_detect", "explode", "-i", export.Path, "-map", "0:v:0", "-map", "0:a:0", "-f", "null", "-" }, 20);
                    Equal(0, decode.ExitCode);
                    True(String.IsNullOrWhiteSpace(decode.Error));
                }
                Equal(3, RecoveryReports.Create(new[] { result }).Items[0].Exports.Count);
                string html = HtmlRecoveryReport.Render(new[] { result }, null, null);
                True(html.Contains("export-0003"));
                // The HTML report must not contain the full export path.
                True(!html.Contains(result.Exports[0].Path));
                Equal(original, Hash(video));
            });
            Test("batch cancellation preserves previously verified output and cleans current candidate", delegate
            {
                RepairRequest request = create();
                request.CancellationFile = Path.Combine(root, "batch-window-cancel.flag");
                RepairResult result = RepairEngine.Execute(request, delegate(RepairProgress update)
                {
                    // The cancel flag is written when the second of three exports starts, so the
                    // first finished export must survive; this must match the progress text
                    // exactly or nothing is cancelled.
                    if (update.Message == "另存区段 2/3")
                        System.IO.File.WriteAllText(request.CancellationFile, "cancel");
                });
                Equal(RecoveryState.Cancelled, result.State);
                Equal(1, result.Exports.Count);
                True(result.Verified && File.Exists(result.Exports[0].Path));
                Equal(original, Hash(video));
                True(!Directory.EnumerateFiles(request.OutputDirectory, "selected-window.mkv", SearchOption.AllDirectories).Any());
                // The flag must go, or later requests using this path would be cancelled at once.
                File.Delete(request.CancellationFile);
            });
            Test("batch reports per-window validation failure and continues later windows", delegate
            {
                RepairResult result = RepairEngine.Execute(create(), delegate(RepairProgress update)
                {
                    if (update.Message == "区段 2/3 · 正在全程验证另存片段的画面和声音")
                        throw new InvalidDataException("injected validation failure");
                });
                Equal(2, result.Exports.Count);
                True(result.Message.Contains("读取失败 1"));
                True(result.Warnings.Any(warning => warning.StartsWith("区段 2")));
                Equal(original, Hash(video));
            });
            Test("batch rejects unscanned altered duplicated or stale selections before publishing", delegate
            {
                RepairRequest request = create();
                request.TimelineSelection[0] = new TimelineRange { Kind = "unscanned", Start = 0, End = 10 };
                Equal(RecoveryState.Failed, RepairEngine.Execute(request).State);
                request = create();
                request.TimelineSelection.Add(request.TimelineSelection[0]);
                Equal(RecoveryState.Failed, RepairEngine.Execute(request).State);
                request = create();
                // Start 1 matches no scanned window bound, so the range counts as altered.
                request.TimelineSelection[0] = new TimelineRange { Kind = "readable-window", Start = 1, End = 10 };
                Equal(RecoveryState.Failed, RepairEngine.Execute(request).State);
                request = create();
                // The scan used 10-second windows, so 30 does not match the stored checkpoints.
                request.Timeline.WindowSeconds = 30;
                Equal(RecoveryState.Failed, RepairEngine.Execute(request).State);
                byte[] bytes = File.ReadAllBytes(video);
                try
                {
                    // Flipping the last byte makes the source differ from the file the checkpoints
                    // were built on, so the selection is stale; applying the same XOR again
                    // restores the exact bytes.
                    bytes[bytes.Length - 1] ^= 0x01;
                    File.WriteAllBytes(video, bytes);
                    RepairRequest stale = create();
                    Equal(RecoveryState.Failed, RepairEngine.Execute(stale).State);
                }
                finally
                {
                    // Restoring in finally keeps the source intact for the hash check and later
                    // tests even if the assertion above throws.
                    bytes[bytes.Length - 1] ^= 0x01;
                    File.WriteAllBytes(video, bytes);
                }
                Equal(original, Hash(video));
            });
        }
    }
}
