/*
 * Keeps a manifest of sample cases and a history of run records in one directory, with every
 * read-modify-write of that directory serialised by an exclusive lock file. Load records a SHA-256
 * of samples.json as the revision. Save writes only while the file on disk still hashes to that
 * revision, so Load must run before any Save. Execute deep-copies a manifest, fingerprints the
 * worker and its tools, hands the cases to SampleRegression.Run and stores the resulting run under
 * history. History, Compare and AnonymousReport read runs back, classify per-case changes between
 * two runs and build a report limited to whitelisted labels and well-formed hashes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Fixer.Core
{
    public sealed class SampleLibraryStore
    {
        public string Root { get; }
        /// <summary>
        /// Null until Load runs, so Save before Load always throws. After Load it is "" if
        /// samples.json did not exist, otherwise that file's hash.
        /// </summary>
        private string revision;
        public string LibraryPath { get { return Path.Combine(Root, "samples.json"); } }
        public SampleLibraryStore(string directory) { Root = Path.GetFullPath(directory); }
        /// <summary>
        /// FileShare.None means a second opener of library.lock, in this process or another, gets
        /// an IOException instead of sharing the file. Each caller holds the lock by disposing the
        /// returned stream at the end of its using block.
        /// </summary>
        private FileStream Enter() { Directory.CreateDirectory(Root); return new FileStream(Path.Combine(Root, "library.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        public SampleManifest Load()
        {
            using (Enter())
            {
                // An empty revision matches the "" that Save computes for a missing file, so the
                // first Save can create the library.
                if (!File.Exists(LibraryPath)) { revision = ""; return new SampleManifest(); }
                var manifest = ReadManifest(LibraryPath);
                // The hash is taken under the same lock as the read, so the revision describes
                // exactly the content that was returned.
                revision = SampleRegression.Hash(LibraryPath);
                return manifest;
            }
        }
        public static SampleManifest ReadManifest(string file)
        {
            // The size is checked before the text is read: 4 * 1048576 bytes, i.e. 4 MiB.
            if (new FileInfo(file).Length > 4 * 1048576) throw new InvalidDataException("清单超过4MB限制。");
            var decoded = Json.Deserialize<SampleManifest>(File.ReadAllText(file, Encoding.UTF8));
            SampleRegression.Validate(decoded, true); return decoded;
        }
        public void Save(SampleManifest manifest)
        {
            // Validation and serialisation run before the lock is taken, so the lock only covers
            // the hash comparison and the write.
            SampleRegression.Validate(manifest, true); var json=Json.Serialize(manifest);
            // Example: Load finds no file and sets revision ""; Save computes current "" and the
            // values match, so it writes with no .bak (a backup is requested only when a file
            // already existed) and stores the new hash. If another window saved in between,
            // current differs and an IOException is thrown.
            using (Enter()) { var current = File.Exists(LibraryPath) ? SampleRegression.Hash(LibraryPath) : ""; if (revision == null || revision != current) throw new IOException("样本库已由其他窗口改变，请关闭并重新打开工作台。"); AtomicJson.WriteText(LibraryPath, json, current.Length>0?LibraryPath+".bak":null); revision = SampleRegression.Hash(LibraryPath); }
        }
        public SampleManifest Merge(SampleManifest current, SampleManifest imported)
        {
            SampleRegression.Validate(current, true); SampleRegression.Validate(imported, true);
            // A JSON round trip gives a deep copy, so the caller's current manifest is never
            // mutated.
            var merged = Json.Deserialize<SampleManifest>(Json.Serialize(current));
            // Each imported case gets a new id of "case-" plus 32 hex digits, so ids cannot
            // collide with existing ones. A merged total above 100 is rejected by the final
            // Validate.
            foreach (var importedCase in imported.Cases) { var copy = Json.Deserialize<SampleCase>(Json.Serialize(importedCase)); copy.Id = "case-" + Guid.NewGuid().ToString("N"); merged.Cases.Add(copy); }
            SampleRegression.Validate(merged, true); return merged;
        }
        public SampleRun Execute(SampleManifest manifest, string resultDirectory, string worker, CancellationToken token, Action<CaseEvidence> progress = null)
        {
            // The snapshot isolates the run from later edits to the manifest. Passing false makes
            // an empty manifest throw.
            var snapshot = Json.Deserialize<SampleManifest>(Json.Serialize(manifest)); SampleRegression.Validate(snapshot, false);
            var run = new SampleRun { RequestedCases = snapshot.Cases.Count }; var directory = Path.Combine(Path.GetFullPath(resultDirectory), "sample-run-" + run.Id);
            run.LocalResultDirectory = directory;
            // Refusing an existing directory keeps one run's evidence from mixing with another's.
            if (Directory.Exists(directory)) throw new IOException("本次结果目录已存在。");
            token.ThrowIfCancellationRequested();
            // The engine fingerprint is taken before any case runs and is stored with the run for
            // Compare.
            run.EngineSha256=EngineFingerprint(worker,token);
            Directory.CreateDirectory(directory);
            run.Cases = SampleRegression.Run(snapshot, directory, worker, token, progress);
            // A cancelled run is still saved, holding only the cases that ran before cancellation.
            run.Cancelled = token.IsCancellationRequested;
            SaveRun(run); return run;
        }
        public void SaveRun(SampleRun run)
        {
            // Validation happens outside the lock. Each run id can be written once; a second save
            // of the same run throws.
            ValidateRun(run); using (Enter())
            {
                var historyDirectory = Path.Combine(Root, "history"); Directory.CreateDirectory(historyDirectory);
                var path = Path.Combine(historyDirectory, run.Id + ".json");
                if (File.Exists(path)) throw new IOException("此次运行记录已存在。");
                AtomicJson.Save(path, run);
            }
        }
        public System.Collections.Generic.List<SampleRun> History()
        {
            var runs = new System.Collections.Generic.List<SampleRun>(); var directory = Path.Combine(Root,"history");
            if (!Directory.Exists(directory)) return runs;
            // Only the 100 most recently written files are read. Oversized, unreadable or invalid
            // records are skipped silently rather than failing the whole listing.
            foreach (var file in Directory.EnumerateFiles(directory, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Take(100))
                try { if (new FileInfo(file).Length > 4 * 1048576) continue; var decoded=Json.Deserialize<SampleRun>(File.ReadAllText(file,Encoding.UTF8)); ValidateRun(decoded); runs.Add(decoded); } catch(IOException){} catch(InvalidDataException){} catch(UnauthorizedAccessException){} catch(ArgumentException){} catch(InvalidOperationException){}
            // StartedUtc is compared as an ordinal string, not parsed.
            return runs.OrderByDescending(r=>r.StartedUtc,StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// A run record must have schema 1, a 32-digit "N" GUID id, a parseable start time, a
        /// non-null list of at most 100 cases, and non-empty case ids that are unique ignoring
        /// case.
        /// </summary>
        static void ValidateRun(SampleRun run) {
            Guid id; DateTime started;
            if(run==null||run.SchemaVersion!=1||!Guid.TryParseExact(run.Id,"N",out id)||!DateTime.TryParse(run.StartedUtc,out started)||run.Cases==null||run.Cases.Count>100||run.Cases.Any(c=>c==null||String.IsNullOrEmpty(c.Id))||run.Cases.Select(c=>c.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=run.Cases.Count) throw new InvalidDataException("运行记录无效。");
        }
        /// <summary>
        /// Hashes the worker, the assembly holding RepairEngine, Fixer.Core.dll beside the worker
        /// if not already listed, and every .exe/.dll in the adjacent tools folder in
        /// case-insensitive order. The per-file SHA-256 values are joined with "|" and hashed
        /// again, so a change to any file's content, or to the set of files, changes the result.
        /// </summary>
        static string EngineFingerprint(string worker, CancellationToken token)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(worker));
            var files = new System.Collections.Generic.List<string> { worker, typeof(RepairEngine).Assembly.Location };
            var core = Path.Combine(folder, "Fixer.Core.dll"); if (File.Exists(core) && !files.Contains(core, StringComparer.OrdinalIgnoreCase)) files.Add(core);
            var tools = Path.Combine(folder, "tools"); if (Directory.Exists(tools)) files.AddRange(Directory.EnumerateFiles(tools).Where(f=>new[]{".exe",".dll"}.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f=>f,StringComparer.OrdinalIgnoreCase));
            return SampleRegression.TextHash(String.Join("|",files.Select(f=>FileIntegrity.Hash(f,token).Sha256)));
        }
        public static System.Collections.Generic.List<SampleComparison> Compare(SampleRun previous, SampleRun current)
        {
            // previous may be null, in which case every current case is reported as new.
            ValidateRun(current); if(previous!=null) ValidateRun(previous);
            var comparisons=new System.Collections.Generic.List<SampleComparison>();
            foreach (var item in current.Cases)
            {
                var old = previous==null ? null : previous.Cases.FirstOrDefault(c=>c.Id.Equals(item.Id,StringComparison.OrdinalIgnoreCase));
                // Tests run top to bottom and the first match wins. A new case comes first, then
                // missing evidence hashes, then changed source, reference or expectation, then
                // incomplete runs or altered originals, then observation-only cases, then
                // pass/fail transitions. Example: both runs complete with identical hashes, old
                // Passed true and new Passed false gives "预期退步".
                string change = old == null ? "新增案例" :
                    String.IsNullOrEmpty(item.SourceSha256) || String.IsNullOrEmpty(old.SourceSha256) || String.IsNullOrEmpty(item.ExpectationFingerprint) || String.IsNullOrEmpty(old.ExpectationFingerprint) ? "证据不足" :
                    item.SourceSha256 != old.SourceSha256 || item.ReferenceSha256 != old.ReferenceSha256 || item.ExpectationFingerprint != old.ExpectationFingerprint ? "条件变化" :
                    !item.Completed || !old.Completed || !item.OriginalsUnchanged || !old.OriginalsUnchanged ? "未完成校验" :
                    !item.ExpectationDefined ? (item.State == old.State && item.Verified == old.Verified ? "观察一致" : "观察变化") :
                    old.Passed && !item.Passed ? "预期退步" : !old.Passed && item.Passed ? "预期改善" :
                    item.State == old.State && item.Verified == old.Verified ? "结果一致" : "结果变化";
                comparisons.Add(new SampleComparison { Id=item.Id, Change=change, PreviousState=old?.State ?? "", CurrentState=item.State, EngineChanged=previous!=null && previous.EngineSha256!=current.EngineSha256 });
            }
            // Cases present only in the previous run get "本轮未执行" when the current run was
            // cancelled and "本轮未包含" otherwise.
            if (previous != null) foreach (var old in previous.Cases.Where(c=>!current.Cases.Any(n=>n.Id.Equals(c.Id,StringComparison.OrdinalIgnoreCase))))
                comparisons.Add(new SampleComparison { Id=old.Id, Change=current.Cancelled?"本轮未执行":"本轮未包含", PreviousState=old.State, CurrentState="", EngineChanged=previous.EngineSha256!=current.EngineSha256 });
            return comparisons;
        }
        /// <summary>
        /// Case ids become "sample-" plus the first 24 hex digits of their hash. Labels outside the
        /// fixed lists become "unknown" ("not-run" for state), malformed hashes become "", negative
        /// sizes become 0, and NaN or infinite durations become 0. Paths, notes and error texts are
        /// not copied.
        /// </summary>
        public static object AnonymousReport(SampleRun run)
        {
            ValidateRun(run);
            var origins=new[]{"real","synthetic"}; var scenarios=new[]{"download","copy","capture"}; var media=new[]{"image","video"};
            var states=Enum.GetNames(typeof(RecoveryState));
            // Coverage gaps are computed only over cases that completed, kept their originals
            // unchanged and had a defined expectation.
            return new { SchemaVersion=1, runId=run.Id, started=DateTime.Parse(run.StartedUtc).ToUniversalTime().ToString("o"), run.Cancelled, run.RequestedCases, realCases=run.Cases.Count(c=>c.Origin=="real"), syntheticCases=run.Cases.Count(c=>c.Origin=="synthetic"), unknownCases=run.Cases.Count(c=>c.Origin!="real"&&c.Origin!="synthetic"), passed=run.Cases.Count(c=>c.Passed), notDefined=run.Cases.Count(c=>!c.ExpectationDefined), coverageGaps=SampleRegression.CoverageGaps(run.Cases.Where(c=>c.Completed&&c.OriginalsUnchanged&&c.ExpectationDefined).ToList()), engineSha256=SafeHash(run.EngineSha256), cases=run.Cases.Select(c=>new { id="sample-"+SampleRegression.TextHash(c.Id).Substring(0,24), origin=origins.Contains(c.Origin)?c.Origin:"unknown", scenario=scenarios.Contains(c.Scenario)?c.Scenario:"unknown", mediaType=media.Contains(c.MediaType)?c.MediaType:"unknown", state=states.Contains(c.State)?c.State:"not-run", c.Completed, c.Verified, c.Passed, c.ExpectationDefined, c.OriginalsUnchanged, source=SafeHash(c.SourceSha256), reference=SafeHash(c.ReferenceSha256), expectation=SafeHash(c.ExpectationFingerprint), width=Math.Max(0,c.Width), height=Math.Max(0,c.Height), duration=Double.IsNaN(c.DurationSeconds)||Double.IsInfinity(c.DurationSeconds)?0:Math.Max(0,c.DurationSeconds) }).ToArray() };
        }
        /// <summary>
        /// Accepts only exactly 64 lowercase hex characters; anything else, including null, yields
        /// "".
        /// </summary>
        static string SafeHash(string hash){ return Regex.IsMatch(hash??"","^[a-f0-9]{64}$")?hash:""; }
    }
    public sealed class SampleManifest
    {
        /// <summary>
        /// SchemaVersion must stay 1, or SampleRegression.Validate rejects the manifest.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public System.Collections.Generic.List<SampleCase> Cases { get; set; } = new System.Collections.Generic.List<SampleCase>();
    }
    public sealed class SampleCase
    {
        public string Id { get; set; } = "";
        public string Origin { get; set; } = "unknown";
        public string Scenario { get; set; } = "unknown";
        public string MediaType { get; set; } = "image";
        public string Damage { get; set; } = "";
        public string Notes { get; set; } = "";
        public string BaselineSha256 { get; set; } = "";
        public string InputPath { get; set; } = "";
        public string ReferencePath { get; set; } = "";
        public string[] ExpectedStates { get; set; } = new string[0];
        public bool ExpectedVerified { get; set; }
        /// <summary>
        /// The 120-second default lies inside the 5–1800 second range that Validate enforces.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 120;
    }
    public sealed class CaseEvidence
    {
        public string Id { get; set; }
        public string Origin { get; set; }
        public string Scenario { get; set; }
        public string MediaType { get; set; }
        public string Damage { get; set; }
        /// <summary>
        /// Stays "not-run" when a case fails before the worker returns a result; cancellation sets
        /// "Cancelled".
        /// </summary>
        public string State { get; set; } = "not-run";
        public string SourceSha256 { get; set; } = "";
        public string ReferenceSha256 { get; set; } = "";
        public string ExpectationFingerprint { get; set; } = "";
        public string BaselineSha256 { get; set; }
        public bool Verified { get; set; }
        public bool Passed { get; set; }
        public bool ExpectationDefined { get; set; }
        public bool OriginalsUnchanged { get; set; }
        public bool Completed { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double DurationSeconds { get; set; }
        public string Error { get; set; } = "";
    }
    /// <summary>
    /// Shape of one JSON line of worker output. Run keeps the result from lines whose kind is
    /// "result", and the last such line wins.
    /// </summary>
    sealed class CaseEnvelope { public string kind { get; set; } public RepairResult result { get; set; } }
}
