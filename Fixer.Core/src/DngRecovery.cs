/*
 * Rebuilds an uncompressed DNG's main sensor image as a new little-endian, single-strip DNG with
 * 16-bit samples, and carries across only calibration tags that pass validation. Recover checks
 * the input and calls ReadCalibration to validate and collect the tags it keeps. It then unpacks
 * every sensor row into a staging file while sampling a grey preview, and WriteDng builds the new
 * file from that staging file. The result is checked three ways: by LibTiff in VerifySamples, by
 * an FFmpeg decode, and by re-reading each kept tag byte for byte. Only then are the DNG and the
 * preview promoted to the output directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Drawing;
using BitMiracle.LibTiff.Classic;

namespace Fixer.Core {
    /// <summary>
    /// Every step that fails throws instead of guessing a value. Recover deletes any output it has
    /// already promoted before it rethrows.
    /// </summary>
    public static class DngRecovery {
        /// <summary>
        /// Serialises VerifySamples, because Tiff.SetTagExtender changes process-wide LibTiff state
        /// that it later restores.
        /// </summary>
        private static readonly object tiffGate = new object();
        /// <summary>
        /// A raw TIFF directory entry ready to write. Data already holds little-endian bytes, so it
        /// can be copied straight into the output file.
        /// </summary>
        private sealed class Tag { internal int Id; internal int Type; internal uint Count; internal byte[] Data; }
        /// <summary>
        /// Holds the tags kept for the output, plus the white level, the active-area origin and the
        /// black-level pattern that the preview uses to scale samples.
        /// </summary>
        private sealed class Calibration {
            internal int White;
            internal int Top;
            internal int Left;
            internal readonly List<Tag> Tags = new List<Tag>();
            /// <summary>
            /// With no black-level repeat tag, the pattern is 1×1. Black then holds one level, and
            /// it stays zero when no black-level tag exists either.
            /// </summary>
            internal int BlackRows = 1;
            internal int BlackColumns = 1;
            internal double[] Black = new double[1];
        }
        /// <summary>
        /// Packs values little-endian at 1 byte for BYTE (type 1), 2 for SHORT (type 3) and 4 for
        /// any other type. For example, Integers(258, 3, 16) yields Data {0x10, 0x00} with Count 1.
        /// </summary>
        private static Tag Integers(int id, int type, params uint[] values) {
            int width = type == 3 ? 2 : type == 1 ? 1 : 4, i, j;
            byte[] data = new byte[values.Length * width];
            for (i = 0; i < values.Length; i++) {
                for (j = 0; j < width; j++) data[i * width + j] = (byte)(values[i] >> (8 * j));
            }
            return new Tag { Id = id, Type = type, Count = (uint)values.Length, Data = data };
        }
        /// <summary>
        /// Looks up a tag on one directory and returns null when it is absent. When required is
        /// set, a missing tag throws NotSupportedException.
        /// </summary>
        private static TiffField64 Field(TiffPage64 page, int id, bool required = false) {
            TiffField64 value;
            page.Tags.TryGetValue(id, out value);
            if (required && value == null) {
                throw new NotSupportedException("DNG缺少必要元数据标签 " + id + "，未猜测参数。");
            }
            return value;
        }
        /// <summary>
        /// Reads exactly count numbers and throws if the field is missing, its count differs or its
        /// type is not listed. Entry i starts at i times the field's Unit bytes.
        /// </summary>
        private static double[] Numbers(TiffStreamReader reader, TiffField64 field, int count, params int[] types) {
            if (field == null || (long)field.Count != count || !types.Contains(field.Type)) throw new InvalidDataException("DNG元数据类型或数量不符合受支持布局。");
            byte[] raw = reader.Bytes(field);
            double[] result = new double[count];
            for (int i = 0; i < count; i++) {
                int start = i * field.Unit;
                // For RATIONAL (5) and SRATIONAL (10), the numerator and denominator are 4 bytes
                // each, and the signed type is read through an int cast. A denominator of zero or
                // less is rejected, so 3/0 throws instead of producing infinity.
                if (field.Type == 5 || field.Type == 10) {
                    long numerator = field.Type == 10 ? (int)reader.Number(raw, start, 4) : (long)reader.Number(raw, start, 4);
                    long denominator = field.Type == 10 ? (int)reader.Number(raw, start + 4, 4) : (long)reader.Number(raw, start + 4, 4);
                    if (denominator <= 0) throw new InvalidDataException("DNG校准参数的分母无效。");
                    result[i] = (double)numerator / denominator;
                } else {
                    result[i] = reader.Number(raw, start, field.Unit);
                }
                if (double.IsNaN(result[i]) || double.IsInfinity(result[i])) throw new InvalidDataException("DNG校准参数不是有限数值。");
            }
            return result;
        }
        /// <summary>
        /// Copies a field's bytes into the kept list, normalised to little-endian to match the "II"
        /// file that WriteDng writes.
        /// </summary>
        private static void Keep(TiffStreamReader reader, Calibration calibration, TiffField64 field) {
            byte[] raw = (byte[])reader.Bytes(field).Clone();
            // A rational is reversed as two 4-byte halves, so the numerator and denominator each
            // keep their place. Single-byte types such as ASCII and BYTE are never reversed.
            int width = field.Type == 5 || field.Type == 10 ? 4 : field.Unit;
            if (!reader.Little && width > 1) {
                for (int offset = 0; offset < raw.Length; offset += width) Array.Reverse(raw, offset, width);
            }
            calibration.Tags.Add(new Tag { Id = field.Id, Type = field.Type, Count = (uint)field.Count, Data = raw });
        }
        /// <summary>
        /// An absent optional matrix is skipped. A present one must be nine SRATIONAL values, with
        /// each value at most 100 in magnitude and a determinant of at least 1e-10 in magnitude.
        /// </summary>
        private static void Matrix(TiffStreamReader reader, Calibration calibration, TiffField64 field) {
            if (field == null) return;
            double[] values = Numbers(reader, field, 9, 10);
            // This is the cofactor expansion of the 3×3 determinant along the first row. A
            // near-zero result means the matrix cannot be inverted.
            double determinant = values[0] * (values[4] * values[8] - values[5] * values[7])
                - values[1] * (values[3] * values[8] - values[5] * values[6])
                + values[2] * (values[3] * values[7] - values[4] * values[6]);
            if (values.Any(value => Math.Abs(value) > 100) || Math.Abs(determinant) < 1e-10) {
                throw new InvalidDataException("DNG色彩矩阵无效或不可逆。");
            }
            Keep(reader, calibration, field);
        }
        /// <summary>
        /// Validates the root and sensor directories and returns the tags to carry over. Most
        /// colour tags are read from root, while the white and black levels, active area, crop and
        /// scale tags are read from the sensor directory. Any value it cannot verify throws instead
        /// of being dropped or guessed.
        /// </summary>
        private static Calibration ReadCalibration(TiffStreamReader reader, TiffPage64 root, TiffPage64 sensor, RawSensorRegion region) {
            // A sensor directory whose NewSubfileType (254) is non-zero is a derived image, not
            // the primary raw data. An absent tag defaults to 0.
            if (!root.Valid || !sensor.Valid || reader.Scalar(sensor, 254, 0) != 0UL) {
                throw new NotSupportedException("DNG主传感器目录无效或为派生图像。");
            }
            Calibration calibration = new Calibration();
            TiffField64 versionField = Field(root, 50706, true);
            byte[] version = reader.Bytes(versionField);
            if (versionField.Type != 1 || version.Length != 4
                || version[0] != 1 || version[1] > 7
                || (version[2] != 0 && (version[1] != 7 || version[2] != 1))
                || version[3] != 0 || (reader.Big && version[1] < 6)) {
                throw new NotSupportedException("DNG版本不在当前验证范围。");
            }
            TiffField64 backward = Field(root, 50707);
            if (backward != null) {
                byte[] raw = reader.Bytes(backward);
                // The backward-version minor number may not exceed the file's own minor number.
                // For example, backward 1.5 with version 1.4 is rejected.
                if (backward.Type != 1 || raw.Length != 4 || raw[0] != 1 || raw[1] > version[1] || raw[2] != 0 || raw[3] != 0) {
                    throw new NotSupportedException("DNG向后兼容版本无效或需要未验证的格式特性。");
                }
            }
            int[] color = { 50706, 50707, 50708, 50710, 50711, 50713, 50714, 50717, 50718, 50719, 50720, 50721, 50722, 50723, 50724,
                50727, 50728, 50729, 50730, 50731, 50732, 50733, 50734, 50738, 50739, 50778, 50779, 50780, 50829, 50931, 50932,
                50964, 50965 };
            int[] nonColor = { 50709, 50735, 50736, 50740, 50741, 50781, 50827, 50828, 50966, 50967, 50968, 50969, 50970, 50971,
                50972, 50973 };
            int[] named = { 50710, 50711, 50713, 50714, 50717, 50718, 50719, 50720, 50733, 50738, 50739, 50780, 50829 };
            // Any DNG-range tag that is on neither list rejects the file, as does 34675. Tags on
            // the nonColor list are tolerated but never kept.
            foreach (TiffPage64 page in new[] { root, sensor }.Distinct()) {
                foreach (int id in page.Tags.Keys) {
                    if (((id >= 50706 && !color.Contains(id) && !nonColor.Contains(id)) || id == 34675))
                        throw new NotSupportedException("DNG含当前无法保留的色彩、校正或扩展标签 " + id + "；未丢弃这些参数后强行重建。");
                    // When the sensor directory is separate, only tags on the named list may sit
                    // there. Any other colour tag found there rejects the file instead of choosing
                    // which directory takes precedence.
                    if (!ReferenceEquals(root, sensor) && ReferenceEquals(page, sensor) && color.Contains(id) && !named.Contains(id))
                        throw new NotSupportedException("DNG全局校准标签位于非标准目录，当前不猜测优先关系。");
                }
            }
            TiffField64 model = Field(root, 50708, true);
            byte[] modelBytes = reader.Bytes(model);
            // The camera model must be NUL-terminated ASCII of 2 to 256 bytes, with every byte
            // before the terminator in the printable range 32 to 126.
            if (model.Type != 2 || modelBytes.Length < 2 || modelBytes.Length > 256 || modelBytes.Last() != 0
                || modelBytes.Take(modelBytes.Length - 1).Any(value => value < 32 || value > 126)) {
                throw new InvalidDataException("DNG相机型号标签无效。");
            }
            Keep(reader, calibration, model);
            TiffField64 orientation = Field(root, 274, true);
            double orientationValue = Numbers(reader, orientation, 1, 3)[0];
            if (orientationValue < 1 || orientationValue > 8) throw new InvalidDataException("DNG方向标签无效。");
            Keep(reader, calibration, orientation);
            // Either the second colour matrix or the second illuminant switches on the
            // two-illuminant path, and that path then requires both illuminant tags.
            bool dualIlluminant = Field(root, 50722) != null || Field(root, 50779) != null;
            foreach (int id in dualIlluminant ? new[] { 50778, 50779 } : new[] { 50778 }) {
                TiffField64 illuminant = Field(root, id, true);
                int code = (int)Numbers(reader, illuminant, 1, 3)[0];
                // Only the illuminant codes listed here are accepted. Any other code, such as 0,
                // throws.
                if (!new[] { 1, 2, 3, 4, 9, 10, 11, 12, 13, 14, 15, 17, 18, 19, 20, 21, 22, 23, 24 }.Contains(code)) {
                    throw new NotSupportedException("DNG校准光源未知或需要额外光谱参数。");
                }
                Keep(reader, calibration, illuminant);
            }
            Matrix(reader, calibration, Field(root, 50721, true));
            if (dualIlluminant) Matrix(reader, calibration, Field(root, 50722, true));
            foreach (int id in new[] { 50723, 50724, 50964, 50965 }) {
                // Second-set matrices are rejected without a second illuminant. First-set optional
                // matrices go through the same Matrix checks whenever they are present.
                if (!dualIlluminant && (id == 50724 || id == 50965) && Field(root, id) != null) {
                    throw new InvalidDataException("DNG第二组校准矩阵缺少对应光源。");
                }
                Matrix(reader, calibration, Field(root, id));
            }
            TiffField64 neutral = Field(root, 50728);
            TiffField64 white = Field(root, 50729);
            // Exactly one white-balance form must be present. Having both tags, or neither,
            // throws.
            if ((neutral == null) == (white == null)) {
                throw new NotSupportedException("DNG必须有且仅有一种可验证的拍摄白平衡参数。");
            }
            TiffField64 balance = neutral ?? white;
            double[] balanceValues = Numbers(reader, balance, neutral != null ? 3 : 2, neutral != null ? new[] { 3, 5 } : new[] { 5 });
            // Neutral values must lie in (0, 100]. The two chromaticity values must also add up to
            // less than 1, so 0.3457 + 0.3585 = 0.7042 passes.
            if (balanceValues.Any(value => value <= 0 || value > 100) || (white != null && balanceValues.Sum() >= 1)) {
                throw new InvalidDataException("DNG白平衡参数无效。");
            }
            Keep(reader, calibration, balance);
            int[] rendering = { 50727, 50730, 50731, 50732, 50734 };
            foreach (int id in rendering) {
                TiffField64 field = Field(root, id);
                if (field == null) continue;
                // Tag 50727 takes three RATIONAL values, 50730 takes one SRATIONAL that may be
                // zero or negative, and the rest take one positive RATIONAL. Tag 50734 is also
                // capped at 1.
                double[] values = Numbers(reader, field, id == 50727 ? 3 : 1, id == 50730 ? 10 : 5);
                if (values.Any(value => Math.Abs(value) > 100 || (id != 50730 && value <= 0)) || (id == 50734 && values[0] > 1)) {
                    throw new InvalidDataException("DNG渲染参数越界。");
                }
                Keep(reader, calibration, field);
            }
            foreach (int id in new[] { 50931, 50932 }) {
                TiffField64 field = Field(root, id);
                if (field == null) continue;
                // Each of these must be ASCII, 1 to 256 bytes long, and end in NUL. The contents
                // are not checked further.
                if (field.Type != 2 || field.Count > 256 || field.Count < 1 || reader.Bytes(field).Last() != 0) {
                    throw new InvalidDataException("DNG校准签名无效。");
                }
                Keep(reader, calibration, field);
            }
            TiffField64 whiteField = Field(sensor, 50717);
            // With no tag, the white level is the largest code for the bit depth, for example 4095
            // at 12 bits. A stored value must fall in 1 to 4095, so 4096 is rejected.
            calibration.White = whiteField == null ? (1 << region.BitDepth) - 1 : checked((int)Numbers(reader, whiteField, 1, 3, 4)[0]);
            if (calibration.White <= 0 || calibration.White >= 1 << region.BitDepth) {
                throw new InvalidDataException("DNG白电平超出原采样位深。");
            }
            // The white level is always written as a single LONG, whatever type the source used,
            // so it takes part in the byte-for-byte check after export.
            calibration.Tags.Add(Integers(50717, 4, (uint)calibration.White));
            TiffField64 repeat = Field(sensor, 50713);
            TiffField64 blackField = Field(sensor, 50714);
            if (repeat != null) {
                // Only 1×1, 1×2, 2×1 and 2×2 black-level patterns are accepted. These set the
                // number of black values expected next.
                double[] repeatValues = Numbers(reader, repeat, 2, 3);
                if (repeatValues.Any(value => value < 1 || value > 2)) {
                    throw new NotSupportedException("当前支持1×1或2×2范围内的黑电平重复布局。");
                }
                calibration.BlackRows = (int)repeatValues[0];
                calibration.BlackColumns = (int)repeatValues[1];
                Keep(reader, calibration, repeat);
            }
            if (blackField != null) {
                // The black-level count must equal rows times columns, for example four values for
                // 2×2. Each value must lie in [0, White) so that the preview divisor White − black
                // stays positive.
                calibration.Black = Numbers(reader, blackField, calibration.BlackRows * calibration.BlackColumns, 3, 4, 5);
                if (calibration.Black.Any(value => value < 0 || value >= calibration.White)) {
                    throw new InvalidDataException("DNG黑电平超出有效范围。");
                }
                Keep(reader, calibration, blackField);
            } else {
                calibration.Black = new double[calibration.BlackRows * calibration.BlackColumns];
            }
            double[] safeArea = { 0, 0, region.Height, region.Width };
            TiffField64 activeArea = Field(sensor, 50829);
            if (activeArea != null) {
                // ActiveArea is top, left, bottom, right. It must be non-empty and lie inside the
                // sensor region, and it defaults to the whole region.
                safeArea = Numbers(reader, activeArea, 4, 3, 4);
                if (safeArea[0] >= safeArea[2] || safeArea[1] >= safeArea[3] || safeArea[2] > region.Height || safeArea[3] > region.Width) {
                    throw new InvalidDataException("DNG有效传感器矩形越界。");
                }
                Keep(reader, calibration, activeArea);
            }
            calibration.Top = (int)safeArea[0];
            calibration.Left = (int)safeArea[1];
            TiffField64 origin = Field(sensor, 50719), sizeField = Field(sensor, 50720);
            double[] defaultOrigin = origin == null ? new double[2] : Numbers(reader, origin, 2, 3, 4, 5);
            double[] defaultSize = sizeField == null ? new double[] { region.Width, region.Height } : Numbers(reader, sizeField, 2, 3, 4, 5);
            // The crop origin and size are stored x then y, and must fit inside the active area.
            // For example, active area 0,0,3000,4000 with origin 8,8 and size 3984,2984 gives 3992
            // ≤ 4000 and 2992 ≤ 3000, which passes.
            if (defaultOrigin.Any(value => value < 0) || defaultSize.Any(value => value <= 0)
                || defaultOrigin[0] + defaultSize[0] > safeArea[3] - safeArea[1]
                || defaultOrigin[1] + defaultSize[1] > safeArea[2] - safeArea[0]) {
                throw new InvalidDataException("DNG默认裁切范围越界或缺少必要参数。");
            }
            if (origin != null) Keep(reader, calibration, origin);
            if (sizeField != null) Keep(reader, calibration, sizeField);
            // Tag 50718 takes two values, and the others take one each. Tag 50733 is SRATIONAL and
            // skips the range test. The rest must lie in [0, 16], and 50718 and 50780 must also be
            // non-zero.
            foreach (int id in new[] { 50718, 50738, 50739, 50780, 50733 }) {
                TiffField64 field = Field(sensor, id);
                if (field == null) continue;
                double[] values = Numbers(reader, field, id == 50718 ? 2 : 1, id == 50733 ? 4 : 5);
                if ((id != 50733 && values.Any(value => value < 0 || value > 16)) || ((id == 50718 || id == 50780) && values.Any(value => value == 0))) {
                    throw new NotSupportedException("DNG显示比例或滤波参数超出当前验证范围。");
                }
                Keep(reader, calibration, field);
            }
            return calibration;
        }
        /// <summary>
        /// Writes a single-IFD little-endian TIFF: an 8-byte header, the IFD, out-of-line tag data,
        /// then the staged samples as one strip. FileMode.CreateNew makes it fail rather than
        /// overwrite.
        /// </summary>
        private static void WriteDng(string path, string samples, RawSensorRegion sensor, Calibration calibration, RepairRequest request) {
            uint sampleBytes = checked((uint)((long)sensor.Width * sensor.Height * 2));
            // Maps each CFA letter to a colour index, with R as 0, G as 1 and anything else as 2.
            // These indices match the plane order given in tag 50710 below.
            byte[] cfa = sensor.CfaPattern.Select(value => value == 'R' ? (byte)0 : value == 'G' ? (byte)1 : (byte)2).ToArray();
            var tags = new List<Tag>(calibration.Tags) {
                Integers(254, 4, 0),
                Integers(256, 4, (uint)sensor.Width),
                Integers(257, 4, (uint)sensor.Height),
                Integers(258, 3, 16),
                Integers(259, 3, 1),
                Integers(262, 3, 32803),
                Integers(266, 3, 1),
                Integers(273, 4, 0),
                Integers(277, 3, 1),
                Integers(278, 4, (uint)sensor.Height),
                Integers(279, 4, sampleBytes),
                Integers(284, 3, 1),
                Integers(339, 3, 1),
                Integers(33421, 3, 2, 2),
                Integers(33422, 1, cfa.Select(value => (uint)value).ToArray()),
                Integers(50706, 1, 1, 4, 0, 0),
                Integers(50707, 1, 1, 4, 0, 0),
                Integers(50710, 1, 0, 1, 2),
                Integers(50711, 3, 1)
            };
            // Tags are written in ascending ID order. None of the structural IDs here match a kept
            // calibration ID, so each ID appears once and Single below finds exactly one
            // strip-offset tag.
            tags = tags.OrderBy(tag => tag.Id).ToList();
            // Out-of-line data starts after the header (8), the entry count (2), 12 bytes per
            // entry and the 4-byte next-IFD pointer. For 30 tags, that is 374.
            uint offset = (uint)(8 + 2 + tags.Count * 12 + 4);
            var offsets = new Dictionary<int, uint>();
            foreach (Tag tag in tags.Where(tag => tag.Data.Length > 4)) {
                offsets[tag.Id] = offset;
                // Each block is padded to an even length, so a 9-byte block uses 10 bytes. + binds
                // tighter than &.
                offset += (uint)(tag.Data.Length + 1 & ~1);
            }
            // The strip offset is the position after the last out-of-line block, where the sample
            // copy begins. The placeholder 0 has to be replaced before any bytes are written.
            tags.Single(tag => tag.Id == 273).Data = BitConverter.GetBytes(offset);
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (BinaryWriter writer = new BinaryWriter(stream)) {
                writer.Write(new byte[] { 0x49, 0x49, 0x2A, 0, 8, 0, 0, 0 });
                writer.Write((ushort)tags.Count);
                foreach (Tag tag in tags) {
                    writer.Write((ushort)tag.Id);
                    writer.Write((ushort)tag.Type);
                    writer.Write(tag.Count);
                    // Values of up to 4 bytes go inline and are zero-padded to the 4-byte field.
                    // Larger values use the offsets assigned above.
                    if (tag.Data.Length > 4) writer.Write(offsets[tag.Id]);
                    else {
                        writer.Write(tag.Data);
                        writer.Write(new byte[4 - tag.Data.Length]);
                    }
                }
                writer.Write(0U);
                // The blocks go out in the same filtered, sorted order used to assign offsets,
                // with the same odd-length padding. Any difference would shift every later block.
                foreach (Tag tag in tags.Where(tag => tag.Data.Length > 4)) {
                    writer.Write(tag.Data);
                    if ((tag.Data.Length & 1) != 0) writer.Write((byte)0);
                }
                using (FileStream source = File.OpenRead(samples)) {
                    byte[] buffer = new byte[128 * 1024];
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
                        SafeFiles.CheckOperation(request);
                        writer.Write(buffer, 0, read);
                    }
                }
                writer.Flush();
                // Flush(true) asks the OS to commit the file to disk before the verification steps
                // read it back.
                stream.Flush(true);
            }
        }
        /// <summary>
        /// Streams a file through SHA-256 in 128 KiB blocks, checking for cancellation between
        /// blocks. It returns lowercase hex without dashes.
        /// </summary>
        private static string HashFile(RepairRequest request, string file) {
            using (FileStream stream = File.OpenRead(file))
            using (SHA256 algorithm = SHA256.Create()) {
                byte[] buffer = new byte[128 * 1024];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    SafeFiles.CheckOperation(request);
                    algorithm.TransformBlock(buffer, 0, read, null, 0);
                }
                algorithm.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(algorithm.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
        private static void VerifySamples(RepairRequest request, string dng, string samples, int width, int height) {
            lock (tiffGate) {
            Tiff.TiffExtendProc previous = null;
            // previous is assigned from SetTagExtender's return before any image is opened, so the
            // lambda chains to the earlier extender. It adds the two CFA tags so LibTiff can read
            // them.
            previous = Tiff.SetTagExtender(image => {
                if (previous != null) previous(image);
                image.MergeFieldInfo(new[] {
                    new TiffFieldInfo((BitMiracle.LibTiff.Classic.TiffTag)33421, 2, 2, TiffType.SHORT, 65, false, false, "CFARepeatPatternDim"),
                    new TiffFieldInfo((BitMiracle.LibTiff.Classic.TiffTag)33422, 4, 4, TiffType.BYTE, 65, false, false, "CFAPattern")
                }, 2);
            });
            try {
                using (Tiff image = Tiff.Open(dng, "r"))
                using (FileStream expected = File.OpenRead(samples)) {
                    // The layout must decode as width × height at 16 bits, with scanlines of
                    // exactly width × 2 bytes, before any rows are compared.
                    if (image == null || image.GetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEWIDTH)[0].ToInt() != width || image.GetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGELENGTH)[0].ToInt() != height
                        || image.GetField(BitMiracle.LibTiff.Classic.TiffTag.BITSPERSAMPLE)[0].ToInt() != 16 || image.ScanlineSize() != width * 2) {
                        throw new InvalidDataException("独立TIFF解码器未能读取重建DNG的采样布局。");
                    }
                    byte[] decoded = new byte[width * 2], sample = new byte[width * 2];
                    for (int row = 0; row < height; row++) {
                        SafeFiles.CheckOperation(request);
                        // Each decoded row must match the next staged row byte for byte. A short
                        // read from the staging file counts as a mismatch.
                        if (!image.ReadScanline(decoded, row) || expected.Read(sample, 0, sample.Length) != sample.Length || !decoded.SequenceEqual(sample)) {
                            throw new InvalidDataException("重建DNG的独立逐行解码与原采样不一致，未导出。");
                        }
                    }
                    // The staging file must be fully consumed, so extra staged data also fails.
                    if (expected.Position != expected.Length) throw new InvalidDataException("重建DNG采样长度不匹配。");
                    return;
                }
            } finally { Tiff.SetTagExtender(previous); }
            }
        }
        /// <summary>
        /// Runs the whole reconstruction and returns a Partial result that is marked Verified. Any
        /// failure deletes outputs that were already promoted, then rethrows.
        /// </summary>
        public static RepairResult Recover(RepairRequest request, Action<RepairProgress> progress = null) {
            if (!Path.GetExtension(request.InputPath).Equals(".dng", StringComparison.OrdinalIgnoreCase)) {
                throw new NotSupportedException("当前传感器重建支持DNG；专有RAW请使用评估或内嵌预览抢救。");
            }
            if (!File.Exists(request.Tools.FfmpegPath)) throw new NotSupportedException("需要FFmpeg独立读取并逐采样验证重建DNG。");
            // The input stays open with FileShare.Read for the whole run, and SourceIdentity is
            // checked again before and after promotion.
            using (var input = new FileStream(request.InputPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                SourceIdentity identity = new SourceIdentity(request.InputPath);
                FormatAssessment assessment = RawAssessment.Inspect(request);
                RawSensorRegion[] sensors = assessment.Sensors
                    .Where(sensor => sensor.CanExport).OrderByDescending(sensor => (long)sensor.Width * sensor.Height).ToArray();
                // Exactly one exportable sensor region must exist. Zero regions, or several,
                // throws.
                if (sensors.Length != 1) throw new NotSupportedException("需要唯一可验证的未压缩DNG主传感器布局，当前不能猜测多主图的选择。");
                RawSensorRegion region = sensors[0];
                TiffStreamReader tiff = new TiffStreamReader(input, request);
                TiffPage64 root = tiff.Page(tiff.First);
                TiffPage64 page = region.DirectoryOffset == (long)tiff.First ? root : tiff.Page((ulong)region.DirectoryOffset);
                Calibration calibration = ReadCalibration(tiff, root, page, region);
                RawDataRange[] ranges = region.Ranges.OrderBy(range => range.Offset).ToArray();
                // After sorting by offset, a range whose end passes the next start rejects the
                // file. For example, 100 + 50 > 140 is an overlap.
                for (int index = 1; index < ranges.Length; index++) if (ranges[index - 1].Offset + ranges[index - 1].Length > ranges[index].Offset) throw new InvalidDataException("DNG条带字节范围重叠。");
                int width = region.Width, height = region.Height, bits = region.BitDepth;
                // Rounds a packed row up to whole bytes. For example, 6000 samples at 12 bits
                // gives (72000 + 7) / 8 = 9000 bytes.
                int rowStride = checked(width * bits + 7) / 8;
                if (width < 2 || height < 2 || width > ushort.MaxValue || height > ushort.MaxValue) {
                    throw new NotSupportedException("当前DNG重建尺寸需为2至65535，且不超过4000万采样。");
                }
                // Reserves eight bytes per sample plus a 64 MiB margin before anything is written.
                SafeFiles.EnsureSpace(request, (long)width * height * 8 + 64L * 1024 * 1024);
                RepairResult result = new RepairResult {
                    InputPath = request.InputPath, MediaType = "raw-data", Method = "DNG sensor reconstruction",
                    Assessment = assessment, Width = width, Height = height
                };
                result.Diagnosis.Format = "DNG";
                result.Diagnosis.ChecksScope = "原采样归一为16位小端，独立TIFF解码器逐采样核对；不推断已损坏但仍可表示的数值。";
                result.Warnings.Add("仅重建受支持的未压缩DNG；检查图为缩小的传感器灰度采样，未去马赛克，也不是最终色彩照片。原始完整性未知。");
                result.Warnings.Add("保留经验证的CFA、方向和校准参数；不搬运预览目录、EXIF、GPS或私有附加数据。请继续保留原件。");
                var promoted = new List<string>();
                try {
                using (JobWorkspace scratch = new JobWorkspace(request.OutputDirectory, request.WorkspaceId)) {
                    string staging = scratch.FilePath("samples.u16le"), dngStage = scratch.FilePath("reconstructed.dng"),
                        verified = scratch.FilePath("independent.u16le"), inspect = scratch.FilePath("sensor-inspection.png");
                    // Picks an integer step so the longer side is at most 1600 pixels. For
                    // example, 6000×4000 gives step 4 and a 1500×1000 preview, 1600 gives step 1,
                    // and 1601 gives step 2 (801 pixels).
                    int previewScale = Math.Max(1, (Math.Max(width, height) + 1599) / 1600);
                    int previewWidth = (width + previewScale - 1) / previewScale, previewHeight = (height + previewScale - 1) / previewScale;
                    int previewRow = 0; byte[] preview = new byte[previewWidth * previewHeight * 4];
                    byte[] stagedRow = new byte[width * 2];
                    using (FileStream output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        // Each range is consumed in rowStride steps. previewRow counts rows across
                        // all ranges and ends up as the total row count.
                        foreach (RawDataRange range in region.Ranges) {
                            long processed = 0;
                            while (processed < range.Length) {
                                SafeFiles.CheckOperation(request);
                                byte[] row = tiff.Read((ulong)(range.Offset + processed), rowStride);
                                for (int x = 0; x < width; x++) {
                                    int sample;
                                    if (bits == 8) sample = row[x];
                                    else if (bits == 16) sample = checked((int)tiff.Number(row, x * 2, 2));
                                    else {
                                        // Other bit depths are packed most significant bit first.
                                        // At 12 bits, x = 1 reads bits 12 to 23, which is the low
                                        // nibble of byte 1 followed by all of byte 2.
                                        int bit = x * bits; sample = 0;
                                        for (int shift = 0; shift < bits; shift++) sample = (sample << 1) | ((row[(bit + shift) / 8] >> (7 - ((bit + shift) % 8))) & 1);
                                    }
                                    // Every sample is stored as 16-bit little-endian, whatever the
                                    // source depth. This is the layout that WriteDng,
                                    // VerifySamples and the FFmpeg bayer …16le output all share.
                                    stagedRow[x * 2] = (byte)sample;
                                    stagedRow[x * 2 + 1] = (byte)(sample >> 8);
                                    if (previewRow % previewScale == 0 && x % previewScale == 0) {
                                        // The black-pattern phase is measured from the active-area
                                        // origin. The double modulo keeps it non-negative for rows
                                        // or columns before Top or Left.
                                        int pattern = ((previewRow - calibration.Top) % calibration.BlackRows + calibration.BlackRows) % calibration.BlackRows;
                                        int pixel = ((x - calibration.Left) % calibration.BlackColumns + calibration.BlackColumns) % calibration.BlackColumns;
                                        double black = calibration.Black[pattern * calibration.BlackColumns + pixel];
                                        // Scales black to 0 and white to 255, rounds, and clamps.
                                        // With black 512, white 4095 and sample 2303, this gives
                                        // 127.5, which rounds to 128.
                                        byte value = (byte)Math.Max(0, Math.Min(255, Math.Round((sample - black) / (calibration.White - black) * 255)));
                                        int pixelOffset = ((previewRow / previewScale) * previewWidth + x / previewScale) * 4;
                                        preview[pixelOffset] = preview[pixelOffset + 1] = preview[pixelOffset + 2] = value; preview[pixelOffset + 3] = 255;
                                    }
                                }
                                output.Write(stagedRow, 0, stagedRow.Length);
                                // Progress is reported every 64 rows and spans 10% to 55%.
                                if ((previewRow & 63) == 0 && progress != null) {
                                    progress(new RepairProgress { Stage = "dng-rebuild", Message = "逐行核对并保留原传感器采样", Percent = 10 + 45.0 * previewRow / height });
                                }
                                processed += rowStride; previewRow++;
                            }
                        }
                    }
                    // This catches ranges that yield more or fewer rows than the directory's
                    // height.
                    if (previewRow != height) throw new InvalidDataException("DNG采样行数与目录不一致。");
                    WriteDng(dngStage, staging, region, calibration, request);
                    if (progress != null) progress(new RepairProgress { Stage = "validate", Message = "用独立解码器逐采样核对新DNG", Percent = 65 });
                    if (request.Trace != null) {
                        Assembly tiffLibrary = typeof(Tiff).Assembly;
                        request.Trace.Tools.Add(new ReportedTool {
                            Name = "libtiff.net", Version = tiffLibrary.GetName().Version.ToString(3), Sha256 = HashFile(request, tiffLibrary.Location)
                        });
                    }
                    VerifySamples(request, dngStage, staging, width, height);
                    // FFmpeg decodes the new DNG on its own, with -n so it never overwrites and
                    // with errors treated as fatal, into raw Bayer 16-bit little-endian data.
                    ProcessResult decode = VideoRepair.Run(request, request.Tools.FfmpegPath, new[] {
                        "-v", "error", "-nostdin", "-n", "-xerror", "-err_detect", "crccheck+bitstream+buffer", "-noautorotate",
                        "-i", dngStage, "-map", "0:v:0", "-frames:v", "1", "-c:v", "rawvideo", "-pix_fmt",
                        "+bayer_" + region.CfaPattern.ToLowerInvariant() + "16le", "-f", "rawvideo", verified
                    }, 0, "");
                    string stagedHash = HashFile(request, staging);
                    // The run passes only with exit code 0, empty error output, and an output of
                    // exactly two bytes per sample.
                    if (decode.ExitCode != 0 || decode.Error.Length > 0 || !File.Exists(verified)
                        || new FileInfo(verified).Length != (long)width * height * 2) {
                        throw new InvalidDataException("新DNG的FFmpeg读取验证未通过，未导出。");
                    }
                    using (FileStream exported = File.OpenRead(dngStage)) {
                        TiffStreamReader exportedTiff = new TiffStreamReader(exported, request);
                        TiffPage64 exportedPage = exportedTiff.Page(exportedTiff.First);
                        if (!exportedPage.Valid) throw new InvalidDataException("新DNG目录验证失败。");
                        // Each kept tag must come back with the same ID, type, count and bytes.
                        // This works because Keep stored them little-endian, the same order the
                        // new file uses.
                        foreach (Tag tag in calibration.Tags) {
                            TiffField64 exportedField;
                            if (!exportedPage.Tags.TryGetValue(tag.Id, out exportedField) || exportedField.Type != tag.Type
                                || exportedField.Count != tag.Count || !exportedTiff.Bytes(exportedField).SequenceEqual(tag.Data)) {
                                throw new InvalidDataException("新DNG校准参数未能原样保留。");
                            }
                        }
                    }
                    JpegRegions.SaveBgra(preview, previewWidth, previewHeight, inspect);
                    // The saved PNG is decoded again to confirm its dimensions match the preview
                    // buffer.
                    using (Bitmap inspection = ImageRepair.Decode(File.ReadAllBytes(inspect))) {
                        if (inspection.Width != previewWidth || inspection.Height != previewHeight) throw new InvalidDataException("DNG检查图尺寸验证失败。");
                    }
                    result.Dng = new DngRecoveryData {
                        SourceBitDepth = bits, StoredBitDepth = 16,
                        Samples = (long)width * height, SampleSha256 = stagedHash,
                        IndependentSamplesMatched = true, WhiteLevel = calibration.White,
                        PreservedTags = calibration.Tags.Select(tag => tag.Id).OrderBy(id => id).ToList()
                    };
                    // The source must be unchanged before anything is promoted, since the recorded
                    // hash and tags describe the input as it was read.
                    identity.AssertUnchanged();
                    SafeFiles.CheckOperation(request);
                    result.OutputPath = SafeFiles.Promote(dngStage, request.InputPath, request.OutputDirectory, ".dng");
                    // Each promoted path is recorded right away, so the catch below can delete it
                    // if a later step throws.
                    promoted.Add(result.OutputPath);
                    if (progress != null) progress(new RepairProgress { Stage = "dng-rebuild", Message = "另存灰度检查图和采样验证记录", Percent = 90 });
                    SafeFiles.CheckOperation(request);
                    result.PreviewPath = SafeFiles.Promote(inspect, request.InputPath, request.OutputDirectory, ".png");
                    promoted.Add(result.PreviewPath);
                    result.Exports.Add(new ContentExport { Kind = "sensor-inspection", Path = result.PreviewPath, Verified = true });
                    result.OutputBytes = new FileInfo(result.OutputPath).Length;
                    result.Verified = true;
                    result.State = RecoveryState.Partial;
                    result.Message = "DNG已重建，全部 " + result.Dng.Samples + " 个传感器采样通过独立解码核对。可交给RAW处理软件显影；检查图不代表最终颜色。";
                        // Another change or cancellation check after promotion still goes to the
                        // catch, which removes both outputs.
                        identity.AssertUnchanged(); SafeFiles.CheckOperation(request);
                        return result;
                }
                } catch {
                    // Delete errors of these two kinds are ignored so the original exception is
                    // the one rethrown.
                    foreach (string path in promoted) {
                        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                    throw;
                }
            }
        }
    }
}
