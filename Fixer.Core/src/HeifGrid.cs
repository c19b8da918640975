using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Fixer.Core
{
    /// <summary>
    /// heic-grid: composes the primary grid item of a HEIF file from its tiles. Each tile is
    /// decoded on its own from the Annex-B stream that its hvcC parameter sets and its payload
    /// give, so one damaged tile cannot spoil another. A tile that does not decode stays
    /// transparent and its area unverified. The source bytes are only read, never written.
    /// </summary>
    public static class HeifGrid
    {
        public static RepairResult Recover(RepairRequest request, Action<RepairProgress> progress = null)
        {
            var result = new RepairResult { InputPath = request.InputPath, MediaType = "image", State = RecoveryState.Failed, Method = "HEIC grid regions", Message = "HEIF网格目录、引用或范围异常，未导出。" };
            result.Diagnosis.Format = "HEIC";
            // The same 64 MiB limit as HeifAssessment, checked before the bytes are loaded.
            if (new FileInfo(request.InputPath).Length > 67108864) throw new NotSupportedException("HEIF网格文件上限64MB。");
            var source = new SourceIdentity(request.InputPath);
            byte[] bytes = File.ReadAllBytes(request.InputPath);
            if (progress != null) progress(new RepairProgress { Stage = "diagnose", Message = "读取HEIF网格目录", Percent = 5 });
            int width, height, columns; List<IsoBox> configs; List<byte[]> payloads; int tileWidth, tileHeight;
            try { Layout(bytes, out width, out height, out columns, out configs, out payloads, out tileWidth, out tileHeight); }
            catch (Exception error) when (error is InvalidDataException || error is InvalidOperationException || error is IndexOutOfRangeException || error is OverflowException || error is KeyNotFoundException) { source.AssertUnchanged(); return result; }
            result.Width = width; result.Height = height;
            result.Regions = new RegionalRecoveryData { Format = "HEIC", Width = width, Height = height };
            // The canvas, each tile's stream and bitmap, and the PNG, plus 64 MiB of headroom.
            SafeFiles.EnsureSpace(request, (long)width * height * 8L + 64L * 1024 * 1024);
            byte[] canvas = new byte[(long)width * height * 4];
            using (var work = new JobWorkspace(request.OutputDirectory, request.WorkspaceId))
            {
                for (int i = 0; i < payloads.Count; i++)
                {
                    SafeFiles.CheckOperation(request);
                    if (progress != null) progress(new RepairProgress { Stage = "heic-grid", Message = "独立解码网格图块 " + (i + 1), Percent = 10 + i * 70.0 / payloads.Count });
                    // Tiles fill the canvas row by row; those on the right and bottom edges are
                    // cropped to it.
                    var area = new PixelRegion { Index = i + 1, X = i % columns * tileWidth, Y = i / columns * tileHeight };
                    area.Width = Math.Min(tileWidth, width - area.X); area.Height = Math.Min(tileHeight, height - area.Y);
                    using (Bitmap tile = Decode(request, work, bytes, configs[i], payloads[i], i + 1))
                    {
                        if (tile != null && tile.Width == tileWidth && tile.Height == tileHeight)
                        {
                            var data = tile.LockBits(new Rectangle(0, 0, tile.Width, tile.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                            try { for (int y = 0; y < area.Height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, canvas, ((area.Y + y) * width + area.X) * 4, area.Width * 4); }
                            finally { tile.UnlockBits(data); }
                            area.Verified = true;
                        }
                    }
                    if (area.Verified) result.Regions.RecoveredPixels += (long)area.Width * area.Height; else result.Regions.UnknownPixels += (long)area.Width * area.Height;
                    result.Regions.Areas.Add(area);
                }
                if (progress != null) progress(new RepairProgress { Stage = "validate", Message = "核对图块并保存拼接结果", Percent = 85 });
                SafeFiles.CheckOperation(request);
                source.AssertUnchanged();
                int read = result.Regions.Areas.Count(area => area.Verified);
                if (read == 0) { result.Message = "没有网格图块通过独立解码，未导出。"; return result; }
                string candidate = work.FilePath("grid.png");
                JpegRegions.SaveBgra(canvas, width, height, candidate);
                SafeFiles.CheckOperation(request);
                result.OutputPath = SafeFiles.Promote(candidate, request.InputPath, request.OutputDirectory, ".png");
                result.OutputBytes = new FileInfo(result.OutputPath).Length;
            }
            result.Verified = true;
            result.State = result.Regions.UnknownPixels == 0 ? RecoveryState.RecoveredReadable : RecoveryState.Partial;
            result.Message = result.Regions.UnknownPixels == 0 ? "已独立解码全部 " + payloads.Count + " 个网格图块并按引用拼接。" : "已恢复 " + result.Regions.Areas.Count(area => area.Verified) + "/" + payloads.Count + " 个网格图块；未读取的图块保持透明。";
            result.Warnings.Add("未知图块透明，完整性未获证明；画面按组件默认色彩转换，不能证明原色彩准确。");
            return result;
        }

        /// <summary>
        /// Reads the grid descriptor and, in reference order, each tile's hvcC box and payload. A
        /// payload that lies outside the file or the idat box is null, so only that tile is lost.
        /// Refuses dangling references (through HeifAssessment), auxiliary links, any property
        /// besides ispe, pixi and hvcC (colour, rotation, mirror, crop), tiles above 8 bits and
        /// canvases over 40,000,000 pixels.
        /// </summary>
        static void Layout(byte[] bytes, out int width, out int height, out int columns, out List<IsoBox> configs, out List<byte[]> payloads, out int tileWidth, out int tileHeight)
        {
            // A final mdat that runs past the end is shortened in memory, so the tiles before the
            // cut stay readable.
            var top = HeifRepair.Boxes(bytes, 0, bytes.Length, true);
            var assessment = HeifAssessment.Inspect(bytes);
            if (!assessment.MetadataValid) throw new InvalidDataException();
            if (assessment.Limited || assessment.PrimaryType != "grid") throw new NotSupportedException("仅支持未加密的HEIF网格主图。");
            if (assessment.AuxiliaryLinks > 0) throw new NotSupportedException("含辅助图的HEIF网格需要进一步验证。");
            var meta = top.Single(box => box.Type == "meta");
            var children = HeifAssessment.Boxes(bytes, meta.Data + 4, meta.End);
            IsoBox iloc = children.Single(box => box.Type == "iloc"), idat = children.SingleOrDefault(box => box.Type == "idat"), iref = children.Single(box => box.Type == "iref"), iprp = children.Single(box => box.Type == "iprp");
            int version = bytes[iloc.Data], p = iloc.Data + 4;
            int offsetSize = bytes[p] >> 4, lengthSize = bytes[p] & 15, baseSize = bytes[p + 1] >> 4, indexSize = version == 0 ? 0 : bytes[p + 1] & 15;
            p += 2;
            int count = (int)HeifAssessment.Field(bytes, ref p, version < 2 ? 2 : 4, iloc.End);
            var items = new Dictionary<uint, byte[]>();
            for (int i = 0; i < count; i++)
            {
                uint id = (uint)HeifAssessment.Field(bytes, ref p, version < 2 ? 2 : 4, iloc.End);
                // Construction method 0 reads this file, 1 the idat box; anything else, or an
                // external data reference, leaves the item unreadable.
                int method = version == 0 ? 0 : (int)HeifAssessment.Field(bytes, ref p, 2, iloc.End) & 15;
                bool readable = HeifAssessment.Field(bytes, ref p, 2, iloc.End) == 0 && (method == 0 || method == 1 && idat != null);
                ulong baseOffset = HeifAssessment.Field(bytes, ref p, baseSize, iloc.End);
                int extents = (int)HeifAssessment.Field(bytes, ref p, 2, iloc.End);
                long origin = method == 1 && idat != null ? idat.Data : 0, limit = method == 1 && idat != null ? idat.End : bytes.Length;
                var data = new MemoryStream();
                for (int j = 0; j < extents; j++)
                {
                    if (indexSize > 0) HeifAssessment.Field(bytes, ref p, indexSize, iloc.End);
                    ulong location = checked(baseOffset + HeifAssessment.Field(bytes, ref p, offsetSize, iloc.End)), length = HeifAssessment.Field(bytes, ref p, lengthSize, iloc.End);
                    readable &= location <= (ulong)(limit - origin) && length <= (ulong)(limit - origin) - location;
                    if (readable) data.Write(bytes, (int)(origin + (long)location), (int)length);
                }
                items[id] = readable ? data.ToArray() : null;
            }
            int idSize = bytes[iref.Data] == 0 ? 2 : 4;
            var tiles = new List<uint>();
            foreach (var link in HeifAssessment.Boxes(bytes, iref.Data + 4, iref.End).Where(box => box.Type == "dimg"))
            {
                p = link.Data;
                if (HeifAssessment.Field(bytes, ref p, idSize, link.End) != assessment.PrimaryId) continue;
                int n = (int)HeifAssessment.Field(bytes, ref p, 2, link.End);
                for (int i = 0; i < n; i++) tiles.Add((uint)HeifAssessment.Field(bytes, ref p, idSize, link.End));
            }
            var ip = HeifAssessment.Boxes(bytes, iprp.Data, iprp.End);
            IsoBox ipco = ip.Single(box => box.Type == "ipco"), ipma = ip.Single(box => box.Type == "ipma");
            var properties = HeifAssessment.Boxes(bytes, ipco.Data, ipco.End);
            var owned = new Dictionary<uint, List<IsoBox>>();
            bool wideIndex = (bytes[ipma.Data + 3] & 1) != 0;
            p = ipma.Data + 4;
            int associations = (int)HeifAssessment.Field(bytes, ref p, 4, ipma.End);
            for (int i = 0; i < associations; i++)
            {
                var list = owned[(uint)HeifAssessment.Field(bytes, ref p, bytes[ipma.Data] == 0 ? 2 : 4, ipma.End)] = new List<IsoBox>();
                int n = (int)HeifAssessment.Field(bytes, ref p, 1, ipma.End);
                for (int j = 0; j < n; j++)
                {
                    int index = (int)HeifAssessment.Field(bytes, ref p, wideIndex ? 2 : 1, ipma.End) & (wideIndex ? 32767 : 127);
                    if (index > 0) list.Add(properties[index - 1]);
                }
            }
            Func<uint, string, IsoBox> property = (id, type) =>
            {
                var other = owned[id].FirstOrDefault(box => box.Type != "ispe" && box.Type != "pixi" && box.Type != "hvcC");
                if (other != null) throw new NotSupportedException("网格或图块属性 " + other.Type + " 尚未验证，不导出不确定画面。");
                var found = owned[id].FirstOrDefault(box => box.Type == type);
                if (found == null) throw new InvalidDataException();
                return found;
            };
            property(assessment.PrimaryId, "ispe");
            // The descriptor: version 0, flags (bit 0 selects 32-bit sizes), rows minus one,
            // columns minus one, output width and height.
            byte[] grid = items[assessment.PrimaryId];
            if (grid == null) throw new InvalidDataException();
            p = 0;
            int gridVersion = (int)HeifAssessment.Field(grid, ref p, 1, grid.Length), flags = (int)HeifAssessment.Field(grid, ref p, 1, grid.Length);
            if (gridVersion != 0 || flags > 1) throw new NotSupportedException("HEIF网格描述版本不支持。");
            int rows = (int)HeifAssessment.Field(grid, ref p, 1, grid.Length) + 1;
            columns = (int)HeifAssessment.Field(grid, ref p, 1, grid.Length) + 1;
            long outputWidth = (long)HeifAssessment.Field(grid, ref p, flags == 1 ? 4 : 2, grid.Length), outputHeight = (long)HeifAssessment.Field(grid, ref p, flags == 1 ? 4 : 2, grid.Length);
            if (outputWidth < 1 || outputHeight < 1 || tiles.Count != rows * columns) throw new InvalidDataException();
            if (outputWidth * outputHeight > 40000000L) throw new NotSupportedException("HEIF网格画布超过40,000,000像素。");
            width = (int)outputWidth; height = (int)outputHeight;
            configs = new List<IsoBox>(); payloads = new List<byte[]>(); tileWidth = tileHeight = 0;
            foreach (uint id in tiles)
            {
                var ispe = property(id, "ispe");
                var config = property(id, "hvcC");
                // hvcC bytes 17 and 18 hold the luma and chroma depths minus 8.
                if (config.End - config.Data < 23) throw new InvalidDataException();
                if ((bytes[config.Data + 17] & 7) != 0 || (bytes[config.Data + 18] & 7) != 0) throw new NotSupportedException("目前仅验证8位SDR图块。");
                p = ispe.Data + 4;
                int w = checked((int)HeifAssessment.Field(bytes, ref p, 4, ispe.End)), h = checked((int)HeifAssessment.Field(bytes, ref p, 4, ispe.End));
                if (configs.Count == 0) { tileWidth = w; tileHeight = h; }
                // Every tile has one size, and the tiles must cover the canvas with no row or
                // column lying wholly outside it.
                if (w != tileWidth || h != tileHeight || w < 1 || h < 1) throw new InvalidDataException();
                configs.Add(config); payloads.Add(items[id]);
            }
            if ((long)tileWidth * columns < width || (long)tileHeight * rows < height || (long)tileWidth * (columns - 1) >= width || (long)tileHeight * (rows - 1) >= height) throw new InvalidDataException();
        }

        /// <summary>
        /// Builds the tile's Annex-B stream (every NAL unit of the hvcC arrays, then the payload's
        /// length-prefixed NAL units, each behind a start code) and decodes its one picture with
        /// FFmpeg. Returns null for a missing payload, a NAL length of 0 or past the payload's
        /// end, or any decode error.
        /// </summary>
        static Bitmap Decode(RepairRequest request, JobWorkspace work, byte[] bytes, IsoBox config, byte[] payload, int index)
        {
            if (payload == null) return null;
            string stream = work.FilePath("tile-" + index + ".hevc"), bmp = work.FilePath("tile-" + index + ".bmp");
            try
            {
                using (var output = new FileStream(stream, FileMode.CreateNew, FileAccess.Write))
                {
                    Action<byte[], int, int> write = (source, at, length) => { if (length == 0 || at + (long)length > source.Length) throw new InvalidDataException(); output.Write(new byte[] { 0, 0, 0, 1 }, 0, 4); output.Write(source, at, length); };
                    int p = config.Data + 22, arrays = (int)HeifAssessment.Field(bytes, ref p, 1, config.End);
                    for (int i = 0; i < arrays; i++)
                    {
                        p++;
                        int units = (int)HeifAssessment.Field(bytes, ref p, 2, config.End);
                        for (int j = 0; j < units; j++) { int length = (int)HeifAssessment.Field(bytes, ref p, 2, config.End); if (p + length > config.End) throw new InvalidDataException(); write(bytes, p, length); p += length; }
                    }
                    // The low two bits of hvcC byte 21 give the NAL length size minus one.
                    int size = (bytes[config.Data + 21] & 3) + 1;
                    for (int q = 0; q < payload.Length; ) { int length = checked((int)HeifAssessment.Field(payload, ref q, size, payload.Length)); write(payload, q, length); q += length; }
                }
            }
            catch (InvalidDataException) { return null; }
            catch (OverflowException) { return null; }
            // -xerror and explode make any decode error fatal; with -v error any text on stderr
            // counts as failure even when the exit code is 0.
            ProcessResult decoded = VideoRepair.Run(request, request.Tools.FfmpegPath, new[] { "-v", "error", "-nostdin", "-n", "-xerror", "-err_detect", "explode", "-f", "hevc", "-i", stream, "-frames:v", "1", "-c:v", "bmp", bmp }, 0, "");
            if (decoded.ExitCode != 0 || !string.IsNullOrWhiteSpace(decoded.Error) || !File.Exists(bmp)) return null;
            return ImageRepair.Decode(File.ReadAllBytes(bmp));
        }
    }
}
