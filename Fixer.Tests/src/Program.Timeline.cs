/*
 * Exercises the damage timeline end to end, from parsing ffprobe-style packet lines to planning
 * scan windows, running timeline scans and exports through RepairEngine, and rendering reports.
 * Media fixtures are generated with ffmpeg into the shared root folder, and some are deliberately
 * damaged. Later tests reuse timeline-long.mp4, created by an earlier test, so the order of these
 * tests matters. Most cases hash the input before and after the run to check that scanning and
 * exporting never modify the source file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Fixer.Core;

namespace Fixer.Tests {
    static partial class Program {
        /// <summary>
        /// Registers each timeline test through Test. The ffmpeg fixture for the gap case is built
        /// outside any Test call, so a failed generation stops the remaining timeline tests here.
        /// </summary>
        static void RunTimelineTests() {
            Test("timeline packet parser keeps exact anomalies and unknown positions", () => {
                // With timestamps 1, 5, 3 the parser should report a gap from 1 to 5 and a reverse
                // step from 3 back under 5. The N/A packet has no time, so its damage is located
                // only by byte offset 40 and is counted as unlocated.
                var timeline = DamageTimeline.ParsePackets(new[] {
                    "packet|stream_index=0|dts_time=1|pts_time=1|pos=10|flags=K_",
                    "packet|stream_index=0|dts_time=5|pts_time=5|pos=20|flags=__",
                    "packet|stream_index=0|dts_time=3|pts_time=3|pos=30|flags=C_",
                    "packet|stream_index=0|dts_time=N/A|pts_time=N/A|pos=40|flags=C_"
                }, 0, 0);
                Equal(4, timeline.Packets);
                True(timeline.Ranges.Any(range => range.Kind == "gap" && range.Start == 1 && range.End == 5));
                True(timeline.Ranges.Any(range => range.Kind == "reverse" && range.Start == 3 && range.End == 5));
                True(timeline.Ranges.Any(range => range.Kind == "corrupt-packet" && range.Start == null && range.ByteOffset == 40));
                Equal(1, timeline.UnlocatedCount);
                // Feeds 20002 packets to check the quick-parse cap: only 20000 are counted,
                // Limited is set, and the stored ranges stay at or below 256 even though every
                // packet lacks a timestamp.
                var limited = DamageTimeline.ParsePackets(Enumerable.Repeat("packet|stream_index=0|dts_time=N/A", 20002), 0, 0);
                Equal(20000, limited.Packets);
                True(limited.Limited);
                True(limited.Ranges.Count <= 256);
            });

            // The tool paths from TestTools are shared by every RepairEngine request below.
            var tools = TestTools();
            var gap = Path.Combine(root, "timeline-gap.mkv");
            // Four frames per second for eight frames, with setpts adding three seconds to frames
            // 4 and later. Frame 4 therefore moves from 1s to 4s, which creates the real timestamp
            // gap the next test expects.
            Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=80x64:rate=4", "-frames:v", "8", "-vf", "setpts=PTS+3/TB*gte(N\\,4)", "-fps_mode", "passthrough", "-c:v", "mpeg4", gap }, 20, CancellationToken.None).ExitCode);
            Test("timeline actual timestamp gap and readable windows preserve original", () => {
                // The input hash is taken before Execute so the final comparison proves the
                // timeline operation only reads the file.
                var request = Request(gap); request.Operation = "timeline"; request.Tools = tools; var hash = Hash(gap);
                var result = RepairEngine.Execute(request); True(result.Timeline.PacketScanFinished);
                True(result.Timeline.Ranges.Any(range => range.Kind == "gap"));
                True(result.Timeline.Ranges.Any(range => range.Kind == "readable-window"));
                // A timeline operation writes no output, so OutputPath stays empty.
                Equal("", result.OutputPath); Equal(hash, Hash(gap));
                var report = RecoveryReports.Create(new[] { result });
                Equal(result.Timeline.Ranges.Count, report.Items[0].Timeline.Ranges.Count);
                // The serialized report must not contain the absolute input path, even though the
                // timeline ranges are carried over unchanged.
                True(!Json.Serialize(report).Contains(gap));
            });
            Test("timeline unknown duration and cancellation do not fabricate time", () => {
                // Five arbitrary bytes give ffprobe nothing to read, so the expected result is
                // zero duration and no range placed on the time axis.
                var raw = Path.Combine(root, "timeline-random.mp4"); File.WriteAllBytes(raw, new byte[]{1,2,3,4,5});
                var request = Request(raw); request.Operation = "timeline"; request.Tools = tools;
                var unreadable = RepairEngine.Execute(request);
                Equal(0.0, unreadable.Timeline.Duration); True(unreadable.Timeline.Ranges.All(range => range.Start == null));
                True(!unreadable.Verified);
                request.InputPath = gap; request.CancellationFile = Path.Combine(root, "timeline-cancel.flag");
                // The progress callback writes the cancellation file on the first update. The
                // engine is then expected to stop as Cancelled without producing an output.
                var cancelled = RepairEngine.Execute(request, update => File.WriteAllText(request.CancellationFile, "cancel"));
                Equal(RecoveryState.Cancelled, cancelled.State); Equal("", cancelled.OutputPath);
                // The flag file is removed because later tests reuse the same root folder.
                File.Delete(request.CancellationFile);
            });
            Test("timeline shows observed unreadable request window", () => {
                var broken = Path.Combine(root, "timeline-broken.mp4");
                // Two seconds at 8 fps with faststart produce a small valid MP4 that is corrupted
                // in the next steps.
                Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=80x64:rate=8", "-t", "2", "-c:v", "mpeg4", "-movflags", "+faststart", broken }, 20, CancellationToken.None).ExitCode);
                var bytes = File.ReadAllBytes(broken); int payload = -1;
                // The loop looks for a fixed four-byte marker and records the offset just after it
                // as the start of the payload. The search starts at index 4 and stops four bytes
                // before the end so the i+3 read stays inside the array.
                for (int i = 4; i < bytes.Length - 4; i++)
                    if (bytes[i]==109&&bytes[i+1]==100&&bytes[i+2]==97&&bytes[i+3]==116) { payload = i + 4; break; }
                // Zeroes up to 600 bytes of payload, or fewer if the file ends sooner. The test
                // expects the scan to find a read-error range and refuse verification.
                True(payload > 0); Array.Clear(bytes, payload, Math.Min(600, bytes.Length - payload)); File.WriteAllBytes(broken, bytes);
                var request = Request(broken); request.Tools = tools; request.Operation = "timeline";
                var result = RepairEngine.Execute(request);
                True(result.Timeline.Ranges.Any(range => range.Kind == "read-error"));
                True(!result.Verified);
            });
            Test("timeline long normal video retains explicit unscanned tail", () => {
                var path = Path.Combine(root, "timeline-long.mp4");
                // 130 frames at 1 fps give a 130-second file, longer than the 120 seconds a
                // default quick scan covers.
                Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=64x64:rate=1", "-frames:v", "130", "-c:v", "mpeg4", path }, 20, CancellationToken.None).ExitCode);
                var request = Request(path); request.Tools = tools; request.Operation = "timeline";
                var result = RepairEngine.Execute(request);
                // A quick scan stops at 120 seconds. It reports the tail from 120 as unscanned and
                // splits 0–120 into 12 readable windows, which implies 10-second windows.
                True(result.Timeline.Limited);
                True(result.Timeline.Ranges.Any(range => range.Kind == "unscanned" && range.Start == 120));
                Equal(12, result.Timeline.Ranges.Count(range => range.Kind == "readable-window"));
                Equal("", result.OutputPath);
            });
            string longFile = Path.Combine(root, "timeline-long.mp4");
            Test("full scan checks actual tail beyond 120 seconds without claiming completeness", () => {
                // Full mode with 10-second windows covers the whole 130 seconds: 13 completed
                // windows, the last one spanning 120–130.
                var request = Request(longFile); request.Tools = tools; request.Operation = "timeline"; request.Timeline.Mode = "full"; request.Timeline.WindowSeconds = 10;
                var hash = Hash(longFile); var result = RepairEngine.Execute(request);
                True(result.Timeline.WindowScanFinished && result.Timeline.PacketScanFinished);
                Equal(13, result.Timeline.CompletedWindows); Equal(130, result.Timeline.ScannedSeconds);
                True(result.Timeline.Ranges.Any(range => range.Kind == "readable-window" && range.Start == 120 && range.End == 130));
                True(!result.Timeline.Ranges.Any(range => range.Kind == "unscanned"));
                // Even a clean full scan is not marked Verified, because a timeline scan checks
                // readability and creates no output.
                True(!result.Verified); Equal(hash, Hash(longFile));
            });
            Test("selected scan leaves explicit untested regions before and after selection", () => {
                var request = Request(longFile); request.Tools = tools; request.Operation = "timeline";
                // Range mode starting at 45 for 20 seconds in 10-second windows gives 45–55 and
                // 55–65. Everything else (0–45 and 65–130) must be reported as unscanned, and the
                // packet scan is not marked finished.
                request.Timeline = new TimelineOptions { Mode = "range", StartSeconds = 45, DurationSeconds = 20, WindowSeconds = 10 };
                var result = RepairEngine.Execute(request);
                True(result.Timeline.WindowScanFinished); Equal(2, result.Timeline.CompletedWindows); Equal(20, result.Timeline.ScannedSeconds);
                True(result.Timeline.Ranges.Any(range => range.Kind == "unscanned" && range.Start == 0 && range.End == 45));
                True(result.Timeline.Ranges.Any(range => range.Kind == "unscanned" && range.Start == 65 && range.End == 130));
                True(!result.Timeline.PacketScanFinished);
                // A start of 150 lies past the 130-second duration, so Execute is expected to fail
                // rather than return an empty scan.
                request.Timeline.StartSeconds = 150; True(RepairEngine.Execute(request).State == RecoveryState.Failed);
            });
            Test("full packet scan continues past legacy twenty thousand packet cap", () => {
                var path = Path.Combine(root, "timeline-many-packets.mp4");
                // 21000 frames at 250 fps (84 seconds) produce more packets than the 20000
                // quick-parse cap, so this checks that full mode counts every packet.
                Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-f", "lavfi", "-i", "color=size=32x32:rate=250", "-frames:v", "21000", "-c:v", "mpeg4", path }, 30, CancellationToken.None).ExitCode);
                var request = Request(path); request.Tools = tools; request.Operation = "timeline"; request.Timeline.Mode = "full";
                var result = RepairEngine.Execute(request);
                Equal(21000, result.Timeline.Packets);
                True(result.Timeline.PacketScanFinished && !result.Timeline.PacketLimitReached);
                True(result.Timeline.WindowScanFinished);
                // The report must carry the full packet count and not apply the quick-parse cap
                // again.
                Equal(21000, RecoveryReports.Create(new[] { result }).Items[0].Timeline.Packets);
            });
            Test("full scan finds damaged media packet at tail missed by quick scan", () => {
                var damaged = Path.Combine(root, "timeline-tail-broken.mp4"); File.Copy(longFile, damaged);
                // Parses ffprobe compact output into key/value dictionaries and picks the first
                // video packet with pts at or after 125s. Its pos and size locate the bytes to
                // overwrite.
                var packets = ProcessRunner.Run(tools.FfprobePath, new[] { "-v", "error", "-select_streams", "v:0", "-show_packets", "-show_entries", "packet=pts_time,pos,size", "-of", "compact", damaged }, 20, CancellationToken.None).Output.Split('\n').Where(line => line.StartsWith("packet|")).Select(line => line.Trim().Split('|').Skip(1).Select(part => part.Split('=')).ToDictionary(pair => pair[0], pair => pair[1])).First(item => double.Parse(item["pts_time"], CultureInfo.InvariantCulture) >= 125);
                using (var stream = new FileStream(damaged, FileMode.Open, FileAccess.Write)) {
                    stream.Position = long.Parse(packets["pos"], CultureInfo.InvariantCulture);
                    // Overwrites that packet's bytes with zeros of the same length, so the file
                    // size and container layout are unchanged.
                    stream.Write(new byte[int.Parse(packets["size"], CultureInfo.InvariantCulture)], 0, int.Parse(packets["size"], CultureInfo.InvariantCulture));
                }
                var hash = Hash(damaged);
                var request = Request(damaged); request.Tools = tools; request.Operation = "timeline";
                // The default quick scan stops at 120s, so damage at 125s or later must not show
                // up as a read-error.
                True(!RepairEngine.Execute(request).Timeline.Ranges.Any(range => range.Kind == "read-error"));
                request.Timeline.Mode = "full"; request.Timeline.WindowSeconds = 10;
                var result = RepairEngine.Execute(request);
                True(result.Timeline.WindowScanFinished);
                // The full scan reaches the tail, and the damage is reported on the 120–130 window
                // that holds the zeroed packet.
                True(result.Timeline.Ranges.Any(range => range.Kind == "read-error" && range.Start == 120));
                Equal(hash, Hash(damaged));
                // Exporting exactly the damaged 120–130 window is expected to fail verification
                // and leave no output file.
                request.Operation = "timeline-export"; request.ExtractStartSeconds = 120; request.ExtractDurationSeconds = 10;
                var export = RepairEngine.Execute(request);
                True(!export.Verified); Equal("", export.OutputPath);
            });
            Test("cancelled long scan preserves finished windows and untested remainder", () => {
                var request = Request(longFile); request.Tools = tools; request.Operation = "timeline"; request.Timeline.Mode = "full"; request.Timeline.WindowSeconds = 10; request.CancellationFile = Path.Combine(root, "long-cancel.flag");
                // Cancels when the progress message prefix naming window 3 appears. Two windows
                // (0–20s) have finished by then, and the rest, 20–130, must be reported as
                // unscanned.
                var result = RepairEngine.Execute(request, update => { if (update.Message.StartsWith("读取窗口 3/")) File.WriteAllText(request.CancellationFile, "cancel"); });
                Equal(RecoveryState.Cancelled, result.State); Equal("cancelled", result.Timeline.StopReason);
                Equal(2, result.Timeline.CompletedWindows); Equal(20, result.Timeline.ScannedSeconds);
                True(!result.Timeline.WindowScanFinished);
                True(result.Timeline.Ranges.Any(range => range.Kind == "unscanned" && range.Start == 20 && range.End == 130));
                True(!result.Verified);
                File.Delete(request.CancellationFile);
            });
            Test("timed out scan preserves finished windows instead of classifying remainder as damage", () => {
                // A 5-second operation timeout, combined with a 5.1-second sleep in the window 3
                // callback, forces a timeout after two completed windows.
                var request = Request(longFile); request.Tools = tools; request.Operation = "timeline"; request.Timeline.Mode = "full"; request.Timeline.WindowSeconds = 10; request.TimeoutSeconds = 5;
                var result = RepairEngine.Execute(request, update => { if (update.Message.StartsWith("读取窗口 3/")) Thread.Sleep(5100); });
                Equal(RecoveryState.Failed, result.State); Equal("timeout", result.Timeline.StopReason); Equal(2, result.Timeline.CompletedWindows);
                True(!result.Timeline.WindowScanFinished);
                True(result.Timeline.Ranges.Any(range => range.Kind == "unscanned" && range.Start == 20));
                // The remainder after a timeout must be reported as unscanned, not as read-error,
                // and the failure code must be OPERATION_TIMEOUT.
                True(!result.Timeline.Ranges.Any(range => range.Kind == "read-error"));
                Equal("OPERATION_TIMEOUT", result.Details.ErrorCode);
            });
            Test("scan plan bounds long video resources and rejects invalid options", () => {
                // A one-day duration with 10-second windows would need 8640 windows. Staying
                // within 2048 forces wider windows, since 86400/2048 is about 42.2 seconds, while
                // the plan still ends at 86400 and is not Limited.
                var plan = DamageTimeline.Plan(new TimelineOptions { Mode = "full", WindowSeconds = 10 }, 86400);
                True(plan.Windows <= 2048); True(plan.WindowSeconds > 10); Equal(86400.0, plan.End); True(!plan.Limited);
                // An unbounded duration hits the 2048-window cap and is marked Limited. The end of
                // 614400 equals 2048 windows of 300 seconds, and 300 is also the largest accepted
                // window, since 301 is rejected below.
                var capped = DamageTimeline.Plan(new TimelineOptions { Mode = "full" }, double.MaxValue);
                True(capped.Limited); Equal(2048, capped.Windows); Equal(614400, capped.End);
                // Each of these is expected to raise ArgumentException: an unknown mode, a NaN
                // start, an infinite duration, a window above 300 seconds, and a negative range
                // start.
                var invalid = new[] { new TimelineOptions { Mode = "wrong" }, new TimelineOptions { StartSeconds = double.NaN },
                    new TimelineOptions { DurationSeconds = double.PositiveInfinity }, new TimelineOptions { WindowSeconds = 301 },
                    new TimelineOptions { Mode="range", StartSeconds=-1 } };
                foreach (var options in invalid)
                    Throws<ArgumentException>(() => DamageTimeline.Plan(options, 130));
                Throws<ArgumentException>(() => DamageTimeline.Plan(null, 130));
            });
            Test("selected export preserves audio verifies output and uses unique names", () => {
                var withAudio = Path.Combine(root, "timeline-audio.mp4");
                // Adds a 440 Hz AAC track to the long video, copying the video stream unchanged,
                // so the test can check that the export keeps audio.
                Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-i", longFile, "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=16000", "-t", "130", "-c:v", "copy", "-c:a", "aac", withAudio }, 20, CancellationToken.None).ExitCode);
                var hash = Hash(withAudio);
                var source = Request(withAudio); source.Tools = tools; source.Operation = "timeline-export"; source.ExtractStartSeconds = 125; source.ExtractDurationSeconds = 3;
                var result = RepairEngine.Execute(source);
                // A 3-second export from 125s should come back verified with a duration between
                // 2.9 and 3.2 seconds, and in the Partial state.
                True(result.Verified); True(result.DurationSeconds >= 2.9 && result.DurationSeconds <= 3.2);
                Equal(RecoveryState.Partial, result.State);
                var probe = ProcessRunner.Run(tools.FfprobePath, new[] { "-v", "error", "-show_entries", "stream=codec_type", "-of", "compact", result.OutputPath }, 10, CancellationToken.None);
                True(probe.Output.Contains("codec_type=audio")); True(probe.Output.Contains("codec_type=video"));
                var exportedHash = Hash(result.OutputPath);
                // Running the same export again must write to a new path and leave the first
                // exported file byte-for-byte unchanged.
                var second = RepairEngine.Execute(source);
                True(second.Verified && second.OutputPath != result.OutputPath); Equal(exportedHash, Hash(result.OutputPath));
                Equal(hash, Hash(withAudio));
                source.CancellationFile = Path.Combine(root, "export-cancel.flag");
                // Cancelling during the validate stage must discard the new output, and neither
                // the earlier export nor the source may change.
                var cancelled = RepairEngine.Execute(source, update => { if (update.Stage == "validate") File.WriteAllText(source.CancellationFile, "cancel"); });
                Equal(RecoveryState.Cancelled, cancelled.State); Equal("", cancelled.OutputPath);
                Equal(exportedHash, Hash(result.OutputPath)); Equal(hash, Hash(withAudio));
                File.Delete(source.CancellationFile);
            });
            Test("nonzero container start maps selected range and exported content correctly", () => {
                var offset = Path.Combine(root, "timeline-offset.mp4");
                // Shifts every timestamp by 12 seconds, so the container starts at 12 and not at
                // 0.
                Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-i", longFile, "-c", "copy", "-output_ts_offset", "12", offset }, 20, CancellationToken.None).ExitCode);
                var request = Request(offset); request.Tools = tools; request.Operation = "timeline";
                request.Timeline = new TimelineOptions { Mode="range", StartSeconds=120, DurationSeconds=5 };
                var scan = RepairEngine.Execute(request);
                Equal(12, scan.Timeline.Origin);
                // A request for 120 seconds relative to the start maps to absolute times 132–137
                // once the origin of 12 is added.
                True(scan.Timeline.Ranges.Any(range => range.Kind == "readable-window" && range.Start == 132 && range.End == 137));
                request.Operation = "timeline-export"; request.ExtractStartSeconds = 120; request.ExtractDurationSeconds = 5;
                // The export uses the same relative start of 120 and must still verify, which
                // shows the offset is applied consistently.
                True(RepairEngine.Execute(request).Verified);
            });
            Test("long report preserves all bounded windows and sanitizes private control text", () => {
                var result = new RepairResult { InputPath = longFile, MediaType = "video" };
                // Builds a synthetic timeline with large values and a private StopReason so the
                // reports can be checked without running any tools.
                result.Timeline = new TimelineData { Duration = 110000, Origin = 100000, Mode = "full", Packets = 800000,
                    CompletedWindows = 400, PlannedWindows = 400, WindowScanFinished = true, StopReason = "private-secret-path" };
                // 400 ten-second windows starting at 100000, so the last one starts at 100000 +
                // 399 × 10 = 103990.
                for (int i = 0; i < 400; i++) result.Timeline.Ranges.Add(new TimelineRange { Kind = "readable-window", Start = 100000 + i * 10, End = 100010 + i * 10 });
                var report = RecoveryReports.Create(new[] { result });
                Equal(400, report.Items[0].Timeline.Ranges.Count); Equal(800000, report.Items[0].Timeline.Packets);
                Equal(103990.0, report.Items[0].Timeline.Ranges.Last().Start);
                var html = HtmlRecoveryReport.Render(new[] { result }, null, null);
                // The HTML must show completed/planned as 400/400 while leaving out both the input
                // path and the private StopReason text. The JSON report is checked for the same
                // omission.
                True(html.Contains("400/400")); True(!html.Contains(longFile) && !html.Contains("private-secret-path"));
                True(!Json.Serialize(report).Contains("private-secret-path"));
            });
        }
    }
}
