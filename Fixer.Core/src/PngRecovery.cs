/*
 * Reads a PNG byte array chunk by chunk, keeping header fields, palette, transparency and the
 * joined IDAT data even when the file is cut short or has bad checksums. It then either rebuilds a
 * well-formed file or decodes as many pixel rows as survive. Parse produces the PngData that both
 * Canonical and Decode consume. Canonical writes the signature, every kept chunk with its
 * recomputed CRC, and a fresh IEND. Decode inflates the zlib stream row by row, undoes the PNG
 * filters and converts to BGRA, returning a bitmap only as tall as the rows it recovered.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace Fixer.Core
{
    internal static class PngRecovery
    {
        /// <summary>
        /// The standard PNG file signature; Parse rejects input whose first eight bytes differ, and
        /// Canonical writes it first.
        /// </summary>
        internal static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>
        /// Reads four bytes at offset as a big-endian unsigned value, the byte order PNG uses for
        /// chunk lengths, CRCs, IHDR dimensions and the zlib Adler-32 trailer; the caller must keep
        /// offset + 3 in range.
        /// </summary>
        internal static uint Number(byte[] bytes, int offset)
        {
            return ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16) | ((uint)bytes[offset + 2] << 8) | bytes[offset + 3];
        }
        /// <summary>
        /// Standard CRC-32 (reflected polynomial, initial value and final XOR all ones), computed
        /// bit by bit; PNG chunk CRCs cover the four type bytes and the data, not the length field.
        /// </summary>
        internal static uint Crc(byte[] bytes, int offset, int length)
        {
            uint crc = 0xffffffff;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xedb88320 : crc >> 1;
            }
            return crc ^ 0xffffffff;
        }
        /// <summary>
        /// Big-endian counterpart of Number, writing value into the four bytes starting at offset.
        /// </summary>
        internal static void Put(byte[] bytes, int offset, uint value)
        {
            bytes[offset] = (byte)(value >> 24); bytes[offset + 1] = (byte)(value >> 16);
            bytes[offset + 2] = (byte)(value >> 8); bytes[offset + 3] = (byte)value;
        }
        /// <summary>
        /// Builds a whole chunk: 4-byte length, 4-byte ASCII type, data, then a CRC over type and
        /// data; empty data gives a 12-byte chunk, as used for IEND.
        /// </summary>
        internal static byte[] Chunk(string type, byte[] data)
        {
            byte[] result = new byte[data.Length + 12];
            Put(result, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type).CopyTo(result, 4);
            data.CopyTo(result, 8);
            Put(result, result.Length - 4, Crc(result, 4, data.Length + 4));
            return result;
        }
        internal static PngData Parse(byte[] bytes)
        {
            // 33 bytes is the smallest file that can hold the 8-byte signature plus a whole IHDR
            // chunk (4 length + 4 type + 13 data + 4 CRC).
            if (bytes.Length < 33) throw new InvalidDataException("PNG 头部数据不足。");
            for (int i = 0; i < 8; i++) if (bytes[i] != Signature[i]) throw new InvalidDataException("PNG 文件签名损坏。");
            PngData result = new PngData();
            using (MemoryStream data = new MemoryStream())
            {
                int offset = 8;
                // offset always sits at the start of a chunk, and at least the 8-byte length and
                // type must be present to look at one.
                while (offset + 8 <= bytes.Length)
                {
                    uint size = Number(bytes, offset);
                    // A declared length above 64 MiB is treated as garbage: parsing stops there
                    // and the file is marked incomplete instead of trusting the length.
                    if (size > 64L * 1024 * 1024) { result.Incomplete = true; break; }
                    int length = (int)size;
                    string type = Encoding.ASCII.GetString(bytes, offset + 4, 4);
                    // available clamps the data length to the bytes actually present, so a chunk
                    // cut off by truncation still hands its surviving data to the steps below;
                    // complete says whether the data and the 4-byte CRC both fit.
                    int available = Math.Min(length, bytes.Length - offset - 8);
                    bool complete = (long)offset + length + 12 <= bytes.Length;
                    // IHDR fields are taken only when all 13 data bytes are present; width and
                    // height fill the first eight bytes, and bit depth, color type and interlace
                    // method sit at data offsets 8, 9 and 12.
                    if (type == "IHDR" && length == 13 && available == 13)
                    {
                        // checked turns a width or height above int.MaxValue into an
                        // OverflowException instead of a negative number.
                        result.Width = checked((int)Number(bytes, offset + 8)); result.Height = checked((int)Number(bytes, offset + 12));
                        result.Depth = bytes[offset + 16]; result.Color = bytes[offset + 17]; result.Interlace = bytes[offset + 20];
                    }
                    // IDAT data is appended in file order, so the compressed stream is the
                    // concatenation across chunks, including a truncated tail.
                    if (type == "IDAT") data.Write(bytes, offset + 8, available);
                    // A later PLTE or tRNS chunk replaces an earlier one.
                    if (type == "PLTE")
                    {
                        result.Palette = new byte[available];
                        Buffer.BlockCopy(bytes, offset + 8, result.Palette, 0, available);
                    }
                    if (type == "tRNS")
                    {
                        result.Transparency = new byte[available];
                        Buffer.BlockCopy(bytes, offset + 8, result.Transparency, 0, available);
                    }
                    // A truncated chunk's partial data was already kept above; the chunk itself is
                    // not added to Chunks and its CRC is not checked.
                    if (!complete) { result.Incomplete = true; break; }
                    uint computed = Crc(bytes, offset + 4, length + 4);
                    // BadCrc records whether any whole chunk failed its checksum; parsing carries
                    // on past such chunks.
                    result.BadCrc |= computed != Number(bytes, offset + 8 + length);
                    // The kept copy gets the freshly computed CRC, so Canonical output passes CRC
                    // checks even where the input did not.
                    byte[] rawChunk = new byte[length + 12];
                    Buffer.BlockCopy(bytes, offset, rawChunk, 0, rawChunk.Length);
                    Put(rawChunk, rawChunk.Length - 4, computed);
                    // IEND is never kept because Canonical appends its own; anything after the
                    // first IEND is ignored.
                    if (type != "IEND") result.Chunks.Add(rawChunk);
                    if (type == "IEND") { result.HasEnd = true; break; }
                    offset += length + 12;
                }
                result.Compressed = data.ToArray();
            }
            // The product is formed in long so large dimensions cannot overflow: 50000 x 50000
            // gives 2,500,000,000, which fails the 40,000,000-pixel limit.
            if (result.Width < 1 || result.Height < 1 || (long)result.Width * result.Height > 40000000)
                throw new InvalidDataException("图片尺寸无效或超过 4000 万像素的安全限制。");
            return result;
        }
        internal static Bitmap Decode(PngData png, out int rows, out bool checksumOk)
        {
            rows = 0; checksumOk = false;
            // Bytes per pixel for 8-bit samples by color type: grayscale 0 and palette 3 use one,
            // grayscale with alpha 4 uses two, truecolor 2 three, truecolor with alpha 6 four; any
            // other type gives 0 and is rejected.
            int bpp = png.Color == 0 || png.Color == 3 ? 1 : png.Color == 2 ? 3 : png.Color == 4 ? 2 : png.Color == 6 ? 4 : 0;
            // Only 8-bit, non-interlaced images are decoded; this row loop has no bit unpacking or
            // Adam7 pass handling.
            if (png.Depth != 8 || png.Interlace != 0 || bpp == 0 || png.Compressed.Length < 3)
                throw new InvalidDataException("这类 PNG 的部分像素抢救暂不支持，仅可尝试结构修复。");
            // The first two bytes are the zlib header: method 8 (deflate) in the low nibble of the
            // first byte, and both bytes read as a 16-bit value must be a multiple of 31.
            if ((png.Compressed[0] & 0x0f) != 8 || (((png.Compressed[0] << 8) + png.Compressed[1]) % 31) != 0)
                throw new InvalidDataException("PNG 压缩头部损坏。");
            // Example: an RGBA image 100 pixels wide has a stride of 400 bytes, and each row is
            // preceded by one filter byte in the inflated stream.
            int stride = checked(png.Width * bpp);
            // row receives the row being read and is unfiltered in place; above holds the
            // row above, all zero for the first row.
            byte[] above = new byte[stride], row = new byte[stride];
            // Output is four bytes per pixel; under Parse's 40,000,000-pixel limit this peaks at
            // 160,000,000 bytes, and checked catches anything larger.
            byte[] pixels = new byte[checked(png.Width * png.Height * 4)];
            // low and high are the two Adler-32 sums, started at 1 and 0 as zlib requires.
            uint low = 1, high = 0;
            // DeflateStream reads raw deflate data, so the two zlib header bytes are skipped here.
            using (MemoryStream input = new MemoryStream(png.Compressed, 2, png.Compressed.Length - 2))
            using (DeflateStream inflater = new DeflateStream(input, CompressionMode.Decompress))
            {
                // Corrupt deflate data surfaces as InvalidDataException or IOException; both
                // simply end the loop, leaving rows at the count of fully decoded rows.
                try
                {
                    for (int y = 0; y < png.Height; y++)
                    {
                        int filter = inflater.ReadByte();
                        // A missing or out-of-range filter byte ends decoding at the previous row;
                        // finished rows are kept.
                        if (filter < 0 || filter > 4) break;
                        int done = 0; while (done < stride) { int read = inflater.Read(row, done, stride - done); if (read == 0) break; done += read; }
                        if (done != stride) break;
                        // The checksum covers the raw inflated bytes, filter byte included, so it
                        // must be updated before row is unfiltered in place.
                        low = (low + (uint)filter) % 65521; high = (high + low) % 65521;
                        for (int b = 0; b < stride; b++) { low = (low + row[b]) % 65521; high = (high + low) % 65521; }
                        // Undoing filters left to right lets left and corner read bytes already
                        // reconstructed; positions before the first pixel count as zero, and the
                        // byte cast wraps sums modulo 256.
                        for (int x = 0; x < stride; x++)
                        {
                            int left = x >= bpp ? row[x - bpp] : 0, up = above[x], corner = x >= bpp ? above[x - bpp] : 0;
                            // Filter 0 adds nothing; average uses integer division, so left 200
                            // and up 101 give 150.
                            int value = filter == 1 ? left : filter == 2 ? up : filter == 3 ? (left + up) / 2 : filter == 4 ? Paeth(left, up, corner) : 0;
                            row[x] = (byte)(row[x] + value);
                        }
                        for (int x = 0; x < png.Width; x++)
                        {
                            int i = x * bpp, o = (y * png.Width + x) * 4; byte red, green, blue, alpha = 255;
                            if (png.Color == 3)
                            {
                                // An index outside the palette throws InvalidDataException, which
                                // the catch turns into the end of decoding at the previous row.
                                int index = row[i]; if (index * 3 + 2 >= png.Palette.Length) throw new InvalidDataException("PNG 调色板数据不足。");
                                red = png.Palette[index * 3]; green = png.Palette[index * 3 + 1]; blue = png.Palette[index * 3 + 2];
                                // Palette entries past the end of tRNS stay opaque.
                                if (index < png.Transparency.Length) alpha = png.Transparency[index];
                            }
                            else if (png.Color == 0 || png.Color == 4)
                            {
                                byte gray = row[i]; red = green = blue = gray;
                                if (bpp == 2) alpha = row[i + 1];
                            }
                            else { red = row[i]; green = row[i + 1]; blue = row[i + 2]; if (bpp == 4) alpha = row[i + 3]; }
                            // For grayscale and truecolor, tRNS holds a 16-bit key color and an
                            // exact match becomes fully transparent; with 8-bit samples only keys
                            // 0 to 255 can match.
                            if (png.Color == 0 && png.Transparency.Length == 2 && ((png.Transparency[0] << 8) | png.Transparency[1]) == red) alpha = 0;
                            if (png.Color == 2 && png.Transparency.Length == 6 && ((png.Transparency[0] << 8) | png.Transparency[1]) == red && ((png.Transparency[2] << 8) | png.Transparency[3]) == green && ((png.Transparency[4] << 8) | png.Transparency[5]) == blue) alpha = 0;
                            // Stored as blue, green, red, alpha, the in-memory byte order of
                            // Format32bppArgb.
                            pixels[o] = blue; pixels[o + 1] = green; pixels[o + 2] = red; pixels[o + 3] = alpha;
                        }
                        // The finished row becomes the next row's above, and the old above buffer
                        // is reused for the next read.
                        rows++; byte[] swap = above; above = row; row = swap;
                    }
                }
                catch (InvalidDataException) { }
                catch (IOException) { }
            }
            if (rows == 0) throw new InvalidDataException("没有找到完整可解码的像素行。");
            // checksumOk needs every row decoded, at least 6 bytes of stream (2-byte header plus
            // 4-byte trailer), a file not cut short, and the running Adler-32 equal to the
            // big-endian value in the last four bytes of the IDAT data.
            checksumOk = rows == png.Height && png.Compressed.Length >= 6 && !png.Incomplete && ((high << 16) | low) == Number(png.Compressed, png.Compressed.Length - 4);
            // The bitmap is only rows tall, so a truncated image keeps its top part.
            Bitmap bitmap = new Bitmap(png.Width, rows, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, png.Width, rows), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Rows are copied one by one because the bitmap's Stride need not equal width * 4.
                for (int y = 0; y < rows; y++) Marshal.Copy(pixels, y * png.Width * 4, IntPtr.Add(data.Scan0, y * data.Stride), png.Width * 4);
            }
            finally { bitmap.UnlockBits(data); }
            return bitmap;
        }
        /// <summary>
        /// Paeth predictor: picks whichever of left, up and corner lies closest to left + up -
        /// corner, preferring left, then up, on ties.
        /// </summary>
        private static int Paeth(int left, int up, int corner)
        {
            int p = left + up - corner, a = Math.Abs(p - left), b = Math.Abs(p - up), c = Math.Abs(p - corner);
            return a <= b && a <= c ? left : b <= c ? up : corner;
        }
        /// <summary>
        /// Writes the signature, the chunks Parse kept in file order, then a new IEND; truncated
        /// chunks and anything after the first IEND are left out.
        /// </summary>
        internal static byte[] Canonical(PngData png)
        {
            using (MemoryStream output = new MemoryStream())
            {
                output.Write(Signature, 0, Signature.Length);
                foreach (byte[] chunk in png.Chunks) output.Write(chunk, 0, chunk.Length);
                byte[] end = Chunk("IEND", new byte[0]); output.Write(end, 0, end.Length);
                return output.ToArray();
            }
        }
    }
}
