/*
 * Test routines for three areas of the repair engine: timeline checkpoints that let a packet scan
 * resume by window, time positions shared between two compared videos, and rebuilding one file
 * from several damaged copies. Each runner makes its fixtures under root, either with ffmpeg or
 * from PNG or JPEG bytes built in code. It creates each RepairRequest through a local factory,
 * runs RepairEngine.Execute, and checks the resulting state, the output hashes, and that the input
 * files were left as they were. The checkpoint tests share one checkpoint file written by the
 * first test, so they rely on running in the order they are declared.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Fixer.Core;

namespace Fixer.Tests
{
    internal static partial class Program
    {
        /// <summary>
        /// The fixture is 35 seconds at 1 frame per second with 10-second windows, so the scan has
        /// four windows (0–10, 10–20, 20–30 and 30–35). The counts of 2 and 4 asserted below come
        /// from this split.
        /// </summary>
        private static void RunCheckpointTests()
        {
            var tools = TestTools();
            string video = Path.Combine(root, "checkpoint.mp4");
            string store = Path.Combine(root, "checkpoints");
            Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=64x64:rate=1", "-t", "35", "-c:v", "mpeg4", video }, 20, CancellationToken.None).ExitCode);
            // The source hash is taken before any scan runs, so later asserts can show that
            // scanning, resuming and rejecting a checkpoint never change the video.
            string original = Hash(video);
            // The factory returns a new request with a new TimelineOptions on each call, so a test
            // that changes WindowSeconds or ResumeTimeline affects only its own request.
            Func<RepairRequest> create = () =>
            {
                var request = Request(video);
                request.Operation = "timeline";
                request.Tools = tools;
                request.Timeline = new TimelineOptions { Mode = "full", WindowSeconds = 10 };
                request.TimelineStore = store;
                return request;
            };
            // Tests read and edit this file directly to check what the engine saved or refused to
            // overwrite.
            string checkpoint = TimelineCheckpoints.PathFor(store, video);

            Test("persistent checkpoint resumes only unfinished windows and equals full scan", () =>
            {
                var first = create();
                first.CancellationFile = Path.Combine(root, "checkpoint-cancel.flag");
                // The callback creates the cancellation file when the progress message for window
                // 3 appears. Windows 1 and 2 are therefore finished and recorded before the engine
                // sees the flag.
                var interrupt = RepairEngine.Execute(first, progress =>
                {
                    if (progress.Message.StartsWith("读取窗口 3/")) File.WriteAllText(first.CancellationFile, "cancel");
                });
                Equal(RecoveryState.Cancelled, interrupt.State);
                Equal(2, interrupt.Timeline.CompletedWindows);
                Equal(2, TimelineCheckpoints.Read(checkpoint).Windows.Count);
                // The flag must be removed, or the resumed run below would be cancelled too.
                File.Delete(first.CancellationFile);
                var resumedRequest = create();
                resumedRequest.ResumeTimeline = true;
                var reads = new System.Collections.Generic.List<string>();
                // Only progress messages for window reads are collected, so the asserts below
                // count how many windows were actually read again.
                var resumed = RepairEngine.Execute(resumedRequest, progress => { if (progress.Message.StartsWith("读取窗口 ")) reads.Add(progress.Message); });
                Equal(2, resumed.Timeline.ResumedWindows);
                // Two reads that start at window 3 show that windows 1 and 2 came from the
                // checkpoint and windows 3 and 4 were scanned.
                Equal(2, reads.Count);
                True(reads[0].StartsWith("读取窗口 3/"));
                True(resumed.Timeline.PacketScanFinished);
                var report = RecoveryReports.Create(new[] { resumed });
                Equal(2, report.Items[0].Timeline.ResumedWindows);
                // The serialized report must not contain the checkpoint store path.
                True(!Json.Serialize(report).Contains(store));
                var disabled = create();
                // An empty store runs without a checkpoint. Its ranges and packet count must equal
                // the resumed run, showing that resuming gives the same result as a full scan.
                disabled.TimelineStore = "";
                var sameResult = RepairEngine.Execute(disabled);
                Equal(Json.Serialize(sameResult.Timeline.Ranges), Json.Serialize(resumed.Timeline.Ranges));
                Equal(sameResult.Timeline.Packets, resumed.Timeline.Packets);
                Equal(original, Hash(video));
                // Rerunning the same resume request finds all four windows saved, so every window
                // is resumed and none is read.
                var reuse = RepairEngine.Execute(resumedRequest);
                Equal(4, reuse.Timeline.ResumedWindows);
                True(reuse.Timeline.WindowScanFinished);
            });

            // Flipping the lowest bit of the last byte and putting back the old write time keeps
            // both length and timestamp the same. Only a content check can catch the change, and
            // the saved checkpoint text must stay exactly as it was.
            Test("checkpoint rejects source changes even with identical length and timestamp", () =>
            {
                byte[] before = File.ReadAllBytes(video);
                var previousTime = File.GetLastWriteTimeUtc(video);
                string saved = File.ReadAllText(checkpoint);
                try
                {
                    byte[] changed = (byte[])before.Clone();
                    changed[changed.Length - 1] ^= 1;
                    File.WriteAllBytes(video, changed);
                    File.SetLastWriteTimeUtc(video, previousTime);
                    var changedSource = create();
                    changedSource.ResumeTimeline = true;
                    var result = RepairEngine.Execute(changedSource);
                    Equal(RecoveryState.Failed, result.State);
                    Equal(0, result.Timeline.CompletedWindows);
                    Equal(saved, File.ReadAllText(checkpoint));
                }
                finally { File.WriteAllBytes(video, before); File.SetLastWriteTimeUtc(video, previousTime); }
            });

            Test("checkpoint rejects changed settings or tools without overwriting saved work", () =>
            {
                string saved = File.ReadAllText(checkpoint);
                var changedSetting = create();
                changedSetting.ResumeTimeline = true;
                // A window size of 30 instead of 10 changes the window layout, so the saved
                // windows must not be reused.
                changedSetting.Timeline.WindowSeconds = 30;
                Equal(RecoveryState.Failed, RepairEngine.Execute(changedSetting).State);
                Equal(saved, File.ReadAllText(checkpoint));
                var changedTools = create();
                changedTools.ResumeTimeline = true;
                // Setting the ffmpeg path to the ffprobe binary is a tool change; it must also
                // fail without rewriting the checkpoint.
                changedTools.Tools = new ToolSettings { FfmpegPath = tools.FfprobePath, FfprobePath = tools.FfprobePath };
                Equal(RecoveryState.Failed, RepairEngine.Execute(changedTools).State);
                Equal(saved, File.ReadAllText(checkpoint));
            });

            Test("checkpoint rejects damaged geometry and corrupt JSON while preserving evidence", () =>
            {
                string saved = File.ReadAllText(checkpoint);
                var request = create();
                request.ResumeTimeline = true;
                try
                {
                    var document = TimelineCheckpoints.Read(checkpoint);
                    // A first window that starts at 8 no longer fits the 10-second grid. The run
                    // must fail and leave the edited value on disk as evidence rather than repair
                    // it.
                    document.Windows[0].Start = 8;
                    AtomicJson.Save(checkpoint, document);
                    Equal(RecoveryState.Failed, RepairEngine.Execute(request).State);
                    Equal(8d, TimelineCheckpoints.Read(checkpoint).Windows[0].Start.Value);
                    // Text that is not valid JSON must also fail, and it is kept byte for byte.
                    File.WriteAllText(checkpoint, "{broken");
                    Equal(RecoveryState.Failed, RepairEngine.Execute(request).State);
                    Equal("{broken", File.ReadAllText(checkpoint));
                }
                finally { AtomicJson.WriteText(checkpoint, saved); }
            });

            Test("checkpoint excludes concurrent writers and cancellation keeps last atomic record", () =>
            {
                string saved = File.ReadAllText(checkpoint);
                var request = create();
                request.ResumeTimeline = true;
                // FileMode.Open needs the lock file to exist already. Holding it with
                // FileShare.None makes the engine's own lock attempt fail, so the run must fail
                // and leave the checkpoint unchanged.
                using (var writerLock = new FileStream(checkpoint + ".lock", FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    Equal(RecoveryState.Failed, RepairEngine.Execute(request).State);
                Equal(saved, File.ReadAllText(checkpoint));
                request.CancellationFile = Path.Combine(root, "hash-cancel.flag");
                // The flag is written on the first progress report of any kind, so cancellation
                // arrives as early as possible. The checkpoint and the source must both stay as
                // they were.
                var cancelled = RepairEngine.Execute(request, progress => File.WriteAllText(request.CancellationFile, "cancel"));
                Equal(RecoveryState.Cancelled, cancelled.State);
                Equal(saved, File.ReadAllText(checkpoint));
                Equal(original, Hash(video));
            });
        }

        private static void RunComparisonTests()
        {
            // The expected values show the rule: the position is the requested time plus the
            // offset, or null when it lands below zero or at or after the third argument. With a
            // third argument of 0, 10 is still returned. Time must be a finite value between 0 and
            // 86400, and an offset of 601 is rejected.
            Test("comparison shared time respects unequal ranges and explicit offsets", () =>
            {
                Equal<double?>(1, ComparisonTime.Position(1, 0, 3));
                Equal<double?>(1.5, ComparisonTime.Position(1, .5, 2));
                Equal<double?>(null, ComparisonTime.Position(2, 0, 2));
                Equal<double?>(null, ComparisonTime.Position(0, -.5, 2));
                Equal<double?>(10, ComparisonTime.Position(10, 0, 0));
                foreach (double invalid in new[] { double.NaN, double.PositiveInfinity, -1, 86401 })
                    Throws<ArgumentException>(() => ComparisonTime.Position(invalid, 0, 3));
                Throws<ArgumentException>(() => ComparisonTime.Position(1, 601, 3));
            });
            Test("comparison two actual positions preserve originals and one side may fail", () =>
            {
                var tools = TestTools();
                string original1 = Path.Combine(root, "comparison.mp4");
                string original2 = Path.Combine(root, "comparison-copy.mp4");
                string frames = Path.Combine(root, "comparison-frames");
                // A 2-second, 8 fps clip is copied byte for byte, so frames read from both files
                // at the same position should be identical.
                Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=96x64:rate=8", "-t", "2", "-c:v", "mpeg4", original1 }, 20, CancellationToken.None).ExitCode);
                File.Copy(original1, original2);
                string originalHash = Hash(original1);
                foreach (double requested in new[] { 0, .5, 1.5 })
                {
                    // Every requested time is below 2 with offset 0, so Position never returns
                    // null here and .Value is safe.
                    var first = MediaPreview.ReadVideoFrame(original1, ComparisonTime.Position(requested, 0, 2).Value, frames, tools, CancellationToken.None, 15);
                    var second = MediaPreview.ReadVideoFrame(original2, ComparisonTime.Position(requested, 0, 2).Value, frames, tools, CancellationToken.None, 15);
                    True(first.Readable && second.Readable);
                    Equal(Hash(first.File), Hash(second.File));
                }
                // A missing file gives an unreadable result rather than an exception.
                True(!MediaPreview.ReadVideoFrame(Path.Combine(root, "missing.mp4"), .5, frames, tools, CancellationToken.None, 15).Readable);
                Equal(originalHash, Hash(original1));
                Equal(originalHash, Hash(original2));
                // A token that is already cancelled must make ReadVideoFrame throw before it
                // returns a frame.
                using (var cancel = new CancellationTokenSource())
                {
                    cancel.Cancel();
                    Throws<OperationCanceledException>(() => MediaPreview.ReadVideoFrame(original1, 0, frames, tools, cancel.Token, 15));
                }
            });
        }

        /// <summary>
        /// The first eight bytes are the standard PNG signature. The image data is split into two
        /// IDAT chunks so that each half can be damaged on its own. MakeCopyCases relies on there
        /// being at least two IDAT chunks.
        /// </summary>
        private static byte[] CopyPng()
        {
            using (var stream = new MemoryStream())
            {
                stream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                WriteChunk(stream, "IHDR", PngHeader(16, 16, 8, false));
                byte[] raster = PngRaster(16, 16, 8, false, true);
                int half = raster.Length / 2;
                WriteChunk(stream, "IDAT", raster.Take(half).ToArray());
                WriteChunk(stream, "IDAT", raster.Skip(half).ToArray());
                WriteChunk(stream, "IEND", new byte[0]);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Makes two copies that are each damaged in a different IDAT chunk. Copy A flips one bit
        /// in the fourth data byte of the first chunk, and copy B does the same in the second
        /// chunk. For each chunk, one copy still holds the original bytes. The SHA-256 of the
        /// original is saved so recovery can be checked against it.
        /// </summary>
        private static void MakeCopyCases(string directory)
        {
            Directory.CreateDirectory(directory);
            byte[] png = CopyPng();
            string original = Path.Combine(directory, "original.png");
            File.WriteAllBytes(original, png);
            var idatData = new System.Collections.Generic.List<int>();
            // Chunks start after the 8-byte signature. Each chunk adds 12 bytes around its data: a
            // 4-byte length, a 4-byte type and a 4-byte CRC. The loop stops when a full chunk
            // frame no longer fits.
            int offset = 8;
            while (offset + 12 <= png.Length)
            {
                // The PNG length field is big-endian, so the four bytes are combined from most
                // significant to least.
                int length = png[offset] << 24 | png[offset + 1] << 16 | png[offset + 2] << 8 | png[offset + 3];
                // Data begins 8 bytes into the chunk, after the length and type fields.
                if (Encoding.ASCII.GetString(png, offset + 4, 4) == "IDAT") idatData.Add(offset + 8);
                offset += length + 12;
            }
            byte[] copyA = (byte[])png.Clone();
            byte[] copyB = (byte[])png.Clone();
            copyA[idatData[0] + 3] ^= 1;
            copyB[idatData[1] + 3] ^= 1;
            File.WriteAllBytes(Path.Combine(directory, "copy-a.png"), copyA);
            File.WriteAllBytes(Path.Combine(directory, "copy-b.png"), copyB);
            File.WriteAllText(Path.Combine(directory, "original.sha256"), FileIntegrity.Hash(original, CancellationToken.None).Sha256);
        }

        private static void RunCopyRecoveryTests()
        {
            string cases = Path.Combine(root, "copies");
            MakeCopyCases(cases);
            var tools = TestTools();
            Func<RepairRequest> create = () =>
            {
                var request = Request(Path.Combine(cases, "copy-a.png"));
                request.Tools = tools;
                request.Operation = "copy-recover";
                // The input file is also the first entry in Copies, so recovery compares copy A
                // with copy B.
                request.Copies = new System.Collections.Generic.List<string> { request.InputPath, Path.Combine(cases, "copy-b.png") };
                request.SameSourceConfirmed = true;
                return request;
            };
            // These hashes are taken before any test runs; the cancellation test checks the inputs
            // against them at the end.
            string[] originals = create().Copies.Select(Hash).ToArray();

            Test("complementary PNG blocks reconstruct original bytes with source provenance", () =>
            {
                var request = create();
                request.ExpectedOriginalSha256 = File.ReadAllText(Path.Combine(cases, "original.sha256"));
                var result = RepairEngine.Execute(request);
                if (!result.Verified) throw new Exception(result.Message);
                Equal(Hash(Path.Combine(cases, "original.png")), Hash(result.OutputPath));
                True(result.CopyRecovery.ExpectedHashMatched);
                // Each copy has one flipped byte at a different position, so exactly two positions
                // differ.
                Equal(2L, result.CopyRecovery.DifferentBytes);
                // Every output byte must come from exactly one source, and both sources must
                // contribute. The recorded ranges must also cover the whole output.
                Equal(result.OutputBytes, result.CopyRecovery.Sources.Sum(source => source.SelectedBytes));
                True(result.CopyRecovery.Sources.All(source => source.SelectedBytes > 0));
                Equal(result.OutputBytes, result.CopyRecovery.Ranges.Sum(range => range.Length));
                Equal(2, RecoveryReports.Create(new[] { result }).Items[0].CopyRecovery.Sources.Count);
                string html = HtmlRecoveryReport.Render(new[] { result });
                // The HTML names the png-crc evidence but must not show the local cases directory.
                True(html.Contains("png-crc") && !html.Contains(cases));
                Equal(originals[0], Hash(request.InputPath));
                Equal(originals[1], Hash(request.Copies[1]));
            });

            Test("read-only comparison needs no assertion and publishes no output", () =>
            {
                var request = create();
                request.Operation = "copy-compare";
                // Comparing without confirming that the copies share one source is allowed, but it
                // produces no output. Changing to recovery with the flag still false must fail.
                request.SameSourceConfirmed = false;
                var result = RepairEngine.Execute(request);
                True(result.CopyRecovery.Compared);
                Equal(2L, result.CopyRecovery.DifferentBytes);
                True(!result.Verified);
                Equal("", result.OutputPath);
                request.Operation = "copy-recover";
                Equal(RecoveryState.Failed, RepairEngine.Execute(request).State);
            });

            Test("CRC-valid conflicting PNG metadata is never guessed", () =>
            {
                byte[] png = CopyPng();
                string a = Path.Combine(cases, "conflict-a.png"), b = Path.Combine(cases, "conflict-b.png");
                for (int i = 0; i < 2; i++)
                {
                    using (var file = File.Create(i == 0 ? a : b))
                    {
                        // The last 12 bytes of the PNG are the empty IEND chunk. The extra chunk
                        // is written just before it, so both files stay complete and differ only
                        // in the last data byte of the added chunk.
                        file.Write(png, 0, png.Length - 12);
                        WriteChunk(file, "tEXt", new byte[] { 65, 0, (byte)(66 + i) });
                        file.Write(png, png.Length - 12, 12);
                    }
                }
                var request = create();
                request.Copies = new System.Collections.Generic.List<string> { a, b };
                request.InputPath = a;
                var result = RepairEngine.Execute(request);
                True(!result.Verified);
                // Two copies that differ at a byte with no way to choose between them must be
                // reported as a conflict, and nothing is published.
                True(result.CopyRecovery.ConflictingBytes > 0);
                Equal("", result.OutputPath);
            });

            Test("majority repairs three independently damaged video copies and preserves audio", () =>
            {
                string original = Path.Combine(cases, "video-original.mp4");
                Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=64x64:rate=4", "-f", "lavfi", "-i", "sine=sample_rate=16000", "-t", "2", "-c:v", "mpeg4", "-c:a", "aac", original }, 20, CancellationToken.None).ExitCode);
                byte[] bytes = File.ReadAllBytes(original);
                var request = create();
                request.Copies.Clear();
                for (int i = 0; i < 3; i++)
                {
                    byte[] damaged = (byte[])bytes.Clone();
                    // Damage falls at offsets 200, 250 and 300, one per copy. At each offset the
                    // other two copies still agree on the original byte, so a majority vote
                    // restores it and three positions are counted as different.
                    damaged[200 + i * 50] ^= 42;
                    string path = Path.Combine(cases, "vote-" + i + ".mp4");
                    File.WriteAllBytes(path, damaged);
                    request.Copies.Add(path);
                }
                request.InputPath = request.Copies[0];
                request.ExpectedOriginalSha256 = FileIntegrity.Hash(original, CancellationToken.None).Sha256;
                var inputs = request.Copies.Select(Hash).ToArray();
                var result = RepairEngine.Execute(request);
                True(result.Verified);
                Equal(Hash(original), Hash(result.OutputPath));
                Equal("majority", result.CopyRecovery.Method);
                Equal(3L, result.CopyRecovery.DifferentBytes);
                True(request.Copies.Select(Hash).SequenceEqual(inputs));
                // ffprobe must still list an audio stream in the rebuilt file.
                True(ProcessRunner.Run(tools.FfprobePath, new[] { "-v", "error", "-show_entries", "stream=codec_type", "-of", "compact", result.OutputPath }, 10, CancellationToken.None).Output.Contains("codec_type=audio"));
            });

            Test("majority JPEG reconstruction passes strict entropy decode and exact bytes", () =>
            {
                string original = Path.Combine(cases, "normal.jpg");
                using (var bitmap = new Bitmap(24, 24))
                {
                    for (int y = 0; y < 24; y++)
                        for (int x = 0; x < 24; x++) bitmap.SetPixel(x, y, Color.FromArgb(x * 10, y * 10, 100));
                    bitmap.Save(original, ImageFormat.Jpeg);
                }
                byte[] bytes = File.ReadAllBytes(original);
                var request = create();
                request.Copies.Clear();
                for (int i = 0; i < 3; i++)
                {
                    byte[] damaged = (byte[])bytes.Clone();
                    damaged[200 + i * 17] ^= 31;
                    string path = Path.Combine(cases, "jpeg-" + i + ".jpg");
                    File.WriteAllBytes(path, damaged);
                    request.Copies.Add(path);
                }
                request.InputPath = request.Copies[0];
                // No expected hash is set here, yet the result must still verify and match the
                // original exactly.
                var result = RepairEngine.Execute(request);
                if (!result.Verified) throw new Exception(result.Message);
                Equal(Hash(original), Hash(result.OutputPath));
            });

            Test("majority ties duplicate votes length mismatch and wrong baseline reject publication", () =>
            {
                var request = create();
                request.CopyMethod = "majority";
                request.Copies.Clear();
                byte[] png = CopyPng();
                for (int i = 0; i < 3; i++)
                {
                    byte[] changed = (byte[])png.Clone();
                    // The three copies hold 0, 1 and 2 at offset 50, so there is a three-way tie
                    // with no majority, which must be reported as a conflict.
                    changed[50] = (byte)i;
                    string path = Path.Combine(cases, "tie-" + i + ".png");
                    File.WriteAllBytes(path, changed);
                    request.Copies.Add(path);
                }
                request.InputPath = request.Copies[0];
                var tie = RepairEngine.Execute(request);
                True(!tie.Verified && tie.CopyRecovery.ConflictingBytes > 0);
                // After this copy two files are identical, so one vote would be counted twice; the
                // run must fail.
                File.Copy(request.Copies[1], request.Copies[2], true);
                Equal(RecoveryState.Failed, RepairEngine.Execute(request).State);
                request = create();
                string shortPath = Path.Combine(cases, "short.png");
                // A copy one byte shorter than the other makes the lengths differ, which must
                // fail.
                File.WriteAllBytes(shortPath, png.Take(png.Length - 1).ToArray());
                request.Copies[1] = shortPath;
                Equal(RecoveryState.Failed, RepairEngine.Execute(request).State);
                request = create();
                // When the rebuilt file does not match the expected hash, it must not verify and
                // nothing may be published.
                request.ExpectedOriginalSha256 = new string('0', 64);
                var mismatch = RepairEngine.Execute(request);
                True(!mismatch.Verified);
                Equal("", mismatch.OutputPath);
            });

            Test("cancellation removes private candidate and keeps all inputs and prior output", () =>
            {
                // A first verified run publishes output whose hash is kept, so the test can show
                // that a later cancelled run leaves it untouched.
                var published = RepairEngine.Execute(create());
                True(published.Verified);
                string output = Hash(published.OutputPath);
                var request = create();
                request.CancellationFile = Path.Combine(root, "copy-cancel.flag");
                // Cancelling at the validate stage happens after a candidate file exists. No
                // complement.png may be left anywhere under the output directory.
                var result = RepairEngine.Execute(request, progress => { if (progress.Stage == "validate") File.WriteAllText(request.CancellationFile, "cancel"); });
                Equal(RecoveryState.Cancelled, result.State);
                Equal("", result.OutputPath);
                Equal(output, Hash(published.OutputPath));
                True(request.Copies.Select(Hash).SequenceEqual(originals));
                True(!Directory.EnumerateFiles(request.OutputDirectory, "complement.png", SearchOption.AllDirectories).Any());
            });
        }

        private static void True(bool value, string message)
        {
            // Unlike the single-argument check, this overload carries a caller-supplied message in
            // the exception.
            if (!value) throw new InvalidOperationException(message);
        }

        private static ushort DngValue(int x, int y, int width, int height, int depth)
        {
            // max is the largest value for the bit depth; for depth 12 that is 4095.
            int max = (1 << depth) - 1;
            // Small images get a scattered value from x and y masked to depth bits. For example,
            // x=1, y=0 gives 8046, and 8046 & 4095 = 3950.
            if (width < 100) return unchecked((ushort)((127 + x * 7919 + y * 2593) & max));
            // Larger images start from a mostly horizontal gradient. At x=0, y=0 with depth 12 the
            // value is .08, which scales to 327.
            double value = .08 + .6 * x / width + .1 * y / height;
            // Pixels inside an ellipse centred at 57% of the width and 50% of the height are set
            // to a bright .9.
            if (Math.Pow((x - width * .57) / (width * .16), 2) + Math.Pow((y - height * .5) / (height * .27), 2) < 1) value = .9;
            // A band on the left, between 35% and 70% of the height, alternates .15 and .7 in
            // stripes 18 pixels wide. It overrides the ellipse where they overlap.
            if (x < width * .35 && y > height * .35 && y < height * .7) value = (x / 18 & 1) == 0 ? .15 : .7;
            return (ushort)Math.Min(max, (int)(max * value));
        }
    }
}
