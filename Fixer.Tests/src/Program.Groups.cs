/*
 * Exercises three Fixer.Core features against inputs built on the spot under root: checksum
 * baselines (create, save, verify, load), EXIF thumbnail export through RepairEngine, and BMP
 * header and row repair. The thumbnail test also hashes its source before and after the repair to
 * prove the input is left as it was. Each check reads the result state, verification flag and
 * output path, so a refused case must write no file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Fixer.Core;

namespace Fixer.Tests
{
    internal static partial class Program
    {
        static void RunIntegrityTests()
        {
            Test("checksum baseline reports unchanged changed missing and new files", delegate
            {
                // Files sit at two depths so the baseline must walk subfolders and store nested
                // relative paths.
                string folder = Path.Combine(root, "integrity"), nested = Path.Combine(folder, "nested");
                Directory.CreateDirectory(nested);
                File.WriteAllText(Path.Combine(folder, "same.jpg"), "same");
                File.WriteAllText(Path.Combine(nested, "changed.png"), "before");
                File.WriteAllText(Path.Combine(folder, "gone.mp4"), "gone");
                string manifestPath = Path.Combine(root, "integrity.json");
                FileIntegrity.SaveNew(FileIntegrity.Create(folder, CancellationToken.None), manifestPath);
                // A saved baseline is never overwritten.
                Throws<IOException>(() => FileIntegrity.SaveNew(new ChecksumManifest(), manifestPath));
                File.WriteAllText(Path.Combine(nested, "changed.png"), "after");
                File.Delete(Path.Combine(folder, "gone.mp4"));
                File.WriteAllText(Path.Combine(folder, "new.jpg"), "new");
                // The baseline is reloaded from disk, so the states come from the saved JSON, not
                // the in-memory manifest.
                var findings = FileIntegrity.Verify(FileIntegrity.Load(manifestPath), folder, CancellationToken.None);
                Equal("一致", findings.Single(item => item.RelativePath == "same.jpg").State);
                // The nested file is matched by suffix because its relative path carries the
                // subfolder and a separator.
                Equal("变化", findings.Single(item => item.RelativePath.EndsWith("changed.png")).State);
                Equal("缺失", findings.Single(item => item.RelativePath == "gone.mp4").State);
                Equal("新增", findings.Single(item => item.RelativePath == "new.jpg").State);
                // Four findings, one per file (same, changed, gone, new), so nothing is counted
                // twice.
                Equal(4, findings.Count);
            });
            Test("checksum manifest refuses paths outside the folder", delegate
            {
                string manifestPath = Path.Combine(root, "integrity-escape.json");
                // The entry is otherwise well formed, with a 64-character hash, so only the "../"
                // path can make Load reject it.
                File.WriteAllText(manifestPath, Json.Serialize(new ChecksumManifest { Files = { new ChecksumEntry { RelativePath = "../outside.jpg", Bytes = 1, Sha256 = new string('a', 64) } } }));
                Throws<InvalidDataException>(() => FileIntegrity.Load(manifestPath));
            });
        }

        static void RunEmbeddedPhotoTests()
        {
            Test("EXIF thumbnail is exported only when it decodes on its own", delegate
            {
                byte[] thumbnail;
                // A 20x14 JPEG becomes the preview a TIFF directory points to, wrapped in an Exif
                // APP1 segment.
                using (var stream = new MemoryStream()) { using (var bitmap = new Bitmap(20, 14)) bitmap.Save(stream, ImageFormat.Jpeg); thumbnail = stream.ToArray(); }
                string input = Path.Combine(root, "thumbnail-source.jpg");
                File.WriteAllBytes(input, EmbeddedJpeg(PreviewTiff(thumbnail)));
                string before = Hash(input);
                var request = Request(input); request.Operation = "thumbnail";
                var result = RepairEngine.Execute(request, null);
                True(result.Verified); Equal(RecoveryState.Partial, result.State); Equal(20, result.Width);
                // The output must be byte for byte the embedded JPEG, not a re-encoded copy.
                True(thumbnail.SequenceEqual(File.ReadAllBytes(result.OutputPath)));
                Equal(before, Hash(input));
                // With the thumbnail's scan cut away nothing can be verified, so nothing is written.
                File.WriteAllBytes(input, EmbeddedJpeg(PreviewTiff(thumbnail.Take(thumbnail.Length / 2).ToArray())));
                result = RepairEngine.Execute(request, null);
                // The failed export leaves the output path empty.
                False(result.Verified); Equal(RecoveryState.Failed, result.State); Equal("", result.OutputPath);
            });
        }

        static void RunAdditionalImageTests()
        {
            Test("BMP header fields are rebuilt and truncated rows are kept without invention", delegate
            {
                string input = Path.Combine(root, "header.bmp");
                // At 8 pixels of 3 bytes each row is 24 bytes, already a multiple of 4, and the
                // header is 54 bytes.
                using (var bitmap = new Bitmap(8, 6, PixelFormat.Format24bppRgb))
                {
                    using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.Blue);
                    bitmap.Save(input, ImageFormat.Bmp);
                }
                byte[] bytes = File.ReadAllBytes(input);
                // The file size field is wrong while every pixel row is present.
                BitConverter.GetBytes(7u).CopyTo(bytes, 2);
                File.WriteAllBytes(input, bytes);
                var result = RepairEngine.Execute(Request(input));
                True(result.Verified); Equal(RecoveryState.RecoveredReadable, result.State);
                // Pixel (7, 5) is the last pixel of the image, so the whole area survived.
                using (var repaired = new Bitmap(result.OutputPath)) Equal(Color.Blue.ToArgb(), repaired.GetPixel(7, 5).ToArgb());
                // Half of the rows are gone: only whole rows come back, the height shrinks.
                string cut = Path.Combine(root, "rows.bmp");
                // 54 + 24 * 3 keeps the header and exactly three of the six rows.
                File.WriteAllBytes(cut, bytes.Take(54 + 24 * 3).ToArray());
                result = RepairEngine.Execute(Request(cut));
                True(result.Verified); Equal(RecoveryState.Partial, result.State); Equal(3, result.Height);
                // A pixel offset with its high bit set is replaced like any other bad offset.
                BitConverter.GetBytes(0x80000036u).CopyTo(bytes, 10);
                File.WriteAllBytes(input, bytes);
                // These bytes still carry the wrong size field of 7, so both header fields are
                // rebuilt at once.
                Equal(RecoveryState.RecoveredReadable, RepairEngine.Execute(Request(input)).State);
            });
        }
    }
}
