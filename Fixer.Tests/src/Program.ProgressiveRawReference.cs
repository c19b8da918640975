/*
 * Builds synthetic image fixtures in memory and runs RepairEngine.Execute against them to test
 * reference-based JPEG table recovery, DNG sensor assessment and export, extraction of embedded
 * JPEG previews from TIFF-based RAW files, and reference folder search. Each test writes its
 * inputs under the shared root directory, runs the engine with a RepairRequest, and checks
 * Verified, State and the output bytes. Most tests also check that the input file's hash is
 * unchanged. DngSensorBytes generates the RAW inputs, and each of its flags adds one defect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using Fixer.Core;
namespace Fixer.Tests
{
    internal static partial class Program
    {
        private static byte[] ProgressiveFixture()
        {
            // Fixed JPEG bytes, used both as the intact reference and as the starting point for
            // the damaged variants below.
            return Convert.FromBase64String("/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAUDBAQEAwUEBAQFBQUGBwwIBwcHBw8LCwkMEQ8SEhEPERETFhwXExQaFRERGCEYGh0dHx8fExciJCIeJBweHx7/2wBDAQUFBQcGBw4ICA4eFBEUHh4eHh4eHh4eHh4eHh4eHh4eHh4eHh4eHh4eHh4eHh4eHh4eHh4eHh4eHh4eHh4eHh7/wgARCAAYACADASIAAhEBAxEB/8QAFwABAQEBAAAAAAAAAAAAAAAABQAEB//EABcBAAMBAAAAAAAAAAAAAAAAAAMFBgf/2gAMAwEAAhADEAAAAeYIqolAUiqixqMKNKcqR30ap//EABcQAQEBAQAAAAAAAAAAAAAAAAMAAQL/2gAIAQEAAQUCMYxjGMYxjGMYxjGMYxsLOc//xAAYEQADAQEAAAAAAAAAAAAAAAAAAQQCA//aAAgBAwEBPwGS8kvJO2iLrptI/8QAGREAAwEBAQAAAAAAAAAAAAAAAAIDAQQx/9oACAECAQE/AZMSYmdN2hzvRfcw/8QAFxAAAwEAAAAAAAAAAAAAAAAAAAERMP/aAAgBAQAGPwLOs//EABYQAQEBAAAAAAAAAAAAAAAAAABhQf/aAAgBAQABPyGKKKKKKKKKKLID/9oADAMBAAIAAwAAABDHD3//xAAXEQADAQAAAAAAAAAAAAAAAAAAASEx/9oACAEDAQE/EMqZUlo6jP/EABgRAQEBAQEAAAAAAAAAAAAAAAERABAx/9oACAECAQE/EOA3SrqS+UN//8QAGxABAQEAAgMAAAAAAAAAAAAAADEBEcEhUWH/2gAIAQEAAT8QixYsWLHqixYsWPVxH4x887vrH//Z");
        }

        private static void RunProgressiveTests()
        {
            Test("progressive multiscans recover missing quantization and phase Huffman tables", delegate
            {
                byte[] fixture = ProgressiveFixture();
                string source = Path.Combine(root, "progressive-reference.jpg");
                string broken = Path.Combine(root, "progressive-broken.jpg");
                File.WriteAllBytes(source, fixture);
                // Every request in this test writes to the same output directory; only the input
                // path differs.
                Func<string, RepairRequest> make = delegate(string input)
                {
                    return new RepairRequest { InputPath = input, OutputDirectory = Path.Combine(root, "progressive-out"), Tools = TestTools() };
                };
                // The intact fixture must verify as Healthy without a reference before any damaged
                // variant is tested.
                RepairResult exact = RepairEngine.Execute(make(source), null);
                if (!exact.Verified) throw new Exception(exact.Message);
                Equal(RecoveryState.Healthy, exact.State);
                using (MemoryStream mutable = new MemoryStream())
                {
                    // 通过删除源码表改变合法文件的度量，生成需要参考图恢复的变体。
                    int index = 0;
                    while (index < fixture.Length)
                    {
                        // DQT (0xDB) and DHT (0xC4) segments are skipped whole: their two-byte
                        // big-endian length counts itself but not the marker, so a segment FF DB
                        // 00 43 skips 2 + 67 = 69 bytes. The index + 4 guard keeps the length read
                        // inside the array.
                        if (index + 4 < fixture.Length && fixture[index] == 0xFF && (fixture[index + 1] == 0xDB || fixture[index + 1] == 0xC4))
                        {
                            index += 2 + ((fixture[index + 2] << 8) | fixture[index + 3]);
                            continue;
                        }
                        mutable.WriteByte(fixture[index++]);
                    }
                    File.WriteAllBytes(broken, mutable.ToArray());
                }
                RepairRequest without = make(broken);
                // With its tables gone, the file cannot decode on its own, so the engine must ask
                // for a reference instead of guessing tables.
                Equal(RecoveryState.NeedsReference, RepairEngine.Execute(without, null).State);
                without.ReferencePath = source;
                string before = Hash(broken);
                RepairResult repaired = RepairEngine.Execute(without, null);
                if (!repaired.Verified) throw new Exception(repaired.Message);
                // Recovery using a reference is reported as Partial, not Healthy, even though
                // every pixel is then required to match.
                Equal(RecoveryState.Partial, repaired.State);
                // The damaged input must stay byte-identical; the repair writes only to the output
                // directory.
                Equal(before, Hash(broken));
                // Compares every pixel of the 32 by 24 area between the intact source and the
                // repaired output.
                using (Bitmap a = new Bitmap(source), b = new Bitmap(repaired.OutputPath))
                    for (int y = 0; y < 24; y += 1)
                        for (int x = 0; x < 32; x += 1) Equal(a.GetPixel(x, y), b.GetPixel(x, y));
                // Overwrites one byte at a fixed offset past the position FindJpegMarker returns
                // for the 0xC2 (progressive frame) marker. A reference whose frame header no
                // longer matches must not yield a verified repair.
                byte[] changed = (byte[])fixture.Clone();
                int frame = FindJpegMarker(changed, 0xC2);
                changed[frame + 8] = 0x21;
                string wrong = Path.Combine(root, "progressive-wrong.jpg");
                File.WriteAllBytes(wrong, changed);
                without.ReferencePath = wrong;
                True(!RepairEngine.Execute(without, null).Verified);
                // The same request is reused: the damaged file becomes the first half of the
                // fixture and the reference is cleared, so nothing can verify.
                File.WriteAllBytes(broken, fixture.Take(fixture.Length / 2).ToArray());
                without.ReferencePath = "";
                True(!RepairEngine.Execute(without, null).Verified);
            });
        }
        /// <summary>
        /// Writes a minimal little-endian TIFF (magic 42) or BigTIFF (magic 43) DNG with one
        /// 16-entry directory. It describes a 4x4, 16-bit, uncompressed CFA image (photometric
        /// 32803, RGGB pattern 0,1,1,2), and the 32-byte sensor strip follows the directory. Every
        /// tag value fits inside its entry. Classic layout: sensorOffset = 8 + 2 + 16*12 + 4 = 206,
        /// 238 bytes in total. BigTIFF: 16 + 8 + 16*20 + 8 = 352, 384 bytes in total.
        /// </summary>
        private static byte[] DngSensorBytes(bool big = false, bool brokenNext = false, bool missingCfa = false, int compression = 1)
        {
            int directoryOffset = big ? 16 : 8;
            int countSize = big ? 8 : 2;
            int entrySize = big ? 20 : 12;
            int offsetSize = big ? 8 : 4;
            int[] tags = { 256, 257, 258, 259, 262, 273, 277, 278, 279, 284, 33421, 33422, 50706, 50710, 50711, 50717 };
            int sensorOffset = directoryOffset + countSize + tags.Length * entrySize + offsetSize;
            byte[] bytes = new byte[sensorOffset + 32];
            bytes[0] = bytes[1] = (byte)'I';
            // Writes value as size little-endian bytes: byte i is value shifted right by 8*i.
            Action<int, int, ulong> put = delegate(int p, int size, ulong value) { for (int i = 0; i < size; i += 1) bytes[p + i] = (byte)(value >> (8 * i)); };
            put(2, 2, big ? 43UL : 42UL);
            // BigTIFF header: offset size 8 at byte 4, two zero bytes, then the 8-byte
            // first-directory offset at byte 8.
            if (big) { put(4, 2, 8); put(8, 8, (ulong)directoryOffset); }
            else put(4, 4, (ulong)directoryOffset);
            put(directoryOffset, countSize, (ulong)tags.Length);
            for (int i = 0; i < tags.Length; i += 1)
            {
                int tag = tags[i];
                int entry = directoryOffset + countSize + i * entrySize;
                // TIFF field types: 3 is SHORT, 1 is BYTE, 4 is LONG. Units is the value count for
                // multi-value tags such as the 2x2 CFA repeat dimensions and the four-byte DNG
                // version.
                int type = new[] { 258, 259, 262, 277, 284, 33421, 50711 }.Contains(tag) ? 3 : new[] { 33422, 50706, 50710 }.Contains(tag) ? 1 : 4;
                int units = tag == 33421 ? 2 : tag == 33422 ? 4 : tag == 50706 ? 4 : tag == 50710 ? 3 : 1;
                // With missingCfa, the CFA pattern entry keeps its type and data but gets tag id
                // 65000, so no CFAPattern tag is present.
                put(entry, 2, missingCfa && tag == 33422 ? 65000UL : (ulong)tag);
                put(entry + 2, 2, (ulong)type);
                put(entry + 4, big ? 8 : 4, (ulong)units);
                // The value field starts after the tag, type and count fields: 8 bytes into a
                // classic entry, 12 into a BigTIFF one.
                int valueOffset = entry + (big ? 12 : 8);
                if (tag == 33421) { put(valueOffset, 2, 2); put(valueOffset + 2, 2, 2); }
                else if (tag == 33422) new byte[] { 0, 1, 1, 2 }.CopyTo(bytes, valueOffset);
                else if (tag == 50706) new byte[] { 1, 4, 0, 0 }.CopyTo(bytes, valueOffset);
                else if (tag == 50710) new byte[] { 0, 1, 2 }.CopyTo(bytes, valueOffset);
                else put(valueOffset, type == 3 ? 2 : 4, tag == 256 || tag == 257 || tag == 278 ? 4UL : tag == 50717 ? 65535UL : tag == 279 ? 32UL : tag == 273 ? (ulong)sensorOffset : tag == 262 ? 32803UL : tag == 259 ? (ulong)compression : tag == 258 ? 16UL : 1UL);
            }
            // The next-directory offset is otherwise left zero; brokenNext points it 100 bytes
            // past the end of the file.
            if (brokenNext) put(directoryOffset + countSize + tags.Length * entrySize, offsetSize, (ulong)bytes.Length + 100);
            // Sixteen distinct samples, from 1000 up to 1000 + 15*257 = 4855, so an exact byte
            // comparison detects any reordering.
            for (int i = 0; i < 16; i += 1) put(sensorOffset + i * 2, 2, (ulong)(1000 + i * 257));
            return bytes;
        }
        private static void MakeRawCases(string directory)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(Path.Combine(directory, "sensor.dng"), DngSensorBytes());
            File.WriteAllBytes(Path.Combine(directory, "sensor-directory-bad.dng"), DngSensorBytes(brokenNext: true));
            File.WriteAllBytes(Path.Combine(directory, "sensor-big.dng"), DngSensorBytes(big: true));
            File.WriteAllBytes(Path.Combine(directory, "sensor-unknown.dng"), DngSensorBytes(missingCfa: true));
        }
        private static void RunRawAssessmentTests()
        {
            Test("classic and BigTIFF DNG known sensor samples export exact source bytes and descriptor", delegate
            {
                // Covers all four combinations of classic or BigTIFF and a valid or out-of-range
                // next-directory offset.
                foreach (bool big in new[] { false, true })
                    foreach (bool badNextOffset in new[] { false, true })
                    {
                        string file = Path.Combine(root, "sensor-" + big + badNextOffset + ".dng");
                        byte[] bytes = DngSensorBytes(big, badNextOffset);
                        File.WriteAllBytes(file, bytes);
                        string before = Hash(file);
                        RepairRequest request = Request(file);
                        request.Operation = "raw-assess";
                        RepairResult assessment = RepairEngine.Execute(request, null);
                        // Assessment alone never verifies or writes an output, yet it must report
                        // the one sensor region as exportable.
                        True(!assessment.Verified);
                        Equal("", assessment.OutputPath);
                        True(assessment.Assessment.Sensors.Single().CanExport);
                        // Only the bad next-directory offset marks the assessment as Limited; the
                        // sensor itself stays exportable.
                        Equal(badNextOffset, assessment.Assessment.Limited);
                        request.Operation = "raw-sensor";
                        RepairResult exported = RepairEngine.Execute(request, null);
                        True(exported.Verified);
                        Equal(RecoveryState.Partial, exported.State);
                        // The export must be exactly the last 32 bytes of the source, the sensor
                        // strip, with no conversion.
                        True(File.ReadAllBytes(exported.OutputPath).SequenceEqual(bytes.Skip(bytes.Length - 32)));
                        for (int i = 0; i < 16; i += 1) Equal((ushort)(1000 + i * 257), BitConverter.ToUInt16(File.ReadAllBytes(exported.OutputPath), i * 2));
                        Equal(before, Hash(file));
                        True(File.Exists(exported.Exports.Single().Path));
                        Equal("source-sensor-byte-ranges-and-sha256", exported.Details.VerificationScope);
                        // The serialized report must not contain the source or output paths.
                        string json = Json.Serialize(RecoveryReports.Create(new[] { exported }));
                        True(!json.Contains(file));
                        True(!json.Contains(exported.OutputPath));
                        Equal(FileIntegrity.Hash(exported.OutputPath, CancellationToken.None).Sha256, exported.Assessment.Sensors.Single().Sha256);
                    }
            });
            Test("DNG native decoder confirms known Bayer samples independently", delegate
            {
                string file = Path.Combine(root, "native-sensor.dng");
                string output = Path.Combine(root, "native-sensor.rawdata");
                byte[] bytes = DngSensorBytes();
                File.WriteAllBytes(file, bytes);
                // Uses ffmpeg as a decoder independent of the engine: decoding the first frame as
                // raw bayer_rggb16le must reproduce the sensor strip byte for byte.
                ProcessResult decoded = ProcessRunner.Run(TestTools().FfmpegPath, new[] { "-v", "error", "-err_detect", "crccheck+bitstream+buffer", "-i", file, "-frames:v", "1", "-c:v", "rawvideo", "-pix_fmt", "bayer_rggb16le", "-f", "rawvideo", output }, 20, CancellationToken.None, "", "");
                Equal(0, decoded.ExitCode);
                True(File.ReadAllBytes(output).SequenceEqual(bytes.Skip(bytes.Length - 32)));
            });
            Test("RAW missing CFA compressed coding and incomplete sensor ranges never export success", delegate
            {
                // Three inputs: no CFA pattern tag, compression 5 instead of 1, and a file cut 5
                // bytes short so the 32-byte strip is incomplete. None may export.
                foreach (byte[] bytes in new[] { DngSensorBytes(missingCfa: true), DngSensorBytes(compression: 5), DngSensorBytes().Take(DngSensorBytes().Length - 5).ToArray() })
                {
                    string file = Path.Combine(root, "not-exportable.dng"); File.WriteAllBytes(file, bytes);
                    RepairRequest request = Request(file); request.Operation = "raw-sensor"; RepairResult result = RepairEngine.Execute(request, null);
                    True(!result.Verified); Equal("", result.OutputPath); True(!result.Assessment.Sensors.Any(delegate(RawSensorRegion sensor) { return sensor.CanExport; }));
                }
            });
            Test("RAW source sensor cancellation after publication rolls back only current outputs", delegate
            {
                string file = Path.Combine(root, "cancel-sensor.dng"); string output = Path.Combine(root, "raw-cancel"); File.WriteAllBytes(file, DngSensorBytes()); Directory.CreateDirectory(output); File.WriteAllText(Path.Combine(output, "prior.txt"), "keep");
                RepairRequest request = Request(file); request.Operation = "raw-sensor"; request.OutputDirectory = output; request.CancellationFile = Path.Combine(root, "raw.flag");
                // The progress callback creates the cancellation file when progress reaches 85.
                // The run must end Cancelled, and prior.txt must be the only file left in the
                // output directory.
                RepairResult result = RepairEngine.Execute(request, delegate(RepairProgress update) { if (update.Percent == 85) File.WriteAllText(request.CancellationFile, "cancel"); });
                Equal(RecoveryState.Cancelled, result.State); Equal(1, Directory.GetFiles(output).Length); File.Delete(request.CancellationFile);
            });
        }
        private static void RunRawTests()
        {
            Test("TIFF based RAW extracts exact JPEG and diagnosis never exports sensor restoration", delegate
            {
                byte[] jpeg;
                // Builds a real 48x32 JPEG with GDI+ to embed as the RAW preview.
                using (MemoryStream stream = new MemoryStream()) { using (Bitmap bitmap = new Bitmap(48, 32)) bitmap.Save(stream, ImageFormat.Jpeg); jpeg = stream.ToArray(); }
                foreach (string extension in new[] { ".cr2", ".nef", ".arw", ".dng" })
                {
                    string file = Path.Combine(root, "synthetic-preview" + extension); File.WriteAllBytes(file, PreviewTiff(jpeg)); string before = Hash(file);
                    RepairRequest diagnose = new RepairRequest { InputPath = file, OutputDirectory = Path.Combine(root, "raw-out"), Tools = TestTools(), Operation = "diagnose" };
                    // Diagnosis verifies as Partial but writes no output.
                    RepairResult assessment = RepairEngine.Execute(diagnose, null); True(assessment.Verified); Equal(RecoveryState.Partial, assessment.State); Equal("", assessment.OutputPath);
                    diagnose.Operation = "repair"; RepairResult result = RepairEngine.Execute(diagnose, null);
                    // Repair must return the embedded preview byte for byte, leave the source
                    // untouched, and mention the sensor in its message.
                    True(result.Verified); True(jpeg.SequenceEqual(File.ReadAllBytes(result.OutputPath))); Equal(before, Hash(file)); True(result.Message.Contains("传感器"));
                }
                // Overwrites four bytes at offset 18 of the preview TIFF with all ones; the repair
                // of that file must then fail to verify.
                string bad = Path.Combine(root, "bad-raw.nef"); byte[] bytes = PreviewTiff(jpeg); BitConverter.GetBytes((uint)0xffffffff).CopyTo(bytes, 18); File.WriteAllBytes(bad, bytes);
                True(!RepairEngine.Execute(new RepairRequest { InputPath = bad, OutputDirectory = root, Tools = TestTools() }, null).Verified);
                byte[] other; using (MemoryStream stream = new MemoryStream()) { using (Bitmap bitmap = new Bitmap(16, 12)) bitmap.Save(stream, ImageFormat.Jpeg); other = stream.ToArray(); }
                // Offset 34 receives duplicate.Length, which is where the second directory written
                // below begins.
                byte[] duplicate = PreviewTiff(other); BitConverter.GetBytes((uint)duplicate.Length).CopyTo(duplicate, 34);
                using (MemoryStream stream = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(duplicate); writer.Write((ushort)2);
                    // 第二个 IFD 只引用新增字节，不重复生成同一预览的另一个身份。
                    writer.Write((ushort)0x201); writer.Write((ushort)4); writer.Write(1u); writer.Write((uint)(duplicate.Length + 30));
                    writer.Write((ushort)0x202); writer.Write((ushort)4); writer.Write(1u); writer.Write((uint)jpeg.Length); writer.Write(0u);
                    writer.Write(jpeg); File.WriteAllBytes(bad, stream.ToArray());
                }
                RepairResult ambiguous = RepairEngine.Execute(new RepairRequest { InputPath = bad, OutputDirectory = root, Tools = TestTools() }, null);
                // With two previews in the file, the result must be the 48-wide one, returned
                // exactly.
                True(ambiguous.Verified); Equal(48, ambiguous.Width); True(jpeg.SequenceEqual(File.ReadAllBytes(ambiguous.OutputPath)));
            });
        }
        private static void RunReferenceTests()
        {
            Test("reference search rejects different size broken candidates and source itself", delegate
            {
                // The folder holds a good 32x24 reference, a byte copy of it used as the source, a
                // 64x24 image and a three-byte truncated JPEG.
                string folder = Path.Combine(root, "references"); Directory.CreateDirectory(folder); string source = Path.Combine(folder, "source.jpg"); string reference = Path.Combine(folder, "normal.jpg");
                using (Bitmap bitmap = new Bitmap(32, 24)) bitmap.Save(reference, ImageFormat.Jpeg);
                File.Copy(reference, source);
                using (Bitmap bitmap = new Bitmap(64, 24)) bitmap.Save(Path.Combine(folder, "different.jpg"), ImageFormat.Jpeg);
                File.WriteAllBytes(Path.Combine(folder, "bad.jpg"), new byte[] { 0xff, 0xd8, 0 });
                RepairResult result = RepairEngine.Execute(new RepairRequest { InputPath = source, OutputDirectory = Path.Combine(root, "reference-output"), ReferencePath = folder, Operation = "references" }, null);
                // Only normal.jpg may be offered: the different size, the broken file and the
                // source itself are rejected even though the source is identical to it.
                Equal(1, result.ReferenceCandidates.Count); Equal(reference, result.ReferenceCandidates[0].Path); True(result.ReferenceCandidates[0].ParametersKnown);
                True(result.Message.Contains("原值")); Equal("", result.OutputPath);
            });
        }
        private static bool Alive(int id)
        {
            // Waits up to 3 seconds and reports alive only if the process has not exited by then.
            // GetProcessById throws ArgumentException when no such process is running, which
            // counts as not alive.
            try { using (Process process = Process.GetProcessById(id)) return !process.WaitForExit(3000); }
            catch (ArgumentException) { return false; }
        }

        private static SampleCase MakeLibraryCase(string id)
        {
            string referencePath = Path.Combine(root, id + "-private.png");
            using (Bitmap bitmap = new Bitmap(20, 12)) { bitmap.SetPixel(5, 4, Color.CornflowerBlue); bitmap.Save(referencePath, ImageFormat.Png); }
            // Cutting 12 bytes removes the PNG IEND chunk, which is exactly 12 bytes (length, type
            // and CRC with no data), leaving image data that should still decode.
            byte[] bytes = File.ReadAllBytes(referencePath); string broken = Path.Combine(root, id + "-broken.png"); File.WriteAllBytes(broken, bytes.Take(bytes.Length - 12).ToArray());
            // The case expects a verified RecoveredReadable result.
            return new SampleCase { Id = id, Origin = "synthetic", Scenario = "copy", InputPath = broken, ReferencePath = referencePath, Notes = "private customer note", ExpectedStates = new[] { "RecoveredReadable" }, ExpectedVerified = true };
        }
    }
}
