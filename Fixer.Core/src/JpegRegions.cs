using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Fixer.Core
{
    public static class JpegRegions
    {
        /// <summary>
        /// Restart markers reset the DC predictors, so each interval of a baseline scan can be read
        /// alone. Every interval is first walked through its Huffman codes; the ones that use up
        /// their bytes exactly are decoded by FFmpeg, packed as rows of a standalone JPEG, and
        /// copied back to their places. All other pixels stay transparent: nothing is painted in.
        /// </summary>
        public static RepairResult Recover(RepairRequest request, Action<RepairProgress> progress = null)
        {
            var result = new RepairResult { InputPath = request.InputPath, MediaType = "image", State = RecoveryState.Failed, Method = "JPEG restart regions" };
            if (new FileInfo(request.InputPath).Length > 64L * 1024 * 1024) throw new InvalidDataException("图片超过 64 MB 的安全处理限制。");
            var source = new SourceIdentity(request.InputPath);
            var bytes = File.ReadAllBytes(request.InputPath);
            progress?.Invoke(new RepairProgress { Stage = "diagnose", Message = "正在检查 JPEG 重启区间", Percent = 10 });
            var header = JpegRecovery.Parse(bytes);
            byte[] frame = header.Frame, scan = header.Scan;
            int width = frame[3] << 8 | frame[4], height = frame[1] << 8 | frame[2];
            // Grayscale, or YCbCr whose two chroma components share factors that divide the luma
            // ones; the ratio names the planar format FFmpeg hands back (1x2 everywhere is 4:4:4).
            int luma = frame[5] == 1 ? 0x11 : frame[7], sampled = frame[5] == 3 ? frame[10] : 0x11;
            int hr = (luma >> 4) / Math.Max(1, sampled >> 4), vr = (luma & 15) / Math.Max(1, sampled & 15);
            var formats = new Dictionary<int, string> { [0x11] = "yuvj444p", [0x21] = "yuvj422p", [0x22] = "yuvj420p", [0x12] = "yuvj440p", [0x41] = "yuvj411p" };
            string format = frame[5] == 1 ? "gray" : frame[5] != 3 || frame[13] != sampled || hr * (sampled >> 4) != luma >> 4 || vr * (sampled & 15) != (luma & 15) || !formats.ContainsKey(hr << 4 | vr) ? "" : formats[hr << 4 | vr];
            if (header.FrameMarker != 0xc0 || frame[0] != 8 || scan[0] != frame[5] || format.Length == 0 || width == 0 || height == 0 || (long)width * height > 40_000_000)
                throw new NotSupportedException("仅支持 8 位基线 JPEG（灰度或 YCbCr，单次扫描）；渐进式等编码没有可独立读取的重启区间。");
            if (header.MissingTables) throw new InvalidDataException("JPEG 编码表缺失，无法逐区间读取。");
            // A single-component scan codes one block per MCU whatever its sampling factors.
            int mcuWidth = 8 * (luma >> 4), mcuHeight = 8 * (luma & 15);
            int columns = (width + mcuWidth - 1) / mcuWidth, total = columns * ((height + mcuHeight - 1) / mcuHeight);
            int interval = 0, frameOffset = 0, offset = 2;
            while (offset < header.ScanOffset)
            {
                if (bytes[offset + 1] == 0xff) { offset++; continue; }
                if (bytes[offset + 1] == 0xdd) interval = bytes[offset + 4] << 8 | bytes[offset + 5];
                if (bytes[offset + 1] == header.FrameMarker) frameOffset = offset;
                offset += 2 + (bytes[offset + 2] << 8 | bytes[offset + 3]);
            }
            if (interval == 0) throw new NotSupportedException("JPEG 没有重启间隔，无法分区间读取。");
            result.Width = width; result.Height = height;
            result.Regions = new RegionalRecoveryData { Format = "JPEG", Width = width, Height = height, UnknownPixels = (long)width * height };
            // Blocks per MCU and the Huffman tables of each scan component, in scan order.
            var blocks = new int[scan[0]]; var dc = new byte[scan[0]][]; var ac = new byte[scan[0]][];
            for (var c = 0; c < scan[0]; c++)
            {
                var sampling = frame[7 + 3 * Enumerable.Range(0, frame[5]).Single(i => frame[6 + 3 * i] == scan[1 + 2 * c])];
                blocks[c] = frame[5] == 1 ? 1 : (sampling >> 4) * (sampling & 15);
                dc[c] = header.Tables[256 + (scan[2 + 2 * c] >> 4)]; ac[c] = header.Tables[272 + (scan[2 + 2 * c] & 15)];
            }
            // Only RST0..RST7 in turn and the end marker split the scan. Any other FF pair stays in
            // its interval, whose walk then fails; a restart marker out of turn ends the scan.
            var starts = new List<int> { header.EntropyOffset }; var ends = new List<int>();
            for (var i = header.EntropyOffset; i + 1 < bytes.Length && ends.Count < starts.Count; i++)
            {
                if (bytes[i] != 0xff || bytes[i + 1] < 0xd0 || bytes[i + 1] > 0xd9) continue;
                ends.Add(i);
                if (bytes[i + 1] == 0xd0 + (starts.Count - 1) % 8) starts.Add(i + 2);
            }
            if (ends.Count < starts.Count) ends.Add(bytes.Length);
            var expected = (total + interval - 1) / interval;
            if (starts.Count != expected)
            {
                Diagnostics.Add(result, "JPEG_SCAN_DAMAGED", "JPEG 重启标记缺失或顺序错误", "找到 " + starts.Count + " 个重启区间，按尺寸应有 " + expected + " 个；各区间的位置无法确定。", "保留原件，当前不把无法定位的区间当作恢复像素。", "confirmed", "error", "original");
                result.Message = "JPEG 重启标记缺失或顺序错误，无法确定区间位置，未导出结果。";
                source.AssertUnchanged();
                return result;
            }
            progress?.Invoke(new RepairProgress { Stage = "jpeg-regions", Message = "正在逐区间核对编码数据", Percent = 25 });
            var good = new List<int>(); long recovered = 0;
            for (var n = 0; n < starts.Count; n++)
            {
                SafeFiles.CheckOperation(request);
                var verified = Walk(new EntropyReader(bytes, starts[n], ends[n]), Math.Min(interval, total - n * interval), blocks, dc, ac);
                if (verified) good.Add(n);
                // An interval that wraps to the next MCU row gives one rectangle per row, all with
                // its one-based number.
                for (int first = n * interval, last = Math.Min(total, first + interval); first < last; first = (first / columns + 1) * columns)
                {
                    int x = first % columns * mcuWidth, y = first / columns * mcuHeight, stop = Math.Min(last, (first / columns + 1) * columns) - first / columns * columns;
                    var area = new PixelRegion { Index = n + 1, X = x, Y = y, Width = Math.Min(width, stop * mcuWidth) - x, Height = Math.Min(height, y + mcuHeight) - y, Verified = verified };
                    result.Regions.Areas.Add(area);
                    if (verified) recovered += (long)area.Width * area.Height;
                }
            }
            result.Regions.RecoveredPixels = recovered; result.Regions.UnknownPixels = (long)width * height - recovered;
            if (good.Count == 0)
            {
                Diagnostics.Add(result, "JPEG_SCAN_DAMAGED", "JPEG 没有可独立读取的重启区间", "全部 " + starts.Count + " 个重启区间的编码数据都未通过核对。", "保留原件，当前不把解码器填充区域当作恢复像素。", "confirmed", "error", "original");
                result.Message = "没有可独立读取的重启区间，未导出结果。";
                source.AssertUnchanged();
                return result;
            }
            progress?.Invoke(new RepairProgress { Stage = "jpeg-regions", Message = "正在独立解码可读区间", Percent = 50 });
            var bgra = new byte[width * height * 4];
            using var workspace = new JobWorkspace(request.OutputDirectory, request.WorkspaceId);
            // Only the last interval can be shorter, so there are at most two groups. Each group
            // becomes one JPEG whose rows hold whole intervals; the last row is padded by repeating
            // an interval, whose second copy is never read.
            foreach (var group in good.GroupBy(n => Math.Min(interval, total - n * interval)))
            {
                int count = group.Key, across = Math.Max(1, Math.Min(group.Count(), 65535 / (count * mcuWidth))), rows = (group.Count() + across - 1) / across;
                int stripWidth = across * count * mcuWidth, stripHeight = rows * mcuHeight, chroma = format == "gray" ? 0 : stripWidth / hr * (stripHeight / vr);
                var members = group.Concat(Enumerable.Repeat(group.Last(), across * rows - group.Count())).ToList();
                var strip = new MemoryStream(); strip.Write(bytes, 0, header.EntropyOffset);
                for (var m = 0; m < members.Count; m++)
                {
                    if (m > 0) { strip.WriteByte(0xff); strip.WriteByte((byte)(0xd0 + (m - 1) % 8)); }
                    strip.Write(bytes, starts[members[m]], ends[members[m]] - starts[members[m]]);
                }
                strip.WriteByte(0xff); strip.WriteByte(0xd9);
                var jpeg = strip.ToArray();
                jpeg[frameOffset + 5] = (byte)(stripHeight >> 8); jpeg[frameOffset + 6] = (byte)stripHeight; jpeg[frameOffset + 7] = (byte)(stripWidth >> 8); jpeg[frameOffset + 8] = (byte)stripWidth;
                string stripPath = workspace.FilePath("strip-" + count + ".jpg"), planesPath = workspace.FilePath("strip-" + count + ".yuv");
                File.WriteAllBytes(stripPath, jpeg);
                // The same fixed C IDCT on every run, and any bitstream error fails the decode.
                var decode = VideoRepair.Run(request, request.Tools.FfmpegPath, new[] { "-v", "error", "-nostdin", "-xerror", "-err_detect", "explode", "-cpuflags", "0", "-idct", "simple", "-noautorotate",
                    "-i", stripPath, "-frames:v", "1", "-pix_fmt", format, "-c:v", "rawvideo", "-f", "rawvideo", planesPath }, 0, "");
                if (decode.ExitCode != 0 || decode.Error.Length > 0 || !File.Exists(planesPath) || new FileInfo(planesPath).Length != (long)stripWidth * stripHeight + 2L * chroma)
                    throw new InvalidDataException("重启区间的独立解码未通过，未导出结果。");
                var planes = File.ReadAllBytes(planesPath);
                for (var s = 0; s < group.Count() * count; s++)
                {
                    int sx = s % (across * count) * mcuWidth, sy = s / (across * count) * mcuHeight, mcu = members[s / count] * interval + s % count, x0 = mcu % columns * mcuWidth, y0 = mcu / columns * mcuHeight;
                    for (var y = 0; y < mcuHeight && y0 + y < height; y++)
                        for (var x = 0; x < mcuWidth && x0 + x < width; x++)
                        {
                            // Full-range YCbCr; chroma is repeated over its samples, not interpolated.
                            double value = planes[(sy + y) * stripWidth + sx + x], cb = 0, cr = 0;
                            if (chroma > 0) { var c = (sy + y) / vr * (stripWidth / hr) + (sx + x) / hr; cb = planes[stripWidth * stripHeight + c] - 128; cr = planes[stripWidth * stripHeight + chroma + c] - 128; }
                            var pixel = ((y0 + y) * width + x0 + x) * 4;
                            bgra[pixel] = Sample(value + 1.772 * cb); bgra[pixel + 1] = Sample(value - 0.344136 * cb - 0.714136 * cr); bgra[pixel + 2] = Sample(value + 1.402 * cr); bgra[pixel + 3] = 255;
                        }
                }
            }
            var candidate = workspace.FilePath("regions.png");
            SafeFiles.EnsureSpace(request, (long)width * height * 4 + 64L * 1024 * 1024);
            SaveBgra(bgra, width, height, candidate);
            progress?.Invoke(new RepairProgress { Stage = "validate", Message = "正在重新读取区域结果", Percent = 85 });
            SafeFiles.CheckOperation(request);
            using (var check = ImageRepair.Decode(File.ReadAllBytes(candidate)))
                if (check.Width != width || check.Height != height) throw new InvalidDataException("区域结果尺寸验证失败。");
            source.AssertUnchanged();
            SafeFiles.CheckOperation(request);
            result.OutputPath = SafeFiles.Promote(candidate, request.InputPath, request.OutputDirectory, ".png");
            result.PreviewPath = result.OutputPath;
            result.OutputBytes = new FileInfo(result.OutputPath).Length;
            result.Verified = true;
            result.State = good.Count < starts.Count ? RecoveryState.Partial : RecoveryState.RecoveredReadable;
            result.Message = "已另存 " + good.Count + "/" + starts.Count + " 个可独立读取的重启区间。";
            if (good.Count < starts.Count) result.Warnings.Add("未通过核对的区间保持透明，没有补画；读取通过不证明原始像素完整。");
            return result;
        }

        static byte Sample(double value) { return (byte)Math.Max(0, Math.Min(255, Math.Round(value))); }

        /// <summary>
        /// Reads every block of the interval's MCUs. The interval passes only when each code is in
        /// its table, no block runs past 64 coefficients, and the bits end inside the last byte
        /// with 1-bit padding.
        /// </summary>
        static bool Walk(EntropyReader reader, int mcus, int[] blocks, byte[][] dc, byte[][] ac)
        {
            for (var m = 0; m < mcus; m++)
                for (var c = 0; c < blocks.Length; c++)
                    for (var b = 0; b < blocks[c]; b++)
                    {
                        var size = reader.Symbol(dc[c]);
                        if (size < 0 || size > 11 || !reader.Skip(size)) return false;
                        for (var k = 1; k < 64; k++)
                        {
                            var symbol = reader.Symbol(ac[c]);
                            if (symbol < 0) return false;
                            if (symbol == 0) break;
                            // 0xF0 skips sixteen zeros; any other symbol needs a size of 1 to 10.
                            k += symbol >> 4;
                            if (k > 63 || (symbol & 15) > 10 || (symbol & 15) == 0 && symbol != 0xf0 || !reader.Skip(symbol & 15)) return false;
                        }
                    }
            return reader.Finished;
        }

        sealed class EntropyReader
        {
            readonly byte[] bytes; readonly int end; int position, current, left;
            internal EntropyReader(byte[] data, int start, int stop) { bytes = data; position = start; end = stop; }
            /// <summary>
            /// Returns -1 past the interval or at an FF that is not followed by a stuffed 00.
            /// </summary>
            internal int Bit()
            {
                if (left == 0)
                {
                    if (position >= end || bytes[position] == 0xff && (position + 1 >= end || bytes[position + 1] != 0)) return -1;
                    current = bytes[position]; position += current == 0xff ? 2 : 1; left = 8;
                }
                return (current >> --left) & 1;
            }
            internal bool Skip(int count) { while (count-- > 0) if (Bit() < 0) return false; return true; }
            /// <summary>
            /// The table is stored as its class/id byte, 16 code counts, then the symbols in code
            /// order, so canonical codes are matched one length at a time.
            /// </summary>
            internal int Symbol(byte[] table)
            {
                for (int length = 1, code = 0, first = 0, index = 17; length <= 16; length++)
                {
                    var bit = Bit(); if (bit < 0) return -1;
                    code = code << 1 | bit;
                    if (code - first < table[length]) return table[index + code - first];
                    index += table[length]; first = (first + table[length]) << 1;
                }
                return -1;
            }
            internal bool Finished => position == end && (current & ((1 << left) - 1)) == (1 << left) - 1;
        }

        /// <summary>
        /// Writes 8-bit BGRA rows (width * 4 bytes each, alpha kept) as a PNG.
        /// </summary>
        public static void SaveBgra(byte[] bgra, int width, int height, string path)
        {
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try { for (int y = 0; y < height; y++) Marshal.Copy(bgra, y * width * 4, data.Scan0 + y * data.Stride, width * 4); }
                finally { bitmap.UnlockBits(data); }
                bitmap.Save(path, ImageFormat.Png);
            }
        }
    }
}
