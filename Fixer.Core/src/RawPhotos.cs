/*
 * Handles RAW photo files in two ways. RawAssessment walks the TIFF directory tree, including
 * SubIFD children, and records each CFA sensor image with its strip ranges. It marks a sensor
 * exportable only for an uncompressed DNG layout whose strips exactly cover the image. Run copies
 * the largest exportable sensor into a job workspace, proves the copy with matching SHA-256 hashes
 * of copy and source ranges, and promotes it with a JSON layout description. RawPhotos.Recover
 * instead extracts the largest embedded JPEG preview that passes a strict check; both call
 * SourceIdentity.AssertUnchanged before returning.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Fixer.Core
{
    public sealed class RawDataRange
    {
        public long Offset { get; set; }
        public long Length { get; set; }
    }
    /// <summary>
    /// Inspect sets BoundsValid once every strip range has passed reader.Bound and sets CanExport
    /// only when the full DNG layout test passes. Run fills Sha256 for the chosen sensor before
    /// writing it to JSON.
    /// </summary>
    public sealed class RawSensorRegion
    {
        public int Index { get; set; }
        public long DirectoryOffset { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int BitDepth { get; set; }
        public string ByteOrder { get; set; } = "unknown";
        public int Compression { get; set; }
        public string CfaPattern { get; set; } = "unknown";
        public bool BoundsValid { get; set; }
        public bool CanExport { get; set; }
        public List<RawDataRange> Ranges { get; set; } = new List<RawDataRange>();
        public string Sha256 { get; set; } = "";
        public long Bytes { get; set; }
    }
    public static class RawAssessment
    {
        /// <summary>
        /// Pages from Scan are extended by following SubIFD pointers (tag 330), and appended pages
        /// are visited by the same loop, so nested children are followed too. The list stops at 128
        /// pages. A zero or repeated offset, reaching the cap or an unreadable child sets Limited
        /// instead of failing.
        /// </summary>
        static FormatAssessment Inspect(TiffStreamReader reader, RepairRequest request)
        {
            reader.Scan();
            List<TiffPage64> pages = reader.Pages.ToList();
            HashSet<ulong> known = new HashSet<ulong>(pages.Select(page => page.Offset));
            // Limited starts true when the main scan did not finish or hit its own limits.
            bool limited = !reader.Complete || reader.Limited;
            for (int index = 0; index < pages.Count && pages.Count < 128; index++)
            { TiffField64 field; if (!pages[index].Tags.TryGetValue(330, out field)) continue;
                foreach (ulong child in reader.Values(field)) {
                    if (child == 0 || !known.Add(child)) { limited = true; continue; }
                    if (pages.Count >= 128) { limited = true; break; }
                    try { pages.Add(reader.Page(child)); } catch (Exception error) when (error is InvalidDataException || error is NotSupportedException) { limited = true; }
                }
            }
            FormatAssessment assessment = new FormatAssessment { Format = "RAW", MetadataValid = pages.Count > 0 && pages.All(page => page.Valid),
                Limited = limited, ItemCount = pages.Count, PrimaryType = "CFA" };
            // DNG is recognised by a four-byte DNGVersion tag (50706) whose first byte is 1; one
            // page having it marks the whole file.
            bool hasDng = pages.Any(page => { TiffField64 version; return page.Tags.TryGetValue(50706, out version) && reader.Bytes(version).Length == 4 && reader.Bytes(version)[0] == 1; });
            foreach (TiffPage64 page in pages)
            {
                SafeFiles.CheckOperation(request);
                // Only valid pages whose PhotometricInterpretation (tag 262) is CFA (32803) become
                // sensors; a missing tag reads as 0 and is skipped.
                if (!page.Valid || reader.Scalar(page, 262, 0) != 32803) continue;
                RawSensorRegion sensor = new RawSensorRegion { Index = assessment.Sensors.Count, DirectoryOffset = (long)page.Offset,
                    ByteOrder = reader.Little ? "little" : "big" };
                // The sensor is added before the checks, so one that fails them is still listed,
                // with CanExport false.
                assessment.Sensors.Add(sensor);
                try
                {
                    sensor.Width = checked((int)reader.Scalar(page, 256, 0)); sensor.Height = checked((int)reader.Scalar(page, 257, 0));
                    sensor.Compression = checked((int)reader.Scalar(page, 259, 1));
                    // Single throws InvalidOperationException unless BitsPerSample holds exactly
                    // one value, and the catch below turns that into a non-exportable sensor.
                    sensor.BitDepth = page.Tags.TryGetValue(258, out TiffField64 bits) ? checked((int)reader.Values(bits).Single()) : 0;
                    // The long product avoids int overflow before the 40 million pixel cap is
                    // checked.
                    if (sensor.Width < 1 || sensor.Height < 1 || (long)sensor.Width * sensor.Height > 40000000) throw new NotSupportedException();
                    // Strip offsets and counts (273/279) are preferred, with tile offsets and
                    // counts (324/325) as the fallback; tiles never pass the export test below.
                    int offsetTag = page.Tags.ContainsKey(273) ? 273 : 324, countTag = offsetTag == 273 ? 279 : 325;
                    if (!page.Tags.ContainsKey(offsetTag) || !page.Tags.ContainsKey(countTag)) continue;
                    ulong[] offsets = reader.Values(page.Tags[offsetTag]), counts = reader.Values(page.Tags[countTag]);
                    if (offsets.Length < 1 || offsets.Length > 4096 || offsets.Length != counts.Length) throw new NotSupportedException();
                    for (int strip = 0; strip < offsets.Length; strip++)
                    {
                        if (counts[strip] == 0) throw new InvalidDataException();
                        // Each range passes reader.Bound before it is recorded, and the checked
                        // total rejects the sensor on overflow.
                        reader.Bound(offsets[strip], counts[strip]);
                        sensor.Ranges.Add(new RawDataRange { Offset = (long)offsets[strip], Length = (long)counts[strip] });
                        sensor.Bytes = checked(sensor.Bytes + (long)counts[strip]);
                    }
                    sensor.BoundsValid = true;
                    // A 2×2 CFARepeatPatternDim (33421) with a CFAPattern (33422) is mapped with
                    // the TIFF/EP colour codes 0 red, 1 green, 2 blue, so bytes 0,1,1,2 read row
                    // by row give RGGB.
                    if (page.Tags.TryGetValue(33421, out TiffField64 dim) && page.Tags.TryGetValue(33422, out TiffField64 cfa)
                        && reader.Values(dim).SequenceEqual(new ulong[] { 2, 2 }))
                    {
                        byte[] pattern = reader.Bytes(cfa);
                        sensor.CfaPattern = pattern.SequenceEqual(new byte[] { 0, 1, 1, 2 }) ? "RGGB"
                            : pattern.SequenceEqual(new byte[] { 2, 1, 1, 0 }) ? "BGGR"
                            : pattern.SequenceEqual(new byte[] { 1, 0, 2, 1 }) ? "GRBG"
                            : pattern.SequenceEqual(new byte[] { 1, 2, 0, 1 }) ? "GBRG" : "unknown";
                    }
                    // RowsPerStrip (278) defaults to the full height, meaning one strip.
                    ulong rowsPerStrip = reader.Scalar(page, 278, (ulong)sensor.Height);
                    long bitsPerRow = (long)sensor.Width * sensor.BitDepth, rowBytes = (bitsPerRow + 7) / 8;
                    // The strip count must equal ceil(Height / RowsPerStrip) and each strip must
                    // hold exactly its rows of packed bits. Example: width 4000 at 14 bits is 7000
                    // bytes per row. Height 3000 at 1024 rows per strip needs 3 strips of 7168000,
                    // 7168000 and 6664000 bytes, the last holding 952 rows.
                    bool fullRows = rowsPerStrip > 0 && rowsPerStrip <= uint.MaxValue && (long)((ulong)(sensor.Height + (long)rowsPerStrip - 1) / rowsPerStrip) == sensor.Ranges.Count;
                    if (fullRows) for (int i = 0; i < sensor.Ranges.Count; i++) fullRows &= sensor.Ranges[i].Length == rowBytes * (long)Math.Min(rowsPerStrip, (ulong)sensor.Height - (ulong)i * rowsPerStrip);
                    // CFAPlaneColor (50710) may be absent; if present it must list planes 0, 1, 2.
                    bool validCfa = !page.Tags.TryGetValue(50710, out TiffField64 cfaPlanes) || reader.Bytes(cfaPlanes).SequenceEqual(new byte[] { 0, 1, 2 });
                    // Export also needs SamplesPerPixel (277), FillOrder (266), SampleFormat
                    // (339), PlanarConfiguration (284), Predictor (317) and CFALayout (50711) to
                    // equal 1, with missing tags counting as 1. The sensor must also be at most
                    // 128 MiB.
                    sensor.CanExport = hasDng && offsetTag == 273 && sensor.Compression == 1 && new[] { 8, 12, 14, 16 }.Contains(sensor.BitDepth)
                        && sensor.CfaPattern != "unknown" && validCfa
                        && reader.Scalar(page, 277, 1) == 1 && reader.Scalar(page, 266, 1) == 1 && reader.Scalar(page, 339, 1) == 1
                        && reader.Scalar(page, 284, 1) == 1 && reader.Scalar(page, 317, 1) == 1 && reader.Scalar(page, 50711, 1) == 1
                        && fullRows && sensor.Bytes <= 128L * 1024 * 1024;
                }
                catch (Exception error) when (error is InvalidDataException || error is InvalidOperationException || error is NotSupportedException || error is OverflowException)
                { sensor.CanExport = false; }
            }
            // Reported dimensions come from the exportable sensor with the most bytes, or else
            // from the first sensor found.
            RawSensorRegion dimensions = assessment.Sensors.Where(sensor => sensor.CanExport).OrderByDescending(sensor => sensor.Bytes).FirstOrDefault() ?? assessment.Sensors.FirstOrDefault();
            if (dimensions != null) { assessment.Width = dimensions.Width; assessment.Height = dimensions.Height; assessment.BitDepth = dimensions.BitDepth; }
            if (assessment.Sensors.Count == 0) assessment.PrimaryType = "unknown";
            // True only when at least one sensor exists and every sensor passed its bound checks.
            assessment.PayloadRangesValid = assessment.Sensors.Count > 0 && assessment.Sensors.All(sensor => sensor.BoundsValid);
            assessment.Features.Add(new AssessmentFeature { Code = "sensor", Present = assessment.Sensors.Count > 0, CanTry = assessment.Sensors.Any(sensor => sensor.CanExport) });
            return assessment;
        }
        public static FormatAssessment Inspect(RepairRequest request)
        {
            using (FileStream stream = new FileStream(request.InputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // AssertUnchanged runs after the scan, so an assessment is returned only if that
                // check passes.
                SourceIdentity before = new SourceIdentity(request.InputPath);
                FormatAssessment result = Inspect(new TiffStreamReader(stream, request), request);
                before.AssertUnchanged();
                return result;
            }
        }
        public static RepairResult Run(RepairRequest request, Action<RepairProgress> progress = null)
        {
            if (!RawPhotos.IsRaw(request.InputPath)) throw new NotSupportedException("RAW评估需要CR2、NEF、ARW或DNG。");
            using (FileStream source = new FileStream(request.InputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                SourceIdentity before = new SourceIdentity(request.InputPath);
                TiffStreamReader reader = new TiffStreamReader(source, request);
                FormatAssessment assessment = Inspect(reader, request);
                RepairResult result = new RepairResult
                {
                    InputPath = request.InputPath,
                    MediaType = "raw-data",
                    State = RecoveryState.Unsupported,
                    Assessment = assessment,
                    Message = assessment.Summary,
                    Method = "DNG source sensor bytes"
                };
                result.Diagnosis.Format = "RAW";
                result.Diagnosis.ChecksScope = "有界目录和条带字节范围；只导出已知未压缩DNG布局，不做去马赛克、颜色校准或完整RAW重建。";
                result.Warnings.Add("范围有效不证明压缩传感器像素可解码。专有压缩、缺少关键CFA/位深/目录、分离平面及压缩块暂不导出传感器恢复。内嵌JPEG只属于预览。");
                // The raw-assess operation stops here with state Unsupported and the assessment
                // attached.
                if (request.Operation == "raw-assess") { before.AssertUnchanged(); SafeFiles.CheckOperation(request); return result; }
                // This is the same sensor that supplied the reported dimensions.
                RawSensorRegion chosen = assessment.Sensors.Where(sensor => sensor.CanExport).OrderByDescending(sensor => sensor.Bytes).FirstOrDefault();
                if (chosen == null) { result.Message = "没有可验证的未压缩DNG传感器布局，未导出。"; return result; }
                // Holds each promoted output so the catch below can delete it if a later step
                // throws, before rethrowing.
                List<string> created = new List<string>();
                try
                {
                    using (JobWorkspace job = new JobWorkspace(request.OutputDirectory, request.WorkspaceId))
                    {
                        // Requires three times the sensor bytes plus 64 MiB free; a 100 MiB sensor
                        // needs 364 MiB.
                        SafeFiles.EnsureSpace(request, chosen.Bytes * 3 + 64L * 1024 * 1024);
                        string temp = job.FilePath("sensor.rawdata");
                        // Ranges are copied in recorded order, and the progress report stays at 40
                        // percent for every range.
                        using (FileStream destination = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            foreach (RawDataRange range in chosen.Ranges) { progress?.Invoke(new RepairProgress { Stage = "raw-sensor", Message = "复制原始传感器字节，未进行颜色转换", Percent = 40 }); reader.Copy((ulong)range.Offset, (ulong)range.Length, destination); }
                        // The copy is hashed from disk and the source ranges are re-read in the
                        // same order, so matching hashes and length show the file equals the
                        // source bytes.
                        chosen.Sha256 = Hash(request, temp); string sourceHash = HashRanges(request, reader, chosen);
                        if (chosen.Sha256 != sourceHash || new FileInfo(temp).Length != chosen.Bytes) throw new InvalidDataException("传感器副本与源字节不一致。");
                        before.AssertUnchanged(); SafeFiles.CheckOperation(request);
                        // The promoted path is recorded at once so that a later failure removes
                        // it.
                        result.OutputPath = SafeFiles.Promote(temp, request.InputPath, request.OutputDirectory, ".rawdata"); created.Add(result.OutputPath);
                        progress?.Invoke(new RepairProgress { Stage = "raw-sensor", Message = "保存传感器布局和校验描述", Percent = 85 });
                        SafeFiles.CheckOperation(request);
                        string metadata = job.FilePath("sensor.json");
                        AtomicJson.Save(metadata, new { Version = 1, Method = "source-sensor-bytes-only", Sensor = chosen, ColorTransform = "unknown" });
                        string metadataOutput = SafeFiles.Promote(metadata, request.InputPath, request.OutputDirectory, ".json"); created.Add(metadataOutput);
                        result.Exports.Add(new ContentExport { Kind = "sensor-layout", Path = metadataOutput, Verified = true });
                        // Even a verified export is Partial, since only sensor bytes and their
                        // layout are produced.
                        result.Verified = true; result.State = RecoveryState.Partial; result.Width = chosen.Width; result.Height = chosen.Height; result.OutputBytes = chosen.Bytes;
                        result.Message = "未压缩DNG传感器字节与源范围SHA-256一致；布局描述另存，完整RAW与原色彩尚未重建。";
                        before.AssertUnchanged(); SafeFiles.CheckOperation(request); return result;
                    }
                }
                catch
                {
                    foreach (string output in created) try { File.Delete(output); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    throw;
                }
            }
        }
        /// <summary>
        /// Hashes in 128 KiB blocks, checking the operation between blocks. Returns lowercase hex
        /// without separators, the same form HashRanges returns.
        /// </summary>
        static string Hash(RepairRequest request, string file)
        {
            using (FileStream stream = File.OpenRead(file))
            using (SHA256 hash = SHA256.Create())
            {
                byte[] buffer = new byte[128 * 1024]; int length;
                while ((length = stream.Read(buffer, 0, buffer.Length)) > 0) { SafeFiles.CheckOperation(request); hash.TransformBlock(buffer, 0, length, null, 0); }
                hash.TransformFinalBlock(new byte[0], 0, 0); return BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Reads each range in chunks of at most 128 KiB, so a 300 KiB range is read as 128, 128
        /// and 44 KiB.
        /// </summary>
        static string HashRanges(RepairRequest request, TiffStreamReader reader, RawSensorRegion sensor)
        {
            using (SHA256 hash = SHA256.Create())
            {
                foreach (RawDataRange range in sensor.Ranges)
                {
                    long position = 0;
                    while (position < range.Length)
                    {
                        SafeFiles.CheckOperation(request);
                        int length = (int)Math.Min(128 * 1024, range.Length - position);
                        byte[] chunk = reader.Read((ulong)(range.Offset + position), length); hash.TransformBlock(chunk, 0, chunk.Length, null, 0); position += length;
                    }
                }
                hash.TransformFinalBlock(new byte[0], 0, 0); return BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
    public static class RawPhotos
    {
        public static bool IsRaw(string path) { return new[] { ".cr2", ".nef", ".arw", ".dng" }.Contains(Path.GetExtension(path).ToLowerInvariant()); }
        /// <summary>
        /// Stays Unsupported unless a preview is found. The assessment opens its own stream first,
        /// and its summary becomes a warning.
        /// </summary>
        public static RepairResult Recover(RepairRequest request, Action<RepairProgress> progress = null)
        {
            RepairResult result = new RepairResult { InputPath = request.InputPath, MediaType = "image", State = RecoveryState.Unsupported,
                Method = "RAW intact embedded JPEG preview", Message = "未找到受支持目录中的完整JPEG预览；原始传感器数据尚未恢复。" };
            result.Diagnosis.Format = Path.GetExtension(request.InputPath).TrimStart('.').ToUpperInvariant();
            result.Assessment = RawAssessment.Inspect(request);
            result.Warnings.Add(result.Assessment.Summary);
            // Files over 256 MiB throw before the whole file is read into memory.
            if (new FileInfo(request.InputPath).Length > 256L * 1024 * 1024) throw new InvalidDataException("RAW超过256MB有界读取限制。");
            SourceIdentity before = new SourceIdentity(request.InputPath);
            byte[] data = File.ReadAllBytes(request.InputPath);
            TiffDirectoryReader tiff = new TiffDirectoryReader(data, 0, data.Length);
            List<Tuple<byte[], int, int>> previews = new List<Tuple<byte[], int, int>>();
            foreach (TiffDirectory directory in tiff.Directories)
            {
                SafeFiles.CheckOperation(request);
                TiffTag offsetTag = null, lengthTag = null;
                TiffTag offset;
                TiffTag length;
                // A JPEGInterchangeFormat/Length pair (513/514) is preferred. Otherwise a
                // directory with compression 6 or 7 and strip offsets and counts (273/279) is
                // taken as JPEG data.
                if (directory.Tags.TryGetValue(513, out offset) && directory.Tags.TryGetValue(514, out length))
                {
                    offsetTag = offset;
                    lengthTag = length;
                }
                else if (directory.Tags.TryGetValue(259, out TiffTag compression) && tiff.Values(compression).Length == 1
                    && new uint[] { 6, 7 }.Contains(tiff.Values(compression)[0]) && directory.Tags.TryGetValue(273, out offset)
                    && directory.Tags.TryGetValue(279, out length))
                { offsetTag = offset; lengthTag = length; }
                if (offsetTag == null) continue;
                uint[] offsets = tiff.Values(offsetTag), lengths = tiff.Values(lengthTag);
                // Only a single segment of at most 16 MiB is taken; any other adds a warning and
                // is skipped.
                if (offsets.Length != 1 || lengths.Length != 1 || lengths[0] > 16777216) { result.Warnings.Add("分段或过大JPEG预览暂不支持。"); continue; }
                try
                {
                    // Checked converts the unsigned values to int, and Bound runs on the range
                    // before its bytes are copied.
                    int start = TiffDirectoryReader.Checked(offsets[0]), byteCount = TiffDirectoryReader.Checked(lengths[0]);
                    tiff.Bound(start, byteCount); byte[] candidate = data.Skip(start).Take(byteCount).ToArray();
                    if (!EmbeddedPhotos.StrictJpeg(candidate, request)) { result.Warnings.Add("一个预览读取未通过，未导出。"); continue; }
                    // Decoding only supplies the pixel size; the JPEG bytes are kept and the
                    // bitmap is disposed.
                    using (Bitmap image = ImageRepair.Decode(candidate)) previews.Add(Tuple.Create(candidate, image.Width, image.Height));
                }
                catch (Exception error) when (error is InvalidDataException || error is ArgumentException || error is ExternalException) { result.Warnings.Add("一个预览损坏或范围不足，未导出。"); }
            }
            if (previews.Count == 0) { before.AssertUnchanged(); return result; }
            // The largest pixel area wins, computed in long. Among equal areas the earliest
            // directory is kept, since OrderByDescending is stable.
            Tuple<byte[], int, int> best = previews.OrderByDescending(p => (long)p.Item2 * p.Item3).First();
            result.Width = best.Item2; result.Height = best.Item3; result.State = RecoveryState.Partial; result.Verified = true;
            result.Message = "读取最大完整内嵌JPEG预览 " + result.Width + "×" + result.Height + "；原始传感器数据和RAW整体完整性未知。";
            result.Warnings.Add("仅支持经典TIFF目录里的JPEGInterchangeFormat或单段JPEG压缩条带；厂商专有预览及原始像素编码未重建。共找到 " + previews.Count + " 个可读预览。");
            before.AssertUnchanged();
            // Diagnose ends here with size and state set but no file written.
            if (request.Operation != "diagnose")
            {
                using (JobWorkspace job = new JobWorkspace(request.OutputDirectory, request.WorkspaceId))
                {
                    // Needs twice the preview size plus 64 MiB of free space.
                    SafeFiles.EnsureSpace(request, best.Item1.Length * 2L + 64L * 1024 * 1024);
                    string temp = job.FilePath("raw-preview.jpg"); File.WriteAllBytes(temp, best.Item1);
                    SafeFiles.CheckOperation(request);
                    result.OutputPath = SafeFiles.Promote(temp, request.InputPath, request.OutputDirectory, ".jpg"); result.PreviewPath = result.OutputPath; result.OutputBytes = best.Item1.Length;
                }
            }
            return result;
        }
    }
}
