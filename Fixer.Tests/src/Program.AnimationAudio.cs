/*
 * Runs RepairEngine.Execute on animated GIF, WebP and APNG files and on standalone WAV and AAC
 * audio, then checks the returned report's state, frames, exports and output paths. Inputs come
 * from ffmpeg, from byte helpers, or are written by hand. Several tests decode the same file a
 * second way (IndependentDecoder, System.Drawing.Bitmap, a static WebP preview) and compare pixels
 * with the exported frames. Tests write their files under root and often reuse one request object
 * across runs, so each later Execute reads the bytes written just before it. Hashes taken before
 * and after a run check that the source file is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Fixer.Core;

namespace Fixer.Tests
{
    internal static partial class Program
    {
        private static void RunAnimatedImageTests()
        {
            // One tool set is shared by every test in this method; only the tests that assign it
            // to request.Tools hand it to the engine.
            var tools = TestTools();
            Test("GIF native encoder dictionary growth and independent decoder verify every frame", () =>
            {
                var gif = Path.Combine(root, "encoded.gif");
                // ffmpeg's gif encoder writes three 32x32 frames of a moving test pattern, so the
                // input comes from an outside encoder rather than from the local byte helpers.
                Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=32x32:rate=2", "-frames:v", "3", "-c:v", "gif", gif }, 20).ExitCode);
                var request = Request(gif);
                request.Tools = tools;
                // The diagnose pass must count all three frames as verified but write no output
                // file, which the empty OutputPath confirms.
                request.Operation = "diagnose";
                var report = RepairEngine.Execute(request, null);
                Equal(RecoveryState.Healthy, report.State);
                Equal(3, report.Sequence.Frames.Count(frame => frame.Verified));
                Equal("", report.OutputPath);
                request.Operation = "animation-frames";
                // The same request is rerun with the export operation, and report is replaced, so
                // the frame paths below refer to this second run.
                report = RepairEngine.Execute(request, null);
                using (var stream = File.OpenRead(gif))
                {
                    var decoder = IndependentDecoder.Create(stream);
                    Equal(3, decoder.Frames.Count);
                    for (var index = 0; index < 3; index += 1)
                    {
                        using (var static_ = new Bitmap(report.Sequence.Frames[index].Path))
                        {
                            var converted = decoder.Frames[index];
                            // The buffer assumes 4 bytes per pixel with a stride of width*4; the
                            // checks below read it as B, G, R, A at offsets 0 to 3.
                            var pixels = new byte[converted.PixelWidth * converted.PixelHeight * 4];
                            converted.CopyPixels(pixels, converted.PixelWidth * 4, 0);
                            Equal(static_.Width, converted.PixelWidth);
                            Equal(static_.Height, converted.PixelHeight);
                            for (var y = 0; y < static_.Height; y += 1)
                            {
                                for (var x = 0; x < static_.Width; x += 1)
                                {
                                    var color = static_.GetPixel(x, y);
                                    var offset = (y * static_.Width + x) * 4;
                                    // Alpha must always match, but colour is compared only where
                                    // alpha is nonzero, because a fully transparent pixel's RGB is
                                    // not part of the frame's visible content.
                                    Equal(pixels[offset + 3], color.A);
                                    if (color.A > 0)
                                    {
                                        Equal(pixels[offset], color.B);
                                        Equal(pixels[offset + 1], color.G);
                                        Equal(pixels[offset + 2], color.R);
                                    }
                                }
                            }
                        }
                    }
                }
            });
            Test("GIF transparent rectangle delays positions and native frame count agree", () =>
            {
                var gif = Path.Combine(root, "sample-animation.gif");
                File.WriteAllBytes(gif, AnimatedGifBytes(false, true));
                // The hash is taken before the engine runs, so the later Equal proves the export
                // leaves the source GIF untouched.
                var original = Hash(gif);
                var request = Request(gif);
                request.Operation = "animation-frames";
                var report = RepairEngine.Execute(request, null);
                True(report.Verified);
                Equal(2, report.Exports.Count);
                Equal(0.25, report.Sequence.Frames[0].DelaySeconds);
                Equal(0.5, report.Sequence.Frames[1].DelaySeconds);
                // Frame 1 must keep its horizontal offset of 1 instead of being placed at the
                // canvas origin.
                Equal(1, report.Sequence.Frames[1].X);
                Equal(original, Hash(gif));
                using (var first = new Bitmap(report.Sequence.Frames[0].Path))
                {
                    Equal(Color.Red.ToArgb(), first.GetPixel(0, 0).ToArgb());
                    // Pixel (1,1) of frame 0 must come out fully transparent, while (0,0) stays
                    // opaque red.
                    Equal((byte)0, first.GetPixel(1, 1).A);
                }
                using (var stream = File.OpenRead(gif))
                {
                    var metadata = IndependentDecoder.Create(stream);
                    Equal(2, metadata.Frames.Count);
                }
            });
            Test("WebP animation frame bytes and transparent pixels agree with independent static decode", () =>
            {
                var animated = Path.Combine(root, "animation.webp");
                var staticPath = Path.Combine(root, "static.webp");
                File.WriteAllBytes(animated, AnimatedWebpBytes(false));
                File.WriteAllBytes(staticPath, SyntheticSamples.WebpBytes());
                // Hashing before the run lets the check below prove that the animated WebP is not
                // modified.
                var original = Hash(animated);
                var request = Request(animated);
                request.Tools = tools;
                request.Operation = "animation-frames";
                var report = RepairEngine.Execute(request, null);
                True(report.Verified);
                Equal(2, report.Exports.Count);
                Equal(2, report.Sequence.Frames[1].X);
                Equal(0.5, report.Sequence.Frames[1].DelaySeconds);
                Equal(original, Hash(animated));
                // Every exported animation frame is compared pixel for pixel with one static
                // decode of the sample WebP. The loops run over each frame's own size, so that
                // decode must be at least as large as every frame.
                using (var decoded = new Bitmap(AdditionalImages.PreviewWebp(staticPath, Path.Combine(root, "static-preview"), tools, System.Threading.CancellationToken.None)))
                {
                    foreach (var frame in report.Sequence.Frames)
                    {
                        using (var actual = new Bitmap(frame.Path))
                        {
                            for (var y = 0; y < actual.Height; y += 1)
                            {
                                for (var x = 0; x < actual.Width; x += 1)
                                {
                                    Equal(decoded.GetPixel(x, y), actual.GetPixel(x, y));
                                }
                            }
                        }
                    }
                }
            });
            Test("animation mixed bad frames and truncated tails never invent full animation", () =>
            {
                // The same two-stage check runs for GIF and for WebP, each overwriting its own
                // bad-mixed file.
                foreach (var extension in new[] { ".gif", ".webp" })
                {
                    var path = Path.Combine(root, "bad-mixed" + extension);
                    // The true first argument yields a file whose second frame fails. The run must
                    // end Partial, with one export, an unverified frame 1 and no path for it.
                    File.WriteAllBytes(path, extension == ".gif" ? AnimatedGifBytes(true, true) : AnimatedWebpBytes(true));
                    var request = Request(path);
                    request.Tools = tools;
                    var report = RepairEngine.Execute(request, null);
                    Equal(RecoveryState.Partial, report.State);
                    Equal(1, report.Exports.Count);
                    True(!report.Sequence.Frames[1].Verified);
                    Equal("", report.Sequence.Frames[1].Path);
                    var valid = extension == ".gif" ? AnimatedGifBytes(false, true) : AnimatedWebpBytes(false);
                    // Cutting the last 3 bytes off a valid file damages its tail. The request is
                    // reused, so the second Execute reads these truncated bytes.
                    File.WriteAllBytes(path, valid.Take(valid.Length - 3).ToArray());
                    report = RepairEngine.Execute(request, null);
                    Equal(RecoveryState.Partial, report.State);
                    True(report.Exports.Count > 0);
                    // After truncation the declared frame count must be reported as 0 rather than
                    // read from the file, so the report never claims a full animation.
                    Equal(0, report.Sequence.DeclaredFrames);
                }
            });
            Test("APNG frame whose compressed data cannot inflate is marked unreadable beside verified frames", () =>
            {
                var valid = AdvancedPngBytes(animation: true);
                // Offset 8 skips the PNG signature. Each chunk then takes 12 + length bytes: 4 for
                // length, 4 for type, the data, and 4 for CRC.
                var offset = 8;
                // Reads the big-endian 32-bit chunk length at the current offset. For example,
                // bytes 00 00 01 2C give 300.
                Func<int> length = () => valid[offset] << 24 | valid[offset + 1] << 16 | valid[offset + 2] << 8 | valid[offset + 3];
                while (System.Text.Encoding.ASCII.GetString(valid, offset + 4, 4) != "fdAT") offset += 12 + length();
                // fdAT data is a 4-byte sequence number, the 2-byte zlib header, then deflate: block
                // type 3 in its first byte is reserved, so inflating fails. The chunk CRC stays valid.
                var data = valid.Skip(offset + 8).Take(length()).ToArray();
                // Bits 1 and 2 of the first deflate byte hold the block type. OR-ing with 6 sets
                // both bits whatever they held before.
                data[6] |= 6;
                var damaged = new MemoryStream();
                damaged.Write(valid, 0, offset);
                WriteChunk(damaged, "fdAT", data);
                // The rebuilt chunk has the same length as the old one, so copying from offset +
                // 12 + data.Length continues exactly after the original fdAT chunk.
                damaged.Write(valid, offset + 12 + data.Length, valid.Length - offset - 12 - data.Length);
                var path = Path.Combine(root, "inflate-broken.apng");
                File.WriteAllBytes(path, damaged.ToArray());
                var request = Request(path);
                request.Operation = "animation-frames";
                var report = RepairEngine.Execute(request, null);
                Equal(RecoveryState.Partial, report.State);
                True(report.Sequence.Frames[0].Verified && File.Exists(report.Sequence.Frames[0].Path));
                // Frame 0 must still be verified and written. Frame 1 must carry the
                // pixels-unreadable error instead of being dropped or filled in.
                Equal("pixels-unreadable", report.Sequence.Frames[1].Error);
            });
            Test("animation unknown timing and container repair preserve compressed payload", () =>
            {
                var unknown = Path.Combine(root, "no-delay.gif");
                // With false as the second argument, every frame must come back with TimingKnown
                // false rather than a guessed delay.
                File.WriteAllBytes(unknown, AnimatedGifBytes(false, false));
                var report = RepairEngine.Execute(Request(unknown), null);
                True(report.Verified);
                True(report.Sequence.Frames.All(frame => !frame.TimingKnown));
                var repairable = Path.Combine(root, "wrong-length.webp");
                var bytes = AnimatedWebpBytes(false);
                // Byte 4 is the lowest byte of the little-endian RIFF size field. XOR with 4
                // changes the declared size by 4 and leaves the chunks untouched.
                bytes[4] ^= 4;
                File.WriteAllBytes(repairable, bytes);
                var repairRequest = Request(repairable);
                repairRequest.Tools = tools;
                report = RepairEngine.Execute(repairRequest, null);
                Equal(RecoveryState.RecoveredReadable, report.State);
                True(report.Verified);
                // Everything after the 8-byte RIFF header must match the input byte for byte, so
                // the repair may change only the header and keeps the compressed payload.
                True(File.ReadAllBytes(report.OutputPath).Skip(8).SequenceEqual(bytes.Skip(8)));
                var reportJson = Json.Serialize(RecoveryReports.Create(new[] { report }));
                // The serialized report envelope must mention neither the input path nor the
                // output path.
                True(!reportJson.Contains(repairable));
                True(!reportJson.Contains(report.OutputPath));
            });
            Test("animation cancellation after first export removes only current outputs", () =>
            {
                var source = Path.Combine(root, "cancel.gif");
                var output = Path.Combine(root, "animation-cancel");
                File.WriteAllBytes(source, AnimatedGifBytes(false, true));
                Directory.CreateDirectory(output);
                // prior.txt stands for a file already in the output folder. The test requires that
                // cancellation removes only files written by this run.
                File.WriteAllText(Path.Combine(output, "prior.txt"), "keep");
                var request = Request(source);
                request.Operation = "animation-frames";
                request.OutputDirectory = output;
                request.CancellationFile = Path.Combine(root, "animation.flag");
                var report = RepairEngine.Execute(request, update =>
                {
                    // The callback writes the cancellation flag when a publish update's message
                    // ends in "2", which in this test follows the first export.
                    if (update.Stage == "image-publish" && update.Message.EndsWith("2"))
                    {
                        File.WriteAllText(request.CancellationFile, "cancel");
                    }
                });
                Equal(RecoveryState.Cancelled, report.State);
                // The single file left must be prior.txt, so the frame already published was
                // removed and the existing file kept.
                Equal(1, Directory.GetFiles(output).Length);
                // Deleting the flag keeps it from lingering in root once this test ends.
                File.Delete(request.CancellationFile);
            });
            Test("structure only animation trial refuses converted frame salvage", () =>
            {
                foreach (var extension in new[] { ".gif", ".webp", ".apng" })
                {
                    var path = Path.Combine(root, "strict-animation" + extension);
                    File.WriteAllBytes(path, extension == ".gif" ? AnimatedGifBytes(true, true) : extension == ".webp" ? AnimatedWebpBytes(true) : AdvancedPngBytes(16, false, true, true));
                    var request = Request(path);
                    request.Tools = tools;
                    // StructureOnly must refuse to salvage damaged frames: the result is
                    // unverified, with no output and no exports.
                    request.Mode = RepairMode.StructureOnly;
                    var report = RepairEngine.Execute(request, null);
                    True(!report.Verified);
                    Equal("", report.OutputPath);
                    Equal(0, report.Exports.Count);
                    request.Mode = RepairMode.Balanced;
                    // The same damaged file is then run as a trial in Balanced mode. It must
                    // verify and recommend balanced, while the first trial entry stays unverified.
                    request.Operation = "trial";
                    report = RepairEngine.Execute(request, null);
                    True(report.Verified);
                    Equal("balanced", report.RecommendedTrialCode);
                    True(!report.Trials[0].Verified);
                }
            });
            Test("GIF interlaced rows and local palette are decoded without inventing pixels", () =>
            {
                var path = Path.Combine(root, "interlaced-local.gif");
                // Four RGB triples give palette indices 0 to 3 the colours black, red, green and
                // blue, as the check at the end reads them.
                var palette = new byte[] { 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0, 255 };
                using (var stream = new MemoryStream())
                using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, true))
                {
                    writer.Write(System.Text.Encoding.ASCII.GetBytes("GIF89a"));
                    // The logical screen is 9x9, and its packed byte of 0 means there is no global
                    // colour table.
                    writer.Write((ushort)9);
                    writer.Write((ushort)9);
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    // 44 is the GIF image separator. The descriptor that follows places a 9x9
                    // image at (0,0).
                    writer.Write((byte)44);
                    writer.Write((ushort)0);
                    writer.Write((ushort)0);
                    writer.Write((ushort)9);
                    writer.Write((ushort)9);
                    // 193 sets the local colour table flag (0x80) and the interlace flag (0x40).
                    // Its size bits of 1 mean 2^(1+1) = 4 entries, which matches the 12 palette
                    // bytes.
                    writer.Write((byte)193);
                    writer.Write(palette);
                    // 2 is the LZW minimum code size, enough for the four palette indices.
                    writer.Write((byte)2);
                    var indices = new List<byte>();
                    // The four interlace passes take rows 0 and 8, then 4, then 2 and 6, then 1,
                    // 3, 5 and 7. The indices are stored in that row order, so only correct
                    // de-interlacing yields the (x+y)%4 pattern.
                    foreach (var pass in new[] { new[] { 0, 8 }, new[] { 4, 8 }, new[] { 2, 4 }, new[] { 1, 2 } })
                    {
                        for (var row = pass[0]; row < 9; row += pass[1])
                        {
                            for (var column = 0; column < 9; column += 1)
                            {
                                indices.Add((byte)((column + row) % 4));
                            }
                        }
                    }
                    var compressed = GifCodes(indices.ToArray(), false);
                    // The length is written as one byte, so all compressed codes must fit in a
                    // single sub-block of at most 255 bytes.
                    writer.Write((byte)compressed.Length);
                    writer.Write(compressed);
                    // A zero-length sub-block ends the image data, and 0x3B ends the file.
                    writer.Write((byte)0);
                    writer.Write((byte)0x3B);
                    File.WriteAllBytes(path, stream.ToArray());
                }
                var request = Request(path);
                request.Operation = "animation-frames";
                var report = RepairEngine.Execute(request, null);
                True(report.Verified);
                Equal(1, report.Exports.Count);
                // A single-frame GIF still exports one frame, and OutputPath points at it. Each
                // pixel (x,y) must show palette entry (x+y)%4; for example, (2,3) gives index 1,
                // which is red.
                using (var actual = new Bitmap(report.OutputPath))
                {
                    for (var y = 0; y < 9; y += 1)
                    {
                        for (var x = 0; x < 9; x += 1)
                        {
                            var index = ((x + y) % 4) * 3;
                            Equal(Color.FromArgb(255, palette[index], palette[index + 1], palette[index + 2]), actual.GetPixel(x, y));
                        }
                    }
                }
                using (var stream = File.OpenRead(path))
                {
                    var frame = IndependentDecoder.Create(stream).Frames[0];
                    Equal(9, frame.PixelWidth);
                    Equal(9, frame.PixelHeight);
                }
            });
        }

        private static void RunAudioTests()
        {
            Test("standalone WAV and AAC normal decode bad length and truncation repair preserve samples", () =>
            {
                var tools = TestTools();
                var wav = Path.Combine(root, "normal-audio.wav");
                var aac = Path.Combine(root, "normal-audio.aac");
                Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-f", "lavfi", "-i", "sine=frequency=500:sample_rate=16000", "-t", "1", "-c:a", "pcm_s16le", wav }, 20).ExitCode);
                Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-i", wav, "-c:a", "aac", aac }, 20).ExitCode);
                // The factory builds a new request for each path, all sharing the same output
                // folder and tools.
                Func<string, RepairRequest> request = path => new RepairRequest
                {
                    InputPath = path,
                    OutputDirectory = Path.Combine(root, "audio-output"),
                    Tools = tools,
                };
                var report = RepairEngine.Execute(request(wav), null);
                Equal(RecoveryState.Healthy, report.State);
                Equal("audio-full-decode", report.Details.VerificationScope);
                // The media type and verification scope must also carry into the report envelope
                // built from the item report.
                var envelope = RecoveryReports.Create(new[] { report });
                Equal("audio", envelope.Items[0].MediaType);
                Equal("audio-full-decode", envelope.Items[0].VerificationScope);
                Equal(RecoveryState.Healthy, RepairEngine.Execute(request(aac), null).State);
                var original = File.ReadAllBytes(wav);
                var bad = (byte[])original.Clone();
                // Bytes 4 to 7 are the RIFF size field. Zeroing them leaves the samples intact but
                // makes the declared length wrong.
                Array.Clear(bad, 4, 4);
                var defective = Path.Combine(root, "length-audio.wav");
                File.WriteAllBytes(defective, bad);
                var original_hash = Hash(defective);
                var repaired = RepairEngine.Execute(request(defective), null);
                True(repaired.Verified);
                Equal(RecoveryState.RecoveredReadable, repaired.State);
                // The repaired output must equal the original file byte for byte, so the repair
                // rewrites the size field to its true value and copies the samples unchanged. The
                // source hash check then shows the damaged input was not edited in place.
                True(original.SequenceEqual(File.ReadAllBytes(repaired.OutputPath)));
                Equal(original_hash, Hash(defective));
                // Dropping 4001 bytes removes about an eighth of a second and, since the count is
                // odd, leaves half a 16-bit sample at the end. The result must be verified but
                // only Partial.
                File.WriteAllBytes(defective, original.Take(original.Length - 4001).ToArray());
                repaired = RepairEngine.Execute(request(defective), null);
                True(repaired.Verified);
                Equal(RecoveryState.Partial, repaired.State);
                var empty = Path.Combine(root, "empty-audio.wav");
                // Only the first 44 bytes are kept, so little or no sample data remains, and the
                // engine must not report the result as verified.
                File.WriteAllBytes(empty, original.Take(44).ToArray());
                True(!RepairEngine.Execute(request(empty), null).Verified);
            });
        }
    }
}
