/*
 * Carves JPEG images out of the mdat boxes of an ISO media file and yields them lazily as
 * CarvedFrame items with their inclusive byte range in the file. Scan walks the top-level boxes,
 * skips non-mdat ones, and reads mdat payloads byte by byte for FF D8 start and FF D9 end markers.
 * The file stays open until enumeration ends, and SafeFiles.CheckOperation runs once per box and
 * every 32768 bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Fixer.Core
{
    internal sealed class CarvedFrame
    {
        internal long FirstByte;
        internal long LastByte;
        internal byte[] Bytes;
    }
    internal static class MjpegCarver
    {
        internal static IEnumerable<CarvedFrame> Scan(RepairRequest request)
        {
            using (FileStream file = new FileStream(request.InputPath, FileMode.Open, FileAccess.Read, FileShare.Read, 131072))
            {
                byte[] header = new byte[16];
                int atoms = 0, frames = 0;
                long scanned = 0;
                // Caps of 4096 boxes, 512 frames and a total scanned-byte count bound the work on
                // damaged or huge files.
                while (file.Position + 8 <= file.Length && atoms++ < 4096 && frames < 512 && scanned < 536870912)
                {
                    SafeFiles.CheckOperation(request);
                    long start = file.Position;
                    if (file.Read(header, 0, 8) != 8) yield break;
                    ulong size = PngRecovery.Number(header, 0);
                    int headerSize = 8;
                    if (size == 1)
                    {
                        if (file.Read(header, 8, 8) != 8) yield break;
                        // A size of 1 means the real size is the 64-bit value in the next 8 bytes,
                        // high word first.
                        size = ((ulong)PngRecovery.Number(header, 8) << 32) | PngRecovery.Number(header, 12);
                        headerSize = 16;
                    }
                    // Size 0 means the box runs to the end of the file; end is clamped to the file
                    // length, so a truncated mdat is still scanned.
                    if (size == 0) size = (ulong)(file.Length - start);
                    if (size < (ulong)headerSize || size > (ulong)long.MaxValue) yield break;
                    long end = start + (long)Math.Min(size, (ulong)(file.Length - start));
                    if (Encoding.ASCII.GetString(header, 4, 4) != "mdat") { file.Position = end; continue; }
                    using (MemoryStream frame = new MemoryStream())
                    {
                        int previous = -1; long first = 0; bool active = false;
                        while (file.Position < end && frames < 512 && scanned < 536870912)
                        {
                            long current = scanned++; if ((current & 32767) == 0) SafeFiles.CheckOperation(request);
                            int value = file.ReadByte(); if (value < 0) yield break;
                            if (previous == 255 && value == 216)
                            {
                                // A new start marker discards any unfinished frame; first points
                                // at the FF byte, two back from the position after D8.
                                active = true; frame.SetLength(0); frame.WriteByte(255); first = file.Position - 2;
                            }
                            if (active) frame.WriteByte((byte)value);
                            // A frame growing past 16777216 bytes is dropped, and scanning goes on
                            // looking for the next start marker.
                            if (active && frame.Length > 16777216) { active = false; frame.SetLength(0); }
                            if (active && previous == 255 && value == 217)
                            {
                                frames++; active = false;
                                // LastByte is the D9 byte itself; Bytes is a copy, so the buffer
                                // can be reused.
                                yield return new CarvedFrame { Bytes = frame.ToArray(), FirstByte = first, LastByte = file.Position - 1 };
                                frame.SetLength(0);
                            }
                            previous = value;
                        }
                    }
                    file.Position = end;
                }
            }
        }
    }
}
