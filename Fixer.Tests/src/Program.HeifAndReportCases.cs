/*
 * Builds HEIF inputs and report fixtures for the test program, then checks repair results against
 * them. GridHeic assembles a 2x2 grid file box by box from slices of a fixed sample located by
 * HeicFixture. The grid tests run those files through RepairEngine and use BitmapBgra to compare
 * each tile area of the output with previews of the sample. RunHeifTests edits copies of the
 * sample byte by byte to cover length repair, truncation, rotation and an unsupported transform.
 * MakeReportCases runs a damaged JPEG and an ffmpeg-made video through the engine and saves both
 * results as JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Fixer.Core;

namespace Fixer.Tests
{
 static partial class Program
 {
  // Builds a synthetic HEIF grid from the fixed sample: four HEVC tiles (the
  // sample's two coded images, each used twice) referenced by a grid item that
  // signals a `width` x 1600 canvas, so the right-hand and bottom tiles are
  // cropped. `broken` zeroes one tile's payload. `idat` keeps the grid
  // descriptor in an item-data box instead of the media data.
  static byte[] GridHeic(int broken = -1, bool idat = true, bool wide = false, bool badReference = false,
   bool hdr = false, bool auxiliary = false, int width = 2496, bool rotate = false)
  {
   // The byte offsets used below only fit one exact file, so the sample's SHA-256 is checked first
   // and any other file stops the build.
   string source = HeicFixture();
   if (FileIntegrity.Hash(source, System.Threading.CancellationToken.None).Sha256 !=
    "7f8b363e4936c0666a25f64f3a92fda10bd8e5453be4592530b65a55dd98f3f2") throw new Exception(
     "网格回归需要固定官方HEIC样本。");
   byte[] original = File.ReadAllBytes(source);
   byte[] full = original.Skip(957).Take(333704).ToArray();
   byte[] partial = original.Skip(359200).Take(330132).ToArray();
   // tiles[0] and tiles[3] hold the first slice and tiles[1] and tiles[2] the second, so grid
   // tiles 1 and 4 share one picture; checkPixels relies on this order when it picks a reference.
   byte[][] tiles = new[] { full, partial, partial, full };
   // copy each payload so that clearing one tile leaves its duplicate intact
   tiles = tiles.Select(payload => (byte[])payload.Clone()).ToArray();
   // broken is a 0-based tile index: broken 1 zeroes tiles[1], the top-right tile, which the
   // repair reports as area 2.
   if (broken >= 0) Array.Clear(tiles[broken], 0, tiles[broken].Length);
   byte[] descriptor;
   using (var grid = new MemoryStream())
   {
    // Grid descriptor: version 0, then flags with bit 0 set only when wide so the output size uses
    // 32-bit fields, then rows-1 = 1 and columns-1 = 1, giving a 2x2 grid.
    grid.Write(new byte[] { 0, (byte)(wide ? 1 : 0), 1, 1 }, 0, 4);
    // Only the wide form can hold a width above 65535, such as the 70000 used in the unsupported
    // cases.
    if (wide) { WriteNumber(grid, (uint)width); WriteNumber(grid, 1600); }
    else { ShortNumber(grid, width); ShortNumber(grid, 1600); }
    descriptor = grid.ToArray();
   }
   // Major brand heic, zero minor version, compatible brands heic and mif1.
   byte[] ftyp = HeifBox("ftyp", new[] { Encoding.ASCII.GetBytes("heic"),
    new byte[4], Encoding.ASCII.GetBytes("heicmif1") });
   // metaFor builds the whole meta box for a given file offset of the mdat payload; its size does
   // not depend on that offset, because every offset is written as 4 bytes.
   Func<uint, byte[]> metaFor = baseOffset =>
   {
    byte[] iloc;
    using (var location = new MemoryStream())
    {
     // iloc header: version 1, zero flags, 4-byte offsets and lengths (0x44), no base-offset or
     // index field, and 5 items.
     location.Write(new byte[] { 1, 0, 0, 0, 0x44, 0, 0, 5 }, 0, 8);
     // at tracks where the next tile's bytes start; when the descriptor goes to mdat, the tiles
     // follow it.
     uint at = baseOffset + (uint)(idat ? 0 : descriptor.Length);
     for (int i = 0; i < 5; i++)
     {
      ShortNumber(location, i + 1);
      // Construction method 1 makes item 1 read from the idat box; 0 reads from the file.
      ShortNumber(location, i == 0 && idat ? 1 : 0);
      ShortNumber(location, 0);
      ShortNumber(location, 1);
      // Item 1 sits at offset 0 of idat or at the start of the mdat payload, while tile items take
      // the running offset.
      WriteNumber(location, i == 0 ? (idat ? 0u : baseOffset) : at);
      WriteNumber(location, (uint)(i == 0 ? descriptor.Length : tiles[i - 1].Length));
      // With idat and base B, item 2 starts at B, item 3 at B+333704 and item 4 at B+663836.
      if (i > 0) at += (uint)tiles[i - 1].Length;
     }
     iloc = location.ToArray();
    }
    // Version 2 item entries: 16-bit ID, zero protection index, a 4-character type and an empty
    // name with its terminator; item 1 is the grid and items 2 to 5 are coded tiles.
    byte[][] infe = Enumerable.Range(1, 5).Select(id =>
     HeifBox("infe", new[] { new byte[] { 2, 0, 0, 0, 0, (byte)id, 0, 0 },
      Encoding.ASCII.GetBytes(id == 1 ? "grid" : "hvc1"), new byte[1] })).ToArray();
    // Property order fixes the 1-based indices ipma uses: 1 is the grid size, 2 and 4 are the two
    // 126-byte sample slices, 3 is the 1280x854 tile size, 5 is pixi with three 8-bit channels,
    // and 6 is the optional colr or irot.
    byte[] ipco = HeifBox("ipco", new[]
    { HeifBox("ispe", new[] { new byte[4], BigNumbers(new[] { (uint)width, 1600u }) }),
     original.Skip(371).Take(126).ToArray(),
     HeifBox("ispe", new[] { new byte[4], BigNumbers(new[] { 1280u, 854u }) }),
     original.Skip(662).Take(126).ToArray(), HeifBox("pixi", new[] { new byte[] { 0, 0, 0, 0, 3, 8, 8, 8 } }),
     hdr ? HeifBox("colr", new[] { Encoding.ASCII.GetBytes("nclx"), new byte[] { 0, 1, 0, 16, 0, 1, 128 } })
      : rotate ? HeifBox("irot", new[] { new byte[] { 1 } }) : new byte[0] });
    byte[] ipma;
    using (var association = new MemoryStream())
    {
     // ipma version 0 with one-byte associations, an entry count of 5, and then the grid item 1.
     association.Write(new byte[4], 0, 4);
     WriteNumber(association, 5);
     ShortNumber(association, 1);
     // The grid links to properties 1 and 5, plus 6 only when an hdr or rotate property was added.
     association.WriteByte((byte)(hdr || rotate ? 3 : 2));
     association.WriteByte((byte)1);
     association.WriteByte(5);
     if (hdr || rotate) association.WriteByte(6);
     for (int i = 0; i < 4; i++)
     {
      ShortNumber(association, i + 2);
      association.WriteByte(3);
      // Items 2 and 5 (tiles[0] and tiles[3]) take slice property 2 and items 3 and 4 take slice
      // 4, matching the payload order; every tile also takes 3 and 5.
      association.WriteByte((byte)(i == 0 || i == 3 ? 2 : 4));
      association.WriteByte(3);
      association.WriteByte(5);
     }
     ipma = association.ToArray();
    }
    // The first four bytes are meta's version and flags; the three null slots are filled below
    // once iref, iprp and idat are built.
    byte[][] children = { new byte[4],
     HeifBox("hdlr", new[] { new byte[8], Encoding.ASCII.GetBytes("pict"), new byte[13] }),
     HeifBox("pitm", new[] { new byte[] { 0, 0, 0, 0, 0, 1 } }), HeifBox("iloc", new[] { iloc }),
     HeifBox("iinf", new[] { new byte[] { 0, 0, 0, 0, 0, 5 }, infe.SelectMany(entry => entry).ToArray() }),
     null, null, null };
    // dimg from item 1 lists the four tiles 2 to 5 in grid order, and badReference swaps item 3
    // for 99, which no item has; auxl, when requested, ties item 2 to item 1.
    children[5] = HeifBox("iref", new[] { new byte[4], HeifBox("dimg",
     new[] { new byte[] { 0, 1, 0, 4, 0, 2, 0, badReference ? (byte)99 : (byte)3,
      0, 4, 0, 5 } }), auxiliary ? HeifBox("auxl", new[] {
      new byte[] { 0, 2, 0, 1, 0, 1 } }) : new byte[0] });
    children[6] = HeifBox("iprp", new[] { ipco, HeifBox("ipma", new[] { ipma }) });
    // Without idat, an empty array adds nothing, because the descriptor is written into mdat
    // instead.
    children[7] = idat ? HeifBox("idat", new[] { descriptor }) : new byte[0];
    return HeifBox("meta", children);
   };
   // The first pass, with offset 0, only measures the meta box; the payload then starts after
   // ftyp, meta and the 8 bytes taken as the mdat header, and the second pass writes those
   // offsets.
   byte[] zeroMeta = metaFor(0), finalMeta = metaFor((uint)(ftyp.Length + zeroMeta.Length + 8));
   // The mdat payload order is the descriptor (when not in idat) followed by tiles 0 to 3, which
   // is exactly what the iloc offsets assume.
   return ftyp.Concat(finalMeta).Concat(HeifBox("mdat", new[] { idat ? new byte[0] : descriptor,
    tiles.SelectMany(payload => payload).ToArray() })).ToArray();
  }
  // Materializes the intact and damaged grid layouts as deterministic input samples.
  static void MakeHeifGridCases(string directory)
  {
   Directory.CreateDirectory(directory);
   File.WriteAllBytes(Path.Combine(directory, "grid-normal.heic"),
    GridHeic(broken: -1, idat: true));
   // The damaged case zeroes tiles[1] only; its duplicate tiles[2] stays intact because of the
   // per-tile copies.
   File.WriteAllBytes(Path.Combine(directory, "grid-damaged.heic"),
    GridHeic(broken: 1, idat: true));
  }
  internal static byte[] BitmapBgra(Bitmap bitmap)
  {
   // Tightly packed at 4 bytes per pixel, with no stride padding.
   byte[] data = new byte[bitmap.Width * bitmap.Height * 4];
   // Format32bppArgb is laid out in memory as B, G, R, A bytes, and locking in that format
   // converts bitmaps stored in other formats.
   var locked = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
    ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
   try
   {
    // Stride can be larger than Width*4, so rows are copied one by one from each stride step into
    // packed rows.
    for (int y = 0; y < bitmap.Height; y++) System.Runtime.InteropServices.Marshal.Copy(
     IntPtr.Add(locked.Scan0, y * locked.Stride), data, y * bitmap.Width * 4, bitmap.Width * 4);
   }
   finally { bitmap.UnlockBits(locked); }
   return data;
  }
  static void RunHeifGridTests()
  {
   RunEncodedHeifGridTest();
   RunEncodedHeicTest();
   // Everything below needs the external sample and tools.
   if (withoutExternalSamples) return;
   var tools = TestTools();
   string fixture = HeicFixture();
   string alternate = Path.Combine(root, "second-primary.heic");
   byte[] bytes = File.ReadAllBytes(fixture);
   // A one-byte edit to a copy of the fixture yields the input whose preview is the reference for
   // tiles 2 and 3.
   bytes[86] = 38;
   File.WriteAllBytes(alternate, bytes);
   string firstPreview = HeifRepair.Preview(fixture, Path.Combine(root, "tile-a"), tools,
    System.Threading.CancellationToken.None);
   string secondPreview = HeifRepair.Preview(alternate, Path.Combine(root, "tile-b"), tools,
    System.Threading.CancellationToken.None);
   byte[][] references;
   using (var full = new Bitmap(firstPreview)) using (var partial = new Bitmap(secondPreview))
    references = new[] { BitmapBgra(full), BitmapBgra(partial) };
   // unknown is the 1-based area index expected to stay undecoded, or -1 for none.
   Action<RepairResult, int> checkPixels = (result, unknown) =>
   {
    if (!result.Verified) throw new Exception(result.Message);
    byte[] actual;
    using (var output = new Bitmap(result.OutputPath))
    {
     // The size comes from the grid descriptor, not from the uncropped 2x2 total of 2560x1708.
     Equal(2496, output.Width);
     Equal(1600, output.Height);
     actual = BitmapBgra(output);
    }
    foreach (var area in result.Regions.Areas)
    {
     bool damaged = area.Index == unknown;
     Equal(!damaged, area.Verified);
     // Areas 1 and 4 come from the first slice and areas 2 and 3 from the second.
     byte[] reference = references[area.Index == 1 || area.Index == 4 ? 0 : 1];
     for (int y = 0; y < area.Height; y++) for (int x = 0; x < area.Width * 4; x++)
     {
      // Output rows are 2496 pixels wide and reference rows 1280, with each area compared from the
      // tile's top-left, so a cropped edge tile only checks its first 1216 columns or 746 rows.
      int offset = ((area.Y + y) * 2496 + area.X) * 4 + x;
      // An undecoded tile must be all zero bytes, which means fully transparent.
      byte expected = damaged ? (byte)0 : reference[y * 1280 * 4 + x];
      if (actual[offset] != expected) throw new Exception("Grid pixel differs at tile " +
       area.Index + " row " + y + " byte " + x);
     }
    }
   };
   // The idat-false run also sets wide, so the two runs cover both descriptor placements and both
   // field widths.
   foreach (bool idat in new[] { true, false }) Test("HEIC grid decodes true tiles in reference order and crops edges idat " + idat, () =>
   {
    string input = Path.Combine(root, "grid-" + idat + ".heic");
    File.WriteAllBytes(input, GridHeic(-1, idat, !idat, false, false, false, 2496, false));
    var request = Request(input); request.Tools = tools; request.Operation = "heic-grid";
    string original = Hash(input);
    var result = RepairEngine.Execute(request); checkPixels(result, -1);
    // The unchanged input hash shows the repair never wrote to the source file.
    Equal(0L, result.Regions.UnknownPixels); Equal(4, result.Regions.Areas.Count); Equal(original, Hash(input));
    Equal("heic-grid-independent-tiles", RecoveryReports.Create(new[] { result }).Items[0].VerificationScope);
   });
   Test("HEIC grid corrupt compressed tile stays transparent without losing intact neighbors", () =>
   {
    string input = Path.Combine(root, "grid-bad-payload.heic");
    File.WriteAllBytes(input, GridHeic(1, true, false, false, false, false, 2496, false));
    string original = Hash(input);
    var request = Request(input); request.Tools = tools; request.Operation = "heic-grid";
    var result = RepairEngine.Execute(request); checkPixels(result, 2);
    // The visible part of the top-right tile is 2496-1280 = 1216 columns by 854 rows.
    Equal(1216L * 854L, result.Regions.UnknownPixels);
    Equal(original, Hash(input));
    // The serialized report must not contain the input path.
    True(!Json.Serialize(RecoveryReports.Create(new[] { result })).Contains(input));
   });
   Test("HEIC grid truncated final payload preserves earlier tiles and marks missing edge", () =>
   {
    string input = Path.Combine(root, "grid-truncated.heic");
    byte[] intact = GridHeic(-1, true, false, false, false, false, 2496, false);
    // Cutting the last 100 bytes only damages tiles[3], the final payload, which is area 4 with
    // 1216 x (1600-854 = 746) visible pixels.
    File.WriteAllBytes(input, intact.Take(intact.Length - 100).ToArray());
    var request = Request(input); request.Tools = tools; request.Operation = "heic-grid";
    var result = RepairEngine.Execute(request); checkPixels(result, 4);
    Equal(1216L * 746L, result.Regions.UnknownPixels);
   });
   Test("HEIC grid invalid references HDR auxiliary transforms and oversized dimensions refuse output", () =>
   {
    string input = Path.Combine(root, "grid-unsupported.heic");
    var request = Request(input); request.Tools = tools; request.Operation = "heic-grid";
    // Cases in order: a dangling dimg reference, a colr property, an auxl reference, an irot
    // property, and a 70000-wide canvas with 32-bit fields.
    var cases = new[] {
     GridHeic(-1, true, false, true, false, false, 2496, false),
     GridHeic(-1, true, false, false, true, false, 2496, false),
     GridHeic(-1, true, false, false, false, true, 2496, false),
     GridHeic(-1, true, false, false, false, false, 2496, true),
     GridHeic(-1, true, true, false, false, false, 70000, false) };
    foreach (var candidate in cases)
    {
     File.WriteAllBytes(input, candidate);
     var result = RepairEngine.Execute(request);
     True(!result.Verified); Equal("", result.OutputPath);
    }
   });
   Test("HEIC grid cancellation before publication keeps source and clears candidates", () =>
   {
    string input = Path.Combine(root, "grid-cancel.heic");
    File.WriteAllBytes(input, GridHeic(-1, true, false, false, false, false, 2496, false));
    string original = Hash(input);
    var request = Request(input); request.Tools = tools; request.Operation = "heic-grid";
    request.CancellationFile = Path.Combine(root, "grid-cancel.flag");
    // The flag is written when progress reaches the validate stage, so cancellation lands before
    // any output is published.
    var result = RepairEngine.Execute(request, progress => { if (progress.Stage == "validate") File.WriteAllText(request.CancellationFile, "cancel"); });
    Equal(RecoveryState.Cancelled, result.State); Equal("", result.OutputPath); Equal(original, Hash(input));
    // No intermediate tile.heic may remain anywhere under the output directory.
    True(!Directory.EnumerateFiles(request.OutputDirectory, "tile.heic", SearchOption.AllDirectories).Any());
   });
  }
  static string HeicFixture()
  {
   // Goes five levels up from the test binary's folder.
   string repositoryRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
   // The environment variable, when set, takes precedence over the default path.
   string path = Environment.GetEnvironmentVariable("FIXER_HEIC_TEST_SAMPLE") ??
    Path.Combine(repositoryRoot, ".runtime", "heic-official.heic");
   if (!File.Exists(path)) throw new Exception("先运行 scripts/准备扩展样本.ps1，或以FIXER_HEIC_TEST_SAMPLE指定固定HEIC开发样本。");
   return path;
  }
  static void RunHeifTests()
  {
   Test("HEIF selects pitm image and repairs only final media length preserving payload", () =>
   {
    string fixture = HeicFixture();
    byte[] original = File.ReadAllBytes(fixture);
    var tools = TestTools();
    Func<string, RepairRequest> request = input => new RepairRequest { InputPath = input, OutputDirectory = Path.Combine(root, "heif-out"), Tools = tools };
    var inspected = RepairEngine.Execute(request(fixture));
    if (!inspected.Verified) throw new Exception(inspected.Message);
    Equal(RecoveryState.Healthy, inspected.State); Equal(1280, inspected.Width); Equal(854, inspected.Height);
    // Alters a byte within the final 16 bytes; the repaired output must equal the original file
    // exactly.
    byte[] changed = (byte[])original.Clone(); changed[original.Length - 16 + 2] = 1;
    string input = Path.Combine(root, "length.heic"); File.WriteAllBytes(input, changed);
    string damaged = Hash(input);
    inspected = RepairEngine.Execute(request(input));
    if (!inspected.Verified) throw new Exception(inspected.Message);
    Equal(RecoveryState.RecoveredReadable, inspected.State);
    True(original.SequenceEqual(File.ReadAllBytes(inspected.OutputPath))); Equal(damaged, Hash(input));
    // A file cut to its first 1000 bytes must fail verification.
    File.WriteAllBytes(input, original.Take(1000).ToArray());
    True(!RepairEngine.Execute(request(input)).Verified);
    string preview = HeifRepair.Preview(fixture, Path.Combine(root, "heif-preview"), tools, System.Threading.CancellationToken.None);
    using (var bitmap = new Bitmap(preview)) Equal(1280, bitmap.Width);
    byte[] bkgd = (byte[])original.Clone();
    // After this two-byte edit the file must still verify, now reporting a 320x212 image.
    bkgd[85] = (byte)'N'; bkgd[86] = (byte)'%';
    File.WriteAllBytes(input, bkgd);
    inspected = RepairEngine.Execute(request(input)); True(inspected.Verified);
    Equal(320, inspected.Width); Equal(212, inspected.Height);
    // Inserts a 9-byte box (size 9, type irot, angle byte 1) at offset 913 and a byte 7 after the
    // next 21 bytes, so the file grows by 10.
    byte[] rotated = original.Take(913).Concat(new byte[] { 0, 0, 0, 9, (byte)'i', (byte)'r', (byte)'o', (byte)'t', 1 })
     .Concat(original.Skip(913).Take(21)).Concat(new byte[] { 7 }).Concat(original.Skip(934)).ToArray();
    // set writes value as a 32-bit big-endian number at offset.
    Action<int, uint> set = (offset, value) => { for (int i = 0; i < 4; i++) rotated[offset + i] = (byte)(value >> (24 - i * 8)); };
    set(28, 931); set(355, 604); set(363, 559); set(922, 37); rotated[940] = 3;
    // Each of these four big-endian values is raised by 10, the number of inserted bytes.
    foreach (int field in new[] { 107, 125, 143, 161 })
    {
     uint value = ((uint)original[field] << 24) | ((uint)original[field + 1] << 16) | ((uint)original[field + 2] << 8) | original[field + 3];
     set(field, value + 10);
    }
    File.WriteAllBytes(input, rotated); inspected = RepairEngine.Execute(request(input));
    if (!inspected.Verified) throw new Exception(inspected.Message);
    // Width and height come back swapped by the rotation.
    Equal(854, inspected.Width); Equal(1280, inspected.Height);
    string transformed = HeifRepair.Preview(input, Path.Combine(root, "heif-rotate-preview"), tools, System.Threading.CancellationToken.None);
    using (var before = new Bitmap(preview)) using (var after = new Bitmap(transformed))
    {
     // The unrotated preview is turned 270 degrees clockwise, and its pixel at (10, 20) must match
     // the transformed preview.
     before.RotateFlip(RotateFlipType.Rotate270FlipNone);
     Equal(before.GetPixel(10, 20), after.GetPixel(10, 20));
    }
    // Bytes 917 to 920 are the type of the inserted box, so irot becomes clap, which must be
    // reported as unsupported.
    rotated[917] = (byte)'c'; rotated[918] = (byte)'l'; rotated[919] = (byte)'a'; rotated[920] = (byte)'p';
    File.WriteAllBytes(input, rotated);
    Equal(RecoveryState.Unsupported, RepairEngine.Execute(request(input)).State);
   });
  }
  static RepairResult[] MakeReportCases(string directory)
  {
   Directory.CreateDirectory(directory);
   string private1 = Path.Combine(directory, "private-photo.jpg");
   string private2 = Path.Combine(directory, "private-video.mp4");
   // A 160x100 blue image with an orange-red ellipse, saved as JPEG.
   using (var bitmap = new Bitmap(160, 100)) { using (var graphics = Graphics.FromImage(bitmap)) { graphics.Clear(Color.CornflowerBlue); graphics.FillEllipse(Brushes.OrangeRed, 40, 10, 60, 60); } bitmap.Save(private1, ImageFormat.Jpeg); }
   byte[] photo = File.ReadAllBytes(private1);
   // Dropping the last two bytes gives the trial run a damaged file.
   File.WriteAllBytes(private1, photo.Take(photo.Length - 2).ToArray());
   var tools = TestTools();
   var images = RepairEngine.Execute(new RepairRequest { InputPath = private1, OutputDirectory = Path.Combine(directory, "results"), Operation = "trial", Tools = tools });
   // ffmpeg must exit with 0 after generating 2 seconds of 160x96 test video at 8 frames per
   // second with a 440 Hz tone, encoded as mpeg4 and aac.
   Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=160x96:rate=8", "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=44100", "-t", "2", "-c:v", "mpeg4", "-c:a", "aac", private2 }, 20).ExitCode);
   var repaired = RepairEngine.Execute(new RepairRequest { InputPath = private2, OutputDirectory = Path.Combine(directory, "results"), ForceRepair = true, Tools = tools });
   var samples = RepairEngine.Execute(new RepairRequest { InputPath = private2, OutputDirectory = Path.Combine(directory, "results"), Operation = "timeline", Tools = tools });
   // The timeline from a separate timeline run is copied onto the repaired result, so the saved
   // report carries both.
   repaired.Timeline = samples.Timeline;
   var results = new[] { images, repaired };
   // Both results are written to results.json and also returned to the caller.
   AtomicJson.Save(Path.Combine(directory, "results.json"), results);
   return results;
  }
 }
}
