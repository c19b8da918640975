/*
 * Decides whether a path is an image and runs a repair for it: Repair sends TIFF, GIF, other added
 * formats, advanced PNG and progressive JPEG to their own handlers, and handles plain PNG and JPEG
 * itself. RepairPng and RepairJpeg read the whole byte array, add diagnostics to the shared
 * RepairResult and may write a candidate file into a job workspace. Repair then re-decodes that
 * candidate, checks the source is unchanged and promotes it to the output. Decode is the common
 * gate, turning any readable image into a 32-bit bitmap under a 40-million-pixel cap. JpegRecovery
 * parses baseline JPEG headers and can splice missing tables from a reference photo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;

namespace Fixer.Core;

public static class ImageRepair
{
    /// <summary>
    /// Returns true on a known extension first; otherwise it opens the file and sniffs up to 12
    /// bytes for the JPEG start marker FF D8, the 8-byte PNG signature, or a format
    /// AdditionalImages recognises from those bytes.
    /// </summary>
    public static bool IsImage(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".jpg" or ".jpeg" or ".png" or ".apng" or ".gif" || AdditionalImages.Format(path, Array.Empty<byte>()).Length > 0) return true;
        using var s = File.OpenRead(path);
        // Read may return fewer than 12 bytes for a short file, so each test checks n and only the
        // bytes actually read are handed on.
        var b = new byte[12]; var n = s.Read(b, 0, b.Length);
        return (n >= 2 && b[0] == 0xff && b[1] == 0xd8) || (n >= 8 && b.Take(8).SequenceEqual(PngRecovery.Signature)) || AdditionalImages.Format(path, b.Take(n).ToArray()).Length > 0;
    }
    public static RepairResult Repair(RepairRequest request, Action<RepairProgress>? progress)
    {
        // TIFF is routed before the size limit and the full read, so the 64 MB cap below is not
        // applied to it here.
        if (TiffPages.IsTiff(request.InputPath)) return TiffPages.Process(request, progress);
        var result = new RepairResult { InputPath = request.InputPath, MediaType = "image" };
        // 64 MB is 67,108,864 bytes; larger files are refused before ReadAllBytes loads them into
        // memory.
        if (new FileInfo(request.InputPath).Length > 64L * 1024 * 1024) throw new IOException("图片超过 64 MB 的安全处理限制。");
        var bytes = File.ReadAllBytes(request.InputPath);
        // GIF is chosen by extension alone, so a GIF with another extension falls through to the
        // checks below.
        if (Path.GetExtension(request.InputPath).Equals(".gif", StringComparison.OrdinalIgnoreCase)) return AnimatedImages.Process(request, bytes, progress);
        var additional = AdditionalImages.Format(request.InputPath, bytes);
        if (additional.Length > 0) return AdditionalImages.Repair(request, additional, bytes, progress);
        // A zero-byte file gets this diagnostic and then also the short-header one on the next
        // line, since 0 is under 8, before returning.
        if (bytes.Length == 0) Diagnostics.Add(result, "FILE_EMPTY", "文件为零字节", "文件长度为 0 字节，没有可读取的图片数据。", "从原设备、下载来源或备份重新取得文件。", "confirmed", "error", "original");
        if (bytes.Length < 8) { result.Message = "文件为空或头部数据不足，无法恢复。"; Diagnostics.Add(result, "IMAGE_HEADER_TOO_SHORT", "图片头部数据不足", "实际文件长度不足以解析受支持的图片头部。", "从原设备、下载来源或备份重新取得文件。", "confirmed", "error", "original"); return result; }
        // A file counts as PNG by its signature or by a .png/.apng extension, so a .png with a
        // damaged signature still reaches RepairPng, which can rewrite the signature.
        var pngType = bytes.Take(8).SequenceEqual(PngRecovery.Signature) || new[] { ".png", ".apng" }.Contains(Path.GetExtension(request.InputPath).ToLowerInvariant());
        if (pngType && (request.Operation == "animation-frames" || Path.GetExtension(request.InputPath).Equals(".apng", StringComparison.OrdinalIgnoreCase) || AdvancedPng.IsAdvanced(bytes))) return AdvancedPng.Process(request, bytes, progress);
        // Anything not PNG and not progressive, including files that are not JPEG at all, goes to
        // RepairJpeg, which rejects a missing start marker.
        if (!pngType && ProgressiveJpeg.IsProgressive(bytes)) return ProgressiveJpeg.Repair(request, bytes, progress);
        result.Diagnosis.Format = pngType ? "PNG" : "JPEG";
        result.Diagnosis.ChecksScope = pngType ? "PNG 块结构、完整像素行和支持类型的压缩校验；不能证明与原始图片一致。" : "JPEG 关键头部、文件尾和像素读取；容错解码不能证明全部原始像素完整。";
        progress?.Invoke(new RepairProgress { Stage = "diagnose", Message = "正在检查图片结构和可读像素", Percent = 15 });
        // The source identity is captured before any work so AssertUnchanged can detect the input
        // file changing while the repair runs.
        var source = new SourceIdentity(request.InputPath);
        using var workspace = new JobWorkspace(request.OutputDirectory, request.WorkspaceId);
        var candidate = workspace.FilePath(pngType ? "candidate.png" : "candidate.jpg");
        if (pngType) RepairPng(bytes, request, result, candidate);
        else RepairJpeg(bytes, request, result, candidate);
        if (SafeFiles.IsCancelled(request)) return new RepairResult { InputPath = request.InputPath, State = RecoveryState.Cancelled, Message = "已取消，原文件保持不变。" };
        // A candidate is promoted only if a helper wrote one and did not mark the result Failed;
        // healthy and diagnose-only results write no candidate and skip this block.
        if (File.Exists(candidate) && result.State != RecoveryState.Failed)
        {
            // These are the same bytes RepairPng may have rewritten in place, so metadata
            // preservation sees the repaired PNG signature.
            PhotoMetadata.PreserveCandidate(bytes, candidate, request.RemoveLocationMetadata);
            progress?.Invoke(new RepairProgress { Stage = "validate", Message = "正在重新读取恢复结果", Percent = 85 });
            SafeFiles.CheckOperation(request);
            // Re-decoding the written candidate is the final proof of readability; a failed decode
            // throws out of Repair instead of reaching Verified.
            using var bitmap = Decode(File.ReadAllBytes(candidate));
            result.Width = bitmap.Width; result.Height = bitmap.Height;
            if (SafeFiles.IsCancelled(request)) return new RepairResult { InputPath = request.InputPath, State = RecoveryState.Cancelled, Message = "已取消，原文件保持不变。" };
            // Checked just before promotion so no output is promoted from bytes that no longer
            // match the input.
            source.AssertUnchanged();
            SafeFiles.CheckOperation(request);
            result.OutputPath = SafeFiles.Promote(candidate, request.InputPath, request.OutputDirectory, Path.GetExtension(candidate));
            result.PreviewPath = result.OutputPath;
            result.OutputBytes = new FileInfo(result.OutputPath).Length;
            result.Verified = true;
        }
        // Also reached when no candidate exists, so the unchanged-source check covers
        // diagnostic-only results too.
        source.AssertUnchanged();
        return result;
    }

    /// <summary>
    /// Chooses between healthy, diagnose-only, full structural rebuild and row salvage. The 8-byte
    /// signature is forced back in place when IHDR is still found, parse errors become a diagnostic
    /// exception, and each anomaly flag from PngRecovery.Parse adds a warning before pixels are
    /// decoded.
    /// </summary>
    private static void RepairPng(byte[] bytes, RepairRequest request, RepairResult result, string candidate)
    {
        var repairedSignature = !bytes.Take(8).SequenceEqual(PngRecovery.Signature);
        if (repairedSignature)
        {
            // 33 bytes is the minimum for signature (8), IHDR length (4), type (4), data (13) and
            // CRC (4); the chunk type starts at offset 12.
            if (bytes.Length < 33 || System.Text.Encoding.ASCII.GetString(bytes, 12, 4) != "IHDR") throw new MediaDiagnosticException("PNG_HEADER_UNREADABLE", "PNG 关键头部无法识别", "文件签名与关键块不符合 PNG 结构；可能损坏或扩展名不符。", "检查真实格式，保留原件供进一步分析。", "PNG");
            Diagnostics.Add(result, "PNG_SIGNATURE_INVALID", "PNG 文件签名异常", "文件签名不正确，但后续仍可识别 IHDR 关键块。", "完整像素验证通过时可尝试修复签名。", "confirmed", "warning", "original");
            // Overwrites the caller's array, so every later step, including Repair's metadata
            // pass, works on the corrected signature.
            Buffer.BlockCopy(PngRecovery.Signature, 0, bytes, 0, 8);
        }
        PngData data;
        try { data = PngRecovery.Parse(bytes); } catch (InvalidDataException) { throw new MediaDiagnosticException("PNG_STRUCTURE_INVALID", "PNG 结构或尺寸未通过检查", "关键块、图片尺寸或安全限制未通过解析，尚未取得可靠像素。", "检查文件来源及实际格式，保留原件供进一步分析。", "PNG"); }
        if (data.BadCrc) Diagnostics.Add(result, "PNG_CRC_MISMATCH", "PNG 块校验值不匹配", "至少一个完整块的计算 CRC 与记录值不一致。", "先验证压缩数据和完整像素，再尝试重建块校验。", "confirmed", "warning", "original");
        if (!data.HasEnd) Diagnostics.Add(result, "PNG_IEND_NOT_FOUND", "未读取到 PNG 结束块", "块扫描未遇到完整 IEND，可能文件尾缺失或前面的结构阻断读取。", "完整像素可验证时补齐结构，否则抢救可读行。", "observed", "warning", "original");
        if (data.Incomplete) Diagnostics.Add(result, "PNG_CHUNK_INCOMPLETE", "PNG 块数据不完整", "块声明长度与可读取数据不符或块超出安全限制。", "平衡模式可尝试抢救完整像素行，缺失数据不能补造。", "observed", "warning", "original");
        Bitmap? partial = null; var rows = 0; var complete = false;
        try { partial = PngRecovery.Decode(data, out rows, out complete); }
        catch (InvalidDataException)
        {
            // Only 8-bit non-interlaced images get this diagnostic; for other depths or
            // interlacing the custom decoder's failure is not reported.
            if (data.Depth == 8 && data.Interlace == 0) Diagnostics.Add(result, "PNG_PIXELS_UNREADABLE", "未取得完整可读像素行", "当前压缩数据或颜色配置无法解出完整行，不能确定具体缺损范围。", "保留原件供进一步分析；当前不能生成可靠像素。", "observed", "warning", "original");
        }
        if (partial is not null && rows < data.Height) Diagnostics.Add(result, "PNG_ROWS_PARTIAL", "只能读取部分像素行", $"可读取完整行 {rows}，头部标称高度 {data.Height}；标称尺寸不证明原始图片完整。", "平衡模式另存可读行，不补画不可读区域。", "observed", "warning", "original");
        if (partial is not null && rows == data.Height && !complete) Diagnostics.Add(result, "PNG_COMPRESSION_UNVERIFIED", "压缩内容完整性未获验证", "标称像素行可解码，但压缩校验未通过或数据结构不完整。", "可尝试导出并人工核对，结果应标为部分恢复。", "observed", "warning", "original");
        try
        {
            var fullyDecoded = partial is not null && rows == data.Height && complete;
            // GDI+ decoding is tried separately; ArgumentException, which Decode also throws over
            // the size cap, just leaves decodedNormal false.
            var decodedNormal = false; try { using var full = Decode(bytes); decodedNormal = true; result.Width = full.Width; result.Height = full.Height; } catch (ArgumentException) { }
            // Healthy needs an untouched signature, IEND, good CRCs, no truncated chunk and a GDI+
            // decode; the full-row custom decode is required only for 8-bit non-interlaced images,
            // otherwise the GDI+ decode is accepted alone.
            if (!repairedSignature && data.HasEnd && !data.BadCrc && !data.Incomplete && decodedNormal && (fullyDecoded || data.Depth != 8 || data.Interlace != 0))
            { result.State = RecoveryState.Healthy; result.Verified = true; result.PreviewPath = request.InputPath; result.Message = "图片结构正常且可读取，无需修复。"; return; }
            // Diagnose stops here, after all warnings are recorded but before any file is written.
            if (request.Operation == "diagnose") { result.State = RecoveryState.Partial; result.Message = "图片结构或像素数据异常，可尝试修复。"; return; }
            if (fullyDecoded)
            {
                // The canonical rebuild is decoded once before writing; a failing decode throws
                // out of this method, with partial released by the finally block.
                var clean = PngRecovery.Canonical(data); using (Decode(clean)) { }
                // Free-space check asks for the output size plus 64 MB of headroom.
                SafeFiles.EnsureSpace(request, clean.Length + 64L * 1024 * 1024); File.WriteAllBytes(candidate, clean);
                result.State = RecoveryState.RecoveredReadable; result.Method = "PNG structure"; result.Message = "PNG 结构已修复，完整像素行与压缩校验通过。"; if (data.BadCrc) result.Warnings.Add("重新计算了损坏的块校验值；输出已重新读取。"); return;
            }
            // Row salvage is only for Balanced mode; other modes fall through to the failure
            // message with no candidate written.
            if (partial is not null && request.Mode == RepairMode.Balanced)
            {
                // Space estimate is 4 bytes per pixel plus 64 MB; for example 1000 x 800 needs
                // 3,200,000 + 67,108,864 bytes.
                SafeFiles.EnsureSpace(request, (long)partial.Width * partial.Height * 4 + 64L * 1024 * 1024);
                partial.Save(candidate, ImageFormat.Png); result.State = RecoveryState.Partial; result.Method = "PNG readable rows"; result.Message = "已抢救可读取的像素内容，请检查预览。";
                result.Warnings.Add($"原高度 {data.Height}，恢复完整像素行 {rows}；缺失行未补画。部分元数据可能未保留。"); if (rows == data.Height && !complete) result.Warnings.Add("像素行可解码，但原始压缩校验未通过，内容完整性未知。"); return;
            }
            // No candidate exists on this path, so Repair skips promotion and returns the result
            // with only diagnostics and this message.
            result.Message = request.Mode == RepairMode.StructureOnly ? "仅结构修复未能恢复；可切换平衡模式抢救像素。" : "PNG 关键压缩数据损坏，没有可恢复的完整像素行。";
        }
        finally { partial?.Dispose(); }
    }
    /// <summary>
    /// Validates the start marker and frame size, parses tables, rejects scans with an early end
    /// marker, optionally patches missing tables from a reference, then tries the file and an
    /// end-marker-completed copy. Repair has already ensured at least 8 bytes, so the fixed indexes
    /// at both ends are in range.
    /// </summary>
    private static void RepairJpeg(byte[] bytes, RepairRequest request, RepairResult result, string candidate)
    {
        if (bytes[0] != 0xff || bytes[1] != 0xd8) throw new MediaDiagnosticException("JPEG_HEADER_UNREADABLE", "JPEG 关键头部无法识别", "未识别到 JPEG 起始标记；可能头部损坏或扩展名不符。", "检查真实格式，保留原件供进一步分析。", "JPEG");
        // The dimension scan runs before the full parse so a sizeless or oversized frame is
        // refused as an exception rather than a diagnostic.
        try { CheckJpegDimensions(bytes); } catch (InvalidDataException) { throw new MediaDiagnosticException("JPEG_DIMENSIONS_UNREADABLE", "JPEG 尺寸或编码头未通过检查", "关键编码头、标称尺寸或安全限制未通过检查，无法确定可读取的像素。", "保留原件，当前不尝试不可靠的尺寸和编码重建。", "JPEG"); }
        JpegHeader header;
        try { header = JpegRecovery.Parse(bytes); }
        catch (InvalidDataException) { Diagnostics.Add(result, "JPEG_TABLES_INVALID", "JPEG 编码表或扫描参数异常", "编码表长度、编号、符号或扫描结构未通过检查。", "关键参数无法可靠补建，保留原件供进一步分析。", "confirmed", "error", "original"); result.Message = "JPEG 关键编码参数异常，当前无法可靠恢复。"; return; }
        // An end marker inside the scan data with bytes after it stops the repair, since decoder
        // padding there would look like recovered pixels.
        if (JpegRecovery.PrematureEnding(bytes, header)) { Diagnostics.Add(result, "JPEG_SCAN_DAMAGED", "JPEG 扫描数据提前结束", "扫描数据中发现提前结束标记，后续内容无法确定归属。", "当前不将解码器填充区域当作恢复像素。", "confirmed", "error", "original"); result.Message = "JPEG 局部编码数据损坏，尚无法确定可靠可读区域。"; return; }
        var changedTables = false;
        if (header.MissingTables)
        {
            Diagnostics.Add(result, "JPEG_TABLES_MISSING", "JPEG 必需编码表缺失", "帧或扫描引用的量化、哈夫曼表未找到。", "可显式选择同设备同设置的正常 JPEG 作为参考，表一致性仍需人工核对。", "confirmed", "warning", "original");
            // Without a reference path, or when only diagnosing, the result asks for one and no
            // table is invented.
            if (request.Operation == "diagnose" || string.IsNullOrWhiteSpace(request.ReferencePath)) { result.State = RecoveryState.NeedsReference; result.Message = "JPEG 编码表缺失，需要匹配的正常照片参考；缺失表的原值无法证明。"; return; }
            try
            {
                // The reference must exist, differ from the input by a case-insensitive path
                // compare and stay within the same 64 MB cap.
                if (!File.Exists(request.ReferencePath) || request.ReferencePath.Equals(request.InputPath, StringComparison.OrdinalIgnoreCase) || new FileInfo(request.ReferencePath).Length > 64L * 1024 * 1024) throw new InvalidDataException("参考照片不存在、与原件相同或超过限制。");
                var reference = new SourceIdentity(request.ReferencePath);
                // The reference must decode through GDI+ before its tables are used; its identity
                // is asserted after splicing so a file changed mid-read is rejected.
                var referenceBytes = File.ReadAllBytes(request.ReferencePath); using (Decode(referenceBytes)) { }
                // bytes now refers to the spliced copy; everything after this decodes and writes
                // that, not the original.
                bytes = JpegRecovery.WithReference(bytes, header, referenceBytes); reference.AssertUnchanged();
                changedTables = true;
                result.Warnings.Add("仅补入参考编码表，原件扫描数据保持不变。尺寸和参数匹配不能证明缺失表与原表相同；颜色、亮度和细节需人工核对。");
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException) { Diagnostics.Add(result, "JPEG_REFERENCE_MISMATCH", "JPEG 参考不匹配或不可读", "参考未通过编码、尺寸、采样、现存表或读取检查。", "重新选择同设备同参数的正常照片，关键扫描数据损坏无法靠参考补造。", "confirmed", "error", "original"); result.Message = "参考照片未通过兼容检查，未导出结果。"; return; }
        }
        var hasEnd = bytes[bytes.Length - 2] == 0xff && bytes[bytes.Length - 1] == 0xd9;
        if (!hasEnd) Diagnostics.Add(result, "JPEG_END_UNEXPECTED", "JPEG 文件尾异常", "文件末尾没有期望的结束标记；不能仅凭文件尾判断压缩数据是否完整。", "尝试补齐结束标记并重读，结果仍需检查缺失区域。", "observed", "warning", "original");
        // Healthy only if GDI+ reads it, it ends with FF D9 and no tables were spliced; a readable
        // spliced file carries on to be written as a candidate.
        try { using var b = Decode(bytes); result.Width = b.Width; result.Height = b.Height; if (hasEnd && !changedTables) { result.State = RecoveryState.Healthy; result.Verified = true; result.PreviewPath = request.InputPath; result.Message = "JPEG 可读取；文件检查未发现结构异常。"; return; } }
        catch (ArgumentException) { Diagnostics.Add(result, "JPEG_PIXELS_UNREADABLE", "JPEG 原件像素读取失败", "当前解码器无法读取原件；具体损坏范围尚不确定。", "尝试文件尾修复，候选必须重新读取通过才可导出。", "observed", "warning", "original"); }
        if (request.Operation == "diagnose") { result.State = RecoveryState.Partial; result.Message = "JPEG 结构或编码异常，可尝试修复。"; return; }
        // FF D9 is appended only when missing, so a readable spliced file is written with no
        // change but its new tables.
        var repaired = hasEnd ? bytes : bytes.Concat(new byte[] { 0xff, 0xd9 }).ToArray();
        // The candidate is written only after this copy decodes, and is marked Partial because
        // completing the ending cannot prove pixels are whole.
        try { using var b = Decode(repaired); SafeFiles.EnsureSpace(request, repaired.Length + 64L * 1024 * 1024); File.WriteAllBytes(candidate, repaired);
            result.State = RecoveryState.Partial; result.Method = changedTables ? "JPEG reference tables" : "JPEG ending and tolerant decode"; result.Message = "已生成可读取的 JPEG，请核对是否存在缺失区域。"; result.Warnings.Add("补齐结束标记或容错解码不能证明像素全部恢复；未知或缺失内容未补画。"); return; }
        catch (ArgumentException) { }
        result.Message = "JPEG 编码数据不足或损坏，当前无法恢复可读取的图像。";
    }
    /// <summary>
    /// Walks marker segments from just after SOI to the first start-of-frame; 0xFF fill bytes are
    /// skipped and each segment length counts its own two bytes. C4, C8 and CC lie in the C0–CF
    /// range but are not frames, and height and width follow the precision byte at offset+5 and
    /// offset+7.
    /// </summary>
    private static void CheckJpegDimensions(byte[] bytes)
    {
        var offset = 2;
        while (offset + 4 < bytes.Length)
        {
            if (bytes[offset] != 0xff) break;
            var marker = bytes[offset + 1];
            if (marker == 0xff) { offset++; continue; }
            var length = (bytes[offset + 2] << 8) | bytes[offset + 3];
            if (length < 2 || offset + length + 2 > bytes.Length) break;
            if (marker is >= 0xc0 and <= 0xcf and not (0xc4 or 0xc8 or 0xcc) && length >= 7)
            {
                var height = (bytes[offset + 5] << 8) | bytes[offset + 6];
                var width = (bytes[offset + 7] << 8) | bytes[offset + 8];
                // The cap allows 8000 x 5000 = 40,000,000 pixels but rejects 8001 x 5000.
                if (width < 1 || height < 1 || (long)width * height > 40_000_000) throw new InvalidDataException("图片尺寸无效或超过 4000 万像素限制。");
                return;
            }
            offset += length + 2;
        }
        // A non-marker byte, a bad length or running out of segments without a frame all end here.
        throw new InvalidDataException("JPEG 尺寸或关键编码头部损坏。");
    }

    /// <summary>
    /// Decodes through GDI+ with data validation and without embedded colour management, then draws
    /// into a fresh 32-bit ARGB bitmap so the result no longer depends on the stream disposed here.
    /// The 40-million-pixel cap is raised as ArgumentException, which callers treat as unreadable.
    /// </summary>
    internal static Bitmap Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        using var image = Image.FromStream(stream, false, true);
        if (image.Width < 1 || image.Height < 1 || (long)image.Width * image.Height > 40_000_000) throw new ArgumentException("图片尺寸超出安全限制。");
        var bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap)) graphics.DrawImageUnscaled(image, 0, 0);
        return bitmap;
    }
}
/// <summary>
/// Ordinal is the 1-based form of the 0-based Index.
/// </summary>
public sealed class ImageFrameInfo
{
    public int Index { get; set; }
    public int Ordinal => Index + 1;
    public int Width { get; set; }
    public int Height { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int BitDepth { get; set; }
    public double DelaySeconds { get; set; }
    public bool TimingKnown { get; set; }
    public int Dispose { get; set; }
    public int Blend { get; set; }
    public bool Verified { get; set; }
    public string Error { get; set; } = "";
    public string Path { get; set; } = "";
}

public sealed class ImageSequenceInfo
{
    public int CanvasWidth { get; set; }
    public int CanvasHeight { get; set; }
    public string Format { get; set; } = "";
    public int DeclaredFrames { get; set; }
    public List<ImageFrameInfo> Frames { get; set; } = new();
    public bool OrderingKnown { get; set; }
    public bool ContainerComplete { get; set; }
    public bool Limited { get; set; }
}

/// <summary>
/// Tables holds quantization tables by id 0–3 and Huffman tables by 256 plus their class/id byte
/// (DC 256–259, AC 272–275); each stored value keeps that leading byte. MissingTables is true when
/// any key in Required has no table.
/// </summary>
sealed class JpegHeader
{
    internal byte[]? Frame, Scan;
    internal byte FrameMarker;
    internal readonly Dictionary<int, byte[]> Tables = new();
    internal readonly HashSet<int> Required = new();
    /// <summary>
    /// ScanOffset is where the SOS marker starts and where spliced tables go; EntropyOffset is the
    /// first byte after the SOS segment.
    /// </summary>
    internal int ScanOffset, EntropyOffset;
    internal bool MissingTables => Required.Any(key => !Tables.ContainsKey(key));
}
static class JpegRecovery
{
    /// <summary>
    /// Walks segments up to the first SOS and returns there; a non-marker byte, bad length, second
    /// frame header or missing SOS all throw.
    /// </summary>
    internal static JpegHeader Parse(byte[] bytes)
    {
        if (bytes.Length < 4 || bytes[0] != 0xff || bytes[1] != 0xd8) throw new InvalidDataException("JPEG 起始标记无效。");
        var header = new JpegHeader(); var offset = 2;
        while (offset + 4 <= bytes.Length)
        {
            if (bytes[offset] != 0xff) throw new InvalidDataException("JPEG 编码段标记无效。");
            if (bytes[offset + 1] == 0xff) { offset++; continue; }
            var marker = bytes[offset + 1]; var length = (bytes[offset + 2] << 8) | bytes[offset + 3];
            if (length < 2 || offset + length + 2 > bytes.Length) throw new InvalidDataException("JPEG 编码段长度无效。");
            // The payload excludes the marker and the two length bytes.
            var payload = bytes.Skip(offset + 4).Take(length - 2).ToArray();
            if (marker is >= 0xc0 and <= 0xcf and not (0xc4 or 0xc8 or 0xcc))
            {
                // A frame payload is 6 bytes plus 3 per component; byte 8 + 3i is each component's
                // quantization table selector.
                if (header.Frame is not null || payload.Length < 6 || payload.Length != 6 + 3 * payload[5]) throw new InvalidDataException("JPEG 帧参数不完整。");
                header.Frame = payload; header.FrameMarker = marker;
                for (var i = 0; i < payload[5]; i++) header.Required.Add(payload[8 + i * 3]);
            }
            if (marker is 0xdb or 0xc4) ReadTables(header, marker, payload);
            if (marker == 0xda)
            {
                if (header.Frame is null || payload.Length < 4 || payload.Length != 4 + 2 * payload[0]) throw new InvalidDataException("JPEG 扫描参数不完整。");
                header.Scan = payload; header.ScanOffset = offset; header.EntropyOffset = offset + length + 2;
                // Only baseline frames get Huffman requirements: each scan component's selector
                // byte adds 256 plus its high nibble and 272 plus its low nibble.
                if (header.FrameMarker == 0xc0) for (var i = 0; i < payload[0]; i++) { var tables = payload[2 + i * 2]; header.Required.Add(256 + (tables >> 4)); header.Required.Add(272 + (tables & 0xf)); }
                return header;
            }
            offset += length + 2;
        }
        throw new InvalidDataException("JPEG 未找到扫描参数。");
    }
    /// <summary>
    /// One DQT or DHT payload may hold several tables back to back; each id byte needs a low nibble
    /// of 0–3 and a high nibble of 0 or 1.
    /// </summary>
    internal static void ReadTables(JpegHeader header, byte marker, byte[] payload)
    {
        var offset = 0;
        while (offset < payload.Length)
        {
            var start = offset; var info = payload[offset++];
            if ((info & 0xf) > 3 || info >> 4 > 1) throw new InvalidDataException("JPEG 编码表编号无效。");
            int bodyLength;
            if (marker == 0xdb)
            {
                // The body is 64 entries of 1 or 2 bytes by precision, so 64 or 128 bytes; any
                // zero entry is rejected.
                bodyLength = 64 * ((info >> 4) + 1); if (offset + bodyLength > payload.Length) throw new InvalidDataException("JPEG 量化表不完整。");
                for (var i = 0; i < 64; i++) if ((info >> 4) == 0 ? payload[offset + i] == 0 : (payload[offset + i * 2] << 8 | payload[offset + i * 2 + 1]) == 0) throw new InvalidDataException("JPEG 量化表含无效零值。");
            }
            else
            {
                if (offset + 16 > payload.Length) throw new InvalidDataException("JPEG 哈夫曼表不完整。");
                var symbols = 0; var used = 1;
                // used tracks free code slots: it starts at 1, doubles per length and loses one
                // per code. Counts 0 then 3 give 2 then 4 − 3 = 1; a count of 3 at length 1 gives
                // 2 − 3 = −1 and throws.
                for (var i = 0; i < 16; i++) { symbols += payload[offset + i]; used = used * 2 - payload[offset + i]; if (used < 0) throw new InvalidDataException("JPEG 哈夫曼表无效。"); }
                bodyLength = 16 + symbols; if (symbols == 0 || symbols > 256 || offset + bodyLength > payload.Length) throw new InvalidDataException("JPEG 哈夫曼符号无效。");
            }
            var key = marker == 0xdb ? info & 0xf : 256 + info;
            // A later table with the same key replaces the earlier one.
            header.Tables[key] = payload.Skip(start).Take(bodyLength + 1).ToArray();
            offset += bodyLength;
        }
    }
    /// <summary>
    /// Accepts only baseline files whose frame and scan headers match the reference byte for byte,
    /// and every table still present must equal the reference's. Missing tables are inserted as new
    /// segments just before SOS, quantization keys first since they sort below 256, so scan data is
    /// copied unchanged.
    /// </summary>
    internal static byte[] WithReference(byte[] source, JpegHeader broken, byte[] reference)
    {
        var refHeader = Parse(reference);
        if (broken.FrameMarker != 0xc0 || refHeader.FrameMarker != broken.FrameMarker || !refHeader.Frame!.SequenceEqual(broken.Frame!) || !refHeader.Scan!.SequenceEqual(broken.Scan!) || refHeader.MissingTables) throw new InvalidDataException("参考照片的尺寸、采样、编码或扫描参数不匹配；仅支持基线 JPEG 缺表恢复。");
        foreach (var existing in broken.Tables) if (!refHeader.Tables.TryGetValue(existing.Key, out var refTable) || !existing.Value.SequenceEqual(refTable)) throw new InvalidDataException("参考照片与原件仍存的编码表不匹配。");
        using var output = new MemoryStream(); output.Write(source, 0, broken.ScanOffset);
        foreach (var key in broken.Required.Where(key => !broken.Tables.ContainsKey(key)).OrderBy(key => key))
        {
            if (!refHeader.Tables.TryGetValue(key, out var table)) throw new InvalidDataException("参考照片缺少所需编码表。");
            // The segment length counts the table plus its own two bytes; a 65-byte 8-bit
            // quantization table (id byte plus 64) gives FF DB 00 43.
            output.WriteByte(0xff); output.WriteByte(key < 256 ? (byte)0xdb : (byte)0xc4); output.WriteByte((byte)((table.Length + 2) >> 8)); output.WriteByte((byte)(table.Length + 2)); output.Write(table, 0, table.Length);
        }
        output.Write(source, broken.ScanOffset, source.Length - broken.ScanOffset);
        return output.ToArray();
    }
    /// <summary>
    /// Finds the first FF D9 in the entropy data and reports damage only when bytes follow it; no
    /// end marker at all returns false, leaving that to RepairJpeg's own ending check.
    /// </summary>
    internal static bool PrematureEnding(byte[] bytes, JpegHeader header)
    {
        for (var i = header.EntropyOffset; i + 1 < bytes.Length; i++)
        {
            if (bytes[i] == 0xff && bytes[i + 1] == 0xd9) return i + 2 != bytes.Length;
        }
        return false;
    }
}
