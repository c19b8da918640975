/*
 * Checks that the caller's bytes still match the input file on disk, then parses a GIF or animated
 * WebP into a Document of Frame records, capped at 128 frames and 40 million summed frame pixels.
 * Each frame is decoded on its own rectangle: GIF through GifLzw and a palette lookup, WebP by
 * rewrapping the frame's chunks as a standalone file and decoding it with FFmpeg to raw BGRA. Each
 * decoded frame is saved as a PNG and read back. When the container is complete, ordered and fully
 * verified, a trimmed or header-corrected copy is written, reparsed and compared frame by frame
 * before promotion; otherwise the verified frames are promoted as separate PNGs. Any exception
 * deletes the outputs already promoted and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace Fixer.Core
{
    public static class AnimatedImages
    {
        /// <summary>
        /// Little-endian read of four bytes at p with no bounds check, so the caller must guarantee
        /// p + 3 is in range; for example, bytes 10 00 00 00 give 16.
        /// </summary>
        static uint U32(byte[] data, int p) { return (uint)(data[p] | (data[p + 1] << 8) | (data[p + 2] << 16) | (data[p + 3] << 24)); }
        /// <summary>
        /// Little-endian 24-bit read, the width used by the VP8X canvas fields and the ANMF frame
        /// fields.
        /// </summary>
        static int U24(byte[] data, int p) { return data[p] | (data[p + 1] << 8) | (data[p + 2] << 16); }
        /// <summary>
        /// Inverse of U32: writes value as four little-endian bytes starting at p.
        /// </summary>
        static void Put(byte[] data, int p, uint value) { for (int index = 0; index < 4; index++) data[p + index] = (byte)(value >> (8 * index)); }

        /// <summary>
        /// Walks RIFF chunks from offset 12 and returns true at the first ANMF or ANIM chunk, or at
        /// a VP8X chunk whose first payload byte has bit value 2 set; the RIFF and WEBP tags
        /// themselves are not checked.
        /// </summary>
        public static bool IsAnimatedWebp(byte[] bytes)
        {
            int position = 12;
            while (position + 8 <= bytes.Length)
            {
                string name = Encoding.ASCII.GetString(bytes, position, 4);
                if (name == "ANMF" || name == "ANIM" || (name == "VP8X" && position + 9 <= bytes.Length && (bytes[position + 8] & 2) != 0)) return true;
                uint size = U32(bytes, position + 4);
                // int plus uint is evaluated as long, so a huge declared size cannot wrap, and the
                // int casts below only run once the padded chunk is known to fit.
                if (position + size + 8 + (size & 1) > bytes.Length) break;
                position += (int)size + 8 + ((int)size & 1);
            }
            return false;
        }

        /// <summary>
        /// Collects GIF data sub-blocks (a length byte followed by that many bytes) until a
        /// zero-length terminator. It returns true only when the terminator is found; on truncation
        /// it returns false with the bytes gathered so far, leaving position at the end of the
        /// input.
        /// </summary>
        static bool SubBlocks(byte[] bytes, ref int position, out byte[] data)
        {
            using (var output = new MemoryStream())
            {
                while (position < bytes.Length)
                {
                    int length = bytes[position++];
                    if (length == 0)
                    {
                        data = output.ToArray();
                        return true;
                    }
                    int available = Math.Min(length, bytes.Length - position);
                    output.Write(bytes, position, available);
                    position += available;
                    // A block shorter than its declared length means the input ended, so position
                    // is already bytes.Length and the loop stops.
                    if (available != length) break;
                }
                data = output.ToArray();
                return false;
            }
        }

        /// <summary>
        /// Parses the 13-byte GIF header, the optional global color table and then the block
        /// stream, returning partial documents instead of throwing on truncation. Graphics control
        /// values are held in locals until the next image descriptor uses them and are then reset,
        /// so each control block applies to one frame only.
        /// </summary>
        static Document Gif(byte[] bytes, RepairRequest request)
        {
            if (bytes.Length < 13 || !new[] { "GIF87a", "GIF89a" }.Contains(Encoding.ASCII.GetString(bytes, 0, 6))) throw new NotSupportedException("GIF关键头部不支持。");
            var document = new Document { Format = "GIF", Width = bytes[6] | (bytes[7] << 8), Height = bytes[8] | (bytes[9] << 8) };
            Dimensions(document.Width, document.Height);
            int position = 13; byte[] global = null;
            // The table size is 3 × 2^(n+1) for the low three flag bits n; for example, flags 0xF7
            // give n = 7 and a 768-byte table.
            if ((bytes[10] & 0x80) != 0) { int length = 3 * (1 << ((bytes[10] & 7) + 1)); if (position + length > bytes.Length) throw new InvalidDataException("GIF调色板不足。"); global = bytes.Skip(position).Take(length).ToArray(); position += length; }
            int delay = 0, disposal = 0, transparent = -1; bool timing = false; long pixels = 0;
            while (position < bytes.Length)
            {
                SafeFiles.CheckOperation(request); int marker = bytes[position++];
                // The trailer marks the container complete. Any bytes after it set Changed, and
                // CanonicalLength records where Process later truncates the copy.
                if (marker == 0x3B) { document.Complete = true; document.Changed = position != bytes.Length; document.CanonicalLength = position; break; }
                if (marker == 0x21)
                {
                    if (position >= bytes.Length) break; int kind = bytes[position++];
                    if (kind == 0xF9)
                    {
                        // A graphic control block must declare size 4 and end with a zero
                        // terminator six bytes on; otherwise the frame order can no longer be
                        // trusted and parsing stops.
                        if (position + 6 > bytes.Length || bytes[position] != 4 || bytes[position + 5] != 0) { document.OrderingKnown = false; break; }
                        // Disposal comes from bits 2–4, the transparency flag from bit 0 with its
                        // index at offset 4, and the delay is in hundredths of a second: 150
                        // becomes 1.5 s on the frame.
                        int packed = bytes[position + 1]; disposal = (packed >> 2) & 7; transparent = (packed & 1) == 0 ? -1 : bytes[position + 4]; delay = bytes[position + 2] | (bytes[position + 3] << 8); timing = true;
                        // Out-of-range disposal or reserved bits only clear OrderingKnown; parsing
                        // continues.
                        if (disposal > 3 || (packed & 0xE0) != 0) document.OrderingKnown = false;
                        position += 6;
                    }
                    else if (!SubBlocks(bytes, ref position, out _)) break;
                    else if (kind == 1) { timing = false; document.OrderingKnown = false; }
                    continue;
                }
                // Anything other than an image descriptor, or a descriptor with fewer than nine
                // bytes left, ends parsing.
                if (marker != 0x2C || position + 9 > bytes.Length) { document.OrderingKnown = false; break; }
                // The cap is checked before adding, so the 129th descriptor sets Limited and is
                // dropped.
                if (document.Frames.Count >= 128) { document.Limited = true; break; }
                // The frame starts with the global palette, and a local table below replaces it;
                // bit 0x40 marks interlaced row order.
                var frame = new Frame { Palette = global, Transparent = transparent, Interlaced = (bytes[position + 8] & 0x40) != 0 };
                frame.Info.Index = document.Frames.Count; frame.Info.X = bytes[position] | (bytes[position + 1] << 8); frame.Info.Y = bytes[position + 2] | (bytes[position + 3] << 8); frame.Info.Width = bytes[position + 4] | (bytes[position + 5] << 8); frame.Info.Height = bytes[position + 6] | (bytes[position + 7] << 8); frame.Info.BitDepth = 8; frame.Info.DelaySeconds = delay / 100d; frame.Info.TimingKnown = timing; frame.Info.Dispose = disposal; frame.Info.Blend = 1;
                int flags = bytes[position + 8]; position += 9;
                // Frames failing these rectangle and flag checks are still added so indices stay
                // aligned; Process then reports them as unreadable.
                frame.ControlValid = frame.Info.Width > 0 && frame.Info.Height > 0 && frame.Info.X + frame.Info.Width <= document.Width && frame.Info.Y + frame.Info.Height <= document.Height && disposal <= 3 && (flags & 0x18) == 0;
                // The budget is checked before Add, so the frame that crosses 40 million summed
                // pixels is excluded.
                pixels += (long)frame.Info.Width * frame.Info.Height; if (pixels > 40000000) { document.Limited = true; break; }
                document.Frames.Add(frame);
                if ((flags & 0x80) != 0)
                {
                    int length = 3 * (1 << ((flags & 7) + 1)); if (position + length > bytes.Length) break; frame.Palette = bytes.Skip(position).Take(length).ToArray(); position += length;
                }
                if (position >= bytes.Length) break; frame.Minimum = bytes[position++];
                // Control state is reset after every image so a later frame without its own
                // control block gets zero delay, no transparency and unknown timing.
                bool terminal = SubBlocks(bytes, ref position, out frame.Data); delay = 0; timing = false; disposal = 0; transparent = -1;
                if (!terminal) break;
            }
            // A missing trailer also counts as a change to the container.
            document.Changed |= !document.Complete;
            return document;
        }

        /// <summary>
        /// Builds a RIFF chunk from a four-character type, the unpadded little-endian size and the
        /// payload, adding one zero pad byte for odd sizes: a 5-byte payload yields 14 bytes.
        /// </summary>
        static byte[] Chunk(string type, byte[] payload)
        {
            var result = new byte[8 + payload.Length + (payload.Length & 1)];
            Encoding.ASCII.GetBytes(type).CopyTo(result, 0); Put(result, 4, (uint)payload.Length); payload.CopyTo(result, 8); return result;
        }

        /// <summary>
        /// Parses an extended WebP and tolerates a wrong RIFF tag or size, recording it as Changed.
        /// VP8X must be the first chunk, ANIM must come after it and before any frame, and each
        /// chunk is capped at 0x4000000 bytes (64 MiB), with at most 4096 chunks. Each ANMF's image
        /// chunks are rewrapped as a standalone WebP in Frame.Data for FFmpeg.
        /// </summary>
        static Document Webp(byte[] bytes, RepairRequest request)
        {
            if (bytes.Length < 30 || Encoding.ASCII.GetString(bytes, 8, 4) != "WEBP") throw new InvalidDataException("WebP头部不足。");
            var document = new Document { Format = "WebP", Changed = Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || U32(bytes, 4) != bytes.Length - 8 };
            bool extended = false, animation = false; long pixels = 0; int position = 12, objects = 0;
            while (position + 8 <= bytes.Length)
            {
                SafeFiles.CheckOperation(request); if (++objects > 4096) { document.Limited = true; break; }
                string type = Encoding.ASCII.GetString(bytes, position, 4); uint size = U32(bytes, position + 4); int data = position + 8;
                if (size > 0x4000000 || data + size + (size & 1) > bytes.Length) break; int length = (int)size;
                if (type == "VP8X")
                {
                    if (extended || position != 12 || length != 10 || (bytes[data] & 2) == 0) throw new NotSupportedException("WebP动画扩展头不支持。");
                    document.Width = U24(bytes, data + 4) + 1; document.Height = U24(bytes, data + 7) + 1; Dimensions(document.Width, document.Height); extended = true;
                }
                else if (type == "ANIM")
                {
                    if (!extended || animation || length != 6 || document.Frames.Count > 0) throw new InvalidDataException("WebP动画控制块无效。"); animation = true;
                }
                else if (type == "ANMF")
                {
                    if (!extended || !animation || length < 16) throw new InvalidDataException("WebP帧控制块不足。");
                    if (document.Frames.Count >= 128) { document.Limited = true; break; }
                    // The stored offsets are halved values and the sizes are minus one; for
                    // example, fields 5, 99 and 1500 give X = 10, Width = 100 and a 1.5 s delay.
                    // Flag bit 0 is the dispose mode, and a set bit 1 means no blending, so Blend
                    // becomes 0.
                    var frame = new Frame(); frame.Info.Index = document.Frames.Count; frame.Info.X = U24(bytes, data) * 2; frame.Info.Y = U24(bytes, data + 3) * 2; frame.Info.Width = U24(bytes, data + 6) + 1; frame.Info.Height = U24(bytes, data + 9) + 1; frame.Info.DelaySeconds = U24(bytes, data + 12) / 1000d; frame.Info.TimingKnown = true; frame.Info.BitDepth = 8; frame.Info.Dispose = bytes[data + 15] & 1; frame.Info.Blend = (bytes[data + 15] & 2) == 0 ? 1 : 0;
                    frame.ControlValid = (bytes[data + 15] & 0xFC) == 0 && frame.Info.X + frame.Info.Width <= document.Width && frame.Info.Y + frame.Info.Height <= document.Height;
                    pixels += (long)frame.Info.Width * frame.Info.Height; if (pixels > 40000000) { document.Limited = true; break; }
                    var chunks = new List<byte[]>(); bool alpha = false; int content = 0; int childPosition = data + 16;
                    // A frame is valid only with an optional ALPH chunk before exactly one VP8 or
                    // VP8L chunk, and no ALPH alongside VP8L; any unknown or overrunning child
                    // invalidates it.
                    while (childPosition < data + length)
                    {
                        if (childPosition + 8 > data + length) { frame.ControlValid = false; break; }
                        uint childSize = U32(bytes, childPosition + 4); if (childSize > length || childPosition + 8 + childSize + (childSize & 1) > data + length) { frame.ControlValid = false; break; }
                        string childType = Encoding.ASCII.GetString(bytes, childPosition, 4);
                        if (childType == "ALPH") { if (alpha || content > 0) frame.ControlValid = false; alpha = true; }
                        else if (childType == "VP8 " || childType == "VP8L") { content++; if (childType == "VP8L" && alpha) frame.ControlValid = false; }
                        else frame.ControlValid = false;
                        chunks.Add(bytes.Skip(childPosition).Take((int)childSize + 8 + ((int)childSize & 1)).ToArray()); childPosition += (int)childSize + 8 + ((int)childSize & 1);
                    }
                    frame.ControlValid &= content == 1;
                    using (var output = new MemoryStream())
                    {
                        // Twelve placeholder bytes are overwritten with the RIFF header once the
                        // final length is known.
                        output.Write(new byte[12], 0, 12);
                        // With an ALPH chunk present, a VP8X header carrying the frame size minus
                        // one and the alpha flag is emitted first, so the standalone file is in
                        // the extended form that allows ALPH.
                        if (alpha) { var vp8x = new byte[10]; vp8x[0] = 0x10; Put24(vp8x, 4, frame.Info.Width - 1); Put24(vp8x, 7, frame.Info.Height - 1); var chunk = Chunk("VP8X", vp8x); output.Write(chunk, 0, chunk.Length); }
                        foreach (byte[] chunk in chunks) output.Write(chunk, 0, chunk.Length);
                        frame.Data = output.ToArray(); Encoding.ASCII.GetBytes("RIFF").CopyTo(frame.Data, 0); Put(frame.Data, 4, (uint)(frame.Data.Length - 8)); Encoding.ASCII.GetBytes("WEBP").CopyTo(frame.Data, 8);
                    }
                    document.Frames.Add(frame);
                }
                // The size is at most 64 MiB here, so the int arithmetic cannot overflow; the pad
                // byte keeps chunks on even offsets.
                position += length + 8 + (length & 1);
            }
            // Complete requires every byte to be consumed, no cap hit and an ANIM chunk seen.
            document.Complete = position == bytes.Length && !document.Limited && animation;
            // A file that yields no frame is rejected rather than treated as a one-frame
            // animation.
            if (document.Frames.Count == 0) throw new NotSupportedException("未读取到完整WebP动画帧，不能将静态首帧视为动画恢复。");
            return document;
        }

        static void Put24(byte[] data, int p, int value) { for (int i = 0; i < 3; i++) data[p + i] = (byte)(value >> (8 * i)); }
        /// <summary>
        /// The canvas must be at least 1×1 and at most 40 million pixels; multiplying as long
        /// avoids int overflow on wide headers.
        /// </summary>
        static void Dimensions(int width, int height) { if (width < 1 || height < 1 || (long)width * height > 40000000) throw new NotSupportedException("动画画布超过4000万像素范围。"); }

        /// <summary>
        /// Requires a valid control, a palette of at least two entries and a transparent index
        /// inside the palette. It decodes LZW codes into Width×Height palette indices and writes
        /// them into frame.Bgra.
        /// </summary>
        static void DecodeGif(Frame frame, RepairRequest request)
        {
            if (!frame.ControlValid || frame.Data == null || frame.Palette == null || frame.Palette.Length < 6 || frame.Transparent >= frame.Palette.Length / 3) throw new InvalidDataException("GIF帧或调色板无法验证。");
            var info = frame.Info; byte[] indices = GifLzw.Decode(frame.Data, frame.Minimum, checked(info.Width * info.Height), request);
            frame.Bgra = new byte[indices.Length * 4]; int sourceIndex = 0;
            // Interlaced data stores rows in four passes, while indices are read in storage order
            // and written to row y; for a height of 5, the rows fill in the order 0, 4, 2, 1, 3.
            int[] start = frame.Interlaced ? new[] { 0, 4, 2, 1 } : new[] { 0 }; int[] step = frame.Interlaced ? new[] { 8, 8, 4, 2 } : new[] { 1 };
            for (int pass = 0; pass < start.Length; pass++)
                for (int y = start[pass]; y < info.Height; y += step[pass])
                {
                    SafeFiles.CheckOperation(request);
                    for (int x = 0; x < info.Width; x++)
                    {
                        int index = indices[sourceIndex++], color = index * 3, output = (y * info.Width + x) * 4;
                        // An index past the palette fails the frame; for example, index 5 against
                        // a 4-entry (12-byte) palette reaches byte 17.
                        if (color + 2 >= frame.Palette.Length) throw new InvalidDataException("GIF颜色索引越界。");
                        // Palette entries are stored as R, G, B and are swapped into B, G, R; the
                        // transparent index gets alpha 0 and every other index gets 255.
                        frame.Bgra[output] = frame.Palette[color + 2]; frame.Bgra[output + 1] = frame.Palette[color + 1]; frame.Bgra[output + 2] = frame.Palette[color]; frame.Bgra[output + 3] = (byte)(index == frame.Transparent ? 0 : 255);
                    }
                }
        }

        /// <summary>
        /// Copies BGRA rows into a 32bpp ARGB bitmap, whose memory byte order is B, G, R, A. It
        /// copies row by row because Stride can exceed width × 4, then saves a PNG and re-decodes
        /// it to confirm the dimensions.
        /// </summary>
        static void WritePng(string path, byte[] bgra, int width, int height, RepairRequest request)
        {
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb)) { var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb); try { for (int y = 0; y < height; y++) { SafeFiles.CheckOperation(request); System.Runtime.InteropServices.Marshal.Copy(bgra, y * width * 4, IntPtr.Add(data.Scan0, y * data.Stride), width * 4); } } finally { bitmap.UnlockBits(data); } bitmap.Save(path, ImageFormat.Png); }
            using (var decoded = ImageRepair.Decode(File.ReadAllBytes(path))) if (decoded.Width != width || decoded.Height != height) throw new InvalidDataException("独立帧重新读取失败。");
        }

        public static RepairResult Process(RepairRequest request, byte[] bytes, Action<RepairProgress> progress = null)
        {
            // The handle is opened with FileShare.Read and held until the end, so other processes
            // can only read the file while it is being processed.
            using (var check = new FileStream(request.InputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The length is compared first so the byte-by-byte loop below indexes within the
                // caller's array.
                if (check.Length != bytes.Length) throw new IOException("处理期间原文件发生变化。");
                var compare = new byte[128 * 1024]; int compared = 0, read;
                while ((read = check.Read(compare, 0, compare.Length)) > 0) { SafeFiles.CheckOperation(request); for (int i = 0; i < read; i++) if (compare[i] != bytes[compared + i]) throw new IOException("处理期间原文件发生变化。"); compared += read; }
                var identity = new SourceIdentity(request.InputPath);
                // The format is chosen by extension only; any extension other than .gif is parsed
                // as WebP.
                Document document = Path.GetExtension(request.InputPath).Equals(".gif", StringComparison.OrdinalIgnoreCase) ? Gif(bytes, request) : Webp(bytes, request);
                if (document.Format == "WebP" && !File.Exists(request.Tools.FfmpegPath)) throw new NotSupportedException("动画WebP帧读取需要完整FFmpeg组件，不能据此判定媒体损坏。");
                var result = new RepairResult { InputPath = request.InputPath, MediaType = "image", Width = document.Width, Height = document.Height, Method = "animation verified rectangles", Sequence = new ImageSequenceInfo { Format = document.Format, CanvasWidth = document.Width, CanvasHeight = document.Height, DeclaredFrames = 0, OrderingKnown = document.OrderingKnown, ContainerComplete = document.Complete, Limited = document.Limited, Frames = document.Frames.Select(frame => frame.Info).ToList() } };
                result.Diagnosis.Format = document.Format; result.Diagnosis.ChecksScope = "最多128帧、累计4000万像素；逐帧独立矩形，文件没有可信总帧数，尾部丢失范围未知。";
                var paths = new List<string>();
                try
                {
                    using (var workspace = new JobWorkspace(request.OutputDirectory, request.WorkspaceId))
                    {
                        // Reserves three times the summed BGRA size plus three times the input
                        // plus 64 MiB; for example, ten 100×100 frames and a 1,000,000-byte input
                        // need 1,200,000 + 3,000,000 + 67,108,864 bytes.
                        long bgraBytes = document.Frames.Sum(frame => (long)frame.Info.Width * frame.Info.Height * 4);
                        SafeFiles.EnsureSpace(request, checked(bgraBytes * 3 + (long)bytes.Length * 3 + 64L * 1024 * 1024));
                        foreach (Frame frame in document.Frames)
                        {
                            var info = frame.Info;
                            // Frame checks span 10–70 percent; frame index 5 of 10 reports 40.
                            if (progress != null) progress(new RepairProgress { Stage = "image-frames", Message = "检查动画帧 " + (info.Index + 1), Percent = 10 + info.Index * 60.0 / Math.Max(1, document.Frames.Count) });
                            try
                            {
                                // Throwing here routes invalid frames to the same catch as decode
                                // failures, so one bad frame marks only itself unreadable.
                                if (!frame.ControlValid) throw new InvalidDataException("帧控制无效。");
                                if (document.Format == "GIF") DecodeGif(frame, request);
                                else
                                {
                                    string encoded = workspace.FilePath("encoded-" + info.Index + ".webp"), raw = workspace.FilePath("raw-" + info.Index + ".bgra"); File.WriteAllBytes(encoded, frame.Data);
                                    // FFmpeg refuses to overwrite (-n), is limited to file and
                                    // pipe protocols, aborts on any error and writes only the
                                    // first video frame as raw BGRA. Any stderr output, a nonzero
                                    // exit or a size other than Width×Height×4 fails the frame.
                                    var decoded = VideoRepair.Run(request, request.Tools.FfmpegPath, new[] { "-v", "error", "-nostdin", "-n", "-protocol_whitelist", "file,pipe", "-err_detect", "explode", "-i", encoded, "-map", "0:v:0", "-frames:v", "1", "-an", "-pix_fmt", "bgra", "-f", "rawvideo", raw }, 30, "");
                                    if (decoded.ExitCode != 0 || decoded.Error.Length > 0 || !File.Exists(raw) || new FileInfo(raw).Length != (long)info.Width * info.Height * 4) throw new InvalidDataException("WebP帧严格解码失败。");
                                    frame.Bgra = File.ReadAllBytes(raw);
                                }
                                // The PNG bytes stay in memory for publishing and the BGRA buffer
                                // is released to bound memory across frames.
                                string png = workspace.FilePath("frame-" + info.Index + ".png"); WritePng(png, frame.Bgra, info.Width, info.Height, request); frame.Png = File.ReadAllBytes(png); info.Verified = true; frame.Bgra = null;
                            }
                            catch (InvalidDataException)
                            {
                                info.Error = "pixels-unreadable"; frame.Bgra = null;
                            }
                        }
                        // A full container result needs the trailer or exact end reached, a
                        // trusted order, no cap, at least one frame and every frame verified.
                        bool complete = document.Complete && document.OrderingKnown && !document.Limited && document.Frames.Count > 0 && document.Frames.All(frame => frame.Info.Verified);
                        result.Verified = document.Frames.Any(frame => frame.Info.Verified);
                        // Complete but changed maps to RecoveredReadable, complete and unchanged
                        // to Healthy, otherwise Partial if any frame decoded, else Failed.
                        result.State = complete ? document.Changed ? RecoveryState.RecoveredReadable : RecoveryState.Healthy : result.Verified ? RecoveryState.Partial : RecoveryState.Failed;
                        result.Message = "动画独立帧读取通过 " + document.Frames.Count(frame => frame.Info.Verified) + "/" + document.Frames.Count + "；总帧数及原始完整性未知。";
                        result.Message += document.Complete ? "容器结束检查通过。" : "未完整读到容器末尾；后续帧数未知。";
                        result.Warnings.Add("独立PNG帧保存读取到的RGBA矩形，非完整动画合成画面；位置、延时、透明、混合和处置记录需一并保留。未读到的尾部和缺帧不补造。");
                        if (!complete && request.Mode == RepairMode.StructureOnly && request.Operation == "repair") { result.Verified = false; result.State = RecoveryState.Failed; result.Message = "仅结构模式未取得完整动画候选；可切换平衡模式或显式导出独立帧。"; }
                        // Returns without writing anything for diagnosis, for a healthy file
                        // unless frames were requested, or when no frame decoded.
                        if (request.Operation == "diagnose" || ((result.State == RecoveryState.Healthy && request.Operation != "animation-frames") || !result.Verified)) { identity.AssertUnchanged(); return result; }
                        if (complete && request.Operation != "animation-frames")
                        {
                            // A GIF copy is cut at the trailer; a WebP copy keeps every byte but
                            // gets a corrected RIFF tag and size.
                            byte[] content = document.Format == "GIF" ? bytes.Take(document.CanonicalLength).ToArray() : (byte[])bytes.Clone();
                            if (document.Format == "WebP") { Encoding.ASCII.GetBytes("RIFF").CopyTo(content, 0); Put(content, 4, (uint)(content.Length - 8)); }
                            string candidate = workspace.FilePath("container" + (document.Format == "GIF" ? ".gif" : ".webp")); File.WriteAllBytes(candidate, content);
                            byte[] written = File.ReadAllBytes(candidate);
                            // The written file is reparsed, and it must now parse as complete and
                            // unchanged, with every frame's payload, palette, rectangle, delay,
                            // dispose and blend identical to the original.
                            Document verified = document.Format == "GIF" ? Gif(written, request) : Webp(written, request);
                            if (!verified.Complete || verified.Changed || verified.Frames.Count != document.Frames.Count || verified.Width != document.Width || verified.Height != document.Height) throw new InvalidDataException("动画候选目录重新读取失败。");
                            for (int i = 0; i < document.Frames.Count; i++)
                            {
                                Frame original = document.Frames[i], proposed = verified.Frames[i];
                                if (!proposed.Data.SequenceEqual(original.Data) || (document.Format == "GIF" && !proposed.Palette.SequenceEqual(original.Palette)) || proposed.Info.Width != original.Info.Width || proposed.Info.Height != original.Info.Height || proposed.Info.X != original.Info.X || proposed.Info.Y != original.Info.Y || proposed.Info.DelaySeconds != original.Info.DelaySeconds || proposed.Info.Dispose != original.Info.Dispose || proposed.Info.Blend != original.Info.Blend) throw new InvalidDataException("动画候选已验证载荷或控制值改变。");
                            }
                            SafeFiles.CheckOperation(request);
                            identity.AssertUnchanged();
                            result.OutputPath = SafeFiles.Promote(candidate, request.InputPath, request.OutputDirectory, Path.GetExtension(candidate)); paths.Add(result.OutputPath); result.Method = "animation container structure";
                        }
                        else
                        {
                            // Each verified frame's PNG is rewritten from memory and decoded once
                            // more before promotion, and the source is rechecked before each
                            // promotion.
                            foreach (Frame frame in document.Frames.Where(frame => frame.Info.Verified))
                            {
                                if (progress != null) progress(new RepairProgress { Stage = "image-publish", Message = "保存动画帧 " + (frame.Info.Index + 1), Percent = 75 + frame.Info.Index * 20.0 / Math.Max(1, document.Frames.Count) });
                                string publish = workspace.FilePath("publish-" + frame.Info.Index + ".png"); File.WriteAllBytes(publish, frame.Png); using (ImageRepair.Decode(File.ReadAllBytes(publish))) { }
                                identity.AssertUnchanged();
                                SafeFiles.CheckOperation(request);
                                frame.Info.Path = SafeFiles.Promote(publish, request.InputPath, request.OutputDirectory, ".png"); paths.Add(frame.Info.Path);
                                result.Exports.Add(new ContentExport { Kind = "image-rectangle", Path = frame.Info.Path, Verified = true });
                            }
                            // At least one frame is verified here, so First succeeds; the result
                            // takes the first verified frame's size and is always Partial because
                            // only rectangles are exported.
                            ImageFrameInfo first = document.Frames.First(frame => frame.Info.Verified).Info; result.Width = first.Width; result.Height = first.Height; result.OutputPath = paths.First(); result.PreviewPath = result.OutputPath; result.State = RecoveryState.Partial;
                        }
                        result.OutputBytes = paths.Sum(path => new FileInfo(path).Length);
                        identity.AssertUnchanged();
                        SafeFiles.CheckOperation(request);
                        return result;
                    }
                }
                catch { foreach (string path in paths) try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } throw; }
            }
        }

        /// <summary>
        /// Per-frame parse and decode state: Minimum is the GIF LZW minimum code size, Transparent
        /// −1 means no transparent index, and ControlValid starts true and is only cleared by
        /// parser checks.
        /// </summary>
        sealed class Frame { internal byte[] Palette, Data, Bgra, Png; internal int Minimum; internal bool Interlaced; internal ImageFrameInfo Info = new ImageFrameInfo(); internal int Transparent = -1; internal bool ControlValid = true; }
        /// <summary>
        /// Parse result shared by both formats: OrderingKnown starts true and is only cleared, and
        /// CanonicalLength is set only when the GIF trailer is read.
        /// </summary>
        sealed class Document { internal string Format; internal int Width, Height, CanonicalLength; internal bool Complete, Changed, Limited, OrderingKnown = true; internal readonly List<Frame> Frames = new List<Frame>(); }
    }
}
