using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Fixer.Core;

namespace Fixer.Tests
{
 static partial class Program
 {
  // Needs no external sample: four 64x64 tiles that FFmpeg's libx265 encodes in solid colours, on
  // a 120x100 grid canvas, once whole and once with tile 2's payload zeroed.
  static void RunEncodedHeifGridTest()
  {
   Test("HEIC grid from encoded tiles keeps readable tiles and leaves a zeroed tile transparent", () =>
   {
    var tools = TestTools();
    string[] colours = { "Red", "Lime", "Blue", "Yellow" };
    var configs = new byte[4][]; var payloads = new byte[4][];
    for (int i = 0; i < 4; i++) EncodedTile(colours[i], out configs[i], out payloads[i]);
    foreach (int broken in new[] { -1, 1 })
    {
     string input = Path.Combine(root, "encoded-grid" + broken + ".heic");
     File.WriteAllBytes(input, EncodedGridHeic(configs, payloads.Select((payload, i) => i == broken ? new byte[payload.Length] : payload).ToArray()));
     var request = Request(input); request.Tools = tools; request.Operation = "heic-grid";
     var result = RepairEngine.Execute(request);
     True(result.Verified); Equal(4, result.Regions.Areas.Count);
     // Tile 2 is cropped to 56x64 by the 120-wide canvas.
     Equal(broken < 0 ? 0L : 56L * 64L, result.Regions.UnknownPixels);
     using (var output = new Bitmap(result.OutputPath))
      foreach (var area in result.Regions.Areas)
      {
       Equal(area.Index - 1 != broken, area.Verified);
       Color expected = area.Verified ? Color.FromName(colours[area.Index - 1]) : Color.FromArgb(0, 0, 0, 0);
       for (int y = area.Y; y < area.Y + area.Height; y++) for (int x = area.X; x < area.X + area.Width; x++)
        if (!Near(output.GetPixel(x, y), expected)) throw new Exception("Grid pixel differs at tile " + area.Index + " x " + x + " y " + y);
      }
    }
   });
  }
  // Lossy coding leaves a solid colour within a few levels.
  static bool Near(Color actual, Color expected) { return Math.Abs(actual.A - expected.A) + Math.Abs(actual.R - expected.R) + Math.Abs(actual.G - expected.G) + Math.Abs(actual.B - expected.B) <= 12; }
  // A 64x64 picture of one colour, which FFmpeg's libx265 encodes: its hvcC box and its coded picture.
  static void EncodedTile(string colour, out byte[] config, out byte[] payload)
  {
   string movie = Path.Combine(root, "tile-" + colour + ".mp4");
   Equal(0, ProcessRunner.Run(TestTools().FfmpegPath, new[] { "-v", "error", "-y", "-f", "lavfi", "-i", "color=c=" + colour.ToLowerInvariant() + ":s=64x64", "-frames:v", "1", "-c:v", "libx265", "-tag:v", "hvc1", movie }, 30, CancellationToken.None).ExitCode);
   // The MP4 holds the tile's hvcC box in its sample description, and its mdat payload is the
   // one coded picture with length-prefixed NAL units, as a HEIF item stores it.
   byte[] bytes = File.ReadAllBytes(movie);
   Func<string, int> start = type => Enumerable.Range(4, bytes.Length - 8).First(at => Encoding.ASCII.GetString(bytes, at, 4) == type) - 4;
   Func<int, int> size = at => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
   int box = start("hvcC"), data = start("mdat");
   config = bytes.Skip(box).Take(size(box)).ToArray();
   payload = bytes.Skip(data + 8).Take(size(data) - 8).ToArray();
  }
  // A single-image HEIC (one hvc1 item, 64x64) cut after the item's data, so that its mdat declares
  // 100 bytes more than the file holds: diagnose finds it partial and writes nothing, repair
  // restores the mdat length and the preview shows the picture.
  static void RunEncodedHeicTest()
  {
   Test("HEIC cut after its item's data is diagnosed as partial and repaired to the encoded picture", () =>
   {
    byte[] config, payload; EncodedTile("Red", out config, out payload);
    byte[] ftyp = HeifBox("ftyp", Encoding.ASCII.GetBytes("heic"), new byte[4], Encoding.ASCII.GetBytes("heicmif1"));
    // Item 1 with 4-byte offsets and lengths (iloc version 0), its ispe and hvcC.
    Func<uint, byte[]> metaFor = at => HeifBox("meta", new byte[4], HeifBox("hdlr", new byte[8], Encoding.ASCII.GetBytes("pict"), new byte[13]),
     HeifBox("pitm", new byte[] { 0, 0, 0, 0, 0, 1 }), HeifBox("iloc", new byte[] { 0, 0, 0, 0, 0x44, 0, 0, 1, 0, 1, 0, 0, 0, 1 }, BigNumbers(at, (uint)payload.Length)),
     HeifBox("iinf", new byte[] { 0, 0, 0, 0, 0, 1 }, HeifBox("infe", new byte[] { 2, 0, 0, 0, 0, 1, 0, 0 }, Encoding.ASCII.GetBytes("hvc1"), new byte[1])),
     HeifBox("iprp", HeifBox("ipco", HeifBox("ispe", new byte[4], BigNumbers(64, 64)), config), HeifBox("ipma", new byte[4], BigNumbers(1), new byte[] { 0, 1, 2, 1, 2 })));
    byte[] whole = ftyp.Concat(metaFor((uint)(ftyp.Length + metaFor(0).Length + 8))).Concat(HeifBox("mdat", payload, new byte[100])).ToArray();
    string input = Path.Combine(root, "encoded-cut.heic"), output = Path.Combine(root, "encoded-cut");
    File.WriteAllBytes(input, whole.Take(whole.Length - 100).ToArray());
    var request = Request(input); request.OutputDirectory = output; request.Operation = "diagnose";
    Equal(RecoveryState.Partial, RepairEngine.Execute(request).State);
    True(!Directory.Exists(output) || !Directory.EnumerateFiles(output, "*", SearchOption.AllDirectories).Any());
    request.Operation = "repair";
    var result = RepairEngine.Execute(request);
    Equal(RecoveryState.RecoveredReadable, result.State);
    using (var preview = new Bitmap(HeifRepair.Preview(result.OutputPath, output, request.Tools, CancellationToken.None)))
     for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) True(Near(preview.GetPixel(x, y), Color.Red));
   });
  }
  // Item 1 is the grid, its descriptor in idat (version 0, 16-bit sizes, 2x2 tiles, 120x100, so
  // the right column and bottom row are cropped); items 2-5 are the tiles, back to back in mdat.
  static byte[] EncodedGridHeic(byte[][] configs, byte[][] payloads)
  {
   byte[] descriptor = { 0, 0, 1, 1, 0, 120, 0, 100 };
   byte[] ftyp = HeifBox("ftyp", Encoding.ASCII.GetBytes("heic"), new byte[4], Encoding.ASCII.GetBytes("heicmif1"));
   Func<uint, byte[]> metaFor = at =>
   {
    using (var location = new MemoryStream())
    {
     // iloc version 1 with 4-byte offsets and lengths; item 1 uses construction method 1 (idat).
     location.Write(new byte[] { 1, 0, 0, 0, 0x44, 0, 0, 5, 0, 1, 0, 1, 0, 0, 0, 1 }, 0, 16);
     location.Write(BigNumbers(0, (uint)descriptor.Length), 0, 8);
     for (int i = 0; i < 4; i++)
     {
      location.Write(new byte[] { 0, (byte)(i + 2), 0, 0, 0, 0, 0, 1 }, 0, 8);
      location.Write(BigNumbers(at, (uint)payloads[i].Length), 0, 8);
      at += (uint)payloads[i].Length;
     }
     byte[] infe = Enumerable.Range(1, 5).SelectMany(id => HeifBox("infe", new byte[] { 2, 0, 0, 0, 0, (byte)id, 0, 0 },
      Encoding.ASCII.GetBytes(id == 1 ? "grid" : "hvc1"), new byte[1])).ToArray();
     // Properties: 1 the canvas ispe, 2 the tile ispe, 3-6 each tile's own hvcC.
     byte[] ipco = HeifBox("ipco", new[] { HeifBox("ispe", new byte[4], BigNumbers(120, 100)),
      HeifBox("ispe", new byte[4], BigNumbers(64, 64)) }.Concat(configs).ToArray());
     byte[] ipma = HeifBox("ipma", new byte[4], BigNumbers(5),
      new byte[] { 0, 1, 1, 1, 0, 2, 2, 2, 3, 0, 3, 2, 2, 4, 0, 4, 2, 2, 5, 0, 5, 2, 2, 6 });
     return HeifBox("meta", new byte[4], HeifBox("hdlr", new byte[8], Encoding.ASCII.GetBytes("pict"), new byte[13]),
      HeifBox("pitm", new byte[] { 0, 0, 0, 0, 0, 1 }), HeifBox("iloc", location.ToArray()),
      HeifBox("iinf", new byte[] { 0, 0, 0, 0, 0, 5 }, infe),
      HeifBox("iref", new byte[4], HeifBox("dimg", new byte[] { 0, 1, 0, 4, 0, 2, 0, 3, 0, 4, 0, 5 })),
      HeifBox("iprp", ipco, ipma), HeifBox("idat", descriptor));
    }
   };
   // The meta size does not depend on the offsets, so a pass at 0 places the mdat payload.
   uint first = (uint)(ftyp.Length + metaFor(0).Length + 8);
   return ftyp.Concat(metaFor(first)).Concat(HeifBox("mdat", payloads)).ToArray();
  }
 }
}
