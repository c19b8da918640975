/*
 * Recovers pages from a TIFF or BigTIFF file. It walks the directory chain with bounded reads,
 * rebuilds each usable page as a standalone classic TIFF in a job workspace, checks it by decoding
 * with FFmpeg, and publishes the results. Process drives the flow: TiffStreamReader parses the
 * header, Scan fills Pages, and Extract validates each page, copies its allowed tags and pixel
 * blocks, then calls Verify. Number and Put share the reader's byte order, so rebuilt files keep
 * the source byte order. Exceeded limits raise NotSupportedException and malformed data raises
 * InvalidDataException, which Process records per page as unsupported or unreadable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Fixer.Core
{
    /// <summary>
    /// One parsed directory entry. Unit is the byte size of one value from Unit(type). Inline holds
    /// the value bytes when they fit in the entry's offset slot; otherwise Address points into the
    /// file.
    /// </summary>
    sealed class TiffField64
    {
        internal int Id, Type, Unit;
        internal ulong Count, Address;
        internal byte[] Inline;
    }

    sealed class TiffPage64
    {
        /// <summary>
        /// Next is the following directory address, where 0 ends the chain. NextPointer is the file
        /// position where that link is stored, which lets the prefix export cut the chain there.
        /// </summary>
        internal ulong Offset, Next, NextPointer;
        /// <summary>
        /// Cleared by Page on duplicate, oversized or out-of-range entries; Extract refuses pages
        /// with this flag false.
        /// </summary>
        internal bool Valid = true;
        internal readonly Dictionary<int, TiffField64> Tags = new Dictionary<int, TiffField64>();
    }

    sealed class TiffStreamReader
    {
        internal readonly FileStream Stream;
        internal readonly bool Little, Big;
        internal readonly ulong First;
        /// <summary>
        /// Complete is set only when Scan reaches a zero link. Limited is set when a page, entry or
        /// metadata cap stops parsing.
        /// </summary>
        internal bool Complete, Limited;
        private readonly RepairRequest request;
        /// <summary>
        /// Running total of field bytes over every page parsed so far, checked against 16 MB in
        /// Page.
        /// </summary>
        private long metadata;
        internal readonly List<TiffPage64> Pages = new List<TiffPage64>();

        internal TiffStreamReader(FileStream stream, RepairRequest request)
        {
            Stream = stream;
            this.request = request;
            var header = Read(0, 8);
            Little = header[0] == 0x49 && header[1] == 0x49;
            if (!Little && (header[0] != 0x4D || header[1] != 0x4D)) throw new NotSupportedException("TIFF字节序不支持。");
            var version = Number(header, 2, 2);
            Big = version == 43;
            if (version != 42 && version != 43) throw new NotSupportedException("TIFF版本不支持。");
            if (Big)
            {
                // BigTIFF stores an offset byte size that must be 8 and a reserved word that must
                // be 0, with the first directory offset in bytes 8 to 15.
                if (Number(header, 4, 2) != 8 || Number(header, 6, 2) != 0) throw new NotSupportedException("BigTIFF偏移宽度或保留位不支持。");
                First = Number(Read(8, 8), 0, 8);
            }
            else First = Number(header, 4, 4);
        }

        internal void Bound(ulong offset, ulong length)
        {
            // Checking offset first and then comparing length with Length minus offset keeps the
            // test from wrapping around, as offset plus length could overflow.
            if (offset > (ulong)Stream.Length || length > (ulong)Stream.Length - offset) throw new InvalidDataException("TIFF字节范围越界。");
        }
        internal byte[] Read(ulong offset, int length)
        {
            SafeFiles.CheckOperation(request);
            Bound(offset, (ulong)length);
            Stream.Position = (long)offset;
            var data = new byte[length];
            int total = 0, n;
            while (total < length && (n = Stream.Read(data, total, length - total)) > 0) total += n;
            if (total != length) throw new EndOfStreamException();
            return data;
        }
        internal ulong Number(byte[] bytes, int offset, int size)
        {
            ulong value = 0;
            // For little-endian input, bytes are taken from the highest address down. For example,
            // 2A 00 with size 2 gives 0x002A = 42.
            for (int i = 0; i < size; i++) value = (value << 8) | bytes[offset + (Little ? size - 1 - i : i)];
            return value;
        }
        internal static int Unit(int type)
        {
            // Gives the byte size of one value of each TIFF field type. Types not listed return 0,
            // and Page skips those entries.
            if (type == 1 || type == 2 || type == 6 || type == 7) return 1;
            if (type == 3 || type == 8) return 2;
            if (type == 4 || type == 9 || type == 11 || type == 13) return 4;
            if (type == 5 || type == 10 || type == 12 || type == 16 || type == 17 || type == 18) return 8;
            return 0;
        }
        internal TiffPage64 Page(ulong address)
        {
            // Classic directories use a 2-byte count, 12-byte entries and 4-byte links; BigTIFF
            // uses 8, 20 and 8.
            int countWidth = Big ? 8 : 2, entryWidth = Big ? 20 : 12, offsetWidth = Big ? 8 : 4;
            ulong count = Number(Read(address, countWidth), 0, countWidth);
            if (count > 2048) { Limited = true; throw new NotSupportedException("TIFF目录超过2048项限制。"); }
            // Counts the directory's whole size: the count, the entries and the next link. For
            // example, a classic directory with 10 entries takes 2 + 120 + 4 = 126 bytes, all
            // checked against the file end before reading.
            ulong size = checked((ulong)countWidth + count * (ulong)entryWidth + (ulong)offsetWidth);
            Bound(address, size);
            var bytes = Read(address + (ulong)countWidth, checked((int)(count * (ulong)entryWidth + (ulong)offsetWidth)));
            // The next link sits right after the last entry, so its position and value both come
            // from count times entry width.
            var page = new TiffPage64 { Offset = address, NextPointer = address + (ulong)countWidth + count * (ulong)entryWidth, Next = Number(bytes, checked((int)(count * (ulong)entryWidth)), offsetWidth) };
            for (int i = 0; i < (int)count; i++)
            {
                int p = i * entryWidth, id = (int)Number(bytes, p, 2), type = (int)Number(bytes, p + 2, 2), unit = Unit(type);
                // The value count is at entry offset 4; the value or its address follows at offset
                // 8 (classic) or 12 (BigTIFF).
                ulong recordCount = Number(bytes, p + 4, Big ? 8 : 4);
                if (unit == 0) continue;
                // Because the count is capped at 1,048,576, the product with a unit of at most 8
                // cannot overflow. A rejected entry marks the page unreliable but parsing
                // continues.
                if (page.Tags.ContainsKey(id) || recordCount > 1048576 || recordCount * (ulong)unit > 8388608)
                {
                    page.Valid = false; continue;
                }
                ulong total = recordCount * (ulong)unit;
                var field = new TiffField64 { Id = id, Type = type, Unit = unit, Count = recordCount };
                int valueStart = Big ? 12 : 8;
                // Values fit inline when their total size is within the offset width. A classic
                // SHORT with count 2 (4 bytes) is inline; count 3 (6 bytes) is stored by address.
                if (total <= (ulong)offsetWidth) { field.Inline = bytes.Skip(p + valueStart).Take((int)total).ToArray(); }
                else
                {
                    field.Address = Number(bytes, p + valueStart, offsetWidth);
                    // An address pointing past the file end drops only this entry and marks the
                    // page invalid, rather than aborting the scan.
                    try { Bound(field.Address, total); } catch (InvalidDataException) { page.Valid = false; continue; }
                }
                // Inline bytes count toward the cumulative 16 MB cap as well, and exceeding it
                // stops the whole scan through the exception.
                metadata += (long)total;
                if (metadata > 16L * 1048576) { Limited = true; throw new NotSupportedException("TIFF累计元数据超过16MB范围。"); }
                page.Tags[id] = field;
            }
            return page;
        }
        internal byte[] Bytes(TiffField64 field) { return field.Inline ?? Read(field.Address, checked((int)(field.Count * (ulong)field.Unit))); }
        internal ulong[] Values(TiffField64 field)
        {
            // Accepts only unsigned integer types (BYTE, SHORT, LONG, IFD, LONG8, IFD8). Rational,
            // signed and floating types throw.
            var integerTypes = new[] { 1, 3, 4, 13, 16, 18 };
            if (!integerTypes.Contains(field.Type)) throw new InvalidDataException("TIFF整数类型不支持。");
            byte[] bytes = Bytes(field);
            var result = new ulong[(int)field.Count];
            for (int i = 0; i < result.Length; i++) result[i] = Number(bytes, i * field.Unit, field.Unit);
            return result;
        }
        /// <summary>
        /// Returns fallback when the tag is absent, but throws if the tag is present with anything
        /// other than exactly one value.
        /// </summary>
        internal ulong Scalar(TiffPage64 page, int id, ulong fallback = 0)
        {
            if (!page.Tags.TryGetValue(id, out var field)) return fallback;
            var values = Values(field);
            if (values.Length != 1) throw new InvalidDataException("TIFF标量数量无效。");
            return values[0];
        }
        /// <summary>
        /// Follows the directory links from First into Pages. Complete is set only when a link of 0
        /// ends the walk.
        /// </summary>
        internal void Scan()
        {
            ulong address = First;
            var seen = new HashSet<ulong>();
            while (address != 0)
            {
                SafeFiles.CheckOperation(request);
                // More than 128 pages sets Limited. A repeated address is a loop, so the scan
                // stops and Complete stays false.
                if (Pages.Count >= 128) { Limited = true; return; }
                if (!seen.Add(address)) return;
                try
                {
                    var page = Page(address);
                    Pages.Add(page);
                    address = page.Next;
                }
                catch (Exception ex) when (ex is InvalidDataException || ex is EndOfStreamException || ex is NotSupportedException) { return; }
            }
            Complete = true;
        }
        internal void Copy(ulong address, ulong length, FileStream destination)
        {
            Bound(address, length);
            Stream.Position = (long)address;
            // Copies in 128 KiB chunks so large strips never need one buffer of their full size.
            var buffer = new byte[1 << 17];
            while (length > 0)
            {
                SafeFiles.CheckOperation(request);
                int n = Stream.Read(buffer, 0, (int)Math.Min((ulong)buffer.Length, length));
                if (n == 0) throw new EndOfStreamException();
                destination.Write(buffer, 0, n); length -= (ulong)n;
            }
        }
        internal void Put(byte[] data, int p, int size, ulong value)
        {
            // Inverse of Number. Writing 42 with size 2 gives 2A 00 in little-endian and 00 2A in
            // big-endian.
            for (int i = 0; i < size; i++) data[p + (Little ? i : size - 1 - i)] = (byte)(value >> (8 * i));
        }
    }

    public static class TiffPages
    {
        /// <summary>
        /// Only tags in this list are copied into rebuilt pages; all other tags are dropped.
        /// </summary>
        private static readonly int[] Allowed = { 254, 256, 257, 258, 259, 262, 266, 273, 274, 277, 278, 279, 282, 283, 284, 292, 293, 296, 317, 320, 322, 323, 324, 325, 338, 339, 347, 34675 };
        public static bool IsTiff(string file) { return new[] { ".tif", ".tiff", ".btf", ".tf8" }.Contains(Path.GetExtension(file).ToLowerInvariant()); }

        /// <summary>
        /// An entry to be written out. ValuePosition records where its value bytes sit, either
        /// inside the header or at a file offset, so the offsets can be patched later.
        /// </summary>
        private sealed class Field { internal int Id, Type, Count; internal byte[] Data; internal int ValuePosition; }

        private static string Extract(TiffStreamReader reader, TiffPage64 page, RepairRequest request, string file, ImageFrameInfo info)
        {
            if (!page.Valid) throw new InvalidDataException("页面目录字段不可靠。");
            int width = checked((int)reader.Scalar(page, 256)), height = checked((int)reader.Scalar(page, 257));
            // The product is taken in long so it cannot overflow int before being compared with 40
            // million.
            if (width < 1 || height < 1 || (long)width * height > 40_000_000L) throw new NotSupportedException("TIFF页面尺寸超出4000万像素范围。");
            info.Width = width; info.Height = height;
            ulong spp = reader.Scalar(page, 277, 1);
            // Samples per pixel must be 1 to 4 and planar configuration must be contiguous (1,
            // also the default).
            if (spp < 1 || spp > 4 || reader.Scalar(page, 284, 1) != 1) throw new NotSupportedException("目前逐页恢复支持1至4通道连续平面。");
            var depthField = page.Tags.TryGetValue(258, out var f) ? reader.Values(f) : new[] { 1UL };
            // Bit depth may be listed once or once per sample. Every entry must be the same value,
            // and only 1, 4, 8 or 16 is allowed.
            if ((depthField.Length != 1 && depthField.Length != (int)spp) || (depthField.Any(value => !new ulong[] { 1, 4, 8, 16 }.Contains(value)) || depthField.Any(value => value != depthField[0]))) throw new NotSupportedException("TIFF位深暂不支持。");
            info.BitDepth = (int)depthField[0];
            // Estimates the decompressed size. For example, 4000×4000 with 3 samples at 8 bits is
            // 48,000,000 bytes, which is under the 128 MiB cap.
            if ((long)width * height * (long)spp * (long)depthField[0] / 8 > 128L * 1048576) throw new NotSupportedException("页面解压超过128MB范围。");
            ulong photo = reader.Scalar(page, 262);
            if (!new ulong[] { 0, 1, 2, 3, 5, 6 }.Contains(photo)) throw new NotSupportedException("原始传感器或其他TIFF色彩语义暂不作为普通页面恢复。");
            // Strip tags take precedence; tile offset and byte count tags are used only when
            // StripOffsets is absent.
            int offsetTag = page.Tags.ContainsKey(273) ? 273 : 324;
            int countTag = offsetTag == 273 ? 279 : 325;
            if (!page.Tags.ContainsKey(offsetTag) || !page.Tags.ContainsKey(countTag)) throw new InvalidDataException("页面缺少条带或块目录。");
            var offsets = reader.Values(page.Tags[offsetTag]);
            var sizes = reader.Values(page.Tags[countTag]);
            if (offsets.Length < 1 || offsets.Length > 4096 || offsets.Length != sizes.Length) throw new NotSupportedException("TIFF条带或块数量不支持。");
            ulong compression = reader.Scalar(page, 259, 1);
            // Rounds packed row size up to whole bytes. For example, width 10 at 1 bit with 1
            // sample gives (10 + 7) / 8 = 2 bytes.
            ulong rowBytes = ((ulong)width * spp * depthField[0] + 7) / 8;
            byte[] strippedPixels = null;
            if (offsetTag == 273)
            {
                ulong rows = reader.Scalar(page, 278, (ulong)height);
                // The strip count must equal the rounded-up height divided by rows per strip. For
                // example, height 10 with 4 rows per strip needs 3 strips.
                if (rows == 0 || rows > uint.MaxValue || ((ulong)height + rows - 1) / rows != (ulong)sizes.Length) throw new InvalidDataException("TIFF条带覆盖与行数不符。");
                if (compression == 1)
                    for (int i = 0; i < sizes.Length; i++) if (sizes[i] != rowBytes * Math.Min(rows, (ulong)height - (ulong)i * rows)) throw new InvalidDataException("未压缩条带完整字节数量不符。");
            }
            else
            {
                ulong tw = reader.Scalar(page, 322), th = reader.Scalar(page, 323);
                // Tile sides must be multiples of 16, up to 16384.
                if (tw == 0 || th == 0 || tw % 16 != 0 || th % 16 != 0 || tw > 16384 || th > 16384) throw new NotSupportedException("TIFF块尺寸暂不支持。");
                // Counts tiles across times tiles down, with both rounded up, so partial edge
                // tiles are included.
                ulong tiles = ((ulong)width + tw - 1) / tw * (((ulong)height + th - 1) / th);
                ulong tileBytes = ((tw * spp * depthField[0] + 7) / 8) * th;
                if ((ulong)offsets.Length != tiles || tileBytes * tiles > 128UL * 1048576) throw new NotSupportedException("TIFF块覆盖或解压范围超过限制。");
                if (compression == 1 && sizes.Any(size => size != tileBytes)) throw new InvalidDataException("未压缩块完整字节数量不符。");
                // Compressed tiles have their ranges checked above but are rejected here, so every
                // tiled page that continues is uncompressed and gets rewritten into a single
                // strip.
                if (compression != 1) throw new NotSupportedException("当前独立页支持未压缩块；压缩块只评估范围，不假报解码成功。");
                strippedPixels = new byte[checked((int)(rowBytes * (ulong)height))];
                ulong blocksAcross = ((ulong)width + tw - 1) / tw, blockRow = (tw * spp * depthField[0] + 7) / 8;
                for (int i = 0; i < offsets.Length; i++)
                {
                    // Tile i sits at column i mod blocksAcross and row i div blocksAcross. For
                    // example, width 100 with tile width 64 gives 2 across; tile 3 starts at left
                    // 64 and copies only 36 pixels.
                    ulong left = (ulong)i % blocksAcross * tw, top = (ulong)i / blocksAcross * th, copyW = Math.Min(tw, (ulong)width - left);
                    // Rows below the image bottom in the last tile row are skipped.
                    for (ulong y = Math.Min(th, (ulong)height - top), row = 0; row < y; row++)
                    {
                        // Tile rows are blockRow bytes apart in the file, but only the clipped
                        // width of each row is read.
                        var data = reader.Read(offsets[i] + row * blockRow, checked((int)((copyW * spp * depthField[0] + 7) / 8)));
                        Buffer.BlockCopy(data, 0, strippedPixels, checked((int)((top + row) * rowBytes + left * spp * depthField[0] / 8)), data.Length);
                    }
                }
            }
            ulong total = 0;
            // Every strip or tile must be non-empty and inside the file, and the checked sum
            // guards the size total.
            for (int i = 0; i < sizes.Length; i++) { if (sizes[i] == 0) throw new InvalidDataException("TIFF条带为空。"); reader.Bound(offsets[i], sizes[i]); total = checked(total + sizes[i]); }
            if (total > 128UL * 1048576) throw new NotSupportedException("TIFF页面载荷超过128MB范围。");
            // Reserves room for three times the payload plus 64 MB before writing.
            SafeFiles.EnsureSpace(request, (long)total * 3 + 64L * 1048576);
            var fields = new List<Field>();
            // Fields are sorted by tag id, because TIFF directories list entries in ascending tag
            // order.
            foreach (var tag in page.Tags.Values.Where(tag => Allowed.Contains(tag.Id)).OrderBy(tag => tag.Id))
            {
                // Once tiles have been rewritten as a strip, the tile tags no longer describe the
                // data and are left out.
                if (strippedPixels != null && new[] { 322, 323, 324, 325 }.Contains(tag.Id)) continue;
                byte[] bytes; int type = tag.Type;
                // Offsets, byte counts and LONG8 values become 4-byte LONG entries. Offset bytes
                // stay zero until the pixel data is written, and the other values must fit in 32
                // bits.
                if (tag.Id == offsetTag || tag.Id == countTag || type == 16)
                {
                    var values = reader.Values(tag); if (values.Any(value => value > uint.MaxValue) && tag.Id != offsetTag) throw new NotSupportedException("页面数值不能无损转为经典TIFF。");
                    type = 4; bytes = new byte[values.Length * 4];
                    if (tag.Id != offsetTag) for (int i = 0; i < values.Length; i++) reader.Put(bytes, i * 4, 4, values[i]);
                }
                else bytes = reader.Bytes(tag);
                fields.Add(new Field { Id = tag.Id, Type = type, Count = (int)tag.Count, Data = bytes });
            }
            if (strippedPixels != null)
            {
                // Adds a placeholder offset, a rows-per-strip value equal to the height, and the
                // buffer length, then sorts again so these join in tag order.
                foreach (var replacement in new[] { Tuple.Create(273, 0), Tuple.Create(278, height), Tuple.Create(279, strippedPixels.Length) })
                {
                    var data = new byte[4]; reader.Put(data, 0, 4, (ulong)replacement.Item2);
                    fields.Add(new Field { Id = replacement.Item1, Type = 4, Count = 1, Data = data });
                }
                fields = fields.OrderBy(field => field.Id).ToList();
                offsetTag = 273;
            }
            // Holds an 8-byte file header, a 2-byte entry count, 12 bytes per entry and a 4-byte
            // zero link, so the file has one page. For example, 15 fields need 10 + 180 + 4 = 194
            // bytes.
            byte[] header = new byte[10 + fields.Count * 12 + 4];
            header[0] = header[1] = reader.Little ? (byte)0x49 : (byte)0x4D;
            // Writes classic version 42 and places the only directory at offset 8, right after the
            // file header.
            reader.Put(header, 2, 2, 42); reader.Put(header, 4, 4, 8); reader.Put(header, 8, 2, (ulong)fields.Count);
            using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                // The first write only reserves space. The header is written again at the end,
                // once entry values and pixel offsets are known.
                stream.Write(header, 0, header.Length);
                for (int i = 0; i < fields.Count; i++)
                {
                    var field = fields[i]; int p = 10 + i * 12;
                    reader.Put(header, p, 2, (ulong)field.Id); reader.Put(header, p + 2, 2, (ulong)field.Type); reader.Put(header, p + 4, 4, (ulong)field.Count);
                    if (field.Data.Length <= 4) { field.ValuePosition = p + 8; field.Data.CopyTo(header, field.ValuePosition); }
                    else
                    {
                        // Values stored by address, and later the pixel data, start at even
                        // offsets, because TIFF requires word-aligned offsets.
                        if ((stream.Position & 1) != 0) stream.WriteByte(0);
                        field.ValuePosition = checked((int)stream.Position); reader.Put(header, p + 8, 4, (ulong)stream.Position); stream.Write(field.Data, 0, field.Data.Length);
                    }
                }
                var offsetField = fields.Single(field => field.Id == offsetTag);
                if (strippedPixels != null)
                {
                    if ((stream.Position & 1) != 0) stream.WriteByte(0); reader.Put(offsetField.Data, 0, 4, (ulong)stream.Position); stream.Write(strippedPixels, 0, strippedPixels.Length);
                }
                else for (int i = 0; i < offsets.Length; i++)
                {
                    if ((stream.Position & 1) != 0) stream.WriteByte(0);
                    // Each strip is copied unchanged, keeping its compression, and its new offset
                    // goes into the offset field.
                    reader.Put(offsetField.Data, i * 4, 4, (ulong)stream.Position); reader.Copy(offsets[i], sizes[i], stream);
                }
                // Writes the patched offsets back, into the header if they are inline or over
                // their earlier out-of-line copy otherwise.
                if (offsetField.Data.Length <= 4) offsetField.Data.CopyTo(header, offsetField.ValuePosition);
                else { stream.Position = offsetField.ValuePosition; stream.Write(offsetField.Data, 0, offsetField.Data.Length); }
                // Rewrites the completed header at the start of the file, and Flush(true) forces
                // the data to disk before verification reads it.
                stream.Position = 0; stream.Write(header, 0, header.Length); stream.Flush(true);
            }
            Verify(request, file, width, height); info.Verified = true; return file;
        }

        private static void Verify(RepairRequest request, string file, int width, int height)
        {
            if (!File.Exists(request.Tools.FfmpegPath)) throw new NotSupportedException("逐页严格验证需要完整FFmpeg组件。");
            // Decodes one frame of the first video stream to a null output, stopping on errors.
            // Progress lines go to standard output so the frame count can be read.
            var decode = VideoRepair.Run(request, request.Tools.FfmpegPath, new[] { "-v", "error", "-xerror", "-nostdin", "-protocol_whitelist", "file,pipe", "-err_detect", "crccheck+bitstream+buffer", "-i", file, "-map", "0:v:0", "-frames:v", "1", "-progress", "pipe:1", "-f", "null", "-" }, 30);
            // A pass needs exit code 0, no error output, and a progress line reporting exactly
            // frame=1.
            if (decode.ExitCode != 0 || decode.Error.Length != 0 || !Regex.IsMatch(decode.Output, @"(?m)^frame=1\r?$")) throw new InvalidDataException("TIFF页面严格解码未通过。");
            var info = VideoRepair.Probe(request, file);
            // Checks the probed dimensions against the declared width and height, which catches a
            // decode of the wrong size.
            if (info == null || info.Width != width || info.Height != height) throw new InvalidDataException("页面尺寸或轨道数量不符。");
        }

        public static RepairResult Process(RepairRequest request, Action<RepairProgress> progress = null)
        {
            using (var source = new FileStream(request.InputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var workspace = new JobWorkspace(request.OutputDirectory, request.WorkspaceId))
            {
                // Identity is asserted before every return and publish, so no result is produced
                // if the source changed during processing.
                var identity = new SourceIdentity(request.InputPath);
                var reader = new TiffStreamReader(source, request);
                reader.Scan();
                var result = new RepairResult { InputPath = request.InputPath, MediaType = "image", Method = "TIFF independent pages" };
                // DeclaredFrames is 0 unless the whole chain was read, because an incomplete scan
                // leaves the true page count unknown.
                result.Sequence = new ImageSequenceInfo { Format = reader.Big ? "BigTIFF" : "TIFF", DeclaredFrames = reader.Complete ? reader.Pages.Count : 0, OrderingKnown = true, ContainerComplete = reader.Complete, Limited = reader.Limited };
                result.Diagnosis.Format = result.Sequence.Format;
                result.Diagnosis.ChecksScope = "64位流式目录，最多128页、2048目录项、4096条带/块；每页128MB载荷及解压限制。只复制受支持页面字段与编码块。";
                var extracted = new Dictionary<int, string>(); long pixelTotal = 0;
                for (int i = 0; i < reader.Pages.Count; i++)
                {
                    var info = new ImageFrameInfo { Index = i, TimingKnown = false };
                    result.Sequence.Frames.Add(info);
                    // Page checks fill the progress range from 10% up to 70%.
                    if (progress != null) progress(new RepairProgress { Stage = "tiff-pages", Percent = 10 + i * 60.0 / Math.Max(1, reader.Pages.Count), Message = "检查TIFF第" + (i + 1) + "页" });
                    // Malformed data and decoder failures mark a page as unreadable; exceeded
                    // limits mark it unsupported and set Limited. Either way the loop moves on to
                    // the next page.
                    try
                    {
                        ulong width = reader.Scalar(reader.Pages[i], 256), height = reader.Scalar(reader.Pages[i], 257);
                        // Each dimension is checked first, so width times height cannot overflow
                        // ulong. The running total also caps the whole file at 40 million pixels.
                        if (width > 40_000_000 || height > 40_000_000 || width * height > 40_000_000 || pixelTotal + (long)(width * height) > 40_000_000) throw new NotSupportedException("累计页面超过4000万像素限制。");
                        pixelTotal += (long)(width * height);
                        string path = workspace.FilePath("page-" + i + ".tif");
                        Extract(reader, reader.Pages[i], request, path, info); extracted[i] = path;
                    }
                    catch (Exception ex) when (ex is InvalidDataException || ex is ArgumentException || ex is System.Runtime.InteropServices.ExternalException) { info.Error = "pixels-unreadable"; }
                    catch (NotSupportedException) { info.Error = "unsupported"; result.Sequence.Limited = true; }
                }
                // Healthy needs a complete chain with every page extracted. Any extracted page
                // gives Partial; none gives Failed.
                bool complete = reader.Complete && extracted.Count == reader.Pages.Count && extracted.Count > 0;
                result.Verified = extracted.Count > 0;
                result.State = complete ? RecoveryState.Healthy : result.Verified ? RecoveryState.Partial : RecoveryState.Failed;
                var first = result.Sequence.Frames.FirstOrDefault(frame => frame.Verified);
                if (first != null) { result.Width = first.Width; result.Height = first.Height; result.Sequence.CanvasWidth = first.Width; result.Sequence.CanvasHeight = first.Height; }
                result.Message = "独立页面验证 " + extracted.Count + "/" + reader.Pages.Count + "；" + (reader.Complete ? "读取到目录结尾。" : "后续目录或页数未知。");
                result.Warnings.Add(result.Diagnosis.ChecksScope);
                result.Warnings.Add("独立页保留受支持条带编码及页字段，未压缩块可逐行重排为条带而不补像素；未知/目录型元数据和厂商私有语义不重建，压缩块暂不恢复。页面可读不证明整个原文件完整。");
                // The && binds before ||: diagnose, a complete file outside the tiff-pages
                // operation, or nothing extracted all return without output.
                if (request.Operation == "diagnose" || (complete && request.Operation != "tiff-pages" || extracted.Count == 0)) { identity.AssertUnchanged(); return result; }

                var outputs = new List<string>();
                // If any step fails, the outputs already published are deleted and the exception
                // is rethrown.
                try
                {
                    // Counts leading pages extracted without a gap. For example, pages {0, 1, 3}
                    // give 2.
                    int contiguous = 0; while (extracted.ContainsKey(contiguous)) contiguous++;
                    bool prefixPublished = false;
                    // Prefix export needs a classic file of at most 64 MB whose leading good pages
                    // all use strips.
                    if (request.Operation == "repair" && !reader.Big && source.Length <= 64L * 1048576 && contiguous > 0 && reader.Pages.Take(contiguous).All(page => page.Tags.ContainsKey(273)))
                    {
                        string path = workspace.FilePath("prefix.tif");
                        // Zeroing the last good page's 4-byte next link makes the copied file end
                        // the chain after the contiguous pages.
                        byte[] prefix = reader.Read(0, (int)source.Length); reader.Put(prefix, (int)reader.Pages[contiguous - 1].NextPointer, 4, 0); File.WriteAllBytes(path, prefix);
                        // Reopening the copy with System.Drawing and counting its pages confirms
                        // the cut took effect.
                        using (var image = Image.FromFile(path)) if (image.GetFrameCount(FrameDimension.Page) != contiguous) throw new InvalidDataException("TIFF前缀页数不符。");
                        identity.AssertUnchanged(); SafeFiles.CheckOperation(request); result.OutputPath = SafeFiles.Promote(path, request.InputPath, request.OutputDirectory, ".tif"); outputs.Add(result.OutputPath); result.Method = "TIFF readable pages";
                        prefixPublished = true;
                    }
                    if (!prefixPublished)
                    {
                        // A specific page that failed extraction yields Failed with no output. An
                        // index below 0 exports every extracted page.
                        if (request.ImageIndex >= 0 && !extracted.ContainsKey(request.ImageIndex)) { result.Verified = false; result.State = RecoveryState.Failed; result.Message = "所选页面未通过读取检查，未导出。"; return result; }
                        foreach (var item in extracted.Where(item => request.ImageIndex < 0 || item.Key == request.ImageIndex))
                        {
                            if (progress != null) progress(new RepairProgress { Stage = "image-publish", Percent = 85, Message = "保存页面 " + (item.Key + 1) });
                            // Each page is verified again just before it is promoted to the output
                            // directory.
                            Verify(request, item.Value, result.Sequence.Frames[item.Key].Width, result.Sequence.Frames[item.Key].Height); identity.AssertUnchanged(); SafeFiles.CheckOperation(request);
                            string output = SafeFiles.Promote(item.Value, request.InputPath, request.OutputDirectory, ".tif"); outputs.Add(output); result.Sequence.Frames[item.Key].Path = output; result.Exports.Add(new ContentExport { Kind = "image-page", Path = output, Verified = true });
                        }
                        result.OutputPath = outputs.First(); result.Width = result.Sequence.Frames.First(frame => frame.Path.Length > 0).Width; result.Height = result.Sequence.Frames.First(frame => frame.Path.Length > 0).Height;
                    }
                    // Results from this path are always reported as Partial.
                    result.PreviewPath = result.OutputPath; result.OutputBytes = outputs.Sum(file => new FileInfo(file).Length); result.State = RecoveryState.Partial; identity.AssertUnchanged(); SafeFiles.CheckOperation(request); return result;
                }
                catch { foreach (string file in outputs) { try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { } } throw; }
            }
        }
    }
}
