/*
 * Checks a HEIF or HEIC file read fully into memory and reports what its container declares,
 * without decoding any image. Run checks the extension and size, then hands the bytes to Inspect.
 * Inspect walks the box tree through Boxes and Field, reads the primary item's type, references,
 * properties, data locations and any grid header, and fills a FormatAssessment. Malformed
 * structure marks the metadata invalid and unsupported layouts mark the result limited. In either
 * case a feature list is still built, and direct HEVC decoding is the only feature that can be
 * marked as worth trying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Fixer.Core
{
    /// <summary>
    /// Start is the offset of the size field and End is exclusive, so End minus Start equals the
    /// declared size; Type holds the four header characters as ASCII.
    /// </summary>
    internal sealed class IsoBox { internal int Start, End; internal string Type; internal int Data { get { return Start + 8; } } }
    public static class HeifAssessment
    {
        /// <summary>
        /// Every box header is taken as 8 bytes, so Data points just past the 32-bit size and the
        /// four-character type.
        /// </summary>
        /// <summary>
        /// Reads a big-endian unsigned value of 0 to 8 bytes and advances p. Size 0 returns 0
        /// without moving. Bytes 01 02 with size 2 give 258. A read past end throws
        /// InvalidDataException.
        /// </summary>
        internal static ulong Field(byte[] bytes, ref int p, int size, int end) { if (size < 0 || size > 8 || p < 0 || p + (long)size > end) throw new InvalidDataException(); ulong v = 0; for (int i = 0; i < size; i++) v = (v << 8) | bytes[p++]; return v; }
        /// <summary>
        /// Walks sibling boxes using 32-bit sizes only. Size 0 (to end) and size 1 (64-bit size)
        /// fall below 8 and throw, as do sizes past int range or past end, and more than 4096
        /// siblings. Any 1 to 7 leftover bytes also throw. A 16-byte box at offset 0 becomes Start
        /// 0, End 16, and the next header is read at 16.
        /// </summary>
        internal static List<IsoBox> Boxes(byte[] bytes, int start, int end) { var r = new List<IsoBox>(); for (int p = start; p < end; ) { if (p + 8L > end || r.Count >= 4096) throw new InvalidDataException(); int q = p; ulong s = Field(bytes, ref q, 4, end); string t = Encoding.ASCII.GetString(bytes, p + 4, 4); if (s < 8 || s > 2147483647UL || p + (long)s > end) throw new InvalidDataException(); r.Add(new IsoBox { Start = p, End = p + (int)s, Type = t }); p += (int)s; } return r; }
        /// <summary>
        /// Full boxes start with a version byte and three flag bytes, hence each +4. Version 0 of
        /// pitm, iinf, iref and ipma means 2-byte ids or counts, otherwise 4, and infe version 2
        /// means 2-byte ids. Single throws InvalidOperationException when a box is missing or
        /// repeated. Only the primary item's ipma associations are kept: with flag bit 0 clear,
        /// each entry is one byte, so 0x83 masks to index 3, the third ipco child. Properties apply
        /// in association order, so a later hvcC overwrites a pixi depth.
        /// </summary>
        public static FormatAssessment Inspect(byte[] bytes) { var a = new FormatAssessment { Format = "HEIF" }; bool grid = false, aux = false, hdr = false, icc = false, nclx = false, clean = true, direct = true; try { if (bytes.Length > 67108864) throw new NotSupportedException(); var top = Boxes(bytes, 0, bytes.Length); var meta = top.Single(box => box.Type == "meta"); if (bytes[meta.Data] != 0) throw new NotSupportedException(); var mb = Boxes(bytes, meta.Data + 4, meta.End); var pitm = mb.Single(box => box.Type == "pitm"); int p = pitm.Data + 4; a.PrimaryId = (uint)Field(bytes, ref p, bytes[pitm.Data] == 0 ? 2 : 4, pitm.End); var iinf = mb.Single(box => box.Type == "iinf"); p = iinf.Data + 4; int count = (int)Field(bytes, ref p, bytes[iinf.Data] == 0 ? 2 : 4, iinf.End); if (count > 1024) throw new NotSupportedException(); var infe = Boxes(bytes, p, iinf.End); if (infe.Count != count) throw new InvalidDataException(); var types = new Dictionary<uint, string>(); foreach (var b in infe) { if (b.Type != "infe" || bytes[b.Data] < 2 || bytes[b.Data] > 3) throw new NotSupportedException(); p = b.Data + 4; uint id = (uint)Field(bytes, ref p, bytes[b.Data] == 2 ? 2 : 4, b.End); Field(bytes, ref p, 2, b.End); if (p + 4 > b.End || types.ContainsKey(id)) throw new InvalidDataException(); types[id] = Encoding.ASCII.GetString(bytes, p, 4); } a.ItemCount = types.Count; string primary; if (!types.TryGetValue(a.PrimaryId, out primary)) throw new InvalidDataException(); a.PrimaryType = new[] { "hvc1", "grid", "iden", "iovl" }.Contains(primary) ? primary : "unknown"; grid = primary == "grid"; var links = new Dictionary<uint, List<uint>>(); var iref = mb.FirstOrDefault(box => box.Type == "iref"); if (iref != null) { var longId = bytes[iref.Data] == 0 ? 2 : 4; foreach (var b in Boxes(bytes, iref.Data + 4, iref.End)) { p = b.Data; uint from = (uint)Field(bytes, ref p, longId, b.End); int n = (int)Field(bytes, ref p, 2, b.End); if (n > 1024) throw new InvalidDataException(); var refs = new List<uint>(); for (int i = 0; i < n; i++) { uint r = (uint)Field(bytes, ref p, longId, b.End); if (!types.ContainsKey(r)) throw new InvalidDataException(); refs.Add(r); } if (!types.ContainsKey(from) || p != b.End) throw new InvalidDataException(); if (b.Type == "dimg") links[from] = refs; if (b.Type == "auxl") { aux = true; a.AuxiliaryLinks += n; } } } var iprp = mb.Single(box => box.Type == "iprp"); var ipb = Boxes(bytes, iprp.Data, iprp.End); var ipco = ipb.Single(box => box.Type == "ipco"); var ipma = ipb.Single(box => box.Type == "ipma"); var props = Boxes(bytes, ipco.Data, ipco.End); p = ipma.Data + 4; int assoc = (int)Field(bytes, ref p, 4, ipma.End); if (assoc > 1024) throw new NotSupportedException(); var primaryProps = new List<IsoBox>(); for (int i = 0; i < assoc; i++) { uint item = (uint)Field(bytes, ref p, bytes[ipma.Data] == 0 ? 2 : 4, ipma.End); int n = (int)Field(bytes, ref p, 1, ipma.End); for (int j = 0; j < n; j++) { int raw = (int)Field(bytes, ref p, (bytes[ipma.Data + 3] & 1) == 0 ? 1 : 2, ipma.End); int idx = raw & ((bytes[ipma.Data + 3] & 1) == 0 ? 127 : 32767); if (idx == 0) continue; if (idx > props.Count) throw new InvalidDataException(); if (item == a.PrimaryId) primaryProps.Add(props[idx - 1]); } } foreach (var b in primaryProps) { p = b.Data; if (b.Type == "ispe") { p += 4; a.Width = checked((int)Field(bytes, ref p, 4, b.End)); a.Height = checked((int)Field(bytes, ref p, 4, b.End)); } else if (b.Type == "hvcC") { if (b.End - p < 23) throw new InvalidDataException(); a.BitDepth = 8 + (bytes[p + 17] & 7); } else if (b.Type == "pixi") { p += 4; int n = (int)Field(bytes, ref p, 1, b.End); if (n < 1 || n > 4) throw new InvalidDataException(); for (int i = 0; i < n; i++) a.BitDepth = Math.Max(a.BitDepth, (int)Field(bytes, ref p, 1, b.End)); } else if (b.Type == "colr") { if (p + 4 > b.End) throw new InvalidDataException(); string kind = Encoding.ASCII.GetString(bytes, p, 4); p += 4; if (kind == "nclx") { nclx = true; a.ColorType = "nclx"; int prim = (int)Field(bytes, ref p, 2, b.End); a.ColorTransfer = (int)Field(bytes, ref p, 2, b.End); int mat = (int)Field(bytes, ref p, 2, b.End); Field(bytes, ref p, 1, b.End); clean &= new[] { 1, 2, 6 }.Contains(prim) && new[] { 1, 2, 6, 13 }.Contains(a.ColorTransfer) && new[] { 1, 2, 6 }.Contains(mat); hdr |= a.ColorTransfer == 16 || a.ColorTransfer == 18; } else if (kind == "prof" || kind == "rICC") { icc = true; a.ColorType = "ICC"; if (b.End - p < 128) { a.Limited = true; } else if (b.End - p > 1048576) { a.Limited = true; } } else clean = false; } else if (b.Type == "auxC") aux = true; else if (b.Type != "irot") clean = false; }
                var iloc = mb.Single(box => box.Type == "iloc");
                int version = bytes[iloc.Data];
                if (version > 2) throw new NotSupportedException();
                p = iloc.Data + 4;
                // Each size nibble can be 0 to 15, but Field rejects sizes above 8 with
                // InvalidDataException. Bytes 0x44 0x40 give 4-byte offset, length and base
                // fields.
                int offsetSize = bytes[p] >> 4, lengthSize = bytes[p] & 15, baseSize = bytes[p + 1] >> 4, indexSize = version == 0 ? 0 : bytes[p + 1] & 15;
                p += 2;
                int locCount = (int)Field(bytes, ref p, version < 2 ? 2 : 4, iloc.End);
                if (locCount > 1024 || lengthSize == 0) throw new NotSupportedException();
                bool ranges = true, primaryRange = false;
                var payloads = new Dictionary<uint, List<Tuple<ulong, ulong>>>();
                for (int i = 0; i < locCount; i++) {
                    uint id = (uint)Field(bytes, ref p, version < 2 ? 2 : 4, iloc.End);
                    // Construction method and index fields exist only from version 1. Only method
                    // 0 with data reference 0 can count as an in-file range below.
                    int method = version == 0 ? 0 : (int)Field(bytes, ref p, 2, iloc.End) & 15;
                    ulong dataReference = Field(bytes, ref p, 2, iloc.End), baseOffset = Field(bytes, ref p, baseSize, iloc.End);
                    int extents = (int)Field(bytes, ref p, 2, iloc.End);
                    if (extents < 1 || extents > 64) throw new InvalidDataException();
                    var itemExtents = new List<Tuple<ulong, ulong>>();
                    for (int j = 0; j < extents; j++) {
                        if (indexSize > 0) Field(bytes, ref p, indexSize, iloc.End);
                        ulong location = checked(baseOffset + Field(bytes, ref p, offsetSize, iloc.End));
                        ulong length = Field(bytes, ref p, lengthSize, iloc.End);
                        // Comparing length against Length minus location avoids overflow, because
                        // once both tests pass, location plus length is at most the file length.
                        // The extent must lie inside the payload of a top-level mdat. One failing
                        // extent clears ranges for the whole file.
                        bool inMdat = method == 0 && dataReference == 0 && length > 0 && location <= (ulong)bytes.Length && length <= (ulong)(bytes.Length - (long)location) && top.Any(box => box.Type == "mdat" && location >= (ulong)box.Data && !(location + length > (ulong)box.End));
                        ranges &= inMdat;
                        itemExtents.Add(Tuple.Create(location, length));
                    }
                    if (payloads.ContainsKey(id)) throw new InvalidDataException();
                    payloads[id] = itemExtents;
                    if (id == a.PrimaryId) primaryRange = true;
                }
                // Valid ranges need every extent in mdat, an iloc entry for the primary item, and
                // iloc consumed with no trailing bytes. The grid step below relies on this to keep
                // its int casts within file bounds.
                a.PayloadRangesValid = ranges && primaryRange && p == iloc.End;
                if (grid && a.PayloadRangesValid) {
                    var extents = payloads[a.PrimaryId];
                    // The grid payload holds a version byte, flags, rows minus one and columns
                    // minus one. Output width and height follow, 2 bytes each unless flag bit 0
                    // selects 4, so 8 bytes is the shortest payload. A row byte of 1 and a column
                    // byte of 2 describe a 2 by 3 grid, which needs six dimg tiles.
                    if (extents.Count != 1 || extents[0].Item2 < 8) throw new InvalidDataException();
                    p = checked((int)extents[0].Item1);
                    int end = checked(p + (int)extents[0].Item2);
                    int gridVersion = (int)Field(bytes, ref p, 1, end), flags = (int)Field(bytes, ref p, 1, end);
                    if (gridVersion != 0 || flags > 1) throw new NotSupportedException();
                    a.GridRows = (int)Field(bytes, ref p, 1, end) + 1;
                    a.GridColumns = (int)Field(bytes, ref p, 1, end) + 1;
                    int sizeBytes = (flags & 1) == 0 ? 2 : 4;
                    int outputWidth = checked((int)Field(bytes, ref p, sizeBytes, end)), outputHeight = checked((int)Field(bytes, ref p, sizeBytes, end));
                    // iref already matched every tile id to a known item, so types[id] cannot
                    // miss. The grid's output size then replaces any ispe size.
                    List<uint> tiles; if (outputWidth < 1 || outputHeight < 1 || (long)outputWidth * outputHeight > 40000000L || !links.TryGetValue(a.PrimaryId, out tiles) || tiles.Count != a.GridRows * a.GridColumns || tiles.Any(id => types[id] != "hvc1")) throw new InvalidDataException();
                    a.Width = outputWidth; a.Height = outputHeight;
                }
                // Depth above 8 from hvcC or pixi counts as HDR alongside nclx transfer 16 or 18.
                hdr |= a.BitDepth > 8;
                // This line is reached only when no check threw. The catch maps malformed data,
                // out-of-range indexing, overflow and Single's InvalidOperationException to
                // invalid metadata. NotSupportedException sets Limited without touching
                // MetadataValid, and fields filled before any throw stay in the result.
                a.MetadataValid = true;
            } catch (Exception error) when (error is InvalidDataException || error is IndexOutOfRangeException || error is OverflowException || error is InvalidOperationException) { a.MetadataValid = false; } catch (NotSupportedException) { a.Limited = true; }
            // Direct decoding is offered only for a valid 8-bit hvc1 primary with in-mdat ranges
            // and a size up to 40,000,000 pixels. It also needs no HDR, ICC, auxiliary data,
            // unhandled properties or limits.
            a.Features.Add(new AssessmentFeature { Code = "direct-hevc", Present = a.PrimaryType == "hvc1", CanTry = a.MetadataValid && a.PayloadRangesValid && a.PrimaryType == "hvc1" && a.BitDepth == 8 && a.Width > 0 && a.Height > 0 && (long)a.Width * a.Height <= 40000000L && !hdr && !icc && !aux && clean && !a.Limited });
            // These features report presence only; CanTry is false for each.
            foreach (var item in new[] { Tuple.Create("grid", grid), Tuple.Create("auxiliary", aux), Tuple.Create("hdr", hdr), Tuple.Create("icc", icc), Tuple.Create("nclx", nclx) }) a.Features.Add(new AssessmentFeature { Code = item.Item1, Present = item.Item2, CanTry = false });
            return a;
        }
        public static RepairResult Run(RepairRequest request) {
            string ext = Path.GetExtension(request.InputPath).ToLowerInvariant();
            if (!new[] { ".heic", ".heif" }.Contains(ext)) throw new NotSupportedException("HEIC评估需选择HEIC或HEIF。");
            if (new FileInfo(request.InputPath).Length > 67108864) throw new NotSupportedException("HEIF评估文件上限64MB。");
            // The handle is never read from. Holding it with FileShare.Read keeps other processes
            // from writing the file during the read, while still letting File.ReadAllBytes open
            // it.
            using (var handle = new FileStream(request.InputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var identity = new SourceIdentity(request.InputPath);
                SafeFiles.CheckOperation(request);
                var report = Inspect(File.ReadAllBytes(request.InputPath));
                identity.AssertUnchanged();
                SafeFiles.CheckOperation(request);
                // State depends only on MetadataValid, so a Limited report still counts as
                // Healthy.
                return new RepairResult { InputPath = request.InputPath, MediaType = "image", State = report.MetadataValid ? RecoveryState.Healthy : RecoveryState.Failed, Message = report.Summary, Assessment = report, Diagnosis = new DiagnosisInfo { Format = "HEIC", ChecksScope = "只读容器目录、引用、位深及色彩声明；未执行网格合成、辅助图应用或HDR颜色验证。" } };
            }
        }
    }
}
