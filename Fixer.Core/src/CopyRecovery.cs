/*
 * Compares two to eight equal-length copies of one file and, for copy-recover, builds a merged
 * candidate from them. Run validates the request, hashes every copy, then streams all copies
 * together through CompareBytes, which counts differing bytes and takes a byte-wise majority; for
 * PNG, MergePng instead picks, per chunk, a copy whose CRC checks. Both share one CopyRecoveryData
 * that accumulates counts, per-copy totals and contributing ranges through Record. Streams are
 * rewound between passes because each pass reads to the end. A candidate is published only after
 * diagnosis, strict FFmpeg decoding for non-PNG input, an optional SHA-256 match and unchanged
 * copies.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Fixer.Core
{
    /// <summary>
    /// Per-copy report entry: Index is 1-based in the order given, and SelectedBytes totals the
    /// bytes that Record credits to this copy.
    /// </summary>
    public sealed class CopyContribution
    {
        public int Index { get; set; }
        public long SelectedBytes { get; set; }
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// A contiguous run of output bytes taken from one copy; SourceIndex is 1-based like
    /// CopyContribution.Index.
    /// </summary>
    public sealed class CopyByteRange
    {
        public long Offset { get; set; }
        public long Length { get; set; }
        public int SourceIndex { get; set; }
    }

    /// <summary>
    /// Shared comparison result. DifferentBytes counts positions where the copies disagree, and
    /// ConflictingBytes counts bytes with no settled source. Ranges stop growing at 4096 entries,
    /// after which RangesLimited is set.
    /// </summary>
    public sealed class CopyRecoveryData
    {
        public long Bytes { get; set; }
        public long DifferentBytes { get; set; }
        public long ConflictingBytes { get; set; }
        public bool Compared { get; set; }
        public bool ExpectedHashMatched { get; set; }
        public bool RangesLimited { get; set; }
        public string Method { get; set; } = "";
        public List<CopyContribution> Sources { get; set; } = new List<CopyContribution>();
        public List<CopyByteRange> Ranges { get; set; } = new List<CopyByteRange>();
    }

    public static class CopyRecovery
    {
        static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".mp4", ".mov", ".mkv", ".avi" };

        public static RepairResult Run(RepairRequest request, Action<RepairProgress> progress)
        {
            // Any other operation only compares: output goes to Stream.Null and nothing is
            // published.
            var recover = request.Operation == "copy-recover";
            if (recover && !request.SameSourceConfirmed)
                throw new ArgumentException("请先确认这些副本来自同一原文件；文件名或尺寸相同不能证明同源。");
            if (request.Copies == null || request.Copies.Count < 2 || request.Copies.Count > 8 ||
                request.Copies.Any(string.IsNullOrWhiteSpace))
                throw new ArgumentException("请选择2至8份损坏副本。");
            var copies = request.Copies.Select(Path.GetFullPath).ToArray();
            var extension = Path.GetExtension(copies[0]).ToLowerInvariant();
            if (!Extensions.Contains(extension) ||
                copies.Any(path => !Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase)))
                throw new NotSupportedException("副本互补支持同扩展名PNG、JPEG、MP4、MOV、MKV、AVI；其他格式暂仅使用原修复功能。");
            // The primary input must be the first copy, and the paths must be distinct ignoring
            // case, so one file cannot vote twice by path.
            if (!copies[0].Equals(request.InputPath, StringComparison.OrdinalIgnoreCase) ||
                copies.Distinct(StringComparer.OrdinalIgnoreCase).Count() != copies.Length)
                throw new ArgumentException("副本列表有重复路径或主文件不一致。");
            if (!new[] { "auto", "png-crc", "majority" }.Contains(request.CopyMethod))
                throw new ArgumentException("副本恢复方式无效。");
            var expected = (request.ExpectedOriginalSha256 ?? "").Trim();
            if (expected.Length > 0 && !Regex.IsMatch(expected, "\\A[0-9a-fA-F]{64}\\z"))
                throw new ArgumentException("原文件SHA-256需为64位十六进制，未知时留空。");
            var streams = new List<FileStream>();
            // Identities are captured before reading, so every copy can be checked for changes
            // just before publishing.
            var identities = copies.Select(path => new SourceIdentity(path)).ToArray();
            var result = new RepairResult
            {
                InputPath = request.InputPath,
                State = RecoveryState.Partial,
                MediaType = System.Linq.Enumerable.Contains(new[] { ".png", ".jpg", ".jpeg" }, extension) ? "image" : "video"
            };
            var data = result.CopyRecovery;
            try
            {
                // FileShare.Read lets others read the copies but not write them while they are
                // being compared.
                foreach (var path in copies) streams.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
                data.Bytes = streams[0].Length;
                if (data.Bytes == 0 || streams.Any(stream => stream.Length != data.Bytes))
                    throw new InvalidDataException("副本长度不一致或为空；当前不猜测插入、删除或错位位置。");
                if (result.MediaType == "image" && data.Bytes > 64L * 1024 * 1024)
                    throw new NotSupportedException("图片副本上限64MB。");
                for (var index = 0; index < streams.Count; index++)
                {
                    if (progress != null)
                        progress(new RepairProgress
                        {
                            Stage = "copy-compare",
                            Message = "校验副本 " + (index + 1) + "/" + streams.Count,
                            Percent = 15.0 * index / streams.Count
                        });
                    data.Sources.Add(new CopyContribution
                    {
                        Index = index + 1,
                        Sha256 = Hash(streams[index], request)
                    });
                    // Hash reads to the end, so each stream is rewound for the comparison pass.
                    streams[index].Position = 0;
                }
                // Copies with identical content would vote together: with copies A, A and B, every
                // disagreement would go to A. Recovery therefore requires distinct hashes, while
                // compare-only mode accepts duplicates.
                if (recover &&
                    data.Sources.Select(source => source.Sha256).Distinct().Count() != data.Sources.Count)
                    throw new InvalidDataException("内容相同的副本不能重复投票；请移除重复内容后重新比较。");
                using (var workspace = new JobWorkspace(request.OutputDirectory, request.WorkspaceId))
                {
                    // Only recovery writes a candidate, which needs the file size plus 64 MiB of
                    // space.
                    if (recover) SafeFiles.EnsureSpace(request, checked(data.Bytes + 64L * 1024 * 1024));
                    var candidate = workspace.FilePath("complement" + extension);
                    // png-crc is used when requested or, under auto, for .png input; every other
                    // case uses the byte majority.
                    var png = request.CopyMethod == "png-crc" ||
                              (request.CopyMethod == "auto" && extension == ".png");
                    data.Method = png ? "png-crc" : "majority";
                    using (var output = recover
                        ? new FileStream(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.None)
                        : Stream.Null)
                    {
                        // In PNG mode CompareBytes gets no target, so it only counts differences
                        // and records no ranges; its byte-level conflict count is then reset
                        // because MergePng counts conflicts per chunk.
                        CompareBytes(streams, png ? (Stream)null : output, request, data, progress);
                        if (png)
                        {
                            if (extension != ".png") throw new NotSupportedException("块校验互补需要PNG。");
                            data.ConflictingBytes = 0;
                            MergePng(streams, output, request, data);
                        }
                    }
                    data.Compared = true;
                    // With two copies, a differing byte has support 1, which is not more than half
                    // of 2, so byte recovery needs at least three copies.
                    if (!png && streams.Count < 3)
                    {
                        result.Message = "已比较差异；逐字节恢复需要至少3份内容不同的等长副本，不能用两份冲突内容猜选。";
                        return result;
                    }
                    if (data.ConflictingBytes > 0)
                    {
                        result.Message = "存在 " + data.ConflictingBytes + " 个无法确定来源的字节，未发布恢复结果。";
                        return result;
                    }
                    // Differences may cover at most 1% of the file, with a floor of 64 bytes:
                    // 10,000 bytes allows 100 differences, and 3,000 bytes allows 64.
                    if (!png && data.DifferentBytes > Math.Max(64L, data.Bytes / 100))
                    {
                        result.Message = "副本差异超过1%（小文件至少容许64字节）；可能并非同源或错位，当前不自动合并。";
                        return result;
                    }
                    if (!recover)
                    {
                        result.Message = "比较完成：" + data.DifferentBytes + " 个位置不同，当前规则可形成候选；还需确认同源并执行严格读取验证。";
                        return result;
                    }
                    if (progress != null)
                        progress(new RepairProgress { Stage = "validate",
                            Message = "正在独立验证互补候选的结构和全部可解码内容", Percent = 80 });
                    SafeFiles.CheckOperation(request);
                    // A JSON round-trip gives a separate request for diagnosing the candidate; it
                    // gets its own workspace id, and Resources and Trace are assigned from the
                    // original request after the copy.
                    var validation = Json.Deserialize<RepairRequest>(Json.Serialize(request));
                    validation.InputPath = candidate;
                    validation.Operation = "diagnose";
                    validation.WorkspaceId = Guid.NewGuid().ToString("N");
                    validation.Resources = request.Resources;
                    validation.Trace = request.Trace;
                    var diagnosis = result.MediaType == "image"
                        ? ImageRepair.Repair(validation, null)
                        : VideoRepair.Repair(validation, null);
                    SafeFiles.CheckOperation(request);
                    // The candidate must be both verified and Healthy under the existing image or
                    // video diagnosis.
                    if (!diagnosis.Verified || diagnosis.State != RecoveryState.Healthy)
                        throw new InvalidDataException("互补候选未通过现有结构与读取检查，未发布。");
                    if (extension != ".png")
                    {
                        if (!File.Exists(request.Tools.FfmpegPath))
                            throw new NotSupportedException("JPEG或视频互补候选需要FFmpeg严格解码验证。");
                        // Decodes all video and any audio streams to the null muxer with decoding
                        // errors made fatal; success needs exit code 0, nothing on stderr and a
                        // progress line reporting at least one frame.
                        var strict = VideoRepair.Run(request, request.Tools.FfmpegPath,
                            new[]
                            {
                                "-v", "error", "-nostdin", "-protocol_whitelist", "file,pipe",
                                "-xerror", "-err_detect", "explode",
                                "-i", candidate, "-map", "0:v", "-map", "0:a?", "-progress", "pipe:1", "-f", "null", "-"
                            }, 0, "");
                        if (strict.ExitCode != 0 || !string.IsNullOrWhiteSpace(strict.Error) ||
                            !Regex.IsMatch(strict.Output, "(?m)^frame=[1-9][0-9]*"))
                            throw new InvalidDataException("互补候选严格解码失败，未发布。");
                    }
                    using (var final = File.OpenRead(candidate))
                    {
                        var hash = Hash(final, request);
                        // Without an expected hash this stays false, and the message says the
                        // candidate cannot be proven identical to the original.
                        data.ExpectedHashMatched = expected.Length > 0 &&
                            hash.Equals(expected, StringComparison.OrdinalIgnoreCase);
                        if (expected.Length > 0 && !data.ExpectedHashMatched)
                            throw new InvalidDataException("候选SHA-256与提供的原文件校验值不一致，未发布。");
                    }
                    // Every copy must be unchanged since the run began.
                    foreach (var identity in identities) identity.AssertUnchanged();
                    SafeFiles.CheckOperation(request);
                    result.OutputPath = SafeFiles.Promote(candidate, request.InputPath, request.OutputDirectory, extension);
                    result.OutputBytes = data.Bytes;
                    result.Width = diagnosis.Width;
                    result.Height = diagnosis.Height;
                    result.DurationSeconds = diagnosis.DurationSeconds;
                    result.Verified = true;
                    result.Method = "copy-" + data.Method;
                    result.Exports.Add(new ContentExport { Kind = result.MediaType, Path = result.OutputPath, Verified = true });
                    result.Message = "互补候选已另存并通过严格读取检查；" +
                        (data.ExpectedHashMatched ? "与提供的原SHA-256一致。" : "没有原始校验基线，不能证明与损坏前文件相同。");
                    result.Warnings.Add("块校验和多数一致均不是同源证明；所有副本共有的错误无法通过互补恢复。来源编号、校验值和选用范围见报告。");
                    return result;
                }
            }
            finally
            {
                foreach (var stream in streams) stream.Dispose();
            }
        }

        /// <summary>
        /// Hashes from the stream's current position to its end in 1 MiB blocks, calling
        /// SafeFiles.CheckOperation after each block, and returns lowercase hex without separators.
        /// </summary>
        static string Hash(Stream stream, RepairRequest request)
        {
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[1024 * 1024];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    SafeFiles.CheckOperation(request);
                    sha.TransformBlock(buffer, 0, read, null, 0);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                SafeFiles.CheckOperation(request);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; a zero read means the copy
        /// ended early.
        /// </summary>
        static void ReadExact(Stream stream, byte[] buffer, int count)
        {
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0) throw new InvalidDataException("副本提前结束。");
                read += n;
            }
        }

        /// <summary>
        /// Credits count bytes to the 0-based copy index and extends the last range when it is from
        /// the same copy and ends exactly at offset: a range at 0 of length 100 from copy 1 becomes
        /// length 150 after Record(data, 100, 50, 0). Past 4096 ranges, new runs are dropped but
        /// SelectedBytes keeps counting.
        /// </summary>
        static void Record(CopyRecoveryData data, long offset, long count, int index)
        {
            data.Sources[index].SelectedBytes += count;
            var last = data.Ranges.LastOrDefault();
            if (last != null && last.SourceIndex == index + 1 && last.Offset + last.Length == offset)
            {
                last.Length += count;
                return;
            }
            if (data.Ranges.Count >= 4096) { data.RangesLimited = true; return; }
            data.Ranges.Add(new CopyByteRange { Offset = offset, Length = count, SourceIndex = index + 1 });
        }

        /// <summary>
        /// Reads all copies in lockstep 64 KiB blocks. Bytes on which all copies agree come from
        /// copy 1; other bytes are decided by majority, and conflicted bytes are written as zero.
        /// </summary>
        static void CompareBytes(List<FileStream> streams, Stream target,
                                 RepairRequest request, CopyRecoveryData data, Action<RepairProgress> progress)
        {
            var buffers = streams.Select(_ => new byte[65536]).ToArray();
            var output = new byte[65536];
            long offset = 0;
            while (offset < data.Bytes)
            {
                SafeFiles.CheckOperation(request);
                var count = (int)Math.Min(output.Length, data.Bytes - offset);
                for (var i = 0; i < streams.Count; i++) ReadExact(streams[i], buffers[i], count);
                var rangeSource = -1;
                var rangeStart = 0;
                for (var i = 0; i < count; i++)
                {
                    var choose = 0;
                    var differs = false;
                    for (var s = 1; s < buffers.Length; s++)
                        if (buffers[s][i] != buffers[0][i]) { differs = true; break; }
                    if (differs)
                    {
                        data.DifferentBytes++;
                        // Boyer-Moore voting finds the only value that could hold a strict
                        // majority, and the next loop counts its real support. For 5, 5, 9 the
                        // candidate 5 has support 2 of 3, so copy 1 is chosen.
                        var balance = 0;
                        var majority = (byte)0;
                        foreach (var buffer in buffers)
                        {
                            var value = buffer[i];
                            if (balance == 0) majority = value;
                            balance += value == majority ? 1 : -1;
                        }
                        var support = 0;
                        choose = -1;
                        for (var s = 0; s < buffers.Length; s++)
                            if (buffers[s][i] == majority) { support++; if (choose < 0) choose = s; }
                        // A tie such as 5, 5, 9, 9 gives support 2, which is not more than 2, so
                        // the byte counts as a conflict.
                        if (support <= buffers.Length / 2) { data.ConflictingBytes++; choose = -1; }
                    }
                    output[i] = choose < 0 ? (byte)0 : buffers[choose][i];
                    // A change of chosen copy closes the current range; conflicted bytes have
                    // source -1 and are never recorded, leaving a gap in Ranges.
                    if (target != null && choose != rangeSource)
                    {
                        if (rangeSource >= 0) Record(data, offset + rangeStart, i - rangeStart, rangeSource);
                        rangeStart = i;
                        rangeSource = choose;
                    }
                }
                if (target != null && rangeSource >= 0) Record(data, offset + rangeStart, count - rangeStart, rangeSource);
                if (target != null) target.Write(output, 0, count);
                if (progress != null)
                    progress(new RepairProgress
                    {
                        Stage = "copy-compare",
                        Message = "逐字节比较副本；不同位置 " + data.DifferentBytes,
                        Percent = 15 + 55.0 * (offset + count) / data.Bytes
                    });
                // Advances by the full block size; only the final block can be shorter, and the
                // loop ends after it.
                offset += buffers[0].Length;
            }
        }

        /// <summary>
        /// Rebuilds a PNG chunk by chunk after rewinding the streams that CompareBytes left at
        /// their end. Every copy must share the signature and identical length and type headers.
        /// For each chunk, the first copy whose stored CRC matches is written; if valid copies
        /// disagree or none is valid, the whole chunk counts as conflicting.
        /// </summary>
        static void MergePng(List<FileStream> streams, Stream target, RepairRequest request, CopyRecoveryData data)
        {
            foreach (var stream in streams) stream.Position = 0;
            foreach (var stream in streams)
            {
                var sig = new byte[8];
                ReadExact(stream, sig, 8);
                if (!sig.SequenceEqual(PngRecovery.Signature))
                    throw new InvalidDataException("PNG副本签名不一致或损坏。");
            }
            target.Write(PngRecovery.Signature, 0, 8);
            Record(data, 0, 8, 0);
            var done = false;
            for (var blocks = 0; !done && streams[0].Position < data.Bytes; blocks++)
            {
                SafeFiles.CheckOperation(request);
                if (blocks >= 4096) throw new NotSupportedException("PNG块数超过4096。");
                var offset = streams[0].Position;
                byte[] head = null, chosen = null;
                var chosenSource = -1;
                var conflict = false;
                foreach (var stream in streams)
                {
                    var h = new byte[8];
                    ReadExact(stream, h, 8);
                    var length = PngRecovery.Number(h, 0);
                    // Each chunk's data must be at most 8 MiB, and the whole chunk must fit in the
                    // file.
                    if (length > 8388608 || offset + length + 12 > data.Bytes)
                        throw new NotSupportedException("PNG块长度损坏或单块超过8MB。");
                    if (head == null) head = h;
                    else if (!head.SequenceEqual(h))
                        throw new InvalidDataException("PNG块布局不一致；当前不推断错位或缺失块。");
                    var type = System.Text.Encoding.ASCII.GetString(h, 4, 4);
                    // The first chunk must be IHDR with 13 data bytes; every type must be four
                    // ASCII letters, and the third must be uppercase as PNG requires.
                    if (blocks == 0 && (type != "IHDR" || length != 13) ||
                        type.Any(ch => ch < 'A' || ch > 'Z' && ch < 'a' || ch > 'z') || type[2] < 'A' || type[2] > 'Z')
                        throw new InvalidDataException("PNG块类型或关键头异常。");
                    var rest = new byte[length + 4];
                    ReadExact(stream, rest, rest.Length);
                    var whole = new byte[length + 12];
                    h.CopyTo(whole, 0);
                    rest.CopyTo(whole, 8);
                    // The CRC covers the type and data bytes, starting at byte 4 of the assembled
                    // chunk, and is compared with the four bytes after the data.
                    if (PngRecovery.Crc(whole, 4, (int)length + 4) == PngRecovery.Number(whole, (int)length + 8))
                    {
                        // IndexOf finds the 0-based position of this stream by reference.
                        if (chosen == null) { chosen = whole; chosenSource = Array.IndexOf(streams.ToArray(), stream); }
                        else if (!chosen.SequenceEqual(whole)) conflict = true;
                    }
                    else if (blocks == 0)
                        throw new InvalidDataException("各副本需具有相同且校验有效的PNG关键头。");
                    if (type == "IEND")
                    {
                        // In each copy, IEND must carry no data and end exactly at the end of the
                        // file.
                        if (length != 0 || stream.Position != data.Bytes)
                            throw new InvalidDataException("PNG结束块或尾部不一致。");
                        done = true;
                    }
                }
                // The conflict size is the data length plus 12 bytes for the length, type and CRC.
                var span = checked((int)PngRecovery.Number(head, 0) + 12);
                if (chosen == null || conflict) data.ConflictingBytes += span;
                else
                {
                    target.Write(chosen, 0, chosen.Length);
                    Record(data, offset, chosen.Length, chosenSource);
                }
            }
            if (!done) throw new InvalidDataException("PNG副本缺少结束块。");
        }
    }

    /// <summary>
    /// Plain settings holder with defaults: start 0, mode quick, duration 120 and window 30; the
    /// setters accept any value.
    /// </summary>
    public sealed class TimelineOptions
    {
        public double StartSeconds { get; set; }
        public string Mode { get; set; } = "quick";
        public double DurationSeconds { get; set; } = 120;
        public int WindowSeconds { get; set; } = 30;
    }
}
