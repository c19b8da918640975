/*
 * Runs regression cases for the sample harness: a generated synthetic corpus and hand-built
 * manifests go to SampleRegression.Run, and the returned evidence records are checked for pass
 * state, untouched originals, absence of local paths and coverage gaps. Each case uses its own
 * subdirectory of root, so results from different cases do not mix. The last case checks that Run
 * refuses an empty case list and a case id that climbs out of its directory.
 */
using System;
using System.IO;
using System.Linq;
using Fixer.Core;

namespace Fixer.Tests
{
    internal static partial class Program
    {
        /// <summary>
        /// Every case here goes through SampleRegression.Run with the default worker and writes
        /// its results under root.
        /// </summary>
        private static void RunRegressionTests()
        {
            Test("generated damaged corpus records provenance and independent expected outcomes", delegate
            {
                var directory = Path.Combine(root, "generated-corpus");
                // Generate writes the corpus and returns the path of its manifest file, which is
                // read back from disk so the test checks what was persisted rather than an
                // in-memory object.
                var generatedManifest = SyntheticSamples.Generate(directory);
                var manifest = Json.Deserialize<SampleManifest>(File.ReadAllText(generatedManifest));
                // Exactly 26 cases are expected. Each must be marked synthetic and carry a
                // 64-character baseline hash, the hex length of a SHA-256 digest (32 bytes at two
                // hex digits each).
                Equal(26, manifest.Cases.Count);
                True(manifest.Cases.All(item => item.Origin == "synthetic" && item.BaselineSha256.Length == 64));
                True(File.ReadAllText(Path.Combine(directory, "PROVENANCE.txt")).Contains("not customer"));
                // A second Generate into the same directory must throw IOException, so an existing
                // corpus is not overwritten.
                Throws<IOException>(() => SyntheticSamples.Generate(directory));
                var evidence = SampleRegression.Run(manifest, Path.Combine(root, "generated-results"), SampleRegression.DefaultWorker());
                // A failing case is rethrown with its id, state, verified flag and error, so the
                // test output names the case instead of reporting one bare false assertion.
                foreach (var item in evidence)
                {
                    if (!item.Passed) throw new Exception(item.Id + ": " + item.State + "/" + item.Verified + " " + item.Error);
                }
                // The generated corpus must close every synthetic coverage gap, while CoverageGaps
                // must still report exactly 4 entries for the same evidence.
                Equal(0, SampleRegression.SyntheticCoverageGaps(evidence).Length);
                Equal(4, SampleRegression.CoverageGaps(evidence).Length);
            });

            Test("regression harness uses isolated worker and anonymous evidence", delegate
            {
                var manifest = new SampleManifest();
                manifest.Cases.Add(new SampleCase
                {
                    Id = "case-001",
                    Origin = "synthetic",
                    Scenario = "copy",
                    MediaType = "image",
                    InputPath = Path.Combine(root, "lost-end.png"),
                    ExpectedStates = new[] { "RecoveredReadable" },
                    ExpectedVerified = true
                });
                // A single case is built by hand with a defined expected state and verified flag,
                // so Passed can be judged.
                var evidence = SampleRegression.Run(manifest, Path.Combine(root, "regression"), SampleRegression.DefaultWorker());
                True(evidence.Single().Passed);
                True(evidence.Single().OriginalsUnchanged);
                // The serialized evidence must contain neither the root directory nor the input
                // file name, so no local path leaks into it.
                var json = Json.Serialize(evidence);
                True(!json.Contains(root));
                True(!json.Contains("lost-end.png"));
                // One image case cannot cover every scenario, so at least one gap must remain.
                True(SampleRegression.CoverageGaps(evidence).Length > 0);
            });

            Test("undefined expectations are observations and never passed", delegate
            {
                var manifest = new SampleManifest();
                manifest.Cases.Add(new SampleCase
                {
                    Id = "case-002", Origin = "synthetic", Scenario = "capture", MediaType = "image",
                    InputPath = Path.Combine(root, "lost-end.png")
                });
                // With neither ExpectedStates nor ExpectedVerified set, the case still runs but
                // must not count as passed, and its original must stay unchanged.
                var evidence = SampleRegression.Run(manifest, Path.Combine(root, "observation"), SampleRegression.DefaultWorker());
                True(!evidence.Single().Passed);
                True(!evidence.Single().ExpectationDefined);
                True(evidence.Single().OriginalsUnchanged);
            });

            Test("regression manifest rejects traversal and empty case lists", delegate
            {
                // An empty manifest is rejected with ArgumentException. The same exception is
                // expected for an id containing "..", which would otherwise point outside the
                // results directory.
                Throws<ArgumentException>(() => SampleRegression.Run(new SampleManifest(), root, SampleRegression.DefaultWorker()));
                var bad = new SampleManifest();
                bad.Cases.Add(new SampleCase { Id = "../escape" });
                Throws<ArgumentException>(() => SampleRegression.Run(bad, root, SampleRegression.DefaultWorker()));
            });
        }
    }
}
