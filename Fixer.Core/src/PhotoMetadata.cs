using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Fixer.Core
{
    /// <summary>
    /// Reads a photo's EXIF facts and carries its EXIF block into another JPEG or PNG. Removing
    /// location drops the GPS directories, XMP, APP13, comments and everything after the end of
    /// the image; the coded scans and tables are copied byte for byte, so pixels never change.
    /// </summary>
    public static class PhotoMetadata
    {
        /// <summary>
        /// metadata-info reads only; metadata-strip and metadata-organize save a copy, the latter
        /// unchanged into a yyyy-MM-dd folder named by the capture date.
        /// </summary>
        public static RepairResult Run(RepairRequest request, Action<RepairProgress> progress = null)
        {
            var result = new RepairResult { InputPath = request.InputPath, MediaType = "image", Method = request.Operation };
            // The whole file is read into memory below, so the cap is checked before that read.
            if (new FileInfo(request.InputPath).Length > 64L * 1024 * 1024) throw new InvalidDataException("照片超过64MB限制。");
            var source = new SourceIdentity(request.InputPath);
            progress?.Invoke(new RepairProgress { Stage = "diagnose", Message = "正在读取拍摄信息", Percent = 15 });
            var bytes = File.ReadAllBytes(request.InputPath);
            result.Photo = Read(bytes);
            result.State = RecoveryState.Healthy;
            result.Verified = true;
            result.Message = "拍摄时间 " + (result.Photo.Captured.Length > 0 ? result.Photo.Captured : "未知") + "；设备 " + (result.Photo.Make.Length > 0 ? result.Photo.Make : "未知") +
                "；方向 " + result.Photo.Orientation + "；" + (result.Photo.HasGps ? "含定位信息。" : "无定位信息。");
            if (request.Operation == "metadata-info") { source.AssertUnchanged(); return result; }
            string folder = request.OutputDirectory;
            var output = bytes;
            // The strip result describes the saved copy.
            if (request.Operation == "metadata-strip") result.Photo = Read(output = Apply(bytes, bytes, true));
            else
            {
                DateTime captured;
                if (!DateTime.TryParseExact(result.Photo.Captured, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out captured))
                {
                    result.State = RecoveryState.Failed; result.Verified = false;
                    result.Message = "未读取到有效拍摄日期，未另存。";
                    source.AssertUnchanged();
                    return result;
                }
                folder = Path.Combine(folder, captured.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            SafeFiles.EnsureSpace(request, output.Length * 2L + 64L * 1024 * 1024);
            using (var workspace = new JobWorkspace(request.OutputDirectory, request.WorkspaceId))
            {
                string candidate = workspace.FilePath("metadata" + Path.GetExtension(request.InputPath));
                File.WriteAllBytes(candidate, output);
                progress?.Invoke(new RepairProgress { Stage = "validate", Message = "正在重新读取副本", Percent = 85 });
                // The rewritten copy must decode before it is promoted; the organized copy holds
                // the original bytes unchanged.
                if (request.Operation == "metadata-strip") using (ImageRepair.Decode(File.ReadAllBytes(candidate))) { }
                source.AssertUnchanged();
                SafeFiles.CheckOperation(request);
                result.OutputPath = SafeFiles.Promote(candidate, request.InputPath, folder, Path.GetExtension(request.InputPath));
                result.OutputBytes = output.Length;
            }
            result.Message = request.Operation == "metadata-strip" ? "已另存移除定位信息的副本，编码像素数据未改动。" : "已按拍摄日期另存副本：" + Path.GetFileName(folder) + "。";
            return result;
        }

        /// <summary>
        /// Reads a JPEG's or PNG's EXIF block or a TIFF file's own directories. Only the main image's
        /// directories (IFD0 and its Exif IFD) give orientation, make and date; orientation defaults
        /// to 1. Any GPS directory counts as location.
        /// </summary>
        public static PhotoInformation Read(byte[] bytes)
        {
            var information = new PhotoInformation { Orientation = 1 };
            bool tiff = bytes.Length >= 4 && ((bytes[0] == 0x49 && bytes[1] == 0x49) || (bytes[0] == 0x4d && bytes[1] == 0x4d));
            byte[] exif = tiff ? bytes : Exif(bytes);
            if (exif == null) return information;
            var reader = new TiffDirectoryReader(exif, 0, exif.Length);
            information.HasGps = reader.Directories.Any(directory => directory.Gps);
            string original = "", changed = "";
            foreach (var directory in reader.Directories.Where(directory => directory.Primary))
            {
                TiffTag tag;
                if (directory.Tags.TryGetValue(0x0112, out tag)) information.Orientation = (int)reader.Values(tag).FirstOrDefault();
                if (directory.Tags.TryGetValue(0x010f, out tag)) information.Make = reader.Text(tag).Trim();
                // DateTimeOriginal (0x9003) wins over the file change time DateTime (0x0132).
                if (directory.Tags.TryGetValue(0x9003, out tag)) original = reader.Text(tag).Trim();
                if (directory.Tags.TryGetValue(0x0132, out tag)) changed = reader.Text(tag).Trim();
            }
            information.Captured = original.Length > 0 ? original : changed;
            return information;
        }

        /// <summary>
        /// Returns the target with the source's EXIF block in place of its own. Without location
        /// removal the target's other segments stay as they are.
        /// </summary>
        public static byte[] Apply(byte[] source, byte[] target, bool removeLocation)
        {
            var exif = Exif(source);
            if (exif != null && removeLocation) exif = WithoutLocation(exif);
            if (target.Length >= 4 && target[0] == 0xff && target[1] == 0xd8) return Jpeg(target, exif, removeLocation);
            if (target.Length >= 8 && target.Take(8).SequenceEqual(PngRecovery.Signature)) return Png(target, exif, removeLocation);
            throw new NotSupportedException("仅支持为JPEG与PNG写入拍摄信息。");
        }

        /// <summary>
        /// Rewrites the repaired candidate in place with the original's metadata.
        /// </summary>
        public static void PreserveCandidate(byte[] original, string candidatePath, bool removeLocation)
        {
            File.WriteAllBytes(candidatePath, Apply(original, File.ReadAllBytes(candidatePath), removeLocation));
        }

        /// <summary>
        /// A copy of the first EXIF block of a JPEG (an APP1 anywhere, also after a scan) or PNG
        /// (eXIf chunk), or null when there is none. Other formats are not supported.
        /// </summary>
        static byte[] Exif(byte[] bytes)
        {
            if (bytes.Length >= 4 && bytes[0] == 0xff && bytes[1] == 0xd8)
            {
                // The TIFF block starts 10 bytes into the segment, after marker, length and
                // "Exif\0\0".
                var segment = Segments(bytes).FirstOrDefault(item => IsExif(bytes, item));
                return segment == null ? null : bytes.Skip(segment[0] + 10).Take(segment[1] - segment[0] - 10).ToArray();
            }
            if (bytes.Length < 8 || !bytes.Take(8).SequenceEqual(PngRecovery.Signature)) throw new NotSupportedException("仅支持读取JPEG、PNG与TIFF的拍摄信息。");
            // A chunk is 4 length bytes, 4 type bytes, the data and a 4-byte CRC. The walk stops
            // at a chunk that runs past the end.
            for (long offset = 8; offset + 12 <= bytes.Length;)
            {
                long length = PngRecovery.Number(bytes, (int)offset);
                if (offset + 12 + length > bytes.Length) break;
                if (Encoding.ASCII.GetString(bytes, (int)offset + 4, 4) == "eXIf") return bytes.Skip((int)offset + 8).Take((int)length).ToArray();
                offset += 12 + length;
            }
            return null;
        }

        /// <summary>
        /// Zeroes every GPS directory with its values and takes each GPS pointer out of its
        /// directory: later entries and the next-directory link move up 12 bytes and the count
        /// drops by one.
        /// </summary>
        static byte[] WithoutLocation(byte[] exif)
        {
            var reader = new TiffDirectoryReader(exif, 0, exif.Length);
            foreach (var directory in reader.Directories)
            {
                int count = reader.U16(directory.Offset), end = directory.Offset + 2 + count * 12 + 4;
                TiffTag pointer;
                if (directory.Gps)
                {
                    foreach (var tag in directory.Tags.Values.Where(tag => tag.Size > 4)) Array.Clear(exif, tag.Value, tag.Size);
                    Array.Clear(exif, directory.Offset, end - directory.Offset);
                }
                else if (directory.Tags.TryGetValue(0x8825, out pointer))
                {
                    Buffer.BlockCopy(exif, pointer.Entry + 12, exif, pointer.Entry, end - pointer.Entry - 12);
                    Array.Clear(exif, end - 12, 12);
                    exif[directory.Offset + (reader.Little ? 0 : 1)] = (byte)(count - 1);
                    exif[directory.Offset + (reader.Little ? 1 : 0)] = (byte)((count - 1) >> 8);
                }
            }
            return exif;
        }

        /// <summary>
        /// Writes SOI, the EXIF APP1, then the target's segments without its own EXIF APP1s. Without
        /// location removal everything from the first scan on is copied as it is. With it, every
        /// scan is walked to EOI: APP1, APP13 and comment segments are dropped wherever they sit,
        /// and bytes after EOI are not written.
        /// </summary>
        static byte[] Jpeg(byte[] target, byte[] exif, bool removeLocation)
        {
            using (var output = new MemoryStream())
            {
                output.Write(target, 0, 2);
                if (exif != null)
                {
                    // The length counts its own 2 bytes and the 6-byte "Exif\0\0" identifier.
                    int length = exif.Length + 8;
                    if (length > 65535) throw new InvalidDataException("EXIF元数据过大。");
                    output.Write(new byte[] { 0xff, 0xe1, (byte)(length >> 8), (byte)length }, 0, 4);
                    output.Write(Encoding.ASCII.GetBytes("Exif\0\0"), 0, 6);
                    output.Write(exif, 0, exif.Length);
                }
                foreach (var segment in Segments(target))
                {
                    byte marker = target[segment[0] + 1];
                    if (marker == 0xda && !removeLocation) { output.Write(target, segment[0], target.Length - segment[0]); return output.ToArray(); }
                    if (!(IsExif(target, segment) || (removeLocation && (marker == 0xe1 || marker == 0xed || marker == 0xfe)))) output.Write(target, segment[0], segment[1] - segment[0]);
                    if (marker == 0xd9) return output.ToArray();
                }
                throw new InvalidDataException("JPEG结构在结束标记前中断，不能确认全部扫描。");
            }
        }

        /// <summary>
        /// Yields {start, end} of each segment after SOI up to and including EOI; a scan's segment
        /// runs through its coded data. The walk stops quietly where the structure breaks, so a
        /// caller that needs EOI sees it missing.
        /// </summary>
        static IEnumerable<int[]> Segments(byte[] jpeg)
        {
            int offset = 2;
            while (offset + 1 < jpeg.Length && jpeg[offset] == 0xff)
            {
                byte marker = jpeg[offset + 1];
                // Extra FF bytes before a marker are fill.
                if (marker == 0xff) { offset++; continue; }
                if (marker == 0xd9) { yield return new[] { offset, offset + 2 }; yield break; }
                if (offset + 4 > jpeg.Length) yield break;
                int end = offset + 2 + ((jpeg[offset + 2] << 8) | jpeg[offset + 3]);
                if (end < offset + 4 || end > jpeg.Length) yield break;
                // Inside coded data FF is followed by 00 (stuffing) or a restart marker; any other
                // marker ends the scan.
                if (marker == 0xda) while (end + 1 < jpeg.Length && !(jpeg[end] == 0xff && jpeg[end + 1] != 0 && (jpeg[end + 1] < 0xd0 || jpeg[end + 1] > 0xd7))) end++;
                yield return new[] { offset, end };
                offset = end;
            }
        }

        static bool IsExif(byte[] jpeg, int[] segment) { return jpeg[segment[0] + 1] == 0xe1 && segment[1] - segment[0] >= 10 && Encoding.ASCII.GetString(jpeg, segment[0] + 4, 6) == "Exif\0\0"; }

        /// <summary>
        /// Copies the chunks up to IEND, putting the EXIF block in an eXIf chunk after IHDR in place
        /// of the target's own; removing location also drops the text chunks, which may hold XMP.
        /// </summary>
        static byte[] Png(byte[] target, byte[] exif, bool removeLocation)
        {
            using (var output = new MemoryStream())
            {
                output.Write(target, 0, 8);
                for (long offset = 8; offset + 12 <= target.Length;)
                {
                    long end = offset + 12 + PngRecovery.Number(target, (int)offset);
                    if (end > target.Length) break;
                    string type = Encoding.ASCII.GetString(target, (int)offset + 4, 4);
                    if (!(type == "eXIf" || (removeLocation && (type == "tEXt" || type == "zTXt" || type == "iTXt")))) output.Write(target, (int)offset, (int)(end - offset));
                    if (type == "IHDR" && exif != null) { var chunk = PngRecovery.Chunk("eXIf", exif); output.Write(chunk, 0, chunk.Length); }
                    if (type == "IEND") return output.ToArray();
                    offset = end;
                }
                throw new InvalidDataException("PNG块结构不完整。");
            }
        }
    }
}
