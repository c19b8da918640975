// A stand-in replacing the untrunc tool. It rebuilds the index (moov) of an MP4 whose moov is
// missing, from a healthy reference recorded the same way. It handles only a reference with a
// single MPEG-4 Part 2 (mp4v) video track and refuses everything else with a message on stderr
// and exit code 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Untrunc
{
    internal static class Program
    {
        private sealed class Atom { public string Type; public long Start, Length; public bool Cut; }

        private static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "-V")
            {
                // The build id is the start of this executable's own SHA-256, so it changes with
                // every change of the stand-in.
                using (var sha = SHA256.Create())
                using (var self = File.OpenRead(typeof(Program).Assembly.Location))
                    Console.WriteLine("untrunc stand-in version 'v1-" + BitConverter.ToString(sha.ComputeHash(self), 0, 4).Replace("-", "").ToLowerInvariant().Substring(0, 7) + "'");
                return 0;
            }
            if (args.Length != 2) { Console.Error.WriteLine("usage: untrunc <reference> <broken>"); return 2; }
            // The result goes to the working directory, named after the broken file.
            string output = Path.Combine(Environment.CurrentDirectory, Path.GetFileNameWithoutExtension(args[1]) + "_fixed.mp4");
            try
            {
                Repair(args[0], args[1], output);
                return 0;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is OverflowException)
            {
                Console.Error.WriteLine("untrunc: " + ex.Message);
                if (File.Exists(output)) File.Delete(output);
                return 1;
            }
        }

        private static void Repair(string referencePath, string brokenPath, string output)
        {
            Stream m; Atom trak; byte[] ftyp;
            using (var reference = File.OpenRead(referencePath))
            {
                var top = Boxes(reference, 0, reference.Length);
                var moov = top.FirstOrDefault(b => b.Type == "moov") ?? throw new InvalidDataException("the reference has no moov box");
                ftyp = top.Where(b => b.Type == "ftyp").Select(b => Read(reference, b.Start, checked((int)b.Length))).FirstOrDefault();
                m = new MemoryStream(Read(reference, moov.Start, checked((int)moov.Length)));
            }
            var traks = Boxes(m, 0, m.Length).Where(b => b.Type == "trak").ToList();
            var handlers = traks.Select(t => Find(m, t, "mdia", "hdlr")).Select(h => h == null ? "none" : Encoding.ASCII.GetString(Read(m, h.Start + 8, 4))).ToList();
            if (traks.Count != 1 || handlers[0] != "vide") throw new InvalidDataException("the reference holds the tracks [" + string.Join(", ", handlers) + "]; only a single video track can be rebuilt");
            trak = traks[0];
            Atom stbl = Find(m, trak, "mdia", "minf", "stbl"), mdhd = Find(m, trak, "mdia", "mdhd"), tkhd = Find(m, trak, "tkhd");
            Atom stsd = stbl == null ? null : Find(m, stbl, "stsd"), stts = stbl == null ? null : Find(m, stbl, "stts");
            if (stsd == null || stts == null || mdhd == null || tkhd == null || Number(Read(m, stts.Start + 4, 4)) == 0) throw new InvalidDataException("the reference moov has no usable sample table");
            string codec = Encoding.ASCII.GetString(Read(m, stsd.Start + 12, 4));
            if (codec != "mp4v") throw new InvalidDataException("the reference codec is '" + codec + "'; only MPEG-4 Part 2 video (mp4v) can be rebuilt");
            // Frame reordering (B-VOPs) would need composition offsets that cannot be rebuilt here.
            if (Find(m, stbl, "ctts") != null) throw new InvalidDataException("the reference reorders frames (ctts); this cannot be rebuilt");
            uint timescale = (uint)Number(Read(m, mdhd.Start + (Read(m, mdhd.Start, 1)[0] == 1 ? 20 : 12), 4));
            uint delta = (uint)Number(Read(m, stts.Start + 12, 4));
            byte[] size = Read(m, tkhd.Start + tkhd.Length - 8, 8), description = Read(m, stsd.Start, checked((int)stsd.Length));

            using (var broken = File.OpenRead(brokenPath))
            {
                var top = Boxes(broken, 0, broken.Length);
                var mdat = top.FirstOrDefault(b => b.Type == "mdat") ?? throw new InvalidDataException("the broken file has no mdat box");
                ftyp = top.Where(b => b.Type == "ftyp").Select(b => Read(broken, b.Start, checked((int)b.Length))).FirstOrDefault() ?? ftyp ?? throw new InvalidDataException("neither file has an ftyp box");
                // A sample starts at a VOP start code (00 00 01 B6), or at the VOS, VO, VOL or GOV
                // header that precedes it. An I-VOP (coding type 00) is a sync sample.
                var starts = new List<long>(); var sync = new List<uint>(); long pending = -1; bool vop = false; uint window = uint.MaxValue;
                var input = new BufferedStream(broken, 1 << 16); input.Position = mdat.Start;
                for (long i = 0; i < mdat.Length; i++)
                {
                    int b = input.ReadByte(); if (b < 0) throw new EndOfStreamException();
                    if (vop) { vop = false; if (b >> 6 == 0) sync.Add((uint)starts.Count); }
                    if ((window & 0xFFFFFF) == 1)
                    {
                        if (b == 0xB6) { starts.Add(pending >= 0 ? pending : i - 3); pending = -1; vop = true; }
                        else if ((b <= 0x2F || b == 0xB0 || b == 0xB3 || b == 0xB5) && pending < 0) pending = i - 3;
                    }
                    window = (window << 8) | (uint)b;
                }
                starts.Add(pending >= 0 ? pending : mdat.Length);
                // A cut mdat ends in a partial frame, which is left out.
                if (mdat.Cut && starts.Count > 1) { starts.RemoveAt(starts.Count - 1); sync.Remove((uint)starts.Count); }
                uint count = (uint)starts.Count - 1;
                if (count == 0) throw new InvalidDataException("no MPEG-4 video frames were found in the broken file");
                var sizes = Enumerable.Range(0, (int)count).Select(k => (uint)(starts[k + 1] - starts[k])).ToArray();
                uint duration = checked(count * delta);
                var matrix = U32(0x10000, 0, 0, 0, 0x10000, 0, 0, 0, 0x40000000);
                var head = Box("ftyp", ftyp);
                // The media data keeps its place after ftyp, under a 64-bit mdat header.
                uint offset = checked((uint)(head.Length + 16 + starts[0]));
                var stblBox = Box("stbl", Box("stsd", description), Box("stts", U32(0, 1, count, delta)), Box("stsc", U32(0, 1, 1, count, 1)),
                    Box("stsz", U32(0, 0, count), U32(sizes)), Box("stco", U32(0, 1, offset)), Box("stss", U32(0, (uint)sync.Count), U32(sync.ToArray())));
                var minf = Box("minf", Box("vmhd", U32(1, 0, 0)), Box("dinf", Box("dref", U32(0, 1), Box("url ", U32(1)))), stblBox);
                var mdia = Box("mdia", Box("mdhd", U32(0, 0, 0, timescale, duration, 0x55C40000)),
                    Box("hdlr", U32(0, 0), Encoding.ASCII.GetBytes("vide"), U32(0, 0, 0), Encoding.ASCII.GetBytes("VideoHandler\0")), minf);
                var moov = Box("moov", Box("mvhd", U32(0, 0, 0, timescale, duration, 0x10000, 0x01000000, 0, 0), matrix, U32(0, 0, 0, 0, 0, 0, 2)),
                    Box("trak", Box("tkhd", U32(3, 0, 0, 1, 0, duration, 0, 0, 0, 0), matrix, size), mdia));
                using (var o = new FileStream(output, FileMode.Create, FileAccess.Write))
                {
                    o.Write(head, 0, head.Length);
                    var mdatHeader = U32(1).Concat(Encoding.ASCII.GetBytes("mdat")).Concat(U32((uint)((mdat.Length + 16) >> 32), (uint)(mdat.Length + 16))).ToArray();
                    o.Write(mdatHeader, 0, mdatHeader.Length);
                    input.Position = mdat.Start; var buffer = new byte[1 << 16];
                    for (long left = mdat.Length; left > 0;)
                    {
                        int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left)); if (n <= 0) throw new EndOfStreamException();
                        o.Write(buffer, 0, n); left -= n;
                    }
                    o.Write(moov, 0, moov.Length);
                }
                Console.WriteLine("untrunc: wrote " + output + " with " + count + " frames, " + sync.Count + " key frames");
            }
        }

        // Lists the boxes between start and end. A size of 0 runs to the end; a size past the end
        // is cut there and marked Cut.
        private static List<Atom> Boxes(Stream s, long start, long end)
        {
            var list = new List<Atom>();
            for (long at = start; at + 8 <= end;)
            {
                byte[] h = Read(s, at, 8); long size = Number(h.Take(4).ToArray()); int header = 8;
                if (size == 1 && at + 16 <= end) { size = Number(Read(s, at + 8, 8)); header = 16; }
                bool cut = size > end - at; if (size == 0 || cut) size = end - at;
                if (size < header) break;
                list.Add(new Atom { Type = Encoding.ASCII.GetString(h, 4, 4), Start = at + header, Length = size - header, Cut = cut });
                at += size;
            }
            return list;
        }

        private static Atom Find(Stream s, Atom parent, params string[] path)
        {
            foreach (string type in path) if ((parent = Boxes(s, parent.Start, parent.Start + parent.Length).FirstOrDefault(b => b.Type == type)) == null) return null;
            return parent;
        }

        private static byte[] Read(Stream s, long at, int count)
        {
            var bytes = new byte[count]; s.Position = at;
            for (int got = 0; got < count;) { int n = s.Read(bytes, got, count - got); if (n <= 0) throw new EndOfStreamException(); got += n; }
            return bytes;
        }

        private static long Number(byte[] bytes) => bytes.Aggregate(0L, (value, b) => (value << 8) | b);

        private static byte[] U32(params uint[] values) => values.SelectMany(v => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }).ToArray();

        private static byte[] Box(string type, params byte[][] parts)
        {
            var body = parts.SelectMany(p => p).ToArray();
            return U32(checked((uint)body.Length + 8)).Concat(Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();
        }
    }
}
