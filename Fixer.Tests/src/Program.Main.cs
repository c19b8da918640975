/*
 * Main is the entry point of a test runner that can also act as its own child process. Flags that
 * make cases or run regression commands return before any test state is set up. Helper modes
 * (--echo, --sleep, --request, --spawn-child, --detach-child, --flood) give the process tests a
 * copy of this assembly to launch and watch. Every other run creates a unique temp root and runs
 * one named test group or the whole suite, then prints the shared passed count. The finally block
 * deletes the root. RunMediaTests builds a 64x48 JPEG and PNG under root, and several of its tests
 * reuse files that earlier tests wrote there, so their order matters.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Fixer.Core;

namespace Fixer.Tests;

internal static partial class Program {
    /// <summary>
    /// Flags are checked in order and the first match wins; each helper or generator mode returns
    /// before root is created. The exit code is 0 on every normal path, and 1 for --request or when
    /// a test group throws.
    /// </summary>
    private static int Main(string[] args) {
        // The flag is found anywhere in args, not only in first place, and is stored before
        // dispatch, so it also reaches the test groups and regression commands that read the
        // shared field.
        withoutExternalSamples = Array.IndexOf(args, "--without-external-samples") >= 0;
        // Each generator mode needs exactly two arguments, the flag and its target, and returns 0
        // without touching the temp root.
        if (args.Length == 2 && args[0] == "--make-png-cases") { MakePngCases(args[1]); return 0; }
        if (args.Length == 2 && args[0] == "--make-animation-cases") { MakeAnimatedCases(args[1]); return 0; }
        if (args.Length == 2 && args[0] == "--make-tiff-cases") { MakeTiffCases(args[1]); return 0; }
        if (args.Length == 2 && args[0] == "--make-assessment-cases") { MakeAssessmentCases(args[1]); return 0; }
        if (args.Length == 2 && args[0] == "--make-raw-cases") { MakeRawCases(args[1]); return 0; }
        if (args.Length == 2 && args[0] == "--make-report-cases") { MakeReportCases(args[1]); return 0; }
        if (args.Length == 2 && args[0] == "--make-copy-cases") { MakeCopyCases(args[1]); return 0; }
        if (args.Length == 2 && args[0] == "--make-jpeg-region-cases") { MakeJpegRegionCases(args[1]); return 0; }
        if (args.Length == 2 && args[0] == "--make-dng-cases") { MakeDngCases(args[1]); return 0; }
        if (args.Length == 2 && args[0] == "--make-heif-grid-cases") { MakeHeifGridCases(args[1]); return 0; }
        // These commands take a variable number of options, so the whole args array is passed on
        // and their return value becomes the exit code.
        if (args.Length >= 1 && (args[0] == "--real-cases" || args[0] == "--synthetic-cases"))
            return SampleRegression.Command(args);
        if (args.Length >= 1 && args[0] == "--make-damaged-cases")
            return SyntheticSamples.Command(args);
        if (args.Length >= 1 && args[0] == "--resource-cases")
            return ResourceRegression.Command(args);
        // The second argument is printed as Base64 of its UTF-8 bytes. The quoting test can then
        // decode exactly what the child received, whatever encoding the console uses.
        if (args.Length != 0 && args[0] == "--echo") {
            Console.WriteLine(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(args[1])));
            return 0;
        }
        // Sleeping 10 s keeps the child alive well past the 1 s timeout and the 100 ms
        // cancellation used by the tests below, so only a kill can end it early.
        if (args.Length != 0 && args[0] == "--sleep") { Thread.Sleep(10_000); return 0; }
        // Reads a RepairRequest from the JSON file, writes a "ready" marker into its output
        // directory, then sleeps 10 s and exits 1 without producing any result. A caller can see
        // that the worker started and was still busy.
        if (args.Length == 2 && args[0] == "--request") {
            RepairRequest request = Json.Deserialize<RepairRequest>(File.ReadAllText(args[1]));
            Directory.CreateDirectory(request.OutputDirectory);
            File.WriteAllText(Path.Combine(request.OutputDirectory, "sample-worker-entered.txt"), "ready");
            Thread.Sleep(10_000);
            return 1;
        }
        // Starts a second copy of this assembly in --sleep mode, writes its process id to the
        // optional file and to stdout, then either waits for it (--spawn-child) or returns at once
        // (--detach-child). In the second case the descendant outlives this process.
        if (args.Length != 0 && (args[0] == "--spawn-child" || args[0] == "--detach-child")) {
            Thread.Sleep(200);
            var info = new ProcessStartInfo(typeof(Program).Assembly.Location, "--sleep") {
                UseShellExecute = false, CreateNoWindow = true
            };
            // Disposing the Process object only releases the handle; it does not end the child, so
            // with --detach-child the sleeper keeps running.
            using (var child = Process.Start(info)!) {
                if (args.Length > 1) File.WriteAllText(args[1], child.Id.ToString());
                Console.WriteLine(child.Id);
                if (args[0] == "--spawn-child") child.WaitForExit();
            }
            return 0;
        }
        // Writes 3000 lines of 1024 'x' characters (about 3 MB) before the final "frame=42" line.
        // A caller has to keep draining the output to see that last line.
        if (args.Length != 0 && args[0] == "--flood") {
            for (int i = 0; i < 3000; i++) Console.WriteLine(new string('x', 1024));
            Console.WriteLine("frame=42");
            return 0;
        }
        // A GUID in "N" format (32 hex digits, no hyphens) gives each run its own directory, and
        // every test builds its paths from this shared root.
        root = Path.Combine(Path.GetTempPath(), "FixerTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try {
            // Each "-only" flag runs a single group and reports the passed count it left behind.
            // --batch-only is the one mode that runs two groups.
            if (args.Length != 0 && args[0] == "--guide-only") {
                RunGuideTests();
                Console.WriteLine("PASS " + passed + " guide tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--trial-only") {
                RunTrialTests();
                Console.WriteLine("PASS " + passed + " trial tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--timeline-only") {
                RunTimelineTests();
                Console.WriteLine("PASS " + passed + " timeline tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--checkpoint-only") {
                RunCheckpointTests();
                Console.WriteLine("PASS " + passed + " checkpoint tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--timeline-batch-only") {
                RunTimelineBatchTests();
                Console.WriteLine("PASS " + passed + " timeline batch tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--copy-recovery-only") {
                RunCopyRecoveryTests();
                Console.WriteLine("PASS " + passed + " copy recovery tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--jpeg-regions-only") {
                RunJpegRegionTests();
                Console.WriteLine("PASS " + passed + " JPEG region tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--dng-rebuild-only") {
                RunDngRecoveryTests();
                Console.WriteLine("PASS " + passed + " DNG rebuild tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--heif-grid-only") {
                RunHeifGridTests();
                Console.WriteLine("PASS " + passed + " HEIC grid tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--comparison-only") {
                RunComparisonTests();
                Console.WriteLine("PASS " + passed + " comparison tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--batch-only") {
                RunBatchTests();
                RunQueueTests();
                Console.WriteLine("PASS " + passed + " batch and queue tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--png-advanced-only") {
                RunAdvancedPngTests();
                Console.WriteLine("PASS " + passed + " advanced PNG tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--animation-only") {
                RunAnimatedImageTests();
                Console.WriteLine("PASS " + passed + " animated image tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--tiff-pages-only") {
                RunTiffPagesTests();
                Console.WriteLine("PASS " + passed + " TIFF page tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--heif-assessment-only") {
                RunHeifAssessmentTests();
                Console.WriteLine("PASS " + passed + " HEIF assessment tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--raw-assessment-only") {
                RunRawAssessmentTests();
                Console.WriteLine("PASS " + passed + " RAW assessment tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--html-report-only") {
                RunHtmlReportTests();
                Console.WriteLine("PASS " + passed + " HTML report tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--environment-only") {
                RunEnvironmentTests();
                Console.WriteLine("PASS " + passed + " environment tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--samples-only") {
                RunSampleLibraryTests();
                Console.WriteLine("PASS " + passed + " sample tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--audit-only") {
                RunAuditTests();
                Console.WriteLine("PASS " + passed + " audit tests");
                return 0;
            }
            if (args.Length != 0 && args[0] == "--expansion-only") {
                RunExpansionTests();
                Console.WriteLine("PASS " + passed + " expansion tests");
                return 0;
            }

            // The path mixes CJK characters and a space, so the round trip has to keep non-ASCII
            // text intact.
            Test("JSON round trip", () => Equal("中文 路径",
                Json.Deserialize<RepairRequest>(Json.Serialize(new RepairRequest { InputPath = "中文 路径" })).InputPath));
            // The argument holds CJK text, spaces, a backslash before a quote, the shell
            // characters & and $, and a trailing backslash. These are the cases where command-line
            // quoting can shift or drop characters. The child echoes the argument back as Base64
            // for an exact comparison.
            Test("native argument quoting", () => {
                var result = ProcessRunner.Run(typeof(Program).Assembly.Location, new[] {
                    "--echo", "中文 a b \\\" quote & $ end\\" }, 5);
                Equal(0, result.ExitCode);
                Equal("中文 a b \\\" quote & $ end\\", System.Text.Encoding.UTF8.GetString(
                    Convert.FromBase64String(result.Output.Trim())));
            });
            // The child sleeps 10 s against a limit of 1, so the run has to end with TimedOut set.
            Test("timeout terminates owned process", () => True(ProcessRunner.Run(
                typeof(Program).Assembly.Location, new[] { "--sleep" }, 1).TimedOut));
            // The token cancels after 100 ms, long before the 5 limit or the 10 s sleep, so the
            // result must report Cancelled rather than a timeout.
            Test("cancellation terminates owned process", () => {
                using var cancellation = new CancellationTokenSource(100);
                True(ProcessRunner.Run(typeof(Program).Assembly.Location, new[] { "--sleep" },
                    5, cancellation.Token).Cancelled);
            });
            // The fingerprint is taken while the file holds "old". About 250 ms into Execute a
            // background task rewrites it, and the engine must notice the change and fail with no
            // verified output. The task is never awaited.
            Test("source change detected", () => {
                string source = Path.Combine(root, "source.txt");
                string output = Path.Combine(root, "out");
                File.WriteAllText(source, "old");
                var request = new RepairRequest { InputPath = source, OutputDirectory = output,
                    SourceFingerprint = Fingerprint.Of(source), CancellationFile = Path.Combine(root, "cancel.flag"), TimeoutSeconds = 5 };
                System.Threading.Tasks.Task.Run(async () => {
                    await System.Threading.Tasks.Task.Delay(250);
                    File.WriteAllText(source, "new and changed");
                });
                var result = RepairEngine.Execute(request);
                Equal(RecoveryState.Failed, result.State);
                False(result.Verified);
                Equal("", result.OutputPath);
            });
            // Promote is called twice against the same original. The original keeps its text, the
            // first result is not overwritten, and the second promotion gets a different path.
            Test("promotion preserves original and existing result", () => {
                string original = Path.Combine(root, "原图.txt");
                File.WriteAllText(original, "original");
                using var job = new JobWorkspace(root);
                string candidate = job.FilePath("candidate.txt");
                File.WriteAllText(candidate, "result");
                string first = SafeFiles.Promote(candidate, original, root, ".txt");
                Equal("original", File.ReadAllText(original));
                Equal("result", File.ReadAllText(first));
                File.WriteAllText(candidate, "second");
                string second = SafeFiles.Promote(candidate, original, root, ".txt");
                True(first != second);
                Equal("result", File.ReadAllText(first));
            });
            // A relative name that climbs out of the workspace with "../" must be refused with
            // ArgumentException.
            Test("workspace rejects traversal", () => {
                using var job = new JobWorkspace(root);
                Throws<ArgumentException>(() => job.FilePath("../escape"));
            });
            // Full suite order. Files that earlier tests leave in root can be inputs for later
            // ones, so moving a group can break it.
            RunMediaTests();
            RunRegressionTests();
            RunDiagnosticTests();
            RunResourceTests();
            RunQueueTests();
            RunPreviewTests();
            RunReportTests();
            RunExpansionTests();
            RunAuditTests();
            RunEnvironmentTests();
            RunSampleLibraryTests();
            RunGuideTests();
            RunTrialTests();
            RunTimelineTests();
            RunCheckpointTests();
            RunTimelineBatchTests();
            RunCopyRecoveryTests();
            RunJpegRegionTests();
            RunHeifGridTests();
            RunDngRecoveryTests();
            RunComparisonTests();
            RunBatchTests();
            RunAdvancedPngTests();
            RunAnimatedImageTests();
            RunTiffPagesTests();
            RunHeifAssessmentTests();
            RunRawAssessmentTests();
            RunHtmlReportTests();
            RunDisplaySettingsTests();
            RunTabletSettingsTests();
            // passed holds the total across every group run above.
            Console.WriteLine("PASS " + passed + " tests");
            return 0;
        }
        catch (Exception exception) {
            // Any exception from a group ends the run: it is written to stderr, the remaining
            // groups are skipped and the exit code is 1.
            Console.Error.WriteLine(exception);
            return 1;
        }
        finally {
            // Recursive delete of root. An IOException, such as a file still held open, is
            // swallowed so that cleanup does not change the run's result.
            try { Directory.Delete(root, true); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// All inputs come from one bitmap saved twice. The damaged copies are derived from those two
    /// files, and later tests here reuse copies written by earlier ones.
    /// </summary>
    private static void RunMediaTests() {
        string jpeg = Path.Combine(root, "sample.jpg");
        string png = Path.Combine(root, "sample.png");
        // The left 32 columns are OrangeRed and the rest CornflowerBlue. Pixel (10,10) is
        // therefore orange, and the JPEG copy is lossy while the PNG copy is exact.
        using (var bitmap = new System.Drawing.Bitmap(64, 48)) {
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) {
                graphics.Clear(System.Drawing.Color.CornflowerBlue);
                graphics.FillRectangle(System.Drawing.Brushes.OrangeRed, 0, 0, 32, 48);
            }
            bitmap.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
            bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        }
        // A healthy input must give Healthy and an empty OutputPath, meaning no copy is written.
        Test("healthy JPEG and PNG create no duplicate", () => {
            foreach (string input in new[] { jpeg, png }) {
                var result = RepairEngine.Execute(Request(input));
                Equal(RecoveryState.Healthy, result.State);
                Equal("", result.OutputPath);
            }
        });
        Test("JPEG lost ending recovered without modifying original", () => {
            byte[] healthy = File.ReadAllBytes(jpeg);
            string damaged = Path.Combine(root, "丢尾 图片.jpg");
            // Cutting the last 2 bytes removes the FF D9 end-of-image marker a standard encoder
            // writes. The damaged file's hash is taken before Execute and checked after it, which
            // proves the engine did not modify the input.
            File.WriteAllBytes(damaged, healthy.Take(healthy.Length - 2).ToArray());
            string sourceHash = Hash(damaged);
            var result = RepairEngine.Execute(Request(damaged));
            Equal(RecoveryState.Partial, result.State);
            True(result.Verified);
            Equal(sourceHash, Hash(damaged));
            using (var image = System.Drawing.Image.FromFile(result.OutputPath)) {
                Equal(64, image.Width);
                Equal(48, image.Height);
            }
        });
        Test("PNG missing IEND retains full pixels", () => {
            byte[] healthy = File.ReadAllBytes(png);
            string damaged = Path.Combine(root, "lost-end.png");
            // An IEND chunk is exactly 12 bytes (4 length, 4 type, no data, 4 CRC), so this cuts
            // only that chunk. Every pixel stays present, which is why the test expects
            // RecoveredReadable and an identical pixel at (10,10).
            File.WriteAllBytes(damaged, healthy.Take(healthy.Length - 12).ToArray());
            string sourceHash = Hash(damaged);
            var result = RepairEngine.Execute(Request(damaged));
            Equal(RecoveryState.RecoveredReadable, result.State);
            True(result.Verified);
            Equal(sourceHash, Hash(damaged));
            using (var before = new System.Drawing.Bitmap(png))
            using (var after = new System.Drawing.Bitmap(result.OutputPath)) {
                Equal(before.GetPixel(10, 10), after.GetPixel(10, 10));
            }
        });
        Test("JPEG missing tables use explicit reference and preserve source pixels and hashes", () => {
            byte[] healthy = File.ReadAllBytes(jpeg);
            // 0xDB is the quantization table marker and 0xC4 the Huffman table marker, removed one
            // kind at a time. Concatenating the byte gives decimal names, so the files are
            // missing-table-219.jpg and missing-table-196.jpg, which later tests open by those
            // names.
            foreach (byte marker in new[] { (byte)0xDB, (byte)0xC4 }) {
                string damaged = Path.Combine(root, "missing-table-" + marker + ".jpg");
                File.WriteAllBytes(damaged, SyntheticSamples.RemoveJpegMarkers(healthy, marker));
                // Without a reference the engine must stop at NeedsReference. With the healthy
                // JPEG as reference the output must match it at all 64x48 pixels, leave both
                // files' hashes unchanged, and still carry a warning.
                Equal(RecoveryState.NeedsReference, RepairEngine.Execute(Request(damaged)).State);
                string sourceHash = Hash(damaged);
                string referenceHash = Hash(jpeg);
                var request = Request(damaged);
                request.ReferencePath = jpeg;
                var result = RepairEngine.Execute(request);
                Equal(RecoveryState.Partial, result.State);
                True(result.Verified);
                Equal("JPEG reference tables", result.Method);
                Equal(sourceHash, Hash(damaged));
                Equal(referenceHash, Hash(jpeg));
                using (var before = new System.Drawing.Bitmap(jpeg))
                using (var after = new System.Drawing.Bitmap(result.OutputPath)) {
                    for (int y = 0; y < 48; y++) for (int x = 0; x < 64; x++)
                        Equal(before.GetPixel(x, y), after.GetPixel(x, y));
                }
                True(result.Warnings.Any(text => text.Contains("不能证明")));
            }
        });
        // Three references that must be refused: a 32x24 frame, the same picture re-encoded at
        // quality 10 so its tables differ, and the damaged file itself. Each must give Failed with
        // JPEG_REFERENCE_MISMATCH, no output, and unchanged hashes on both files.
        Test("JPEG incompatible frame or remaining tables rejects reference", () => {
            string smaller = Path.Combine(root, "reference-small.jpg");
            string otherQuality = Path.Combine(root, "reference-quality.jpg");
            using (var bitmap = new System.Drawing.Bitmap(32, 24)) bitmap.Save(smaller,
                System.Drawing.Imaging.ImageFormat.Jpeg);
            using (var bitmap = new System.Drawing.Bitmap(jpeg))
            using (var parameters = new System.Drawing.Imaging.EncoderParameters(1)) {
                parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                    System.Drawing.Imaging.Encoder.Quality, 10L);
                bitmap.Save(otherQuality, System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                    .Single(codec => codec.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid),
                    parameters);
            }
            // This file was written by the previous test when it removed the Huffman tables (0xC4
            // = 196).
            string damaged = Path.Combine(root, "missing-table-196.jpg");
            foreach (string reference in new[] { smaller, otherQuality, damaged }) {
                var request = Request(damaged);
                request.ReferencePath = reference;
                string sourceHash = Hash(damaged);
                string referenceHash = Hash(reference);
                var result = RepairEngine.Execute(request);
                Equal(RecoveryState.Failed, result.State);
                True(!result.Verified);
                Equal("", result.OutputPath);
                True(result.Diagnosis.Findings.Any(item => item.Code == "JPEG_REFERENCE_MISMATCH"));
                Equal(sourceHash, Hash(damaged));
                Equal(referenceHash, Hash(reference));
            }
        });
        Test("JPEG invalid table and local early ending never report healthy", () => {
            byte[] bytes = File.ReadAllBytes(jpeg);
            // Zeroes the byte 5 positions past the index FindJpegMarker returns for the
            // quantization table marker. The result must be Failed, never Healthy, and there must
            // be no output.
            int table = FindJpegMarker(bytes, 0xDB);
            bytes[table + 5] = 0;
            string invalid = Path.Combine(root, "invalid-table.jpg");
            File.WriteAllBytes(invalid, bytes);
            var tableResult = RepairEngine.Execute(Request(invalid));
            Equal(RecoveryState.Failed, tableResult.State);
            Equal("", tableResult.OutputPath);

            bytes = File.ReadAllBytes(jpeg);
            int scan = FindJpegMarker(bytes, 0xDA);
            // The scan header length is read big-endian from the two bytes after the marker and
            // added to the marker index plus 2. For example, a marker at 600 with length 12 gives
            // 614. Bytes 619 and 620 then become FF D9, an early end marker inside the compressed
            // data.
            int scanEnd = scan + 2 + ((bytes[scan + 2] << 8) | bytes[scan + 3]);
            bytes[scanEnd + 5] = 0xFF;
            bytes[scanEnd + 6] = 0xD9;
            string localDamage = Path.Combine(root, "local-damage.jpg");
            File.WriteAllBytes(localDamage, bytes);
            string sourceHash = Hash(localDamage);
            var scanResult = RepairEngine.Execute(Request(localDamage));
            Equal(RecoveryState.Failed, scanResult.State);
            True(!scanResult.Verified);
            Equal(sourceHash, Hash(localDamage));
            True(scanResult.Diagnosis.Findings.Any(item => item.Code == "JPEG_SCAN_DAMAGED"));
            // The file with its quantization tables removed, run in diagnose mode, must report
            // NeedsReference and write nothing.
            var diagnosis = Request(Path.Combine(root, "missing-table-219.jpg"));
            diagnosis.Operation = "diagnose";
            var diagnosisResult = RepairEngine.Execute(diagnosis);
            Equal(RecoveryState.NeedsReference, diagnosisResult.State);
            Equal("", diagnosisResult.OutputPath);
        });
        Test("PNG CRC repaired only with verified complete pixel payload", () => {
            byte[] bytes = File.ReadAllBytes(png);
            // The 8-byte signature plus the IHDR chunk's 4 length, 4 type and 13 data bytes put
            // IHDR's CRC at bytes 29–32. XOR with 0x7F flips seven bits of its first byte while
            // the pixel data stays whole.
            bytes[29] ^= 0x7F;
            string damaged = Path.Combine(root, "crc.png");
            File.WriteAllBytes(damaged, bytes);
            var result = RepairEngine.Execute(Request(damaged));
            Equal(RecoveryState.RecoveredReadable, result.State);
            True(result.Verified);
        });
        Test("PNG broken signature recovers verified pixels", () => {
            byte[] bytes = File.ReadAllBytes(png);
            // Clearing the first signature byte leaves every chunk intact, so the pixels can still
            // be recovered and verified.
            bytes[0] = 0;
            string damaged = Path.Combine(root, "signature.png");
            File.WriteAllBytes(damaged, bytes);
            string sourceHash = Hash(damaged);
            var result = RepairEngine.Execute(Request(damaged));
            Equal(RecoveryState.RecoveredReadable, result.State);
            True(result.Verified);
            Equal(sourceHash, Hash(damaged));
        });
        // Reuses lost-end.png from the IEND test. The progress callback writes the cancellation
        // file once the "validate" stage is reported, so cancellation arrives after decoding, and
        // the engine must still publish nothing.
        Test("image cancellation during validation publishes no result", () => {
            var request = Request(Path.Combine(root, "lost-end.png"));
            request.CancellationFile = Path.Combine(root, "cancel-image.flag");
            var result = RepairEngine.Execute(request, progress => {
                if (progress.Stage == "validate") File.WriteAllText(request.CancellationFile, "cancel");
            });
            Equal(RecoveryState.Cancelled, result.State);
            Equal("", result.OutputPath);
            // Removes the flag so it cannot affect any later request that names this path.
            File.Delete(request.CancellationFile);
        });
        // The expected size is 2x2, and the only pixel checked is the opaque red one at the top
        // left.
        Test("PNG partial rows exported without inventing missing rows", () => {
            string damaged = Path.Combine(root, "partial.png");
            File.WriteAllBytes(damaged, PartialPng(false));
            var result = RepairEngine.Execute(Request(damaged));
            Equal(RecoveryState.Partial, result.State);
            True(result.Verified);
            Equal(2, result.Width);
            Equal(2, result.Height);
            using (var image = new System.Drawing.Bitmap(result.OutputPath))
                Equal(System.Drawing.Color.FromArgb(255, 255, 0, 0), image.GetPixel(0, 0));
            // No mode fills missing rows, which would invent pixels; a mode the engine does not
            // define is refused outright.
            var fill = Request(damaged);
            fill.Mode = (RepairMode)99;
            Equal(RecoveryState.Failed, RepairEngine.Execute(fill).State);
        });
        // Both an empty file and plain text are written to the same .jpg path in turn, and each
        // must fail with no output.
        Test("zero and random data fail without output", () => {
            foreach (byte[] bytes in new[] { Array.Empty<byte>(), System.Text.Encoding.UTF8.GetBytes("not a jpeg file") }) {
                string damaged = Path.Combine(root, "unrecoverable.jpg");
                File.WriteAllBytes(damaged, bytes);
                var result = RepairEngine.Execute(Request(damaged));
                Equal(RecoveryState.Failed, result.State);
                Equal("", result.OutputPath);
            }
        });
        // Reuses partial.png. Diagnosis reports the same Partial state a repair would, but writes
        // no file.
        Test("diagnosis of broken image does not export", () => {
            var request = Request(Path.Combine(root, "partial.png"));
            request.Operation = "diagnose";
            var result = RepairEngine.Execute(request);
            Equal(RecoveryState.Partial, result.State);
            Equal("", result.OutputPath);
        });
        // The output must keep alpha 0 at (0,0) next to alpha 255 at (1,0), so transparency
        // survives partial recovery.
        Test("partial PNG retains transparent RGB pixels", () => {
            string damaged = Path.Combine(root, "transparent-partial.png");
            File.WriteAllBytes(damaged, PartialPng(true));
            var result = RepairEngine.Execute(Request(damaged));
            Equal(RecoveryState.Partial, result.State);
            True(result.Verified);
            using var image = new System.Drawing.Bitmap(result.OutputPath);
            Equal((byte)0, image.GetPixel(0, 0).A);
            Equal((byte)255, image.GetPixel(1, 0).A);
        });
        // The remaining image and video groups run after the media tests, with root and the files
        // above still in place.
        RunAdditionalImageTests();
        RunVideoTests();
    }
}
