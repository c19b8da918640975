/*
 * Builds a new folder of synthetic damaged-media samples plus a JSON manifest describing them.
 * Command checks its arguments and calls Generate, which draws one bitmap, saves it as JPEG and
 * PNG and makes damaged copies by byte edits or RemoveJpegMarkers. Generate then runs FFmpeg
 * through CreateVideo for baseline videos, strips their moov boxes with RemoveMoov, and hands off
 * to AddImages for BMP, TIFF and WebP cases. Each case records its input file, the
 * SampleRegression.Hash of its undamaged baseline, and the state and verified flag the repair code
 * should report. The manifest and provenance note are written last, after every sample file has
 * been created.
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
    internal static class SyntheticSamples
    {
        /// <summary>
        /// Returns a fixed WebP image kept inline, so the WebP cases need no encoder; AddImages
        /// writes it out as the WebP baseline.
        /// </summary>
        internal static byte[] WebpBytes()
        {
            return Convert.FromBase64String("UklGRiYAAABXRUJQVlA4TBoAAAAvA8AAEBcwUAKBJIn9UR/k+Q+DCydVjeh/OA==");
        }

        /// <summary>
        /// Expects exactly two arguments, the second being the output folder, and prints the
        /// manifest path that Generate returns. Exit code 0 means success and 2 means an IO,
        /// argument or access error; any other exception, such as the InvalidDataException thrown
        /// by RemoveJpegMarkers or RemoveMoov, is not caught here.
        /// </summary>
        internal static int Command(string[] args)
        {
            try
            {
                if (args.Length != 2) throw new ArgumentException("用法：--make-damaged-cases <尚不存在的目录>");
                Console.WriteLine(Generate(args[1]));
                return 0;
            }
            catch (Exception error) when (error is IOException || error is ArgumentException || error is UnauthorizedAccessException)
            {
                Console.Error.WriteLine("样本生成失败：" + error.Message);
                return 2;
            }
        }

        /// <summary>
        /// The folder is resolved to a full path, so every InputPath and ReferencePath in the
        /// manifest is absolute.
        /// </summary>
        internal static string Generate(string directory)
        {
            directory = Path.GetFullPath(directory);
            // Refuses any path that already exists, file or folder, so earlier samples are never
            // overwritten or mixed with new ones.
            if (Directory.Exists(directory) || File.Exists(directory)) throw new IOException("请使用新目录，避免覆盖已有样本。");
            Directory.CreateDirectory(directory);
            string jpeg = Path.Combine(directory, "baseline.jpg"), png = Path.Combine(directory, "baseline.png");
            using (Bitmap bitmap = new Bitmap(160, 96))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap)) { graphics.Clear(Color.CornflowerBlue); graphics.FillRectangle(Brushes.OrangeRed, 0, 0, 64, 96); graphics.FillEllipse(Brushes.Gold, 70, 10, 65, 65); }
                bitmap.Save(jpeg, ImageFormat.Jpeg); bitmap.Save(png, ImageFormat.Png);
            }
            var manifest = new SampleManifest();
            // Adds one case; its arguments run id, input path, media type, damage, verified,
            // state. The baseline is chosen from the input: an image path ending in ".png" hashes
            // baseline.png, any other image (including empty.jpg and random.jpg) hashes
            // baseline.jpg, and video hashes baseline.mp4. Hashing happens at once, so a baseline
            // must exist on disk before its first case is added.
            Action<string, string, string, string, bool, string> Add = (id, path, type, damage, verified, state) => manifest.Cases.Add(new SampleCase
            {
                Id = id, Origin = "synthetic", Scenario = type == "video" ? "capture" : "copy", MediaType = type,
                Damage = damage, InputPath = path, BaselineSha256 = SampleRegression.Hash(type == "image" ? (path.EndsWith(".png") ? png : jpeg) : Path.Combine(directory, "baseline.mp4")),
                ExpectedStates = new[] { state }, ExpectedVerified = verified
            });
            // Writes the bytes under the given name in the sample folder and returns the full
            // path, so a write and an Add can share one line.
            Func<string, byte[], string> WriteBytes = (name, bytes) => { string path = Path.Combine(directory, name); File.WriteAllBytes(path, bytes); return path; };
            var png0 = File.ReadAllBytes(png);
            var jpeg0 = File.ReadAllBytes(jpeg);
            Add("image-jpeg-normal", jpeg, "image", "none", true, "Healthy");
            Add("image-png-normal", png, "image", "none", true, "Healthy");
            // Drops the final two bytes of the JPEG.
            Add("jpeg-tail", WriteBytes("jpeg-tail.jpg", jpeg0.Take(jpeg0.Length - 2).ToArray()), "image", "tail-cut", true, "Partial");
            // Drops the final 12 bytes of the PNG.
            Add("png-tail", WriteBytes("png-tail.png", png0.Take(png0.Length - 12).ToArray()), "image", "tail-cut", true, "RecoveredReadable");
            // XOR with 127 flips the low seven bits of byte 29 in a copy, leaving the original PNG
            // bytes intact for the later mutations.
            byte[] pngCrcBytes = (byte[])png0.Clone(); pngCrcBytes[29] ^= 127;
            Add("png-crc", WriteBytes("png-crc.png", pngCrcBytes), "image", "bad-crc", true, "RecoveredReadable");
            byte[] pngSignatureBytes = (byte[])png0.Clone(); pngSignatureBytes[0] = 0;
            Add("png-signature", WriteBytes("png-signature.png", pngSignatureBytes), "image", "bad-signature", true, "RecoveredReadable");
            byte[] jpegSignatureBytes = (byte[])jpeg0.Clone(); jpegSignatureBytes[0] = 0;
            Add("jpeg-signature", WriteBytes("jpeg-signature.jpg", jpegSignatureBytes), "image", "bad-signature", false, "Failed");
            // Every segment carrying marker 0xdb before the scan data is removed, not just the
            // first.
            byte[] jpegNoTables = RemoveJpegMarkers(jpeg0, 0xdb);
            Add("jpeg-tables", WriteBytes("jpeg-tables.jpg", jpegNoTables), "image", "missing-tables", false, "NeedsReference");
            byte[] jpegNoSof = RemoveJpegMarkers(jpeg0, 0xc0);
            Add("jpeg-encoding-header", WriteBytes("jpeg-encoding-header.jpg", jpegNoSof), "image", "bad-header", false, "Failed");
            Add("empty", WriteBytes("empty.jpg", new byte[0]), "image", "empty", false, "Failed");
            Add("random", WriteBytes("random.jpg", Encoding.ASCII.GetBytes("known non-media bytes for negative control")), "image", "random", false, "Failed");
            // FIXER_VIDEO_TOOLS takes precedence; otherwise the tools folder is five levels above
            // the test binaries, under .runtime/media-tools.
            string tools = Environment.GetEnvironmentVariable("FIXER_VIDEO_TOOLS") ?? Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", ".runtime", "media-tools"));
            string ffmpeg = Path.Combine(tools, "ffmpeg.exe");
            string video = Path.Combine(directory, "baseline.mp4");
            // Three seconds of generated 160x96 video at 12 frames per second plus a 440 Hz tone.
            // This file must exist before the Add below, which hashes baseline.mp4.
            CreateVideo(ffmpeg, new[] { "-f", "lavfi", "-i", "testsrc2=size=160x96:rate=12", "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=44100", "-t", "3", "-c:v", "mpeg4", "-q:v", "3", "-c:a", "aac", video });
            Add("video-normal", video, "video", "none", true, "Healthy");
            string faststart = Path.Combine(directory, "fast.mp4");
            // A stream-copied remux with FFmpeg's +faststart flag, used only as the source for the
            // cut below.
            CreateVideo(ffmpeg, new[] { "-i", video, "-c", "copy", "-movflags", "+faststart", faststart });
            var fast = File.ReadAllBytes(faststart);
            // Keeps the first three quarters by integer division, e.g. 10001 bytes gives 30003 / 4
            // = 7500 bytes.
            Add("video-payload", WriteBytes("video-payload.mp4", fast.Take(fast.Length * 3 / 4).ToArray()), "video", "payload-cut", true, "Partial");
            string indexPath = WriteBytes("video-index.mp4", RemoveMoov(File.ReadAllBytes(video)));
            Add("video-index-no-reference", indexPath, "video", "missing-index", false, "NeedsReference");
            // Both index cases share one input file; only this one gets a reference video, set
            // through Cases.Last() right after it is added.
            Add("video-index-reference", indexPath, "video", "missing-index", false, "Failed");
            manifest.Cases.Last().ReferencePath = video;
            string silentBaseline = Path.Combine(directory, "baseline-silent.mp4");
            CreateVideo(ffmpeg, new[] { "-i", video, "-an", "-c:v", "copy", silentBaseline });
            Add("video-silent-normal", silentBaseline, "video", "none", true, "Healthy");
            // Add hashed baseline.mp4 for this video case, so the hash is replaced with that of
            // the silent baseline.
            manifest.Cases.Last().BaselineSha256 = SampleRegression.Hash(silentBaseline);
            string silentIndexPath = WriteBytes("video-silent-index.mp4", RemoveMoov(File.ReadAllBytes(silentBaseline)));
            Add("video-index-silent-reference", silentIndexPath, "video", "missing-index", true, "Partial");
            manifest.Cases.Last().ReferencePath = silentBaseline;
            // As above, the default baseline.mp4 hash is replaced with the silent baseline's hash.
            manifest.Cases.Last().BaselineSha256 = SampleRegression.Hash(silentBaseline);
            AddImages(directory, manifest, png);
            string json = Path.Combine(directory, "cases.json");
            // UTF8Encoding(false) writes the manifest without a byte-order mark.
            File.WriteAllText(json, Json.Serialize(manifest), new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(directory, "PROVENANCE.txt"), "Origin: synthetic\r\nCreated from generated shapes, an in-house 4x4 WebP fixture and FFmpeg testsrc2/sine.\r\nMutations: deterministic header/table/index removal, tail/payload cuts, TIFF directory corruption, CRC/signature flips; negative controls are empty and known non-media data.\r\nThese are not customer, camera, downloaded or copied real damage cases.\r\n", new UTF8Encoding(false));
            return json;
        }

        /// <summary>
        /// Adds the BMP, TIFF and WebP cases, deriving the BMP and TIFF baselines from the PNG
        /// saved earlier so every image shares one picture.
        /// </summary>
        private static void AddImages(string directory, SampleManifest manifest, string png)
        {
            string bmp = Path.Combine(directory, "baseline.bmp"), tiff = Path.Combine(directory, "baseline.tif"), webp = Path.Combine(directory, "baseline.webp");
            using (Bitmap source = new Bitmap(png)) { source.Save(bmp, ImageFormat.Bmp); source.Save(tiff, ImageFormat.Tiff); }
            File.WriteAllBytes(webp, WebpBytes());
            // Unlike Add in Generate, this takes the baseline path directly and puts state before
            // verified; the input file is named from the id plus extension.
            Action<string, string, string, byte[], string, string, bool> AddBytes = (id, baseline, extension, bytes, damage, state, verified) =>
            {
                string path = Path.Combine(directory, id + extension);
                File.WriteAllBytes(path, bytes);
                manifest.Cases.Add(new SampleCase { Id = id, Origin = "synthetic", Scenario = "copy", MediaType = "image", Damage = damage, InputPath = path, BaselineSha256 = SampleRegression.Hash(baseline), ExpectedStates = new[] { state }, ExpectedVerified = verified });
            };
            byte[] b = File.ReadAllBytes(bmp);
            AddBytes("bmp-normal", bmp, ".bmp", b, "none", "Healthy", true);
            // Zeroes the first byte and the four bytes at offsets 2 to 5 of a copy.
            byte[] badHeader = (byte[])b.Clone(); badHeader[0] = 0; Array.Clear(badHeader, 2, 4);
            AddBytes("bmp-header", bmp, ".bmp", badHeader, "bad-header", "RecoveredReadable", true);
            AddBytes("bmp-payload", bmp, ".bmp", b.Take(b.Length * 3 / 4).ToArray(), "payload-cut", "Partial", true);
            byte[] t = File.ReadAllBytes(tiff);
            AddBytes("tiff-normal", tiff, ".tif", t, "none", "Healthy", true);
            // Reads the first directory offset at byte 4 and the 16-bit entry count stored at that
            // offset; entries of 12 bytes follow the count.
            int directoryOffset = BitConverter.ToInt32(t, 4); ushort entryCount = BitConverter.ToUInt16(t, directoryOffset);
            // Writes, into the four bytes just after the last entry, a position 100 bytes past the
            // end of the file.
            byte[] notOk = (byte[])t.Clone(); BitConverter.GetBytes((uint)(t.Length + 100)).CopyTo(notOk, directoryOffset + 2 + entryCount * 12);
            AddBytes("tiff-directory", tiff, ".tif", notOk, "bad-header", "Partial", true);
            byte[] bigLength = (byte[])t.Clone();
            // Finds the first entry whose 16-bit tag reads 273 and sets its four bytes at entry
            // offset 8 to uint.MaxValue; if no entry matches, bigLength stays equal to the
            // baseline.
            for (int i = 0; i < entryCount; i++)
            {
                int offset = directoryOffset + 2 + i * 12;
                if (BitConverter.ToUInt16(bigLength, offset) != 273) continue;
                BitConverter.GetBytes(uint.MaxValue).CopyTo(bigLength, offset + 8);
                break;
            }
            AddBytes("tiff-payload", tiff, ".tif", bigLength, "payload-cut", "Failed", false);
            byte[] w = File.ReadAllBytes(webp);
            AddBytes("webp-normal", webp, ".webp", w, "none", "Healthy", true);
            // Clears the four bytes at offsets 4 to 7 of a copy.
            byte[] badRiff = (byte[])w.Clone(); Array.Clear(badRiff, 4, 4);
            AddBytes("webp-container", webp, ".webp", badRiff, "bad-header", "RecoveredReadable", true);
            // Drops the final three bytes of the WebP.
            AddBytes("webp-payload", webp, ".webp", w.Take(w.Length - 3).ToArray(), "payload-cut", "Failed", false);
        }

        /// <summary>
        /// Prepends "-n" so FFmpeg refuses to overwrite an existing output, with "-nostdin" and
        /// error-only logging; a nonzero exit or a timeout becomes an IOException, which Command
        /// reports with exit code 2.
        /// </summary>
        internal static void CreateVideo(string ffmpeg, string[] args)
        {
            ProcessResult result = ProcessRunner.Run(ffmpeg, new[] { "-v", "error", "-nostdin", "-n" }.Concat(args), 45, CancellationToken.None);
            if (result.ExitCode != 0 || result.TimedOut) throw new IOException("FFmpeg 基线视频生成失败。");
        }

        /// <summary>
        /// Copies the first two bytes, then walks segments laid out as 0xFF, marker, and a
        /// big-endian length that counts itself but not the marker, so each segment spans length +
        /// 2 bytes.
        /// </summary>
        internal static byte[] RemoveJpegMarkers(byte[] bytes, byte markerToRemove)
        {
            using (var output = new MemoryStream())
            {
                output.Write(bytes, 0, 2); int i = 2;
                // At least four bytes are needed to read the marker pair and the length; input
                // that ends first without reaching 0xDA throws below.
                while (i + 4 <= bytes.Length)
                {
                    byte marker = bytes[i + 1]; if (bytes[i] != 0xff) throw new InvalidDataException("基线 JPEG 标记无效。");
                    // Once marker 0xDA is reached, the rest of the file is copied untouched, so
                    // segments after it are never filtered.
                    if (marker == 0xda) { output.Write(bytes, i, bytes.Length - i); return output.ToArray(); }
                    // Example: at i = 2 with length bytes 0x00 0x43, length is 67 and the next
                    // segment starts at 2 + 67 + 2 = 71.
                    int length = (bytes[i + 2] << 8) | bytes[i + 3]; if (length < 2 || i + length + 2 > bytes.Length) throw new InvalidDataException("基线 JPEG 块长度无效。");
                    if (marker != markerToRemove) output.Write(bytes, i, length + 2);
                    i += length + 2;
                }
                throw new InvalidDataException("基线 JPEG 未找到扫描数据。");
            }
        }

        /// <summary>
        /// Copies every top-level MP4 box except those typed "moov", keeping the rest in their
        /// original order.
        /// </summary>
        private static byte[] RemoveMoov(byte[] bytes)
        {
            using (var output = new MemoryStream())
            {
                int offset = 0;
                // Trailing bytes too few to hold an eight-byte box header are dropped from the
                // output.
                while (offset + 8 <= bytes.Length)
                {
                    // Sizes are 32-bit big-endian; a size of 0 or 1, or one with the top bit set
                    // (which reads as negative), fails the size < 8 check and throws.
                    int size = (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3]; if (size < 8 || offset + size > bytes.Length) throw new InvalidDataException("基线 MP4 块长度无效。");
                    if (Encoding.ASCII.GetString(bytes, offset + 4, 4) != "moov") output.Write(bytes, offset, size);
                    offset += size;
                }
                return output.ToArray();
            }
        }
    }
}
