using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Fixer.Core;

namespace Fixer.Tests
{
    internal static partial class Program
    {
        static void False(bool condition) { True(!condition); }

        static void Throws<T>(Action action) where T : Exception
        {
            try { action(); }
            catch (T) { return; }
            throw new Exception("Expected " + typeof(T).Name);
        }

        static T Single<T>(IEnumerable<T> items) { return items.Single(); }

        /// <summary>
        /// Shows the form, runs the body on it and closes it, also when the body fails.
        /// </summary>
        static void WithForm<TForm>(TForm form, Action<TForm> body) where TForm : System.Windows.Forms.Form
        {
            form.Show();
            try { body(form); }
            finally { form.Close(); }
        }

        /// <summary>
        /// Base64 of the file's SHA-256.
        /// </summary>
        static string Hash(string path) { using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path))); }

        static RepairRequest Request(string path) { return new RepairRequest { InputPath = path, OutputDirectory = Path.Combine(root, "out"), Tools = TestTools() }; }

        static void WriteNumber(Stream stream, uint value) { stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4); }

        /// <summary>
        /// A PNG chunk: length, type, data and the CRC-32 of type and data.
        /// </summary>
        static void WriteChunk(Stream stream, string type, byte[] data)
        {
            byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xffffffff;
            foreach (byte b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1; }
            WriteNumber(stream, (uint)data.Length); stream.Write(body, 0, body.Length); WriteNumber(stream, ~crc);
        }

        /// <summary>
        /// The index of the 0xFF byte of the first segment with this marker, walking the segments
        /// from SOI up to the first scan.
        /// </summary>
        static int FindJpegMarker(byte[] bytes, int marker)
        {
            for (int offset = 2; offset + 4 <= bytes.Length && bytes[offset] == 0xff; offset += 2 + ((bytes[offset + 2] << 8) | bytes[offset + 3]))
            {
                if (bytes[offset + 1] == marker) return offset;
                if (bytes[offset + 1] == 0xda) break;
            }
            throw new InvalidDataException("JPEG marker not found");
        }

        /// <summary>
        /// A JPEG holding only SOI, an Exif APP1 with this TIFF block, and EOI.
        /// </summary>
        static byte[] EmbeddedJpeg(byte[] tiff)
        {
            int length = tiff.Length + 8;
            return new byte[] { 0xff, 0xd8, 0xff, 0xe1, (byte)(length >> 8), (byte)length }.Concat(Encoding.ASCII.GetBytes("Exif\0\0")).Concat(tiff).Concat(new byte[] { 0xff, 0xd9 }).ToArray();
        }

        /// <summary>
        /// A little-endian TIFF whose only directory (at 8, next link at 34) points with tags
        /// 0x201/0x202 to the JPEG stored right after it at 38, as RAW files carry their previews.
        /// </summary>
        static byte[] PreviewTiff(byte[] jpeg)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(new byte[] { 73, 73, 42, 0 }); writer.Write(8u); writer.Write((ushort)2);
                writer.Write((ushort)0x201); writer.Write((ushort)4); writer.Write(1u); writer.Write(38u);
                writer.Write((ushort)0x202); writer.Write((ushort)4); writer.Write(1u); writer.Write((uint)jpeg.Length); writer.Write(0u);
                writer.Write(jpeg); writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A 2x4 RGB PNG whose zlib data is one stored block holding only the first two rows and
        /// that has no IEND. Row 0 is red then green; with transparent, tRNS makes red transparent.
        /// </summary>
        static byte[] PartialPng(bool transparent)
        {
            byte[] rows = { 0, 255, 0, 0, 0, 255, 0, 0, 0, 0, 255, 255, 255, 255 };
            using (var stream = new MemoryStream())
            {
                stream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                using (var header = new MemoryStream()) { WriteNumber(header, 2); WriteNumber(header, 4); header.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5); WriteChunk(stream, "IHDR", header.ToArray()); }
                if (transparent) WriteChunk(stream, "tRNS", new byte[] { 0, 255, 0, 0, 0, 0 });
                WriteChunk(stream, "IDAT", new byte[] { 0x78, 0x01, 0, (byte)rows.Length, 0, (byte)~rows.Length, 0xff }.Concat(rows).ToArray());
                return stream.ToArray();
            }
        }
        }

    /// <summary>
    /// A pixel reader that shares no code with Fixer.Core: System.Drawing's frames as BGRA, or, for
    /// 16-bit samples, FFmpeg's rgba64le. A GIF frame is its own rectangle and transparency, not the
    /// canvas composited so far.
    /// </summary>
    internal sealed class IndependentDecoder
    {
        internal readonly List<IndependentFrame> Frames = new List<IndependentFrame>();
        internal static IndependentDecoder Create(Stream stream, bool rgba64 = false)
        {
            var decoder = new IndependentDecoder();
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            var single = GifFrames(copy.ToArray());
            copy.Position = 0;
            using (var image = Image.FromStream(copy))
            {
                // libgdiplus lists the frames of a GIF without a loop extension under Page, not Time.
                var dimension = new FrameDimension(image.FrameDimensionsList[0]);
                int count = image.GetFrameCount(dimension);
                for (int index = 0; index < count; index++)
                {
                    if (count > 1) image.SelectActiveFrame(dimension, index);
                    using (var own = index < single.Count ? Image.FromStream(new MemoryStream(single[index])) : null)
                    using (var bitmap = new Bitmap(own ?? image))
                        decoder.Frames.Add(new IndependentFrame { PixelWidth = bitmap.Width, PixelHeight = bitmap.Height, Pixels = Program.BitmapBgra(bitmap) });
                }
            }
            if (rgba64)
            {
                string raw = Path.GetTempFileName();
                try
                {
                    if (ProcessRunner.Run(Program.TestTools().FfmpegPath, new[] { "-v", "error", "-y", "-i", ((FileStream)stream).Name, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "rgba64le", raw }, 20).ExitCode != 0) throw new InvalidDataException("FFmpeg could not decode the image");
                    decoder.Frames[0].Pixels = File.ReadAllBytes(raw);
                }
                finally { File.Delete(raw); }
            }
            return decoder;
        }

        /// <summary>
        /// Each frame of a GIF as a GIF of its own: the header with the frame's size as the screen,
        /// the global palette, the frame's control extension, and the frame moved to (0, 0). Other
        /// files give none.
        /// </summary>
        static List<byte[]> GifFrames(byte[] gif)
        {
            var frames = new List<byte[]>();
            if (gif.Length < 13 || Encoding.ASCII.GetString(gif, 0, 3) != "GIF") return frames;
            int head = 13 + ((gif[10] & 0x80) != 0 ? 3 << ((gif[10] & 7) + 1) : 0), position = head, control = -1;
            while (gif[position] != 0x3b)
            {
                int start = position;
                position += gif[start] == 0x21 ? 2 : 11 + ((gif[start + 9] & 0x80) != 0 ? 3 << ((gif[start + 9] & 7) + 1) : 0);
                while (gif[position] != 0) position += gif[position] + 1;
                position++;
                if (gif[start] == 0x21 && gif[start + 1] == 0xf9) control = start;
                if (gif[start] != 0x2c) continue;
                var frame = gif.Take(head).Concat(control < 0 ? new byte[0] : gif.Skip(control).Take(8)).Concat(gif.Skip(start).Take(position - start)).Concat(new byte[] { 0x3b }).ToArray();
                int descriptor = frame.Length - 1 - (position - start);
                Array.Copy(gif, start + 5, frame, 6, 4);
                Array.Clear(frame, descriptor + 1, 4);
                frames.Add(frame);
                control = -1;
            }
            return frames;
        }
    }

    internal sealed class IndependentFrame
    {
        internal int PixelWidth, PixelHeight;
        internal byte[] Pixels;
        internal void CopyPixels(byte[] target, int stride, int offset) { Buffer.BlockCopy(Pixels, 0, target, offset, Pixels.Length); }
    }
}

namespace Fixer.Tests
{
    internal static partial class Program
    {
        /// <summary>
        /// --resource-cases: the resource group on its own (space, owned process trees, deadline,
        /// cancellation, memory and disk-full mapping), with the sample video it reads.
        /// </summary>
        static class ResourceRegression
        {
            internal static int Command(string[] args)
            {
                root = Path.Combine(Path.GetTempPath(), "FixerTests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(root);
                try
                {
                    Equal(0, ProcessRunner.Run(TestTools().FfmpegPath, new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=160x96:rate=12", "-t", "2", "-c:v", "mpeg4", "-q:v", "3", Path.Combine(root, "正常 视频.mp4") }, 30).ExitCode);
                    RunResourceTests();
                    Console.WriteLine("PASS " + passed + " resource tests");
                    return 0;
                }
                catch (Exception exception) { Console.Error.WriteLine(exception); return 1; }
                finally { try { Directory.Delete(root, true); } catch (IOException) { } }
            }
        }
    }
}
