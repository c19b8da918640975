/*
 * Regression tests for the repair tool's queue persistence, single-frame video previews, anonymous
 * recovery reports and folder scanning, plus the small assertion helpers they share. Each suite
 * runner registers named cases through Test, which runs the delegate at once and counts a pass
 * only if it returns, so the first failed assertion stops the whole run. Cases write into the
 * shared root folder, and several later cases read files left by earlier ones: the preview cases
 * all use the video and frame folder created at the top of RunPreviewTests. The preview and
 * video-report cases call ffmpeg and ffprobe from a tool folder given by FIXER_VIDEO_TOOLS or a
 * default path under the repository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fixer.Core;

namespace Fixer.Tests
{
    internal static partial class Program
    {
        /// <summary>
        /// Queue cases cover snapshot round trips, per-entry run rules, duplicate paths, backup
        /// recovery and atomic replacement with its failure paths.
        /// </summary>
        static void RunQueueTests()
        {
            // The two entries cover different option groups: the pending one has reference, mode,
            // force, offset and timing options, and the active one has no-reference salvage
            // settings. Together they show that each entry keeps its own options through a save
            // and load.
            Test("queue restart keeps per-file options and pauses interrupted work", delegate
            {
                string file = Path.Combine(root, "queue-restart.json");
                QueueEntry pending = new QueueEntry
                {
                    InputPath = Path.Combine(root, "missing.jpg"),
                    ReferencePath = "reference.mov",
                    Mode = RepairMode.StructureOnly,
                    ForceRepair = true,
                    AudioOffsetSeconds = -0.5,
                    RebuildContinuousTiming = true
                };
                QueueEntry active = new QueueEntry
                {
                    InputPath = Path.Combine(root, "interrupted.mp4"),
                    SalvageWithoutReference = true,
                    NoReferenceFrameRate = 12
                };
                // Begin puts this entry in the running stage before the save, so the reload shows
                // what happens to work that was interrupted by a restart.
                active.Begin("repair");
                QueuePersistence.Save(file, new QueueSnapshot
                {
                    OutputDirectory = "输出",
                    DefaultMode = RepairMode.StructureOnly,
                    Items = { pending, active }
                });
                // Load reports through the out flag whether it had to fall back to the backup; a
                // good main file must leave it false.
                bool recovered;
                QueueSnapshot restored = QueuePersistence.Load(file, out recovered);
                True(!recovered);
                Equal("输出", restored.OutputDirectory);
                Equal(RepairMode.StructureOnly, restored.DefaultMode);
                Equal("reference.mov", restored.Items[0].ReferencePath);
                True(restored.Items[0].ForceRepair);
                Equal(-0.5, restored.Items[0].AudioOffsetSeconds);
                True(restored.Items[0].RebuildContinuousTiming);
                // The entry saved while running comes back paused, not running, so it does not
                // resume without the user.
                Equal(QueueStage.Paused, restored.Items[1].Stage);
                // A pending entry stays runnable after reload even when its input file does not
                // exist; whether the input exists is not checked here.
                True(restored.Items[0].ShouldRun("repair", false));
                True(restored.Items[1].SalvageWithoutReference);
                Equal(12d, restored.Items[1].NoReferenceFrameRate);
            });

            // Covers the ShouldRun rules. A verified success never runs again. A failure runs
            // again only when the second argument is true or after Retry. A cancel pauses the
            // entry and keeps it runnable.
            Test("queue completed files never rerun automatically and failure retry is selective", delegate
            {
                QueueEntry completed = new QueueEntry();
                completed.Begin("repair");
                completed.Finish(new RepairResult { State = RecoveryState.RecoveredReadable, Verified = true });
                True(!completed.ShouldRun("repair", false));
                True(!completed.ShouldRun("repair", true));
                QueueEntry failed = new QueueEntry();
                failed.Begin("repair");
                failed.Finish(new RepairResult { State = RecoveryState.Failed });
                // With the second argument false, a failed entry is skipped; with it true, it runs
                // again. Retry then makes it runnable in the normal pass too.
                True(!failed.ShouldRun("repair", false));
                True(failed.ShouldRun("repair", true));
                failed.Retry();
                True(failed.ShouldRun("repair", false));
                failed.Begin("repair");
                failed.Finish(new RepairResult { State = RecoveryState.Cancelled });
                // A cancelled run is treated as a pause, not a failure, so the entry is picked up
                // again automatically.
                Equal(QueueStage.Paused, failed.Stage);
                True(failed.ShouldRun("repair", false));
                // Attempts counts each Begin: one before the failure and one before the cancel
                // gives 2, and Retry does not add to it.
                Equal(2, failed.Attempts);
                QueueEntry diagnosed = new QueueEntry();
                diagnosed.Begin("diagnose");
                diagnosed.Finish(new RepairResult { State = RecoveryState.Partial });
                // A finished diagnose does not count as a repair, so the same entry still runs for
                // "repair" but not again for "diagnose".
                True(diagnosed.ShouldRun("repair", false));
                True(!diagnosed.ShouldRun("diagnose", false));
            });

            // The second entry differs from the first only in letter case. Restore must treat the
            // two as the same Windows path and keep one entry.
            Test("queue restore deduplicates Windows paths and keeps missing inputs", delegate
            {
                string file = Path.Combine(root, "queue-duplicates.json");
                string missing = Path.Combine(root, "Missing.JPG");
                QueuePersistence.Save(file, new QueueSnapshot
                {
                    Items =
                    {
                        new QueueEntry { InputPath = missing },
                        new QueueEntry { InputPath = missing.ToLowerInvariant() }
                    }
                });
                bool recovered;
                QueueSnapshot restored = QueuePersistence.Load(file, out recovered);
                Equal(1, restored.Items.Count);
                // The kept entry points at a file that does not exist, which shows that restore
                // does not drop missing inputs.
                True(!File.Exists(restored.Items[0].InputPath));
            });

            Test("queue corruption restores previous backup without overwriting it", delegate
            {
                string file = Path.Combine(root, "queue-backup.json");
                // Save rotates the previous complete snapshot before replacing it.
                QueuePersistence.Save(file, new QueueSnapshot { OutputDirectory = "first" });
                // After this second save, the backup should hold the "first" snapshot and the main
                // file "second".
                QueuePersistence.Save(file, new QueueSnapshot { OutputDirectory = "second" });
                // Makes the main file unreadable JSON so that Load must fall back.
                File.WriteAllText(file, "{broken");
                bool recovered;
                QueueSnapshot restored = QueuePersistence.Load(file, out recovered);
                True(recovered);
                Equal("first", restored.OutputDirectory);
                string backup = File.ReadAllText(file + ".bak");
                // Saving the recovered snapshot over a corrupt main file must not rotate that
                // corrupt content into the backup. The check after this compares the backup byte
                // for byte with the copy read before the save.
                QueuePersistence.Save(file, restored);
                Equal(backup, File.ReadAllText(file + ".bak"));
                // A main file of valid JSON that fails validation also falls back to the backup,
                // and saving over it keeps the backup.
                File.WriteAllText(file, "{\"Version\":2}");
                True(QueuePersistence.Load(file, out recovered).OutputDirectory == "first" && recovered);
                QueuePersistence.Save(file, restored);
                Equal(backup, File.ReadAllText(file + ".bak"));
                // With both the main file and the backup holding a JSON null, nothing can be
                // recovered, and Load must throw instead of returning an empty snapshot.
                File.WriteAllText(file, "null");
                File.WriteAllText(file + ".bak", "null");
                Throws<InvalidDataException>(delegate { bool recoveredUnused; QueuePersistence.Load(file, out recoveredUnused); });
            });

            // Covers two failed writes. A read lock on the target makes replacement fail with
            // IOException, and an oversized payload is refused before anything is written. In both
            // cases the old file must stay as it was.
            Test("queue failed atomic replacement preserves snapshot and cleans temp files", delegate
            {
                string folder = Path.Combine(root, "queue-atomic");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "queue.json");
                QueuePersistence.Save(file, new QueueSnapshot { OutputDirectory = "saved" });
                // The stream allows other readers but not writers, so the save cannot replace the
                // file while it is open; it is disposed as soon as the assertion finishes.
                using (FileStream locked = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    Throws<IOException>(delegate { QueuePersistence.Save(file, new QueueSnapshot { OutputDirectory = "new" }); });
                bool recoveredUnused;
                Equal("saved", QueuePersistence.Load(file, out recoveredUnused).OutputDirectory);
                // Only queue.json remains. No temporary file is left behind from the failed write,
                // and no backup exists, because the first save had nothing to rotate and the
                // second did not complete.
                Equal(1, Directory.GetFiles(folder).Length);
                string beforeOversize = File.ReadAllText(file);
                // The payload string is 5,242,880 characters (5 × 1024 × 1024), and the save must
                // reject it with InvalidOperationException.
                Throws<InvalidOperationException>(delegate { AtomicJson.Save(file, new { Text = new string('x', 5242880) }); });
                Equal(beforeOversize, File.ReadAllText(file));
            });

            // Unlike the test above, the lock here is released while the write is still in
            // progress. The write must wait or retry instead of failing at once.
            Test("atomic replacement tolerates a temporary file lock and retains previous backup", delegate
            {
                string folder = Path.Combine(root, "queue-transient-lock");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "queue.json");
                // A null backup path writes without making a backup, so the folder starts with one
                // file.
                AtomicJson.WriteText(file, "saved", null);
                FileStream locked = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                // A background task holds the read lock for about 150 ms and then disposes the
                // stream, so the lock ends partway through WriteText.
                Task release = Task.Run(delegate { Thread.Sleep(150); locked.Dispose(); });
                // The finally block waits for the release task, so the stream is disposed and the
                // task observed even when WriteText throws.
                try { AtomicJson.WriteText(file, "new", file + ".bak"); }
                finally { release.GetAwaiter().GetResult(); }
                Equal("new", File.ReadAllText(file));
                Equal("saved", File.ReadAllText(file + ".bak"));
                // Exactly two files: the new main file and a backup holding the previous "saved"
                // text, with no temporary file left.
                Equal(2, Directory.GetFiles(folder).Length);
            });
        }

        /// <summary>
        /// Preview cases run ffmpeg to build their own sample video, then check frame capture,
        /// metadata probing and rejected requests against it.
        /// </summary>
        static void RunPreviewTests()
        {
            // Walks five directory levels up from the test binary's folder to get the repository
            // root, which is used only for the default tool folder.
            string repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
            string toolDirectory = Environment.GetEnvironmentVariable("FIXER_VIDEO_TOOLS") ?? Path.Combine(repository, ".runtime", "media-tools");
            ToolSettings tools = new ToolSettings
            {
                FfmpegPath = Path.Combine(toolDirectory, "ffmpeg.exe"),
                FfprobePath = Path.Combine(toolDirectory, "ffprobe.exe")
            };
            string video = Path.Combine(root, "preview.mp4");
            string frames = Path.Combine(root, "frames");
            // Makes a 2-second synthetic 160×96 clip at 12 frames per second (24 frames) encoded
            // as MPEG-4. A nonzero exit code fails here, before any preview case is registered.
            Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=160x96:rate=12", "-t", "2", "-c:v", "mpeg4", video }, 20, CancellationToken.None).ExitCode);
            Test("video metadata and three different positions preserve original bytes", delegate
            {
                // Hashing the source before and after capture shows that reading frames never
                // changes the video's bytes.
                string before = Hash(video);
                PreviewMetadata metadata = MediaPreview.InspectVideo(video, tools);
                Equal(160, metadata.Width);
                Equal(96, metadata.Height);
                True(Math.Abs(metadata.DurationSeconds - 2d) < 0.1);
                // Reads one frame for each position that Positions gives for the probed duration;
                // each call writes its image into the frames folder.
                PreviewFrame[] captured = MediaPreview.Positions(metadata.DurationSeconds).Select(delegate(double position) { return MediaPreview.ReadVideoFrame(video, position, frames, tools, CancellationToken.None, 15); }).ToArray();
                True(captured.All(frame => frame.Readable && File.Exists(frame.File)));
                // Three distinct image hashes show that the positions fall on different parts of
                // the clip and not on one repeated frame.
                Equal(3, captured.Select(frame => Hash(frame.File)).Distinct().Count());
                Equal(before, Hash(video));
                True(captured.All(frame => frame.Message.Contains("单帧")));
            });
            Test("unreadable position has explicit failure and no leftover frame", delegate
            {
                // Records the number of files already in the frames folder, so the case can show
                // that failed reads add nothing.
                int entries = Directory.GetFiles(frames).Length;
                // Position 60 s is far past the 2 s clip, so no frame can be decoded; the result
                // must report that with a message and not leave an empty image file.
                PreviewFrame high = MediaPreview.ReadVideoFrame(video, 60, frames, tools, CancellationToken.None, 15);
                True(!high.Readable);
                True(high.Message.Contains("未读取"));
                Equal(entries, Directory.GetFiles(frames).Length);
                PreviewFrame missing = MediaPreview.ReadVideoFrame(video + ".missing", 0, frames, tools, CancellationToken.None, 15);
                True(!missing.Readable);
                True(missing.Message.Contains("不存在"));
                // An empty ToolSettings has no decoder paths, so even a valid position on an
                // existing file is not readable.
                True(!MediaPreview.ReadVideoFrame(video, 0, frames, new ToolSettings(), CancellationToken.None, 15).Readable);
                Equal(entries, Directory.GetFiles(frames).Length);
            });
            Test("unknown duration is not replaced with a fabricated timeline", delegate
            {
                // A duration of zero or NaN gives a single position and not an evenly spaced
                // timeline over a length the code does not know.
                Equal(1, MediaPreview.Positions(0).Length);
                Equal(1, MediaPreview.Positions(double.NaN).Length);
                // Without a probe tool, metadata keeps a duration of 0 and a non-empty message
                // explaining why.
                PreviewMetadata missingDecoder = MediaPreview.InspectVideo(video, new ToolSettings());
                Equal(0.0, missingDecoder.DurationSeconds);
                True(missingDecoder.Message.Length > 0);
                string broken = Path.Combine(root, "preview-broken.mp4");
                // A copy of the sample is rewritten through RemoveMoov; ffprobe must then give no
                // duration, and the message must say the length is unknown.
                File.WriteAllBytes(broken, RemoveMoov(File.ReadAllBytes(video)));
                PreviewMetadata unknown = MediaPreview.InspectVideo(broken, tools);
                Equal(0.0, unknown.DurationSeconds);
                True(unknown.Message.Contains("未知"));
            });
            Test("preview cancellation and invalid positions cannot write frames", delegate
            {
                int entries = Directory.GetFiles(frames).Length;
                using (CancellationTokenSource cancel = new CancellationTokenSource())
                {
                    // The token is cancelled before the call, so ReadVideoFrame must throw
                    // OperationCanceledException without starting any work.
                    cancel.Cancel();
                    Throws<OperationCanceledException>(delegate { MediaPreview.ReadVideoFrame(video, 0, frames, tools, cancel.Token, 15); });
                }
                // NaN and negative positions are argument errors, and, as the count check below
                // shows, they leave no file in the frames folder.
                Throws<ArgumentOutOfRangeException>(delegate { MediaPreview.ReadVideoFrame(video, double.NaN, frames, tools, CancellationToken.None, 15); });
                Throws<ArgumentOutOfRangeException>(delegate { MediaPreview.ReadVideoFrame(video, -1, frames, tools, CancellationToken.None, 15); });
                Equal(entries, Directory.GetFiles(frames).Length);
            });
        }

        /// <summary>
        /// Report cases check error codes, which recovery steps and tools a report records,
        /// verification scope, privacy filtering, atomic saving and clamping of invalid numbers.
        /// </summary>
        static void RunReportTests()
        {
            Test("missing input and invalid request have stable actionable report codes", delegate
            {
                // A missing input gives a stable code and non-empty advice. The result is not
                // verified, and the report marks its verification scope "not-verified".
                RepairResult missing = RepairEngine.Execute(Request(Path.Combine(root, "not-present.jpg")), null);
                Equal("INPUT_NOT_FOUND", missing.Details.ErrorCode);
                True(missing.Details.Advice.Length > 0);
                True(!missing.Verified);
                Equal("not-verified", RecoveryReports.Create(new[] { missing }).Items[0].VerificationScope);
                RepairRequest invalid = Request(Path.Combine(root, "sample.jpg"));
                // A timeout of zero makes the request invalid; Execute returns REQUEST_INVALID
                // instead of throwing.
                invalid.TimeoutSeconds = 0;
                Equal("REQUEST_INVALID", RepairEngine.Execute(invalid, null).Details.ErrorCode);
                // Complete with a null first argument and an empty string still maps a cancelled
                // result to CHECK_CANCELLED.
                Equal("CHECK_CANCELLED", ReportDetails.Complete(null, new RepairResult { State = RecoveryState.Cancelled }, "").Details.ErrorCode);
            });

            Test("detailed image report preserves state and records only reached stages", delegate
            {
                // Runs the lost-end.png fixture and checks that the report keeps the result's
                // state and verified flag, lists only the diagnose and validate steps that were
                // reached, and lists no external tools.
                RepairResult result = RepairEngine.Execute(Request(Path.Combine(root, "lost-end.png")), null);
                ReportItem item = RecoveryReports.Create(new[] { result }).Items.Single();
                Equal(result.State, item.State);
                Equal(result.Verified, item.Verified);
                Equal("image-read", item.VerificationScope);
                Equal("output", item.VerificationTarget);
                True(item.Steps.Any(step => step.Code == "diagnose"));
                True(item.Steps.Any(step => step.Code == "validate"));
                // Completeness stays "unknown" when the repair cannot measure how much of the
                // image was recovered.
                Equal("unknown", item.Completeness);
                Equal(result.Diagnosis.Findings.Count, item.Findings.Count);
                Equal(0, item.Tools.Count);
            });

            // Tests that the report records the tools really used: their versions and SHA-256
            // hashes, and a full decode of the output.
            Test("video report captures actual tool versions hashes and full decode verification", delegate
            {
                string repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
                string toolDirectory = Environment.GetEnvironmentVariable("FIXER_VIDEO_TOOLS") ?? Path.Combine(repository, ".runtime", "media-tools");
                RepairRequest request = Request(Path.Combine(root, "正常 视频.mp4"));
                // untrunc is configured as well, but the assertion at the end expects it missing
                // from the report, because a remux does not call it. Only tools that were run are
                // reported.
                request.Tools = new ToolSettings { FfmpegPath = Path.Combine(toolDirectory, "ffmpeg.exe"), FfprobePath = Path.Combine(toolDirectory, "ffprobe.exe"), UntruncPath = Path.Combine(toolDirectory, "untrunc.exe") };
                // ForceRepair makes the engine repair a video that is already healthy, so the
                // remux path runs.
                request.ForceRepair = true;
                RepairResult result = RepairEngine.Execute(request, null);
                True(result.Verified);
                ReportItem item = RecoveryReports.Create(new[] { result }).Items.Single();
                Equal("video-full-decode", item.VerificationScope);
                Equal("output", item.VerificationTarget);
                True(item.Steps.Any(step => step.Code == "remux"));
                Equal("视频重封装", item.RecoveryMethod);
                Equal("repair", item.Operation);
                Equal("balanced", item.Strategy);
                foreach (string name in new[] { "ffmpeg", "ffprobe" })
                {
                    ReportedTool reported = item.Tools.Single(value => value.Name == name);
                    True(reported.Version != "unknown");
                    // Hash returns Base64, but the report stores lowercase hex. The digest is
                    // converted, so bytes 0xAB 0x01 become "AB-01", then "ab01", before the
                    // comparison.
                    Equal(BitConverter.ToString(Convert.FromBase64String(Hash(Path.Combine(toolDirectory, name + ".exe")))).Replace("-", "").ToLowerInvariant(), reported.Sha256);
                }
                True(!item.Tools.Any(tool => tool.Name == "untrunc"));
            });

            // Every free-text field, path and nested value is filled with one marker string, and
            // the serialized report must contain none of it.
            Test("privacy report excludes secrets in paths names raw diagnostics and nested fields", delegate
            {
                RepairResult result = new RepairResult
                {
                    InputPath = "C:\\Private User\\private-credential-73.jpg",
                    OutputPath = "\\\\server\\private\\private-credential-73",
                    PreviewPath = "D:\\private-credential-73",
                    Message = "private-credential-73",
                    Method = "private-credential-73",
                    MediaType = "private-credential-73",
                    State = RecoveryState.Failed
                };
                result.Warnings.Add("private-credential-73");
                result.Diagnosis = new DiagnosisInfo
                {
                    Format = "private-credential-73",
                    ChecksScope = "private-credential-73",
                    RecommendedStrategy = "private-credential-73",
                    Findings =
                    {
                        new DiagnosticFinding { Code = "FILE_EMPTY", Title = "private-credential-73", Evidence = "private-credential-73", SuggestedAction = "private-credential-73", Target = "private-credential-73", Severity = "private-credential-73", Certainty = "private-credential-73" },
                        new DiagnosticFinding { Code = "private-credential-73", Title = "private-credential-73" }
                    }
                };
                result.Details = new RecoveryDetails
                {
                    ErrorCode = "private-credential-73", Advice = "private-credential-73", Operation = "private-credential-73", Strategy = "private-credential-73",
                    VerificationScope = "private-credential-73", VerificationTarget = "private-credential-73", Completeness = "private-credential-73",
                    Steps = { new RecoveryStep { Code = "diagnose", Action = "private-credential-73" }, new RecoveryStep { Code = "private-credential-73", Action = "private-credential-73" } },
                    Tools = { new ReportedTool { Name = "ffmpeg", Version = "private-credential-73", Sha256 = "private-credential-73" }, new ReportedTool { Name = "private-credential-73", Version = "private-credential-73" } }
                };
                // The result is serialized before the report is made, so the last check can show
                // that Create does not change its input.
                string original = Json.Serialize(result);
                string serialized = Json.Serialize(RecoveryReports.Create(new[] { result }));
                True(!serialized.Contains("private-credential-73"));
                True(!serialized.Contains("Private User"));
                True(!serialized.Contains("server"));
                // Path property names must be absent as well, so the report has no fields that
                // carry paths.
                True(!serialized.Contains("InputPath"));
                True(!serialized.Contains("OutputPath"));
                True(!serialized.Contains("PreviewPath"));
                // The input is named by the placeholder "file-001" and not by its real name.
                True(serialized.Contains("file-001"));
                True(serialized.Contains("FILE_EMPTY"));
                Equal(original, Json.Serialize(result));
            });

            // Tests that an old result with no recorded details still gets a sensible report, and
            // that a save which fails under a file lock leaves the earlier report in place.
            Test("anonymous report writes atomically and old records retain unknown detail", delegate
            {
                string file = Path.Combine(root, "report-atomic.json");
                RepairResult old = new RepairResult { InputPath = @"C:\private\legacy.jpg", State = RecoveryState.Partial, Verified = true, MediaType = "image" };
                RecoveryReports.Save(file, new[] { old });
                RecoveryReport saved = Json.Deserialize<RecoveryReport>(File.ReadAllText(file));
                // A partial, verified result with no details gets the code PARTIAL_RECOVERY, an
                // empty step list and completeness "unknown", and no details are made up for it.
                Equal("PARTIAL_RECOVERY", saved.Items[0].ErrorCode);
                Equal(0, saved.Items[0].Steps.Count);
                Equal("unknown", saved.Items[0].Completeness);
                string before = File.ReadAllText(file);
                // A read-only lock with FileShare.Read blocks replacement; the save must fail with
                // IOException and leave the earlier report unchanged.
                using (FileStream locked = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    Throws<IOException>(delegate { RecoveryReports.Save(file, new[] { new RepairResult() }); });
                Equal(before, File.ReadAllText(file));
            });

            // The message is 5 MiB of text, the duration is NaN, the elapsed time is infinite and
            // the byte count is negative. The report must turn each bad number into 0.
            Test("privacy projection ignores oversized raw text and invalid resource numbers", delegate
            {
                RepairResult result = new RepairResult
                {
                    Message = new string('x', 1024 * 1024 * 5),
                    DurationSeconds = double.NaN,
                    Resources = new ResourceUsage { ElapsedSeconds = double.PositiveInfinity, InputBytes = -10 }
                };
                ReportItem item = RecoveryReports.Create(new[] { result }).Items.Single();
                Equal(0d, item.DurationSeconds);
                Equal(0d, item.Resources.ElapsedSeconds);
                Equal(0L, item.Resources.InputBytes);
                // An item under 10,000 serialized characters shows that the 5 MiB message is not
                // carried into the report.
                True(Json.Serialize(item).Length < 10000);
            });
        }

        /// <summary>
        /// Runs the other suites and then the folder-scan cases. The HEIF suite and the
        /// no-reference suite run only when external samples are present, and only the HEIF skip
        /// prints a notice.
        /// </summary>
        static void RunExpansionTests()
        {
            RunIntegrityTests();
            RunReferenceTests();
            RunEmbeddedPhotoTests();
            RunExtractionTests();
            RunAudioTests();
            if (!withoutExternalSamples) RunHeifTests();
            else Console.WriteLine("SKIP official HEIF fixture and derived HEVC tests; full acceptance requires prepared external samples.");
            RunRawTests();
            RunProgressiveTests();
            if (!withoutExternalSamples) RunNoReferenceTests();
            RunMetadataTests();
            RunWatchTests();
            // The layout has an empty JPG in a subfolder, a text file and a PNG inside an excluded
            // results folder. Only the JPG should be listed, which shows the folder exclusion and
            // the extension filter together.
            Test("folder scan skips outputs filters extensions and enforces bounds", delegate
            {
                string folder = Path.Combine(root, "scan");
                string nested = Path.Combine(folder, "nested"), results = Path.Combine(folder, "results");
                Directory.CreateDirectory(nested);
                Directory.CreateDirectory(results);
                File.WriteAllBytes(Path.Combine(nested, "坏图.JPG"), new byte[0]);
                File.WriteAllText(Path.Combine(folder, "note.txt"), "text");
                File.WriteAllBytes(Path.Combine(results, "result.png"), new byte[0]);
                ScanListing listing = FolderScan.List(folder, CancellationToken.None, new[] { results }, true, 10000);
                Equal(1, listing.Files.Count);
                // Relative gives the path under the scan folder, keeping the original case and
                // non-ASCII name.
                Equal(Path.Combine("nested", "坏图.JPG"), FolderScan.Relative(folder, listing.Files[0]));
                File.WriteAllText(Path.Combine(nested, "video.mp4"), "broken");
                // With a second media file present, a limit of 1 cannot hold the listing, so it is
                // marked Limited.
                True(FolderScan.List(folder, CancellationToken.None, new[] { results }, true, 1).Limited);
                using (CancellationTokenSource cancel = new CancellationTokenSource())
                {
                    cancel.Cancel();
                    Throws<OperationCanceledException>(delegate { FolderScan.List(folder, cancel.Token, null, true, 10000); });
                }
                // root is the parent of the scan folder, so it has no path relative to that
                // folder, and Relative throws.
                Throws<ArgumentException>(delegate { FolderScan.Relative(folder, root); });
            });

            // A valid 16×16 PNG and an empty JPG are run in diagnose mode. They must give one
            // Healthy and one Failed state.
            Test("folder diagnoses mixed healthy and empty images without creating repair outputs", delegate
            {
                string folder = Path.Combine(root, "scan-mixed");
                Directory.CreateDirectory(folder);
                using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(16, 16))
                    image.Save(Path.Combine(folder, "normal.png"), System.Drawing.Imaging.ImageFormat.Png);
                File.WriteAllBytes(Path.Combine(folder, "empty.jpg"), new byte[0]);
                RecoveryState[] states = FolderScan.List(folder, CancellationToken.None, null, true, 10000).Files.Select(file => RepairEngine.Execute(new RepairRequest { InputPath = file, OutputDirectory = Path.Combine(root, "scan-out"), Operation = "diagnose" }, null).State).ToArray();
                True(states.Contains(RecoveryState.Healthy));
                True(states.Contains(RecoveryState.Failed));
                // Diagnose must not write outputs: the output folder either does not exist or is
                // empty.
                True(!Directory.Exists(Path.Combine(root, "scan-out")) || Directory.GetFiles(Path.Combine(root, "scan-out")).Length == 0);
            });
        }

        /// <summary>
        /// Runs a case at once. An exception from an assertion goes to the caller, so passed goes
        /// up and PASS is printed only when the delegate returns.
        /// </summary>
        static void Test(string name, Action action)
        {
            action();
            passed++;
            Console.WriteLine("PASS " + name);
        }

        /// <summary>
        /// Throws a plain exception with no details, so a failed check is told apart only by the
        /// test name that was not printed.
        /// </summary>
        static void True(bool condition)
        {
            if (!condition) throw new Exception("Assertion failed");
        }

        /// <summary>
        /// Compares with object.Equals, so values of different types (an int against a long, for
        /// example) are unequal even when their numbers match; the message shows both values.
        /// </summary>
        static void Equal<T>(T expected, T actual)
        {
            if (!object.Equals(expected, actual)) throw new Exception("Expected " + expected + ", actual " + actual);
        }
    }
}
