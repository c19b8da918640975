using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using Fixer.Core;

namespace Fixer.Tests
{
    internal static partial class Program
    {
        /// <summary>
        /// A little-endian DNG with one directory: one strip of 160×120 16-bit RGGB samples from
        /// DngValue, with the calibration tags the rebuild keeps (camera model, orientation, D65
        /// illuminant, identity colour matrix, neutral white balance, white level). Values longer
        /// than 4 bytes follow the directory, then the samples. brokenNext points the next-directory
        /// link past the end of the file; brokenMatrix does so with the colour matrix's value
        /// address, which spoils the directory itself.
        /// </summary>
        private static byte[] DngFile(bool brokenNext, bool brokenMatrix)
        {
            const int width = 160, height = 120;
            var tags = new List<DngTagFixture>();
            // Rational types (5, 10) take two values per count; unit is the bytes per value.
            Action<int, int, int, long[]> add = (id, type, unit, values) => tags.Add(new DngTagFixture { Id = id, Type = type,
                Count = type == 5 || type == 10 ? values.Length / 2 : values.Length, Bytes = values.SelectMany(value => BitConverter.GetBytes(value).Take(unit)).ToArray() });
            add(256, 4, 4, new long[] { width }); add(257, 4, 4, new long[] { height }); add(258, 3, 2, new long[] { 16 }); add(259, 3, 2, new long[] { 1 });
            add(262, 3, 2, new long[] { 32803 }); add(273, 4, 4, new long[] { 0 }); add(274, 3, 2, new long[] { 1 }); add(277, 3, 2, new long[] { 1 });
            add(278, 4, 4, new long[] { height }); add(279, 4, 4, new long[] { width * height * 2 }); add(284, 3, 2, new long[] { 1 });
            add(33421, 3, 2, new long[] { 2, 2 }); add(33422, 1, 1, new long[] { 0, 1, 1, 2 }); add(50706, 1, 1, new long[] { 1, 4, 0, 0 });
            add(50708, 2, 1, "Test Camera\0".Select(c => (long)c).ToArray()); add(50717, 4, 4, new long[] { 65535 });
            add(50721, 10, 4, new long[] { 1, 1, 0, 1, 0, 1, 0, 1, 1, 1, 0, 1, 0, 1, 0, 1, 1, 1 }); add(50728, 5, 4, new long[] { 1, 1, 1, 1, 1, 1 });
            add(50778, 3, 2, new long[] { 21 });
            int offset = 8 + 2 + tags.Count * 12 + 4;
            foreach (DngTagFixture tag in tags.Where(tag => tag.Bytes.Length > 4)) { tag.Offset = offset; offset += tag.Bytes.Length + 1 & ~1; }
            tags.Single(tag => tag.Id == 273).Bytes = BitConverter.GetBytes(offset);
            int end = offset + width * height * 2;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(new byte[] { 0x49, 0x49, 42, 0, 8, 0, 0, 0 });
                writer.Write((ushort)tags.Count);
                foreach (DngTagFixture tag in tags)
                {
                    writer.Write((ushort)tag.Id); writer.Write((ushort)tag.Type); writer.Write(tag.Count);
                    if (tag.Bytes.Length > 4) writer.Write(brokenMatrix && tag.Id == 50721 ? end + 100 : tag.Offset);
                    else { writer.Write(tag.Bytes); writer.Write(new byte[4 - tag.Bytes.Length]); }
                }
                writer.Write(brokenNext ? end + 100 : 0);
                foreach (DngTagFixture tag in tags.Where(tag => tag.Bytes.Length > 4)) { writer.Write(tag.Bytes); if ((tag.Bytes.Length & 1) != 0) writer.Write((byte)0); }
                for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) writer.Write(DngValue(x, y, width, height, 16));
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// sensor.dng is intact; sensor-damaged.dng, which the desktop smoke rebuilds, has a
        /// broken next-directory link.
        /// </summary>
        private static void MakeDngCases(string directory)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(Path.Combine(directory, "sensor.dng"), DngFile(false, false));
            File.WriteAllBytes(Path.Combine(directory, "sensor-damaged.dng"), DngFile(true, false));
        }

        private static void RunDngRecoveryTests()
        {
            Test("DNG 16-bit single directory is rebuilt and read back by LibTiff and FFmpeg", delegate
            {
                string file = Path.Combine(root, "rebuild.dng"); File.WriteAllBytes(file, DngFile(false, false)); string before = Hash(file);
                RepairRequest request = Request(file); request.Operation = "dng-rebuild";
                RepairResult result = RepairEngine.Execute(request, null);
                if (!result.Verified) throw new Exception(result.Message);
                True(result.Dng.IndependentSamplesMatched);
                // Every rebuilt sample must be the source value, read by LibTiff on its own.
                using (Tiff image = Tiff.Open(result.OutputPath, "r"))
                {
                    byte[] line = new byte[160 * 2];
                    for (int y = 0; y < 120; y++) { True(image.ReadScanline(line, y)); for (int x = 0; x < 160; x++) Equal(DngValue(x, y, 160, 120, 16), BitConverter.ToUInt16(line, x * 2)); }
                }
                ProcessResult decoded = ProcessRunner.Run(TestTools().FfmpegPath, new[] { "-v", "error", "-i", result.OutputPath, "-f", "null", "-" }, 20);
                True(decoded.ExitCode == 0 && decoded.Error.Trim().Length == 0);
                using (Bitmap inspection = new Bitmap(result.PreviewPath)) Equal(160, inspection.Width);
                Equal(before, Hash(file));
            });
            Test("DNG with a damaged directory is refused without output", delegate
            {
                string file = Path.Combine(root, "damaged-directory.dng"); File.WriteAllBytes(file, DngFile(false, true));
                RepairRequest request = Request(file); request.Operation = "dng-rebuild";
                RepairResult result = RepairEngine.Execute(request, null);
                True(!result.Verified); Equal(RecoveryState.Unsupported, result.State); Equal("", result.OutputPath);
            });
        }
    }
}
