/*
 * Runs test cases for the multi-trial repair mode and the folder-watch features, using small image
 * fixtures written under the shared root directory. The trial tests build a healthy PNG, a copy
 * with a broken checksum and a partial PNG, run each through RepairEngine.Execute with the "trial"
 * operation, and check the trial list, the recommended trial, that input files keep their hashes,
 * the report and JSON round-trips, and cancellation cleanup. The watch tests drive
 * StableFileTracker with synthetic times, save and reload settings, and run FolderHealthMonitor
 * against a real file. The remaining helpers build fixtures: an ffmpeg decode check, an MP4 box
 * filter, a bit writer with 0xFF byte stuffing, and an exception carrying a disk-full HResult.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fixer.Core;

namespace Fixer.Tests
{
    internal static partial class Program
    {
        /// <summary>
        /// The three fixture files are written first because all but the missing-reference and
        /// watch tests read them; root comes from another part of this partial class.
        /// </summary>
        private static void RunTrialTests()
        {
            string normal = Path.Combine(root, "trial.png");
            string crc = Path.Combine(root, "trial-crc.png");
            string partial = Path.Combine(root, "trial-partial.png");
            using (var image = new Bitmap(32, 24))
                image.Save(normal, ImageFormat.Png);
            byte[] mutation = File.ReadAllBytes(normal);
            // Byte 29 is the first byte of the IHDR CRC (8-byte signature, 8-byte chunk header, 13
            // data bytes), so flipping bit 6 breaks only the checksum and leaves the pixel data
            // intact.
            mutation[29] ^= 64;
            File.WriteAllBytes(crc, mutation);
            File.WriteAllBytes(partial, PartialPng(false));

            Test("trial healthy input only checks original", () =>
            {
                var request = Request(normal);
                request.Operation = "trial";
                RepairResult result = RepairEngine.Execute(request);
                Equal(RecoveryState.Healthy, result.State);
                Equal("", result.OutputPath);
                Equal(1, result.Trials.Count);
                Equal("original", result.RecommendedTrialCode);
                // A JSON round-trip must keep the trial list, so Trials has to survive
                // serialization.
                Equal(1, Json.Deserialize<RepairResult>(Json.Serialize(result)).Trials.Count);
            });

            Test("trial retains failed structure and selects verified partial rows", () =>
            {
                var request = Request(partial);
                request.Operation = "trial";
                // The hash taken before and compared after shows that trials never write to the
                // input file.
                string before = Hash(partial);
                RepairResult result = RepairEngine.Execute(request);
                True(result.Verified);
                Equal(2, result.Trials.Count);
                // The first trial fails, so the verified "balanced" trial is recommended and its
                // output is kept.
                True(!result.Trials[0].Verified);
                Equal("balanced", result.RecommendedTrialCode);
                Equal(before, Hash(partial));
                using (Image image = Image.FromFile(result.OutputPath))
                {
                    // The expected 2x2 size comes from the PartialPng fixture.
                    Equal(2, image.Width);
                    Equal(2, image.Height);
                }
            });

            Test("trial deduplicates identical verified outputs and anonymizes candidates", () =>
            {
                var request = Request(crc);
                request.Operation = "trial";
                string before = Hash(crc);
                RepairResult result = RepairEngine.Execute(request);
                Equal(2, result.Trials.Count);
                True(result.Trials.All(item => item.Verified));
                Equal("structure", result.RecommendedTrialCode);
                // Both trials verify with identical output, so the second is marked a duplicate of
                // "structure" and reuses its path instead of keeping a second file.
                Equal("structure", result.Trials[1].DuplicateOf);
                Equal(result.Trials[0].Result.OutputPath, result.Trials[1].Result.OutputPath);
                Equal(before, Hash(crc));
                string report = Json.Serialize(RecoveryReports.Create(new[] { result }));
                // The report must name neither the input path nor the output path.
                True(!report.Contains(crc));
                True(!report.Contains(result.OutputPath));
                Equal(2, RecoveryReports.Create(new[] { result }).Items[0].Trials.Count);
                Equal(2, Json.Deserialize<RepairResult>(Json.Serialize(result)).Trials.Count);
            });

            Test("trial missing reference never invents a readable candidate", () =>
            {
                string reference = Path.Combine(root, "trial.jpg");
                string input = Path.Combine(root, "trial-no-tables.jpg");
                using (var image = new Bitmap(32, 24))
                    image.Save(reference, ImageFormat.Jpeg);
                // 0xDB is JPEG's define-quantization-table marker, so with those segments removed
                // and no reference given, the engine must report NeedsReference rather than
                // produce an output.
                File.WriteAllBytes(input, SyntheticSamples.RemoveJpegMarkers(File.ReadAllBytes(reference), 0xdb));
                var request = Request(input);
                request.Operation = "trial";
                RepairResult result = RepairEngine.Execute(request);
                Equal(RecoveryState.NeedsReference, result.State);
                True(!result.Verified);
                Equal("", result.OutputPath);
                True(result.Trials.All(item => !item.Verified));

                // The same request is run again with the intact JPEG as the reference, and the
                // reference file must come out unchanged.
                request.ReferencePath = reference;
                string before = Hash(reference);
                result = RepairEngine.Execute(request);
                True(result.Verified);
                Equal(before, Hash(reference));
            });

            Test("trial cancellation rolls back only its own candidates", () =>
            {
                RepairRequest request = Request(crc);
                request.Operation = "trial";
                request.OutputDirectory = Path.Combine(root, "trial-cancel");
                Directory.CreateDirectory(request.OutputDirectory);
                string prior = Path.Combine(request.OutputDirectory, "prior-user.png");
                File.Copy(normal, prior);
                string priorHash = Hash(prior);
                request.CancellationFile = Path.Combine(root, "trial-cancel.flag");
                // The progress callback writes the cancellation flag once the "balanced" trial
                // announces itself, so the cancel arrives after earlier trials may have left
                // candidates.
                RepairResult result = RepairEngine.Execute(request, update =>
                {
                    if (update.Message.StartsWith(TrialRepair.Title("balanced"), StringComparison.Ordinal))
                        File.WriteAllText(request.CancellationFile, "cancel");
                });
                Equal(RecoveryState.Cancelled, result.State);
                // Only the pre-existing user file may remain, so every candidate written in the
                // run is rolled back and nothing else is touched.
                Equal(1, Directory.GetFiles(request.OutputDirectory).Length);
                Equal(priorHash, Hash(prior));
                // The flag is deleted so later runs that share this path are not cancelled.
                File.Delete(request.CancellationFile);
            });
        }

        private static void CheckVideo(ToolSettings tools, string file)
        {
            // "-v error" prints errors only, "-err_detect explode" makes minor decode errors
            // fatal, and "-f null -" decodes every frame while discarding the output, so a clean
            // file gives exit code 0 and empty stderr.
            ProcessResult check = ProcessRunner.Run(tools.FfmpegPath,
                new[] { "-v", "error", "-err_detect", "explode", "-i", file, "-f", "null", "-" }, 30);
            Equal(0, check.ExitCode);
            Equal("", check.Error.Trim());
        }

        /// <summary>
        /// Walks the top-level MP4 boxes, each a 4-byte big-endian size followed by a 4-character
        /// type, and copies every box except "moov". For example, a header of 00 00 00 20 "free"
        /// copies 32 bytes and moves on. A size of 0 or 1 (to end of file, 64-bit size) or a
        /// high-bit size read as negative fails the size &lt; 8 check and throws.
        /// </summary>
        private static byte[] RemoveMoov(byte[] bytes)
        {
            using (var output = new MemoryStream())
            {
                int offset = 0;
                while (offset + 8 <= bytes.Length)
                {
                    int size = (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
                    if (size < 8 || offset + size > bytes.Length)
                        throw new IOException("Invalid generated MP4 fixture");
                    string type = Encoding.ASCII.GetString(bytes, offset + 4, 4);
                    if (type != "moov")
                        output.Write(bytes, offset, size);
                    offset += size;
                }
                return output.ToArray();
            }
        }

        private static void RunWatchTests()
        {
            // With a 2-second stability window, a file seen unchanged from t=0 is returned only at
            // t=2. After Complete, the same revision is not returned again. A new size and write
            // time at t=5 restarts the clock, so the file is ready again at t=7.
            Test("watch stable state processes once new revision waits and config restarts", () =>
            {
                var tracker = new StableFileTracker();
                var start = DateTime.UtcNow;
                var observation = new FileObservation { Path = "synthetic.png", Bytes = 100, WrittenUtc = start };
                Equal(0, tracker.Observe(new[] { observation }, start, 2).Count);
                Equal(0, tracker.Observe(new[] { observation }, start.AddSeconds(1), 2).Count);
                Equal(1, tracker.Observe(new[] { observation }, start.AddSeconds(2), 2).Count);
                tracker.Complete(observation);
                Equal(0, tracker.Observe(new[] { observation }, start.AddSeconds(4), 2).Count);
                var changed = new FileObservation { Path = observation.Path, Bytes = 120, WrittenUtc = start.AddSeconds(5) };
                Equal(0, tracker.Observe(new[] { changed }, start.AddSeconds(5), 2).Count);
                Equal(1, tracker.Observe(new[] { changed }, start.AddSeconds(7), 2).Count);

                string settings = Path.Combine(root, "watch-settings.json");
                var watch = new WatchConfiguration
                {
                    Directory = Path.Combine(root, "watched"), OutputDirectory = Path.Combine(root, "watched-out"),
                    StableSeconds = 2, IntervalSeconds = 3
                };
                // A second Save over the same path must replace the first value, and Load must
                // read back 4.
                WatchSettingsStore.Save(settings, watch);
                Equal(3, WatchSettingsStore.Load(settings).IntervalSeconds);
                watch.IntervalSeconds = 4;
                WatchSettingsStore.Save(settings, watch);
                Equal(4, WatchSettingsStore.Load(settings).IntervalSeconds);
                // Pointing the output at root, the parent of the watched directory, must make
                // Validate throw.
                watch.OutputDirectory = root;
                Throws<ArgumentException>(watch.Validate);
            });

            Test("actual watch skips an open writer then diagnoses stable file and stops", () =>
            {
                string input = Path.Combine(root, "actual-watch");
                Directory.CreateDirectory(input);
                string candidate = Path.Combine(input, "new.jpg");
                int checks = 0;
                // FileShare.ReadWrite lets the monitor open the file while this writer still holds
                // it.
                using (var stream = new FileStream(candidate, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                using (var cts = new CancellationTokenSource(8000))
                {
                    stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
                    stream.Flush();
                    // The check delegate counts calls and reports a partial result. The result
                    // callback cancels the token, so the monitor stops after its first diagnosis,
                    // and the 8-second token timeout ends the test if it never happens.
                    Task watchTask = FolderHealthMonitor.Run(new WatchConfiguration
                    {
                        Directory = input, OutputDirectory = Path.Combine(root, "monitor-out"),
                        StableSeconds = 1, IntervalSeconds = 1
                    }, new string[0], _ =>
                    {
                        Interlocked.Increment(ref checks);
                        return Task.FromResult(new RepairResult { State = RecoveryState.Partial, Message = "synthetic bad image" });
                    }, (path, result) => cts.Cancel(), cts.Token);
                    // 1.5 seconds is longer than both the stability window and the interval, so no
                    // check while the writer is open means an open file is skipped.
                    Task.Delay(1500).GetAwaiter().GetResult();
                    Equal(0, checks);
                    stream.Dispose();
                    // Cancellation from the result callback ends the monitor task, so
                    // OperationCanceledException is the expected exit.
                    try { watchTask.GetAwaiter().GetResult(); }
                    catch (OperationCanceledException) { }
                    Equal(1, checks);
                }
            });
        }

        /// <summary>
        /// The fields follow a TIFF image-file-directory entry (tag, field type, count, value
        /// offset), plus a byte array.
        /// </summary>
        private sealed class DngTagFixture
        {
            internal int Id;
            internal int Type;
            internal int Count;
            internal int Offset;
            internal byte[] Bytes;
        }

        /// <summary>
        /// Packs bits most significant first into bytes, inserting a 0x00 after each 0xFF data byte
        /// as JPEG entropy-coded data requires.
        /// </summary>
        private sealed class EntropyWriter
        {
            private readonly MemoryStream stream = new MemoryStream();
            private int accumulator, length;

            internal void Put(int value, int bits)
            {
                for (int m = bits - 1; m >= 0; m--)
                {
                    // Takes one bit of value at a time from bit bits-1 down to 0, so Put(5, 3)
                    // appends 1, 0, 1.
                    accumulator = (accumulator << 1) | ((value >> m) & 1);
                    if (++length == 8)
                    {
                        stream.WriteByte((byte)accumulator);
                        if ((byte)accumulator == 0xff)
                            stream.WriteByte(0);
                        length = 0;
                        accumulator = 0;
                    }
                }
            }

            /// <summary>
            /// Writes a 4-bit bit count, then the magnitude in that many bits, with negatives
            /// stored as difference + 2^bits - 1. For example, 3 gives count 2 and bits 11, and -3
            /// gives count 2 and bits 00. A single 0 bit follows.
            /// </summary>
            internal void Block(int difference)
            {
                int bits = 0;
                for (int rest = Math.Abs(difference); rest > 0; rest >>= 1)
                    bits++;
                Put(bits, 4);
                if (bits > 0)
                    Put(difference < 0 ? difference + (1 << bits) - 1 : difference, bits);
                Put(0, 1);
            }

            internal byte[] Finish()
            {
                // Pads the last partial byte with 1 bits; if that makes 0xFF, Put still adds the
                // stuffing byte. For example, 3 pending bits get five 1 bits.
                while (length != 0)
                    Put(1, 1);
                return stream.ToArray();
            }
        }

        private sealed class DiskFullWriteException : IOException
        {
            internal DiskFullWriteException() : base("Test disk-full write failure")
            {
                // 0x80070070 is the HRESULT form of the Win32 ERROR_DISK_FULL code (0x70), so code
                // that checks HResult sees a full disk.
                HResult = unchecked((int)0x80070070);
            }
        }
    }
}
