/*
 * Tests for four parts of Fixer.Core in this part of the partial test Program: environment
 * readiness and manifest checks, audio, frame and clip extraction, the repair guide that turns a
 * diagnosis into steps, and HEIF structure assessment. Each suite registers named cases through
 * Test and checks them with True, Equal and Throws. Cases write their inputs under the shared root
 * folder and compare Hash values taken before and after so that a source file is shown to stay
 * unchanged. The HEIF cases build small synthetic files in memory: HeifBox and BigNumbers make ISO
 * base media boxes, and AssessmentHeif puts them together into whole files that
 * MakeAssessmentCases can write to disk.
 */
using System;
using System.Collections.Generic;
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
        private static void RunEnvironmentTests()
        {
            // Arguments are an OS version, a processor architecture string and a runtime release
            // number. Only the first call is ready. Each of the others changes one input: build
            // 7600 instead of 7601, x86 or ARM64 instead of AMD64, or the lower release number.
            Test("environment requirements distinguish Win7 SP1 runtime and architecture", delegate
            {
                True(EnvironmentDiagnostics.Requirements(new Version(6, 1, 7601), "AMD64", 528049).Ready);
                True(!EnvironmentDiagnostics.Requirements(new Version(6, 1, 7600), "AMD64", 528049).Ready);
                True(!EnvironmentDiagnostics.Requirements(new Version(10, 0, 19045), "x86", 528049).Ready);
                True(!EnvironmentDiagnostics.Requirements(new Version(10, 0, 19045), "ARM64", 528049).Ready);
                True(!EnvironmentDiagnostics.Requirements(new Version(10, 0, 19045), "AMD64", 461808).Ready);
            });
            // The folder name is a marker. If it shows up in the serialized report, the report has
            // leaked a local path.
            Test("environment manifest detects tampering traversal and missing components without private paths", delegate
            {
                string folder = Path.Combine(root, "environment-private-marker");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "component.txt");
                File.WriteAllText(file, "original");
                // The manifest line is the hex hash, two spaces and a relative file name. The
                // first check therefore passes because the entry matches the file as written.
                File.WriteAllText(Path.Combine(folder, "SHA256SUMS.txt"),
                    FileIntegrity.Hash(file, CancellationToken.None).Sha256 + "  component.txt\n");
                EnvironmentReport report = new EnvironmentReport();
                EnvironmentDiagnostics.CheckManifest(folder, report, CancellationToken.None);
                Equal("passed", report.Checks.Single().State);
                // The contents change but the recorded hash stays the same, so the check must
                // fail.
                File.WriteAllText(file, "tampered");
                report = new EnvironmentReport();
                EnvironmentDiagnostics.CheckManifest(folder, report, CancellationToken.None);
                True(!report.Ready);
                // The hash matches the current file, but the name points above the folder. This
                // case tests rejecting path traversal, not hash comparison.
                File.WriteAllText(Path.Combine(folder, "SHA256SUMS.txt"),
                    FileIntegrity.Hash(file, CancellationToken.None).Sha256 + "  ../escape.txt\n");
                // A full run on a folder with no worker or ffmpeg has to report both as failed. It
                // must also leave the requested results folder uncreated, which the check on
                // Directory.Exists confirms.
                report = EnvironmentDiagnostics.Run(folder, new ToolSettings(), Path.Combine(folder, "results"), CancellationToken.None);
                Equal(false, report.Ready);
                Equal("failed", report.Checks.Single(c => c.Code == "WORKER").State);
                Equal("failed", report.Checks.Single(c => c.Code == "FFMPEG").State);
                Equal(false, Json.Serialize(report).Contains("environment-private-marker"));
                Equal(false, Directory.Exists(Path.Combine(folder, "results")));
                // The token is cancelled before Run starts, so Run has to throw instead of
                // returning a partial report.
                using (CancellationTokenSource cancellation = new CancellationTokenSource())
                {
                    cancellation.Cancel();
                    Throws<OperationCanceledException>(delegate
                    {
                        EnvironmentDiagnostics.Run(folder, new ToolSettings(), folder, cancellation.Token);
                    });
                }
            });
        }

        private static void RunExtractionTests()
        {
            Test("audio frames and clip exports strictly reread and preserve original", delegate
            {
                ToolSettings settings = TestTools();
                string input = Path.Combine(root, "extraction.mkv");
                // ffmpeg builds a 2-second input from generated test video and a sine tone, with
                // mpeg4 video and 16-bit PCM audio. The third argument, 20, goes to
                // ProcessRunner.Run, and a non-zero exit code fails the case.
                Equal(0, ProcessRunner.Run(settings.FfmpegPath, new[] {
                    "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=64x48:rate=8",
                    "-f", "lavfi", "-i", "sine=frequency=440", "-t", "2",
                    "-c:v", "mpeg4", "-c:a", "pcm_s16le", input }, 20).ExitCode);
                string before = Hash(input);
                string[] operations = new[] { "extract-audio", "extract-frames", "extract-clip" };
                // All three operations use the same 0 to 2 second window, which is the whole
                // input. Each is expected to be verified, to produce at least one export and to
                // report Partial, because an extract is only part of the source.
                foreach (string operation in operations)
                {
                    RepairResult result = RepairEngine.Execute(new RepairRequest
                    {
                        InputPath = input,
                        OutputDirectory = Path.Combine(root, "extraction-out"),
                        Tools = settings,
                        Operation = operation,
                        ExtractStartSeconds = 0,
                        ExtractDurationSeconds = 2
                    }, null);
                    // Message and warnings go into the exception so that a failure names the
                    // operation and the reason the engine gave.
                    if (!result.Verified) throw new Exception(operation + ": " + result.Message + " " + String.Join(" ", result.Warnings.ToArray()));
                    True(result.Exports.Count > 0);
                    True(File.Exists(result.OutputPath));
                    Equal(RecoveryState.Partial, result.State);
                }
                Equal(before, Hash(input));
                // A NaN duration must be rejected rather than passed on to the extractor.
                True(!RepairEngine.Execute(new RepairRequest
                {
                    InputPath = input, OutputDirectory = root, Tools = settings,
                    Operation = "extract-clip", ExtractDurationSeconds = Double.NaN
                }, null).Verified);
                string noAudio = Path.Combine(root, "silent.mkv");
                // The video stream is copied and audio is dropped with -an. Extracting audio from
                // this file has nothing to work on, so it must come back unverified with an empty
                // OutputPath.
                Equal(0, ProcessRunner.Run(settings.FfmpegPath, new[] { "-v", "error", "-i", input, "-an", "-c:v", "copy", noAudio }, 20).ExitCode);
                RepairResult unavailable = RepairEngine.Execute(new RepairRequest
                {
                    InputPath = noAudio, OutputDirectory = root, Tools = settings, Operation = "extract-audio"
                }, null);
                True(!unavailable.Verified);
                Equal("", unavailable.OutputPath);
            });
        }

        private static void RunGuideTests()
        {
            Test("guide follows actual healthy and damaged image diagnostics", delegate
            {
                string original = Path.Combine(root, "guide.jpg");
                // A blank 80x50 bitmap saved as JPEG gives a small, valid image to diagnose.
                using (Bitmap bitmap = new Bitmap(80, 50)) bitmap.Save(original, ImageFormat.Jpeg);
                RepairRequest diagnose = Request(original); diagnose.Operation = "diagnose";
                RepairResult healthy = RepairEngine.Execute(diagnose, null);
                // A healthy diagnosis combined with a CannotOpen symptom offers inspection but not
                // repair. Its steps must point the user to a viewer, which is the Chinese text
                // checked below.
                RepairGuidePlan healthyPlan = RepairGuide.Plan(RepairSymptom.CannotOpen, healthy);
                True(!healthyPlan.CanRepair); True(healthyPlan.CanInspect);
                True(healthyPlan.Steps.Any(text => text.Contains("查看器")));
                byte[] bytes = File.ReadAllBytes(original);
                string damaged = Path.Combine(root, "guide-tail.jpg");
                // Dropping the last two bytes removes the JPEG end marker. The same request object
                // is then pointed at the truncated copy.
                File.WriteAllBytes(damaged, bytes.Take(bytes.Length - 2).ToArray());
                diagnose.InputPath = damaged; string before = Hash(damaged);
                RepairResult partial = RepairEngine.Execute(diagnose, null);
                // Diagnose must not write an output. For MissingContent the guide offers repair,
                // and one step has to say that the original extent is unknown.
                Equal("", partial.OutputPath); True(RepairGuide.Plan(RepairSymptom.MissingContent, partial).CanRepair);
                Equal(before, Hash(damaged)); True(RepairGuide.Plan(RepairSymptom.MissingContent, partial).Steps.Any(text => text.Contains("原始范围未知")));
                // Switching the same request to repair has to give a verified result. After that
                // the guide stops offering repair, and the damaged source keeps its hash.
                diagnose.Operation = "repair";
                RepairResult repaired = RepairEngine.Execute(diagnose, null);
                True(repaired.Verified); True(!RepairGuide.Plan(RepairSymptom.MissingContent, repaired).CanRepair);
                Equal(before, Hash(damaged));
            });
            Test("guide distinguishes required photo reference from unavailable environment", delegate
            {
                // Hand-built results test the guide without running the engine. For NeedsReference
                // on an image, the first step must mention a JPEG reference.
                RepairResult needs = new RepairResult { State = RecoveryState.NeedsReference, MediaType = "image" };
                RepairGuidePlan needsPlan = RepairGuide.Plan(RepairSymptom.CannotOpen, needs);
                True(needsPlan.NeedsReference); True(needsPlan.CanRepair); True(needsPlan.Steps[0].Contains("JPEG"));
                RepairResult unavailable = new RepairResult { State = RecoveryState.Failed };
                // A failure caused only by the VIDEO_TOOLS_MISSING finding must lead with a step
                // saying no conclusion can be drawn from it. It must not offer repair or audio
                // changes.
                unavailable.Diagnosis.Findings.Add(new DiagnosticFinding { Code = "VIDEO_TOOLS_MISSING" });
                RepairGuidePlan unavailablePlan = RepairGuide.Plan(RepairSymptom.CannotOpen, unavailable);
                True(!unavailablePlan.CanRepair); True(!unavailablePlan.CanAdjustAudio); True(unavailablePlan.Steps[0].Contains("不能据此"));
            });
            Test("guide never offers audio correction for a missing audio track", delegate
            {
                RepairResult video = new RepairResult { State = RecoveryState.RecoveredReadable, Verified = true, MediaType = "video" };
                // A readable, verified video with no findings does allow audio adjustment. This is
                // the baseline that the next lines take away.
                True(RepairGuide.Plan(RepairSymptom.AudioProblem, video).CanAdjustAudio);
                // Adding VIDEO_NO_AUDIO_TRACK removes both audio adjustment and repair, and a step
                // must state that nothing is fabricated. Changing MediaType to audio also removes
                // audio adjustment.
                video.Diagnosis.Findings.Add(new DiagnosticFinding { Code = "VIDEO_NO_AUDIO_TRACK" });
                RepairGuidePlan missing = RepairGuide.Plan(RepairSymptom.AudioProblem, video);
                True(!missing.CanAdjustAudio); True(!missing.CanRepair);
                True(missing.Steps.Any(text => text.Contains("不补造")));
                video.MediaType = "audio"; True(!RepairGuide.Plan(RepairSymptom.AudioProblem, video).CanAdjustAudio);
            });
            Test("guide refuses unsupported cancelled and uninitialized actions", delegate
            {
                // Each of these terminal states must block both repair and audio adjustment,
                // whatever the symptom.
                foreach (RecoveryState state in new[] { RecoveryState.Unsupported, RecoveryState.Cancelled, RecoveryState.Failed })
                {
                    RepairGuidePlan plan = RepairGuide.Plan(RepairSymptom.CannotOpen, new RepairResult { State = state, MediaType = "image" });
                    True(!plan.CanRepair); True(!plan.CanAdjustAudio);
                }
                // A null result still returns a plan, but with inspection off. An undefined
                // symptom value such as 99 throws ArgumentException.
                True(!RepairGuide.Plan(RepairSymptom.CannotOpen, null).CanInspect);
                Throws<ArgumentException>(delegate { RepairGuide.Plan((RepairSymptom)99, null); });
            });
        }

        /// <summary>
        /// Builds one box: a four-byte size equal to the payload plus 8 (size and type fields),
        /// then the type, then the parts joined in order. Example: HeifBox("pitm", 4 bytes, 2
        /// bytes) is 14 bytes with size 14. The type must be at least four ASCII characters, or the
        /// Write call throws.
        /// </summary>
        private static byte[] HeifBox(string type, params byte[][] parts)
        {
            byte[] payload = parts.SelectMany(part => part).ToArray();
            using (MemoryStream output = new MemoryStream())
            {
                WriteNumber(output, (uint)(payload.Length + 8));
                output.Write(Encoding.ASCII.GetBytes(type), 0, 4);
                output.Write(payload, 0, payload.Length);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Concatenates the output of WriteNumber for each value, in order. It is used for fixed
        /// four-byte fields such as ispe width and height and the ipma entry count.
        /// </summary>
        private static byte[] BigNumbers(params uint[] numbers)
        {
            using (MemoryStream output = new MemoryStream())
            {
                foreach (uint number in numbers) WriteNumber(output, number);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Builds a minimal HEIC file: ftyp, then meta, then mdat. Item 1 is the primary, either
        /// hvc1 or a grid. A second hvc1 item is added when grid or auxiliary is set, serving as
        /// the grid tile or the auxiliary image. transfer goes into the nclx colour box, and icc
        /// replaces that box with a 128-byte profile. broken corrupts the grid descriptor or the
        /// auxl target. The payloads are zero bytes, so the file can be assessed but not decoded.
        /// </summary>
        private static byte[] AssessmentHeif(bool grid = false, bool auxiliary = false, int transfer = 13, bool icc = false, bool broken = false)
        {
            int items = grid || auxiliary ? 2 : 1;
            // The grid descriptor is version 0, then a flags byte, then rows minus one and columns
            // minus one (0 each, so 1x1), then width 48 and height 32 as 16-bit values. The broken
            // case sets flags to 1, which calls for 32-bit fields, so the 8 bytes no longer
            // describe a complete grid.
            byte[] primary = grid ? new byte[] { 0, 0, 0, (byte)(broken ? 1 : 0), 0, 48, 0, 32 } : new byte[12];
            byte[] other = new byte[12];
            byte[] ftyp = HeifBox("ftyp", Encoding.ASCII.GetBytes("heic"), new byte[4], Encoding.ASCII.GetBytes("heic"));
            // meta is built through a delegate because its iloc offsets depend on where mdat
            // starts, and that depends on the length of meta.
            Func<uint, byte[]> file = delegate(uint baseOffset)
            {
                byte[] pitm = HeifBox("pitm", new byte[4], new byte[] { 0, 1 });
                // infe version 2 is version and flags, then a 16-bit item ID and a 16-bit
                // protection index, then the item type and an empty null-terminated name.
                byte[] infe1 = HeifBox("infe", new byte[] { 2, 0, 0, 0, 0, 1, 0, 0 }, Encoding.ASCII.GetBytes(grid ? "grid" : "hvc1"), new byte[1]);
                byte[] infe2 = HeifBox("infe", new byte[] { 2, 0, 0, 0, 0, 2, 0, 0 }, Encoding.ASCII.GetBytes("hvc1"), new byte[1]);
                byte[] iinf = HeifBox("iinf", new byte[4], new byte[] { 0, (byte)items }, infe1, items == 2 ? infe2 : new byte[0]);
                byte[] iloc;
                using (MemoryStream records = new MemoryStream())
                {
                    // iloc version 0. The byte 68 (0x44) sets 4-byte offset and 4-byte length
                    // fields, the next byte sets no base offset, and a 16-bit item count follows.
                    records.Write(new byte[] { 0, 0, 0, 0, 68, 0, 0, (byte)items }, 0, 8);
                    for (int i = 0; i < items; i++)
                    {
                        // Each record is item ID, data reference index 0 and one extent. The
                        // second item's data starts right after the primary's payload in mdat.
                        records.Write(new byte[] { 0, (byte)(i + 1), 0, 0, 0, 1 }, 0, 6);
                        WriteNumber(records, baseOffset + (uint)(i == 0 ? 0 : primary.Length));
                        WriteNumber(records, (uint)(i == 0 ? primary.Length : other.Length));
                    }
                    iloc = records.ToArray();
                }
                byte[] hvcc = new byte[23]; hvcc[0] = 1;
                byte[] ispe = HeifBox("ispe", new byte[4], BigNumbers(48, 32));
                byte[] config = HeifBox("hvcC", hvcc);
                // nclx holds colour primaries 1, the 16-bit transfer value, matrix 1 and a byte
                // with the full-range bit set. MakeAssessmentCases and the HDR test treat transfer
                // 16 as an HDR declaration.
                byte[] color = icc ? new byte[128] : new byte[] { 0, 1, (byte)(transfer >> 8), (byte)transfer, 0, 1, 128 };
                if (icc)
                {
                    // The ICC header stores its own length, 128, at offset 0 and the acsp
                    // signature at offset 36, so the profile passes a basic header check.
                    BigNumbers(128).CopyTo(color, 0);
                    Encoding.ASCII.GetBytes("acsp").CopyTo(color, 36);
                }
                byte[] colr = HeifBox("colr", Encoding.ASCII.GetBytes(icc ? "prof" : "nclx"), color);
                byte[] ipco = HeifBox("ipco", ispe, config, colr);
                // ipma entries are item ID, association count and one-byte property indices: 1 is
                // ispe, 2 is hvcC and 3 is colr. Non-grid item 1 gets 1, 2 and 3. A grid item 1
                // gets only 1 and 3. Item 2 always gets 1 and 2.
                byte[] ipma = HeifBox("ipma", new byte[4], BigNumbers((uint)items),
                    new byte[] { 0, 1, (byte)(grid ? 2 : 3), 1, (byte)(grid ? 3 : 2) }, grid ? new byte[0] : new byte[] { 3 },
                    items == 2 ? new byte[] { 0, 2, 2, 1, 2 } : new byte[0]);
                // dimg links grid item 1 to tile 2. auxl links item 2 to primary 1, or to item 99
                // in the broken case, and no item 99 exists.
                byte[] references = grid ? HeifBox("dimg", new byte[] { 0, 1, 0, 1, 0, 2 })
                    : auxiliary ? HeifBox("auxl", new byte[] { 0, 2, 0, 1, 0, (byte)(broken ? 99 : 1) }) : new byte[0];
                return HeifBox("meta", new byte[4], pitm, HeifBox("iloc", iloc), iinf, HeifBox("iprp", ipco, ipma),
                    references.Length == 0 ? new byte[0] : HeifBox("iref", new byte[4], references));
            };
            // The first build measures meta. Every field has a fixed width, so the second build is
            // the same length. It passes ftyp plus meta plus the 8-byte mdat header as the base
            // offset, which places each extent on its payload inside mdat.
            byte[] meta = file(0);
            byte[] complete = file((uint)(ftyp.Length + meta.Length + 8));
            return ftyp.Concat(complete).Concat(HeifBox("mdat", new[] { primary, items == 2 ? other : new byte[0] })).ToArray();
        }

        /// <summary>
        /// Writes the four unbroken variants with fixed names: grid, auxiliary image, HDR transfer
        /// 16 and ICC colour.
        /// </summary>
        private static void MakeAssessmentCases(string directory)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(Path.Combine(directory, "grid.heic"), AssessmentHeif(true, false, 13, false, false));
            File.WriteAllBytes(Path.Combine(directory, "auxiliary.heic"), AssessmentHeif(false, true, 13, false, false));
            File.WriteAllBytes(Path.Combine(directory, "hdr-declaration.heic"), AssessmentHeif(false, false, 16, false, false));
            File.WriteAllBytes(Path.Combine(directory, "icc-declaration.heic"), AssessmentHeif(false, false, 13, true, false));
        }

        private static void RunHeifAssessmentTests()
        {
            // Runs only when external samples are available, because it needs the real HeicFixture
            // file.
            if (!withoutExternalSamples) Test("HEIF assessment observes real primary and never substitutes metadata checks for decoding", delegate
            {
                string original = HeicFixture(); string before = Hash(original);
                FormatAssessment assessment = HeifAssessment.Inspect(File.ReadAllBytes(original));
                True(assessment.MetadataValid); True(assessment.PayloadRangesValid);
                Equal("hvc1", assessment.PrimaryType); Equal(8, assessment.BitDepth);
                True(assessment.Features.First(feature => feature.Code == "direct-hevc").CanTry);
                RepairRequest diagnose = Request(original); diagnose.Operation = "heic-assess";
                RepairResult result = RepairEngine.Execute(diagnose, null);
                // heic-assess only assesses. It must not verify or write an output, the source
                // hash stays the same, and the serialized report must not contain the input path.
                True(!result.Verified); Equal("", result.OutputPath); Equal(before, Hash(original));
                True(!Json.Serialize(RecoveryReports.Create(new[] { result })).Contains(original));
            });
            Test("HEIF grid descriptor and references are assessed without a fake composite output", delegate
            {
                FormatAssessment grid = HeifAssessment.Inspect(AssessmentHeif(true, false, 13, false, false));
                // The 1x1 grid is parsed with width 48. The grid is reported as present, but
                // CanTry is false, since no composite is produced.
                True(grid.MetadataValid && grid.PayloadRangesValid); Equal(1, grid.GridRows); Equal(1, grid.GridColumns);
                Equal(48, grid.Width); True(grid.Features.First(feature => feature.Code == "grid").Present);
                True(!grid.Features.First(feature => feature.Code == "grid").CanTry);
                True(!HeifAssessment.Inspect(AssessmentHeif(true, false, 13, false, true)).MetadataValid);
            });
            Test("HEIF auxiliary HDR and ICC normal directory declarations retain unsupported semantics", delegate
            {
                FormatAssessment auxiliary = HeifAssessment.Inspect(AssessmentHeif(false, true, 13, false, false));
                // One auxl link is counted. With an auxiliary image present, direct HEVC decoding
                // is no longer offered, and the broken auxl target fails metadata validation.
                True(auxiliary.MetadataValid); Equal(1, auxiliary.AuxiliaryLinks);
                True(!auxiliary.Features.First(feature => feature.Code == "direct-hevc").CanTry);
                True(!HeifAssessment.Inspect(AssessmentHeif(false, true, 13, false, true)).MetadataValid);
                FormatAssessment hdr = HeifAssessment.Inspect(AssessmentHeif(false, false, 16, false, false));
                True(hdr.MetadataValid); True(hdr.Features.First(feature => feature.Code == "hdr").Present);
                True(!hdr.Features.Any(feature => feature.CanTry));
                FormatAssessment icc = HeifAssessment.Inspect(AssessmentHeif(false, false, 13, true, false));
                True(icc.MetadataValid); Equal("ICC", icc.ColorType); True(!icc.Features.Any(feature => feature.CanTry));
                // Running the default operation on each structurally valid but unsupported variant
                // must give no verified output. The same file path is overwritten on each pass.
                foreach (byte[] unsupported in new[] {
                    AssessmentHeif(true, false, 13, false, false),
                    AssessmentHeif(false, true, 13, false, false),
                    AssessmentHeif(false, false, 16, false, false),
                    AssessmentHeif(false, false, 13, true, false) })
                {
                    string input = Path.Combine(root, "unsupported-complex.heic");
                    File.WriteAllBytes(input, unsupported);
                    RepairRequest request = Request(input); request.Tools = TestTools();
                    RepairResult result = RepairEngine.Execute(request, null);
                    True(!result.Verified); Equal("", result.OutputPath);
                }
            });
            Test("HEIF assessment malformed ranges invalid color lengths and cancellation remain explicit", delegate
            {
                // Dropping the last 3 bytes cuts into mdat, so both the mdat size and the iloc
                // extents now point past the end of the data.
                byte[] bytes = AssessmentHeif(false, false, 18, false, false);
                FormatAssessment invalid = HeifAssessment.Inspect(bytes.Take(bytes.Length - 3).ToArray());
                True(!invalid.MetadataValid); True(!invalid.PayloadRangesValid);
                string input = Path.Combine(root, "assess-cancel.heic"); File.WriteAllBytes(input, bytes);
                RepairRequest request = Request(input); request.Operation = "heic-assess";
                // The flag file exists before Execute runs, so the engine must stop with
                // Cancelled. It is deleted afterwards so that it cannot cancel later cases that
                // use root.
                request.CancellationFile = Path.Combine(root, "assess.flag"); File.WriteAllText(request.CancellationFile, "cancel");
                Equal(RecoveryState.Cancelled, RepairEngine.Execute(request, null).State);
                File.Delete(request.CancellationFile);
            });
            if (!withoutExternalSamples) Test("HEIF eight bit pixi property extends validated primary reading while high depth stays unsupported", delegate
            {
                byte[] original = File.ReadAllBytes(HeicFixture());
                // pixi is version and flags, a channel count of 3, then 8 bits per channel. The
                // box is 16 bytes.
                byte[] pixi = HeifBox("pixi", new byte[] { 0, 0, 0, 0, 3, 8, 8, 8 });
                // Inserts the 16-byte pixi box at offset 913 of the fixture and one extra byte
                // after the next 21 bytes, so all later data moves by 17.
                byte[] bytes = original.Take(913).Concat(pixi).Concat(original.Skip(913).Take(21)).Concat(new byte[] { 7 })
                    .Concat(original.Skip(934)).ToArray();
                Func<int, uint> read = delegate(int position) { return ((uint)original[position] << 24) | ((uint)original[position + 1] << 16) | ((uint)original[position + 2] << 8) | original[position + 3]; };
                Action<int, uint> write = delegate(int position, uint number) { for (int i = 0; i < 4; i++) bytes[position + i] = (byte)(number >> (24 - 8 * i)); };
                // These patches read the original values and write them at the new offsets. Three
                // size fields grow by 17 or 16 so that the enclosing boxes cover the inserted
                // bytes. The box moved to 929 grows by one. The four values 18 bytes apart are
                // shifted by 17 so that they still point at the same data.
                foreach (int position in new[] { 28, 355 }) write(position, read(position) + 17);
                write(363, read(363) + 16); write(929, read(913) + 1); bytes[947] = 3;
                foreach (int position in new[] { 107, 125, 143, 161 }) write(position, read(position) + 17);
                string input = Path.Combine(root, "pixi.heic"); File.WriteAllBytes(input, bytes);
                string sourceBefore = Hash(input);
                RepairRequest request = Request(input); request.Tools = TestTools();
                RepairResult supported = RepairEngine.Execute(request, null);
                // The patched file must repair to 1280x854 without changing. Previews of the
                // source and the patched copy are then compared at pixel (10, 20), which shows
                // that adding pixi did not change the decoded image.
                True(supported.Verified); Equal(1280, supported.Width); Equal(854, supported.Height); Equal(sourceBefore, Hash(input));
                string expected = HeifRepair.Preview(HeicFixture(), Path.Combine(root, "pixi-before"), request.Tools, CancellationToken.None);
                string recovered = HeifRepair.Preview(input, Path.Combine(root, "pixi-after"), request.Tools, CancellationToken.None);
                using (Bitmap before = new Bitmap(expected)) using (Bitmap after = new Bitmap(recovered))
                    Equal(before.GetPixel(10, 20), after.GetPixel(10, 20));
                // Offset 926 is the first channel depth inside the inserted pixi. Setting it to 10
                // has to give Unsupported with the HDR feature present and no output.
                bytes[926] = 10; File.WriteAllBytes(input, bytes);
                RepairResult unsupported = RepairEngine.Execute(request, null);
                True(!unsupported.Verified); Equal(RecoveryState.Unsupported, unsupported.State); Equal("", unsupported.OutputPath);
                True(unsupported.Assessment.Features.First(feature => feature.Code == "hdr").Present);
            });
        }

        /// <summary>
        /// Writes the low 16 bits of value as two bytes, high byte first. Higher bits are dropped.
        /// </summary>
        private static void ShortNumber(Stream stream, int value)
        {
            stream.WriteByte((byte)(value >> 8)); stream.WriteByte((byte)value);
        }
    }
}
