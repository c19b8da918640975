/*
 * Exercises the sample library store and the TIFF page repair path through tests, each passed to
 * Test as a name and a body and checked with Equal, True, Throws and Single. The library tests
 * drive one or more SampleLibraryStore instances over directories under root, covering save,
 * merge, execute, history comparison and anonymous reports. They also cover a cancelled
 * SampleRegression.Run that uses the test assembly as its worker. TiffPageBytes builds small
 * multi-page TIFF images in memory: classic or BigTIFF, either byte order, strips or tiles,
 * optionally with a broken middle page, each page being 2x2 pixels of pure red, green or blue. The
 * TIFF tests write these images, byte-patched copies or an FFmpeg-made file under root and run
 * RepairEngine.Execute with diagnose or tiff-pages requests that share one tool set. They then
 * check states, verified frames, exported pixel colours and that the source files stay unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using Fixer.Core;
using Microsoft.Win32.SafeHandles;
namespace Fixer.Tests
{
    internal static partial class Program
    {
        /// <summary>
        /// Registers five sample library tests; each works in its own directory under root or
        /// purely on in-memory runs.
        /// </summary>
        private static void RunSampleLibraryTests()
        {
            Test("sample library saves atomically, keeps backup, detects concurrent changes and rejects corrupt input", () =>
            {
                var directory = Path.Combine(root, "sample-store");
                var first = new SampleLibraryStore(directory);
                var manifest = first.Load();
                var item = MakeLibraryCase("case-store");
                manifest.Cases.Add(item);
                first.Save(manifest);
                // A second store over the same directory loads before the first saves again, so
                // its copy becomes stale and models a concurrent writer.
                var second = new SampleLibraryStore(directory);
                var stale = second.Load();
                manifest.Cases[0].Notes = "changed";
                first.Save(manifest);
                // The backup written by the second save must hold the note as it stood before the
                // change.
                Equal("private customer note",
                    SampleLibraryStore.ReadManifest(first.LibraryPath + ".bak")
                        .Cases[0].Notes);
                // Saving the stale manifest must fail with IOException instead of overwriting the
                // newer content, which the next check confirms is still on disk.
                Throws<IOException>(() => second.Save(stale));
                Equal("changed", first.Load().Cases[0].Notes);
                // Hashes the library file so the rejected save below can be shown not to touch it.
                var hash = SampleRegression.Hash(first.LibraryPath);
                // A path-like id must fail validation before anything is written.
                manifest.Cases[0].Id = "../escape";
                Throws<ArgumentException>(() => first.Save(manifest));
                Equal(hash, SampleRegression.Hash(first.LibraryPath));
                // Corrupt JSON must make Load throw, leave the corrupt bytes in place and keep the
                // backup, rather than replace the file.
                File.WriteAllText(first.LibraryPath, "{broken");
                Throws<ArgumentException>(() => first.Load());
                Equal("{broken", File.ReadAllText(first.LibraryPath));
                True(File.Exists(first.LibraryPath + ".bak"));
            });
            Test("sample import assigns anonymous ids and preserves source distinctions and manual expectations", () =>
            {
                var store = new SampleLibraryStore(Path.Combine(root, "import-store"));
                var current = store.Load();
                var incoming = new SampleManifest();
                // The source name given to this case must not survive into the merged id.
                var item = MakeLibraryCase("customerName");
                incoming.Cases.Add(item);
                // An unknown origin and an empty expectation list must pass through the merge
                // unchanged.
                item.Origin = "unknown";
                item.ExpectedStates = new string[0];
                // Merging the same incoming manifest twice must add two cases with different
                // generated ids, none containing the source name, so a repeated import never
                // collides with the earlier one.
                var merged = store.Merge(current, incoming);
                merged = store.Merge(merged, incoming);
                Equal(2, merged.Cases.Count);
                True(merged.Cases[0].Id != merged.Cases[1].Id);
                True(merged.Cases.All(c => c.Id.StartsWith("case-")
                    && !c.Id.Contains("customerName")));
                Equal("unknown", merged.Cases[0].Origin);
                Equal(0, merged.Cases[0].ExpectedStates.Length);
                // The merged manifest must round-trip through Save and Load with both cases.
                store.Save(merged);
                Equal(2, store.Load().Cases.Count);
                var invalid = new SampleManifest();
                invalid.Cases.Add(MakeLibraryCase("invalid-case"));
                // A relative reference path must be rejected.
                invalid.Cases[0].ReferencePath = "relative.png";
                Throws<ArgumentException>(() => store.Merge(current, invalid));
                // Clears the reference path so the next rejection is aimed at the input path,
                // which now ends in a colon-separated stream name.
                invalid.Cases[0].ReferencePath = "";
                invalid.Cases[0].InputPath += ":stream";
                Throws<ArgumentException>(() => store.Merge(current, invalid));
            });
            Test("sample workbench runs isolated repairs, records hashes and observations, preserves originals and reloads history", () =>
            {
                var store = new SampleLibraryStore(Path.Combine(root, "run-store"));
                var manifest = store.Load();
                var item = MakeLibraryCase("case-run");
                // Hashes both originals before the runs so they can be compared afterwards.
                var inputHash = SampleRegression.Hash(item.InputPath);
                var referenceHash = SampleRegression.Hash(item.ReferencePath);
                manifest.Cases.Add(item);
                store.Save(manifest);
                // Runs the saved manifest through the default worker into library-results; the
                // single case must pass, complete and leave its originals unchanged, recording the
                // reference hash.
                var run = store.Execute(manifest,
                    Path.Combine(root, "library-results"),
                    SampleRegression.DefaultWorker(), CancellationToken.None);
                var pass = Single(run.Cases);
                True(pass.Passed && pass.Completed && pass.OriginalsUnchanged);
                Equal(referenceHash, pass.ReferenceSha256);
                // Clearing the expectations and origin makes the same case run with no defined
                // expectation, which must not count as a pass.
                item.ExpectedStates = new string[0];
                item.Origin = "unknown";
                store.Save(manifest);
                var unknown = store.Execute(manifest,
                    Path.Combine(root, "library-results"),
                    SampleRegression.DefaultWorker(), CancellationToken.None);
                True(!Single(unknown.Cases).Passed);
                True(!Single(unknown.Cases).ExpectationDefined);
                True(Single(unknown.Cases).OriginalsUnchanged);
                // The expectation differs between the two runs, so Compare must give the label for
                // changed conditions rather than a regression.
                Equal("条件变化", Single(SampleLibraryStore.Compare(run, unknown)).Change);
                // Each Execute call recorded one run in history.
                Equal(2, store.History().Count);
                // The first run is already in history, so saving it again must fail with
                // IOException.
                Throws<IOException>(() => store.SaveRun(run));
                Equal(inputHash, SampleRegression.Hash(item.InputPath));
                Equal(referenceHash, SampleRegression.Hash(item.ReferencePath));
                // The anonymous report must omit the root path, the word private and the case id,
                // yet still contain the text synthetic.
                var report = Json.Serialize(
                    SampleLibraryStore.AnonymousReport(run));
                True(!report.Contains(root) && !report.Contains("private")
                    && !report.Contains(item.Id));
                True(report.Contains("synthetic"));
                // Copies the run through JSON, renames its case id to a private-looking one and
                // plants private text in the error, damage and state fields; none of it may appear
                // in the report.
                var sensitive = Json.Deserialize<SampleRun>(
                    Json.Serialize(run).Replace("case-run", "private-customer"));
                sensitive.Cases[0].Error = root + "/private-note";
                sensitive.Cases[0].Damage = "private-body";
                sensitive.Cases[0].State = "private-state";
                report = Json.Serialize(
                    SampleLibraryStore.AnonymousReport(sensitive));
                True(!report.Contains("private") && !report.Contains(root));
            });
            Test("history compares only equal inputs references and expectations and flags actual regression", () =>
            {
                // One completed, passed, verified case with fixed 64-character hashes for source,
                // reference and expectation fingerprint.
                var previous = new SampleRun();
                previous.Cases.Add(new CaseEvidence {
                    Id = "a", Completed = true, ExpectationDefined = true,
                    Passed = true, OriginalsUnchanged = true,
                    SourceSha256 = new string('a', 64),
                    ReferenceSha256 = new string('b', 64),
                    ExpectationFingerprint = new string('c', 64),
                    State = RecoveryState.RecoveredReadable.ToString(),
                    Verified = true
                });
                // A JSON round trip yields independent objects, so editing current leaves previous
                // untouched.
                var current = Json.Deserialize<SampleRun>(
                    Json.Serialize(previous));
                // Same source, reference and expectation hashes but a new run id, a different
                // engine hash and a failed, unverified outcome: Compare must give the regression
                // label and flag the engine change.
                current.Id = Guid.NewGuid().ToString("N");
                current.EngineSha256 = "different";
                current.Cases[0].Passed = false;
                current.Cases[0].State = "Failed";
                current.Cases[0].Verified = false;
                var changed = Single(SampleLibraryStore.Compare(
                    previous, current));
                Equal("预期退步", changed.Change);
                True(changed.EngineChanged);
                // A different reference hash takes precedence over the failure and turns the label
                // into the changed-conditions one.
                current.Cases[0].ReferenceSha256 = new string('d', 64);
                Equal("条件变化", Single(SampleLibraryStore.Compare(
                    previous, current)).Change);
                // With the reference restored, an incomplete case gives the not-completed label
                // instead.
                current.Cases[0].ReferenceSha256 = new string('b', 64);
                current.Cases[0].Completed = false;
                Equal("未完成校验", Single(SampleLibraryStore.Compare(
                    previous, current)).Change);
                // A cancelled run with no cases still yields one entry for the previous case,
                // labelled as not run this round.
                current.Cases.Clear();
                current.Cancelled = true;
                Equal("本轮未执行", Single(SampleLibraryStore.Compare(
                    previous, current)).Change);
            });
            Test("cancelled sample run stops owned worker, protects open originals, and cleans request workspaces", () =>
            {
                var item = MakeLibraryCase("case-cancel");
                var manifest = new SampleManifest();
                manifest.Cases.Add(item);
                var inputHash = SampleRegression.Hash(item.InputPath);
                var referenceHash = SampleRegression.Hash(item.ReferencePath);
                var output = Path.Combine(root, "cancelled-regression");
                using (var cancellation = new CancellationTokenSource())
                {
                    // Runs the regression on a pool thread with the test assembly as the worker
                    // executable, so this thread can observe and cancel it.
                    var task = Task.Run(() => SampleRegression.Run(manifest,
                        output, typeof(Program).Assembly.Location,
                        cancellation.Token));
                    try
                    {
                        // Waits up to five seconds for the marker file the worker writes into the
                        // case's output folder once it has started.
                        True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(
                            output, item.Id, "sample-worker-entered.txt")), 5000));
                        // While the worker runs, the originals must refuse writes. The write opens
                        // without truncating: Mono truncates before it checks the sharing.
                        Throws<IOException>(() => File.Open(
                            item.InputPath, FileMode.Open, FileAccess.Write).Dispose());
                        Throws<IOException>(() => File.Open(
                            item.ReferencePath, FileMode.Open, FileAccess.Write).Dispose());
                    }
                    finally { cancellation.Cancel(); }
                    // Cancelling in finally stops the worker even when an assertion above throws;
                    // the run must then finish within six seconds.
                    True(task.Wait(6000));
                    // The single case must end as Cancelled and not passed, both originals must
                    // hash as before, and no request.json may remain anywhere under the output.
                    Equal("Cancelled", Single(task.Result).State);
                    True(!Single(task.Result).Passed);
                    Equal(inputHash, SampleRegression.Hash(item.InputPath));
                    Equal(referenceHash, SampleRegression.Hash(item.ReferencePath));
                    True(!Directory.EnumerateFiles(output,
                        "request.json", SearchOption.AllDirectories).Any());
                }
            });
        }
        /// <summary>
        /// Builds count pages of an uncompressed 2x2 RGB image at 8 bits per sample: header, then
        /// all IFDs back to back, then shared data, then one pixel slot per page. big selects
        /// BigTIFF, little the II byte order, brokenMiddle moves page 1's data offset past the file
        /// end, and tiles stores each page as one 16x16 tile.
        /// </summary>
        private static byte[] TiffPageBytes(bool big = false, bool little = true,
            bool brokenMiddle = false, bool tiles = false, int count = 3)
        {
            // Classic TIFF uses 12-byte entries, a 2-byte entry count and a 4-byte next offset
            // after an 8-byte header; BigTIFF uses 20, 8 and 8 after a 16-byte header.
            var entrySize = big ? 20 : 12;
            var countSize = big ? 8 : 2;
            var nextSize = big ? 8 : 4;
            var firstIfd = big ? 16 : 8;
            var valueCount = tiles ? 11 : 10;
            // For three strip pages, classic gives 2 + 10*12 + 4 = 126 bytes per IFD and a first
            // payload at 8 + 3*126 = 386; BigTIFF gives 8 + 10*20 + 8 = 216 and 16 + 3*216 = 664.
            var ifdSize = countSize + valueCount * entrySize + nextSize;
            var firstPayload = firstIfd + ifdSize * count;
            // Classic needs 6 extra bytes for the three BitsPerSample shorts, which do not fit its
            // 4-byte value field, so three classic strip pages give size 392 and a total length of
            // 392 + 3*16 = 440.
            var size = firstPayload + (big ? 0 : 6);
            // A strip holds 2*2*3 = 12 bytes in a 16-byte slot; a 16x16 tile holds 16*16*3 = 768.
            var pixelBytes = tiles ? 768 : 16;
            var bytes = new byte[size + count * pixelBytes];
            // II (0x49) marks little-endian, MM (0x4d) big-endian.
            bytes[0] = bytes[1] = (byte)(little ? 0x49 : 0x4d);
            // Writes the low byteCount bytes of value in the chosen order: put(2, 2, 42) stores
            // 42, 0 when little and 0, 42 when big.
            Action<int, int, ulong> put = (position, byteCount, value) =>
            {
                for (var index = 0; index < byteCount; index++)
                    bytes[position + (little ? index
                        : byteCount - 1 - index)] = (byte)(value >> (8 * index));
            };
            // The version is 42 for classic and 43 for BigTIFF; BigTIFF then stores offset size 8
            // and a 64-bit first IFD offset.
            put(2, 2, big ? 43ul : 42ul);
            if (big) { put(4, 2, 8); put(8, 8, (ulong)firstIfd); }
            else put(4, 4, (ulong)firstIfd);
            // Writes the 8, 8, 8 BitsPerSample array once at the first payload; every classic
            // page's entry points at this shared copy.
            if (!big) for (var stripIndex = 0; stripIndex < 3; stripIndex++)
                    put(firstPayload + stripIndex * 2, 2, 8);
            for (var page = 0; page < count; page++)
            {
                var ifd = firstIfd + page * ifdSize;
                put(ifd, countSize, (ulong)valueCount);
                // Both tag lists are in ascending order: width, length, bits per sample,
                // compression, photometric, then strip offsets, samples, rows per strip, strip
                // counts and planar layout, or samples, planar layout and the four tile tags.
                var tags = tiles ? new[] { 256, 257, 258, 259, 262, 277,
                    284, 322, 323, 324, 325 } : new[] {
                    256, 257, 258, 259, 262, 273, 277, 278, 279, 284 };
                for (var index = 0; index < tags.Length; index++)
                {
                    var tag = tags[index];
                    var entry = ifd + countSize + index * entrySize;
                    // Bits per sample, compression, photometric, samples per pixel and planar
                    // configuration are SHORT (type 3), the others LONG (type 4); only
                    // BitsPerSample has count 3.
                    var type = new[] { 258, 259, 262, 277, 284 }.Contains(tag)
                        ? 3 : 4;
                    put(entry, 2, (ulong)tag); put(entry + 2, 2, (ulong)type);
                    put(entry + 4, big ? 8 : 4, tag == 258 ? 3u : 1u);
                    // The value field starts 8 bytes into a classic entry and 12 into a BigTIFF
                    // one.
                    var location = entry + (big ? 12 : 8);
                    // BigTIFF keeps the three BitsPerSample shorts inline in its 8-byte field;
                    // classic stores the offset of the shared array instead.
                    if (tag == 258 && big) for (var bitsIndex = 0;
                        bitsIndex < 3; bitsIndex++) put(location + bitsIndex * 2,
                            2, 8);
                    else if (tag == 258) put(location, 4, (ulong)firstPayload);
                    else
                    {
                        // Width, length and rows per strip are 2, tiles 16x16, compression and
                        // planar layout 1, samples 3, photometric 2 (RGB), byte counts 12 or 768;
                        // offset tags point at this page's slot, e.g. classic strip page 1 at 392
                        // + 16 = 408.
                        var value = tag == 322 || tag == 323 ? 16u
                            : tag == 256 || tag == 257 || tag == 278 ? 2u
                            : tag == 259 || tag == 284 ? 1u
                            : tag == 279 || tag == 325
                                ? (tiles ? 768u : 12u)
                            : tag == 277 ? 3u : tag == 262 ? 2u
                                : (uint)(size + page * pixelBytes);
                        // With brokenMiddle, page 1's data offset lands 100 bytes past the end of
                        // the file while pages 0 and 2 stay intact.
                        if ((tag == 273 || tag == 324) && page == 1
                            && brokenMiddle) value = (uint)bytes.Length + 100;
                        // SHORT values fill the first 2 bytes of the field, LONG values 4.
                        put(location, type == 3 ? 2 : 4, value);
                    }
                }
                // Links each IFD to the next; the last page gets 0, which ends the chain.
                put(ifd + countSize + valueCount * entrySize, nextSize,
                    (ulong)(page + 1 == count ? 0
                        : firstIfd + (page + 1) * ifdSize));
                // Sets one channel of each of the 4 pixels (256 when tiled) to 255, chosen by page
                // % 3: page 0 red, 1 green, 2 blue; the other bytes stay 0.
                for (var offset = 0; offset < (tiles ? 256 : 4); offset++)
                    bytes[size + page * pixelBytes + offset * 3
                        + page % 3] = 255;
            }
            return bytes;
        }
        /// <summary>
        /// Writes four little-endian three-page files: classic, BigTIFF, broken middle page and
        /// tiled.
        /// </summary>
        private static void MakeTiffCases(string directory)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(Path.Combine(directory, "pages.tif"),
                TiffPageBytes());
            File.WriteAllBytes(Path.Combine(directory, "pages-big.tif"),
                TiffPageBytes(true));
            File.WriteAllBytes(Path.Combine(directory, "middle-bad.tif"),
                TiffPageBytes(false, true, true));
            File.WriteAllBytes(Path.Combine(directory, "tiles.tif"),
                TiffPageBytes(false, true, false, true));
        }
        private static void RunTiffPagesTests()
        {
            // Every request shares one tool set; requestFor attaches it to a request built for the
            // given file.
            var tools = TestTools();
            Func<string, RepairRequest> requestFor = file =>
            {
                var request = Request(file);
                request.Tools = tools;
                return request;
            };
            Test("classic and BigTIFF both byte orders verify every independent page", () =>
            {
                // Covers all four combinations of classic or BigTIFF with little or big byte
                // order.
                foreach (var big in new[] { false, true })
                foreach (var little in new[] { false, true })
                {
                    var file = Path.Combine(root,
                        "pages-" + big + little + ".tif");
                    File.WriteAllBytes(file, TiffPageBytes(big, little));
                    var before = Hash(file);
                    var request = requestFor(file);
                    // Diagnose must report Healthy with three verified frames and write no output;
                    // a failure message carries the layout flags and the sequence for inspection.
                    request.Operation = "diagnose";
                    var result = RepairEngine.Execute(request);
                    if (result.State != RecoveryState.Healthy)
                        throw new Exception("TIFF case big=" + big
                            + " little=" + little + " " + result.Message + " "
                            + Json.Serialize(result.Sequence));
                    Equal(3, result.Sequence.Frames.Count(frame => frame.Verified));
                    Equal("", result.OutputPath);
                    // tiff-pages must export all three pages, each with its page's colour at pixel
                    // (1,1), and leave the source hash unchanged.
                    request.Operation = "tiff-pages";
                    result = RepairEngine.Execute(request);
                    Equal(3, result.Exports.Count);
                    foreach (var frame in result.Sequence.Frames)
                        using (var bitmap = new Bitmap(frame.Path))
                        {
                            var expected = frame.Index == 0 ? Color.Red
                                : frame.Index == 1 ? Color.Lime : Color.Blue;
                            Equal(expected.ToArgb(), bitmap.GetPixel(1, 1).ToArgb());
                        }
                    Equal(before, Hash(file));
                }
            });
            Test("damaged middle page never blocks a later independent page or selected export", () =>
            {
                var file = Path.Combine(root, "middle-bad.tif");
                // Page 1's data offset points past the end of the file.
                File.WriteAllBytes(file, TiffPageBytes(false, true, true));
                var request = requestFor(file);
                request.Operation = "tiff-pages";
                // Exporting every page must give a partial result with two exports, page 1
                // unverified and page 2 still verified.
                var result = RepairEngine.Execute(request);
                Equal(RecoveryState.Partial, result.State);
                Equal(2, result.Exports.Count);
                True(!result.Sequence.Frames[1].Verified);
                True(result.Sequence.Frames[2].Verified);
                // Selecting page 2 alone exports that blue page.
                request.ImageIndex = 2;
                result = RepairEngine.Execute(request);
                Equal(1, result.Exports.Count);
                using (var bitmap = new Bitmap(result.OutputPath))
                    Equal(Color.Blue.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
                // Selecting the damaged page yields no verified result and an empty output path.
                request.ImageIndex = 1;
                result = RepairEngine.Execute(request);
                True(!result.Verified);
                Equal("", result.OutputPath);
            });
            Test("TIFF cycles out of bounds and metadata limits remain explicit", () =>
            {
                var file = Path.Combine(root, "cycle-big.tif");
                // BigTIFF IFDs are 216 bytes from offset 16, so 16 + 2*216 + 8 + 20*10 = 656 is
                // the last page's next-IFD field; writing 16 there loops back to the first IFD.
                var bytes = TiffPageBytes(true);
                BitConverter.GetBytes(16ul).CopyTo(bytes, 16 + 216 * 2 + 8 + 20 * 10);
                File.WriteAllBytes(file, bytes);
                var request = requestFor(file);
                request.Operation = "diagnose";
                // The cycle must leave the container incomplete, keep the three pages found and
                // declare no frame count, with diagnose writing no output.
                var result = RepairEngine.Execute(request);
                True(!result.Sequence.ContainerComplete);
                Equal(3, result.Sequence.Frames.Count);
                Equal(0, result.Sequence.DeclaredFrames);
                Equal("", result.OutputPath);
                bytes = TiffPageBytes(true);
                // A first IFD offset of ulong.MaxValue lies far outside the file, so nothing may
                // verify.
                BitConverter.GetBytes(ulong.MaxValue).CopyTo(bytes, 8);
                File.WriteAllBytes(file, bytes);
                result = RepairEngine.Execute(request);
                True(!result.Verified);
                Equal("", result.OutputPath);
                bytes = TiffPageBytes(true);
                // Sets the first IFD's 8-byte entry count to 2049, which the engine must report as
                // limited rather than verify.
                BitConverter.GetBytes(2049ul).CopyTo(bytes, 16);
                File.WriteAllBytes(file, bytes);
                result = RepairEngine.Execute(request);
                True(!result.Verified);
                True(result.Sequence.Limited);
            });
            Test("BigTIFF streams a payload beyond four gigabytes without reading the whole file", () =>
            {
                var file = Path.Combine(root, "large-sparse.tif");
                // A single BigTIFF page, its IFD at 16 after the 16-byte header.
                var bytes = TiffPageBytes(true, true, false, false, 1);
                // 2^32 + 4096 = 4294971392, just past four gibibytes.
                var payload = 4294971392ul;
                var firstIfd = 16;
                var secondSize = 20;
                // Entry index 5 is StripOffsets: 16 + 8 + 5*20 = 124.
                var position = firstIfd + 8 + 5 * secondSize;
                // The value field at +12 gets the 64-bit payload offset, and the type at +2
                // becomes 16, the BigTIFF 8-byte LONG8 type.
                BitConverter.GetBytes(payload).CopyTo(bytes, position + 12);
                BitConverter.GetBytes((ushort)16).CopyTo(bytes, position + 2);
                // CreateNew refuses an existing file and FileShare.None keeps other openers out
                // while the file is built.
                using (var stream = new FileStream(file, FileMode.CreateNew,
                    FileAccess.ReadWrite, FileShare.None))
                {
                    uint returned;
                    // This control call must succeed before anything is written. Otherwise the
                    // test stops, instead of writing past four gigabytes into a file that is not
                    // sparse.
                    // Linux files are sparse already; kernel32 exists only on Windows.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT && !DeviceIoControl(stream.SafeFileHandle, 0x000900C4,
                        IntPtr.Zero, 0, IntPtr.Zero, 0, out returned,
                        IntPtr.Zero))
                        throw new IOException("稀疏测试文件初始化失败。");
                    // Writes only the 232-byte header and IFD, then seeks to the payload and
                    // writes four red pixels, leaving the gap unwritten.
                    stream.Write(bytes, 0, firstIfd + 8 + 20 * 10 + 8);
                    stream.Position = (long)payload;
                    stream.Write(new byte[] { 255, 0, 0, 255, 0, 0, 255, 0, 0,
                        255, 0, 0 }, 0, 12);
                }
                // Records length and write time so the repair can be shown not to modify the large
                // source.
                var before = new FileInfo(file);
                var beforeLength = before.Length;
                var beforeWriteTime = before.LastWriteTimeUtc;
                var request = requestFor(file);
                request.Operation = "tiff-pages";
                // The page must verify and export red, and the output must stay under 4096 bytes
                // instead of carrying the gap.
                var result = RepairEngine.Execute(request);
                True(result.Verified);
                Equal(1, result.Exports.Count);
                using (var bitmap = new Bitmap(result.OutputPath))
                    Equal(Color.Red.ToArgb(), bitmap.GetPixel(1, 1).ToArgb());
                before.Refresh();
                Equal(beforeLength, before.Length);
                Equal(beforeWriteTime, before.LastWriteTimeUtc);
                True(result.OutputBytes < 4096);
            });
            Test("TIFF tiled payloads and cancellation preserve verified earlier user files", () =>
            {
                var file = Path.Combine(root, "tiled.tif");
                // Three tiled pages, each one 16x16 tile of 768 bytes.
                File.WriteAllBytes(file, TiffPageBytes(false, true, false, true));
                var request = requestFor(file);
                request.Operation = "tiff-pages";
                var result = RepairEngine.Execute(request);
                if (!result.Verified)
                    throw new Exception("Tiled " + Json.Serialize(result.Sequence));
                Equal(3, result.Exports.Count);
                // A fresh output directory holding one existing user file receives the second run.
                var output = Path.Combine(root, "tiff-cancel");
                Directory.CreateDirectory(output);
                File.WriteAllText(Path.Combine(output, "prior.txt"), "keep");
                request.OutputDirectory = output;
                request.CancellationFile = Path.Combine(root, "tiff-cancel.flag");
                // The progress callback creates the cancellation flag when the image-publish stage
                // reports a message ending in 2, so cancellation arrives while pages are being
                // published.
                result = RepairEngine.Execute(request, update =>
                {
                    if (update.Stage == "image-publish"
                        && update.Message.EndsWith("2"))
                        File.WriteAllText(request.CancellationFile, "cancel");
                });
                // The run must end Cancelled with exactly one top-level file in the output
                // directory, the count it had before the run.
                Equal(RecoveryState.Cancelled, result.State);
                Equal(1, Directory.GetFiles(output).Length);
                // Removes the flag so it cannot cancel a later run that reuses the path.
                File.Delete(request.CancellationFile);
            });
            Test("TIFF valid resolution metadata is retained while damaged LZW payload is rejected", () =>
            {
                var file = Path.Combine(root, "lzw-metadata.tif");
                // Lets FFmpeg write a real LZW TIFF with its own resolution metadata, as Windows'
                // System.Drawing does by default; libgdiplus writes TIFF uncompressed.
                Equal(0, ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-f", "lavfi", "-i", "color=c=orangered:s=24x24,format=rgb24", "-frames:v", "1", "-compression_algo", "lzw", file }, 20).ExitCode);
                var request = requestFor(file);
                request.Operation = "tiff-pages";
                // The intact file must verify and export orange red at (10,10).
                var result = RepairEngine.Execute(request);
                True(result.Verified);
                using (var bitmap = new Bitmap(result.OutputPath))
                    Equal(Color.OrangeRed.ToArgb(), bitmap.GetPixel(10, 10).ToArgb());
                // Parses the classic header as little-endian: the first IFD offset is at 4, its
                // entry count at the IFD start, and 12-byte entries follow.
                var bytes = File.ReadAllBytes(file);
                var ifd = (int)BitConverter.ToUInt32(bytes, 4);
                var count = BitConverter.ToUInt16(bytes, ifd);
                var data = -1;
                for (var index = 0; index < count; index++)
                {
                    var entry = ifd + 2 + index * 12;
                    // StripOffsets (273) gives the first strip's offset in its value field at +8.
                    if (BitConverter.ToUInt16(bytes, entry) == 273)
                    {
                        data = (int)BitConverter.ToUInt32(bytes, entry + 8);
                        break;
                    }
                }
                True(data >= 0);
                // Zeroes up to 16 bytes from the strip start, never past the file end, which
                // damages the start of the LZW data.
                Array.Clear(bytes, data, Math.Min(16, bytes.Length - data));
                File.WriteAllBytes(file, bytes);
                // The damaged payload must be rejected with no output file.
                result = RepairEngine.Execute(request);
                True(!result.Verified);
                Equal("", result.OutputPath);
            });
        }
    }
}
