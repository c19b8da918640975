/*
 * Tests diagnosis-only runs. Each request sets Operation to "diagnose" and runs
 * RepairEngine.Execute, either on image samples under root or on video samples that use external
 * tools. The checks cover the recovery state, finding codes with their certainty and evidence, and
 * in most cases an empty OutputPath. Where the source is hashed before and after the run, the
 * hashes must match, so diagnosis leaves those inputs unaltered. Two inputs, bad-header.jpg and
 * compression.png, are written by the tests themselves; the other samples must already exist in
 * root.
 */
using System;
using System.IO;
using System.Linq;
using Fixer.Core;

namespace Fixer.Tests
{
    internal static partial class Program
    {
        private static void RunDiagnosticTests()
        {
            // Builds a request through the shared Request helper and switches it to diagnose, so
            // no exported file is expected from any image case.
            Func<string, RepairResult> diagnoseImage = name =>
            {
                var request = Request(Path.Combine(root, name));
                request.Operation = "diagnose";
                return RepairEngine.Execute(request);
            };

            Test("healthy diagnosis states scope and produces no output", delegate
            {
                var result = diagnoseImage("sample.jpg");
                Equal(RecoveryState.Healthy, result.State);
                True(result.Diagnosis.Findings.Any(item => item.Code == "INPUT_READABLE"));
                // A healthy JPEG must not offer a repair, yet it must still list what was checked
                // in ChecksScope.
                True(!result.Diagnosis.CanAttemptRepair);
                True(result.Diagnosis.ChecksScope.Length > 0);
                Equal("", result.OutputPath);
            });

            Test("PNG diagnostic CRC and ending findings preserve originals", delegate
            {
                // Each pair is a sample file and the finding code it must produce. A CRC mismatch
                // and a missing IEND both give Partial rather than Failed.
                var samples = new[] { new[] { "crc.png", "PNG_CRC_MISMATCH" }, new[] { "lost-end.png", "PNG_IEND_NOT_FOUND" } };
                foreach (var pair in samples)
                {
                    var source = Path.Combine(root, pair[0]);
                    var original = Hash(source);
                    var result = diagnoseImage(pair[0]);
                    Equal(RecoveryState.Partial, result.State);
                    True(result.Diagnosis.Findings.Any(item => item.Code == pair[1]));
                    Equal("", result.OutputPath);
                    Equal(original, Hash(source));
                    // A JSON round trip must keep the number of findings, so diagnoses survive
                    // serialization intact.
                    var parsed = Json.Deserialize<RepairResult>(Json.Serialize(result));
                    Equal(result.Diagnosis.Findings.Count, parsed.Diagnosis.Findings.Count);
                }
            });

            Test("partial pixels report observed rows without invented completeness", delegate
            {
                var result = diagnoseImage("partial.png");
                // Exactly one PNG_ROWS_PARTIAL finding is expected. It must be marked observed,
                // and its evidence text must include both the digits 2 and 4.
                var finding = result.Diagnosis.Findings.Single(item => item.Code == "PNG_ROWS_PARTIAL");
                Equal("observed", finding.Certainty);
                True(finding.Evidence.Contains("2"));
                True(finding.Evidence.Contains("4"));
                Equal("", result.OutputPath);
            });

            Test("bad JPEG header distinguishes unreadable structure from certain damage", delegate
            {
                // Plain text saved with a .jpg extension must give Failed, with an observed
                // JPEG_HEADER_UNREADABLE finding whose evidence contains a fixed Chinese phrase.
                File.WriteAllText(Path.Combine(root, "bad-header.jpg"), "invalid image header bytes here");
                var result = diagnoseImage("bad-header.jpg");
                Equal(RecoveryState.Failed, result.State);
                var finding = result.Diagnosis.Findings.Single(item => item.Code == "JPEG_HEADER_UNREADABLE");
                Equal("observed", finding.Certainty);
                True(finding.Evidence.Contains("扩展名"));
                Equal("", result.OutputPath);
            });

            Test("invalid compressed PNG is diagnosed without exporting pixels", delegate
            {
                var path = Path.Combine(root, "compression.png");
                using (var stream = new MemoryStream())
                {
                    // A valid signature and chunk layout wrap an IDAT of 12 zero bytes. Those
                    // bytes cannot begin a valid zlib stream, so only the compressed pixel data is
                    // unreadable.
                    stream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                    WriteChunk(stream, "IHDR", new byte[] { 0, 0, 0, 2, 0, 0, 0, 2, 8, 2, 0, 0, 0 });
                    WriteChunk(stream, "IDAT", new byte[12]);
                    WriteChunk(stream, "IEND", new byte[0]);
                    File.WriteAllBytes(path, stream.ToArray());
                }
                var result = diagnoseImage("compression.png");
                True(!result.Verified);
                Equal("", result.OutputPath);
                True(result.Diagnosis.Findings.Any(item => item.Code == "PNG_PIXELS_UNREADABLE"));
            });

            // Tool paths resolve as in the resource tests: FIXER_VIDEO_TOOLS first, otherwise
            // .runtime/media-tools five levels above the base directory.
            var baseDir = Path.GetFullPath(Path.Combine(new[] { AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".." }));
            var toolDir = Environment.GetEnvironmentVariable("FIXER_VIDEO_TOOLS") ?? Path.Combine(baseDir, ".runtime", "media-tools");
            // All video diagnoses share one output directory and the same three tool executables.
            Func<string, RepairRequest> video = name => new RepairRequest
            {
                InputPath = Path.Combine(root, name), OutputDirectory = Path.Combine(root, "diagnostic-output"), Operation = "diagnose",
                Tools = new ToolSettings { FfmpegPath = Path.Combine(toolDir, "ffmpeg.exe"), FfprobePath = Path.Combine(toolDir, "ffprobe.exe"), UntruncPath = Path.Combine(toolDir, "untrunc.exe") }
            };

            Test("missing index diagnosis is suspected and requests reference", delegate
            {
                // A missing index gives NeedsReference with a suspected finding rather than an
                // observed one. The recommended strategy must contain one of two fixed Chinese
                // words.
                var result = RepairEngine.Execute(video("missing-index.mp4"));
                Equal(RecoveryState.NeedsReference, result.State);
                Equal("", result.OutputPath);
                var finding = result.Diagnosis.Findings.Single(item => item.Code == "VIDEO_INDEX_SUSPECTED_MISSING");
                Equal("suspected", finding.Certainty);
                True(result.Diagnosis.RecommendedStrategy.Contains("参考") || result.Diagnosis.RecommendedStrategy.Contains("正常"));
            });

            Test("video decode errors are observed and diagnosis creates no output", delegate
            {
                var source = Path.Combine(root, "truncated.mp4");
                var original = Hash(source);
                // Either of two finding codes is accepted for the truncated file, as long as the
                // state is Partial and the source hash is unchanged.
                var result = RepairEngine.Execute(video("truncated.mp4"));
                Equal(RecoveryState.Partial, result.State);
                Equal("", result.OutputPath);
                Equal(original, Hash(source));
                True(result.Diagnosis.Findings.Any(item => item.Code == "VIDEO_DECODE_ERRORS" || item.Code == "VIDEO_FRAME_COUNT_SHORT"));
            });

            Test("missing tools report environment failure rather than certain media damage", delegate
            {
                var request = video("missing-index.mp4");
                // With default ToolSettings the tools are not found, so the run must fail with
                // VIDEO_TOOLS_MISSING, an environment finding, rather than reporting damage to the
                // media.
                request.Tools = new ToolSettings();
                var result = RepairEngine.Execute(request);
                Equal(RecoveryState.Failed, result.State);
                True(result.Diagnosis.Findings.Any(item => item.Code == "VIDEO_TOOLS_MISSING"));
                True(!result.Verified);
            });
        }
    }
}
