/*
 * Checks progressive JPEG files segment by segment and, when scans need Huffman or quantization
 * tables that are missing, copies those tables in from a matching reference image. Read walks the
 * markers from SOI, recording the frame header, each scan's parameters and position, the tables
 * defined since the previous scan and all tables in force at that scan. Required lists the tables
 * a scan needs, and WithReference inserts the missing ones before each scan after checking the
 * reference agrees with what the source still has. Repair ties these together with strict
 * decoding, metadata handling and output through the workspace, dropping bytes past the end marker
 * and adding EOI when none was found.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Fixer.Core
{
    /// <summary>
    /// One SOS segment: Offset is where its FF DA marker starts, Parameters the SOS data after the
    /// length field, Definitions the tables defined since the previous scan, Active every table in
    /// force at this scan with the latest definition winning.
    /// </summary>
    internal sealed class ProgressiveScan
    {
        internal int Offset;
        internal byte[] Parameters;
        internal Dictionary<int, byte[]> Definitions = new Dictionary<int, byte[]>();
        internal Dictionary<int, byte[]> Active = new Dictionary<int, byte[]>();
    }

    /// <summary>
    /// Frame is the SOF2 data; End is the offset just past EOI, or the file length when scan data
    /// runs to the end; Ending says whether EOI was found.
    /// </summary>
    internal sealed class ProgressiveStructure
    {
        internal byte[] Frame;
        internal List<ProgressiveScan> Scans = new List<ProgressiveScan>();
        internal int End;
        internal bool Ending;
    }

    public static class ProgressiveJpeg
    {
        /// <summary>
        /// True only when JpegRecovery.Parse reports an SOF2 (progressive) frame; an
        /// InvalidDataException counts as not progressive, while other exceptions propagate.
        /// </summary>
        public static bool IsProgressive(byte[] bytes)
        {
            try { return JpegRecovery.Parse(bytes).FrameMarker == 0xc2; }
            catch (InvalidDataException) { return false; }
        }

        private static ProgressiveStructure Read(byte[] bytes)
        {
            ProgressiveStructure structure = new ProgressiveStructure();
            Dictionary<int, byte[]> active = new Dictionary<int, byte[]>(), pending = new Dictionary<int, byte[]>();
            // safety caps the walk at 4096 markers, FF fill bytes included, rejecting files with
            // more.
            int offset = 2, safety = 0;
            if (bytes.Length < 4 || bytes[0] != 0xff || bytes[1] != 0xd8) throw new InvalidDataException("JPEG起始标记无效。");
            while (offset < bytes.Length)
            {
                if (++safety > 4096 || offset + 1 >= bytes.Length || bytes[offset] != 0xff) throw new InvalidDataException("渐进JPEG段结构异常。");
                byte marker = bytes[offset + 1];
                // FF fill bytes between segments are skipped one at a time.
                if (marker == 0xff) { offset++; continue; }
                if (marker == 0xd9) { structure.End = offset + 2; structure.Ending = true; break; }
                if (offset + 4 > bytes.Length) throw new InvalidDataException("渐进JPEG段长度不足。");
                // The big-endian length counts its own two bytes but not the marker, so the
                // segment spans length + 2 bytes from offset.
                int length = (bytes[offset + 2] << 8) | bytes[offset + 3];
                if (length < 2 || offset + 2 + length > bytes.Length) throw new InvalidDataException("渐进JPEG段越界。");
                byte[] data = bytes.Skip(offset + 4).Take(length - 2).ToArray();
                if (marker == 0xc2)
                {
                    // The SOF2 data must be the only frame, 8-bit precision, and exactly 6 + 3 x
                    // component count bytes: precision, height, width, count, then three bytes per
                    // component.
                    if (structure.Frame != null || data.Length < 9 || data[0] != 8 || data.Length != 6 + 3 * data[5])
                        throw new InvalidDataException("渐进JPEG帧参数不支持。");
                    structure.Frame = data;
                    int height = (data[1] << 8) | data[2], width = (data[3] << 8) | data[4];
                    if (width < 1 || height < 1 || (long)width * height > 40000000) throw new InvalidDataException("渐进JPEG尺寸异常。");
                }
                if (marker == 0xc4 || marker == 0xdb)
                {
                    JpegHeader header = new JpegHeader();
                    // One DHT or DQT may define several tables; each goes into active (all tables
                    // so far) and pending (tables since the last scan) under the key ReadTables
                    // gives it.
                    JpegRecovery.ReadTables(header, marker, data);
                    foreach (KeyValuePair<int, byte[]> table in header.Tables)
                    {
                        active[table.Key] = table.Value;
                        pending[table.Key] = table.Value;
                    }
                }
                if (marker == 0xda)
                {
                    // SOS data is one count byte, two bytes per component, then Ss, Se and the
                    // Ah/Al byte, hence 4 + 2 x count; at most 128 scans are accepted.
                    if (structure.Frame == null || data.Length < 6 || data.Length != 4 + 2 * data[0] || structure.Scans.Count >= 128)
                        throw new InvalidDataException("渐进JPEG扫描参数不完整。");
                    int ss = data[data.Length - 3], se = data[data.Length - 2], approximation = data[data.Length - 1];
                    // Progressive rules: a DC scan (Ss 0) must end at Se 0, while an AC scan must
                    // cover exactly one component and keep both approximation nibbles at 13 or
                    // less.
                    if (ss > se || se > 63 || (ss == 0 && se != 0) || (ss > 0 && (data[0] != 1 || (approximation >> 4) > 13 || (approximation & 15) > 13)))
                        throw new InvalidDataException("渐进JPEG频谱或位参数异常。");
                    // Copies are taken so later tables do not change what this scan saw; pending
                    // then restarts empty for the next scan.
                    structure.Scans.Add(new ProgressiveScan { Offset = offset, Parameters = data, Definitions = new Dictionary<int, byte[]>(pending), Active = new Dictionary<int, byte[]>(active) });
                    pending.Clear();
                    offset += length + 2;
                    // Entropy-coded data is skipped to the next real marker: FF 00 is a stuffed
                    // byte and FF D0 to FF D7 are restart markers, both part of the scan, while a
                    // run of FF bytes is padding before a marker.
                    while (offset + 1 < bytes.Length)
                    {
                        if (bytes[offset] != 0xff) { offset++; continue; }
                        byte entropy = bytes[offset + 1];
                        if (entropy == 0 || (entropy >= 0xd0 && entropy <= 0xd7)) { offset += 2; continue; }
                        if (entropy != 0xff) break;
                        offset++;
                    }
                    // Scan data running to the end of the file leaves Ending false, so callers
                    // append EOI.
                    if (offset + 1 >= bytes.Length) { structure.End = bytes.Length; break; }
                    continue;
                }
                offset += length + 2;
            }
            // End is still 0 only when neither EOI nor an unterminated final scan was reached.
            if (structure.Frame == null || structure.Scans.Count == 0 || structure.End == 0) throw new InvalidDataException("渐进JPEG无完整帧或扫描。");
            return structure;
        }

        /// <summary>
        /// Yields the quantization table of every frame component, even when the scan codes only
        /// some of them, then the Huffman tables its components select: 256 + the high nibble (DC)
        /// for a DC scan, 272 + the low nibble (AC) for an AC scan. A DC refinement scan (Ss 0, Ah
        /// above 0) codes raw bits and needs no Huffman table.
        /// </summary>
        private static IEnumerable<int> Required(ProgressiveStructure structure, ProgressiveScan scan)
        {
            for (int i = 0; i < structure.Frame[5]; i++) yield return structure.Frame[8 + 3 * i];
            int ss = scan.Parameters[scan.Parameters.Length - 3], approximation = scan.Parameters[scan.Parameters.Length - 1];
            if (ss == 0 && (approximation >> 4) > 0) yield break;
            for (int i = 0; i < scan.Parameters[0]; i++)
            {
                int selector = scan.Parameters[2 + 2 * i];
                yield return ss == 0 ? 256 + (selector >> 4) : 272 + (selector & 15);
            }
        }

        /// <summary>
        /// Frames must be byte-identical, scan counts and each scan's parameters equal, and the
        /// reference must end with EOI. Source tables are kept but must equal the reference's
        /// active ones, and only keys the source lacks are inserted, directly before that scan's
        /// SOS, in key order.
        /// </summary>
        public static byte[] WithReference(byte[] source, byte[] reference)
        {
            ProgressiveStructure original = Read(source), referenceStructure = Read(reference);
            if (!original.Frame.SequenceEqual(referenceStructure.Frame) || original.Scans.Count != referenceStructure.Scans.Count || !referenceStructure.Ending)
                throw new InvalidDataException("渐进参考的帧或扫描数量不匹配。");
            using (MemoryStream output = new MemoryStream())
            {
                int copied = 0;
                Dictionary<int, byte[]> available = new Dictionary<int, byte[]>();
                for (int index = 0; index < original.Scans.Count; index++)
                {
                    ProgressiveScan scan = original.Scans[index], referenceScan = referenceStructure.Scans[index];
                    if (!scan.Parameters.SequenceEqual(referenceScan.Parameters)) throw new InvalidDataException("渐进参考的扫描参数不匹配。");
                    foreach (KeyValuePair<int, byte[]> definition in scan.Definitions)
                    {
                        byte[] table;
                        // A table the source defines must match the table in force in the
                        // reference at the same scan; otherwise the two files do not share tables
                        // and mixing them is refused.
                        if (!referenceScan.Active.TryGetValue(definition.Key, out table) || !table.SequenceEqual(definition.Value))
                            throw new InvalidDataException("渐进参考与仍存编码表不一致。");
                        // available gathers every table the rebuilt output has defined so far,
                        // from source or inserted, across all earlier scans.
                        available[definition.Key] = definition.Value;
                    }
                    // Source bytes from the previous scan's SOS up to this one's are copied
                    // unchanged, including that scan's entropy data and any tables in between.
                    output.Write(source, copied, scan.Offset - copied); copied = scan.Offset;
                    foreach (KeyValuePair<int, byte[]> table in referenceScan.Definitions.OrderBy(item => item.Key))
                        if (!scan.Definitions.ContainsKey(table.Key)) { WriteTable(output, table.Key, table.Value); available[table.Key] = table.Value; }
                    // After insertion every table the scan needs must be present and equal to the
                    // reference's table at that scan, so the output never decodes with an
                    // unverified table.
                    foreach (int required in Required(original, scan))
                    {
                        byte[] embedded, expected;
                        if (!available.TryGetValue(required, out embedded) || !referenceScan.Active.TryGetValue(required, out expected) || !embedded.SequenceEqual(expected))
                            throw new InvalidDataException("渐进参考没有可靠匹配的扫描表。");
                    }
                }
                // Copying stops at End, dropping bytes after EOI; a missing EOI is supplied.
                output.Write(source, copied, original.End - copied);
                if (!original.Ending) { output.WriteByte(0xff); output.WriteByte(0xd9); }
                return output.ToArray();
            }
        }

        private static void WriteTable(Stream output, int key, byte[] table)
        {
            // Keys below 256 are written as DQT, others as DHT; the length field is table length +
            // 2, so a 65-byte table gets 00 43.
            output.WriteByte(0xff); output.WriteByte(key < 256 ? (byte)0xdb : (byte)0xc4);
            output.WriteByte((byte)((table.Length + 2) >> 8)); output.WriteByte((byte)(table.Length + 2));
            output.Write(table, 0, table.Length);
        }

        /// <summary>
        /// The candidate is the input cut at End with EOI added when missing, extended with
        /// reference tables when some scan lacks one; it is exported only after strict decoding
        /// passes on the candidate and again on the written file, and never for diagnose.
        /// </summary>
        public static RepairResult Repair(RepairRequest request, byte[] bytes, Action<RepairProgress> progress = null)
        {
            RepairResult result = new RepairResult { InputPath = request.InputPath, MediaType = "image", Method = "progressive JPEG verified scans" };
            result.Diagnosis.Format = "JPEG progressive";
            SourceIdentity source = new SourceIdentity(request.InputPath);
            ProgressiveStructure structure = Read(bytes);
            // A reference is needed when some scan requires a table key absent from the tables in
            // force at that scan.
            bool needsReference = structure.Scans.Any(s => Required(structure, s).Any(k => !s.Active.ContainsKey(k)));
            bool usedReference = false;
            byte[] candidate = bytes.Take(structure.End).ToArray();
            if (!structure.Ending) candidate = candidate.Concat(new byte[] { 0xff, 0xd9 }).ToArray();
            if (needsReference)
            {
                // Diagnose never reads a reference; it only reports that one is needed.
                if (request.Operation == "diagnose" || string.IsNullOrWhiteSpace(request.ReferencePath))
                {
                    result.State = RecoveryState.NeedsReference;
                    result.Message = "渐进JPEG扫描缺编码表，需要帧与逐扫描参数匹配的正常参考。";
                    return result;
                }
                // The reference is refused above 64 MiB before its bytes are read.
                if (new FileInfo(request.ReferencePath).Length > 64L * 1024 * 1024) throw new InvalidDataException("参考超过限制。");
                SourceIdentity referenceIdentity = new SourceIdentity(request.ReferencePath);
                byte[] reference = File.ReadAllBytes(request.ReferencePath);
                if (!EmbeddedPhotos.StrictJpeg(reference, request)) throw new InvalidDataException("参考不能严格读取。");
                // The reference's AssertUnchanged runs after its bytes were used; the source's
                // runs after decoding and before any output is written.
                candidate = WithReference(bytes, reference); referenceIdentity.AssertUnchanged(); usedReference = true;
            }
            // A candidate that fails strict decoding yields Failed with no output, even when its
            // structure was repaired.
            if (!EmbeddedPhotos.StrictJpeg(candidate, request)) { result.State = RecoveryState.Failed; result.Message = "渐进JPEG编码内容未通过严格解码，未导出容错填充区域。"; return result; }
            using (Bitmap image = ImageRepair.Decode(candidate)) { result.Width = image.Width; result.Height = image.Height; }
            // State is Healthy only when the candidate is byte-identical to the input; any
            // inserted table, cut tail or added EOI gives Partial.
            bool changed = !candidate.SequenceEqual(bytes); result.State = changed ? RecoveryState.Partial : RecoveryState.Healthy; result.Verified = true;
            result.Message = changed ? "渐进JPEG结构与扫描已修复并严格重读；原始完整性未知。" : "渐进JPEG全部扫描可严格读取，无需修复。";
            source.AssertUnchanged();
            if (changed)
            {
                if (usedReference) result.Warnings.Add("按匹配参考逐扫描补入缺表，原扫描字节保留；缺失表原值未知，不能证明原始画面完全一致。");
                // Warns when EOI was added or bytes after it were cut off.
                if (!structure.Ending || structure.End != bytes.Length) result.Warnings.Add("补入文件尾或去除结束标记后的字节，原始缺失与额外内容未知。");
                if (request.Operation != "diagnose")
                {
                    using (JobWorkspace workspace = new JobWorkspace(request.OutputDirectory, request.WorkspaceId))
                    {
                        // The space check covers two copies of the candidate plus a fixed 64 MiB
                        // margin.
                        SafeFiles.EnsureSpace(request, candidate.Length * 2L + 64L * 1024 * 1024);
                        string temporary = workspace.FilePath("progressive.jpg"); File.WriteAllBytes(temporary, candidate);
                        PhotoMetadata.PreserveCandidate(bytes, temporary, request.RemoveLocationMetadata);
                        // The temporary file is strict-read again after metadata is copied in, so
                        // a metadata step that breaks decoding stops the export.
                        if (!EmbeddedPhotos.StrictJpeg(File.ReadAllBytes(temporary), request)) throw new InvalidDataException("元数据输出读取失败。");
                        SafeFiles.CheckOperation(request);
                        // The promoted path doubles as the preview, and OutputBytes is measured
                        // from the promoted file.
                        result.OutputPath = SafeFiles.Promote(temporary, request.InputPath, request.OutputDirectory, ".jpg"); result.PreviewPath = result.OutputPath; result.OutputBytes = new FileInfo(result.OutputPath).Length;
                    }
                }
            }
            return result;
        }
    }
}
