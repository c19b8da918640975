/*
 * Runs a diagnostic pass, then one attempt per applicable strategy, each in its own workspace
 * subfolder within the remaining time. It returns a clone of the recommended attempt's result with
 * every attempt listed. Input and reference stay open for shared reading, and their identities are
 * rechecked before each promotion and before returning. Verified outputs are hashed so identical
 * bytes are promoted once, and paths are rewritten to the promoted copies. Any exception deletes
 * everything promoted so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Fixer.Core
{
    /// <summary>One complete attempt from the shared trial-strategy list.</summary>
    public sealed class TrialCandidate
    {
        public RepairResult Result { get; set; }
        public string Title { get { return TrialRepair.Title(Code); } }
        public string StateText
        {
            get {
                // Each listed recovery state maps to its own label, unlisted states fall to the
                // default, and a missing result gets a separate not-run label.
                if (Result != null) switch (Result.State) { case RecoveryState.Healthy: return "原件可读"; case RecoveryState.RecoveredReadable: return "恢复可读"; case RecoveryState.Partial: return "部分恢复"; case RecoveryState.NeedsReference: return "需要参考"; case RecoveryState.Cancelled: return "已取消"; case RecoveryState.Unsupported: return "暂不支持"; default: return "未通过"; }
                return "未执行";
            }
        }
        public bool Verified { get { return Result != null && Result.Verified; } }
        public string Dimensions { get { return Result != null && Result.Width > 0 ? Result.Width + "×" + Result.Height : "未知"; } }
        public double DurationSeconds { get { return Result == null ? 0 : Result.DurationSeconds; } }
        public string Method { get { return Result == null ? "" : Result.Method; } }
        /// <summary>Machine identity of the strategy.</summary>
        public string Code { get; set; } ="";
        /// <summary>Populated only when several candidates share one file.</summary>
        public string DuplicateOf { get; set; } ="";
    }

    /// <summary>Runs several complete repair attempts under one time and resource budget.</summary>
    public static class TrialRepair
    {
        /// <summary>Presents generic repair strategies rather than encoder or tool identities to users.</summary>
        public static string Title(string code)
        {
            switch (code)
            {
                case "original": return "原件读取检查";
                case "structure": return "保留编码的结构修复";
                case "balanced": return "平衡修复与可读内容抢救";
                case "thumbnail": return "独立缩略图抢救，主图未恢复";
                case "raw-preview": return "RAW内嵌预览，传感器数据未恢复";
                case "timing": return "所选声音与时间调整";
                default: return "未知候选";
            }
        }

        public static string KnownCode(string code)
        {
            // Normalizes any code outside the six strategy codes to unknown; these are the same
            // codes Title labels.
            return new[] { "original", "structure", "balanced", "thumbnail", "raw-preview", "timing" }.Contains(code) ? code : "unknown";
        }

        /// <summary>
        /// Builds a child request carrying only the listed fields; Resources and Trace are not
        /// copied, so Run merges tools and peak working set back after each execution.
        /// </summary>
        static RepairRequest Copy(RepairRequest source, string operation, string directory, RepairMode mode, int seconds)
        {
            return new RepairRequest
            {
                InputPath = source.InputPath,
                OutputDirectory = directory,
                ReferencePath = source.ReferencePath,
                Operation = operation,
                Tools = source.Tools,
                Mode = mode,
                TimeoutSeconds = seconds,
                CancellationFile = source.CancellationFile,
                ForceRepair = source.ForceRepair,
                AudioOffsetSeconds = source.AudioOffsetSeconds,
                RebuildContinuousTiming = source.RebuildContinuousTiming,
                RemoveLocationMetadata = source.RemoveLocationMetadata,
                SalvageWithoutReference = source.SalvageWithoutReference,
                NoReferenceFrameRate = source.NoReferenceFrameRate,
                NoReferenceCodec = source.NoReferenceCodec
            };
        }

        public static RepairResult Run(RepairRequest request, Action<RepairProgress> progress = null)
        {
            SafeFiles.CheckOperation(request);
            // Holding the input, and the reference if it exists, open with FileShare.Read keeps
            // other processes from writing them during all attempts.
            using (FileStream inputGuard = new FileStream(request.InputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream referenceGuard = File.Exists(request.ReferencePath) ? new FileStream(request.ReferencePath, FileMode.Open, FileAccess.Read, FileShare.Read) : null)
            using (JobWorkspace workspace = new JobWorkspace(request.OutputDirectory, request.WorkspaceId))
            {
            SourceIdentity input = new SourceIdentity(request.InputPath);
            SourceIdentity reference = referenceGuard == null ? null : new SourceIdentity(request.ReferencePath);
            if (progress != null) progress(new RepairProgress { Stage = "trials", Message = "先诊断并选择适用策略", Percent = 5 });
            int diagnosticSeconds = SafeFiles.RemainingSeconds(request);
            // Fewer than five remaining seconds aborts before diagnosis, whereas later candidates
            // are just skipped under the same limit.
            if (diagnosticSeconds < 5) throw new TimeoutException();
            RepairResult diagnostic = RepairEngine.Execute(Copy(request, "diagnose", workspace.FilePath("diagnostic"), request.Mode, diagnosticSeconds), null);
            MergeTools(request, diagnostic);
            if (diagnostic.State == RecoveryState.Cancelled) throw new OperationCanceledException();
            // A healthy file becomes a single original trial unless the caller forces repair,
            // shifts audio or rebuilds timing; the returned result is a JSON round-trip clone of
            // the diagnostic.
            if (diagnostic.State == RecoveryState.Healthy && !request.ForceRepair && request.AudioOffsetSeconds == 0 && !request.RebuildContinuousTiming)
            {
                RepairResult originalOnly = Clone(diagnostic);
                originalOnly.Trials.Add(new TrialCandidate { Code = "original", Result = diagnostic });
                originalOnly.RecommendedTrialCode = "original";
                input.AssertUnchanged(); if (reference != null) reference.AssertUnchanged();
                SafeFiles.CheckOperation(request);
                return originalOnly;
            }
            // RAW input gets only a preview attempt and timing requests only a timing attempt;
            // otherwise structure runs, with balanced added in Balanced mode.
            List<string> plans = new List<string>();
            if (RawPhotos.IsRaw(request.InputPath)) plans.Add("raw-preview");
            else if (request.AudioOffsetSeconds != 0 || request.RebuildContinuousTiming) plans.Add("timing");
            else { plans.Add("structure"); if (request.Mode == RepairMode.Balanced) plans.Add("balanced"); }
            // Thumbnail salvage is added only for JPEG input in Balanced mode when the diagnostic
            // failed.
            if (plans.Count < 3 && request.Mode == RepairMode.Balanced && new[] { ".jpg", ".jpeg" }.Contains(Path.GetExtension(request.InputPath).ToLowerInvariant()) && diagnostic.State == RecoveryState.Failed) plans.Add("thumbnail");
            // Needed space is input size × (plans + 1) × 4 plus 67108864 bytes; a 10,000,000-byte
            // input with two plans needs 120,000,000 + 67,108,864 bytes, and checked turns
            // overflow into an exception.
            SafeFiles.EnsureSpace(request, checked(new FileInfo(request.InputPath).Length * (plans.Count + 1L) * 4 + 67108864));
            List<TrialCandidate> attempts = new List<TrialCandidate>();
            List<string> promoted = new List<string>();
            // Maps a content hash to the first strategy code that produced those bytes and to
            // their promoted path.
            Dictionary<string, Tuple<string, string>> outputsByHash = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);
            // Any exception below deletes every promoted file, ignoring IO and access errors, then
            // rethrows; the workspace is disposed by its using.
            try
            {
            for (int order = 0; order < plans.Count; order++)
            {
                SafeFiles.CheckOperation(request);
                // Running short of time ends the loop without error, and untried plans do not
                // appear in Trials.
                int seconds = SafeFiles.RemainingSeconds(request); if (seconds < 5) break;
                string code = plans[order]; string directory = workspace.FilePath("candidate-" + order);
                string operation = code == "thumbnail" || code == "raw-preview" ? code : "repair";
                // Only structure runs in StructureOnly mode; every other strategy runs in Balanced
                // mode.
                RepairRequest item = Copy(request, operation, directory, code == "structure" ? RepairMode.StructureOnly : RepairMode.Balanced, seconds);
                // The per-iteration copy keeps the lambda from seeing later values of order. After
                // the first 10 percent, each attempt gets a slice of 75 divided by the plan count;
                // with two plans, the second attempt at 50 percent reports 10 + 37.5 + 18.75 =
                // 66.25.
                int candidateOrder = order;
                RepairResult done = RepairEngine.Execute(item, update => { if (progress != null) progress(new RepairProgress { Stage = "trials", Message = Title(code) + " · " + update.Message, Percent = 10 + candidateOrder * 75.0 / plans.Count + Math.Min(100, update.Percent) * .75 / plans.Count }); });
                MergeTools(request, done);
                request.Resources.Usage.ToolPeakWorkingSetBytes = Math.Max(request.Resources.Usage.ToolPeakWorkingSetBytes, done.Resources.ToolPeakWorkingSetBytes);
                if (done.State == RecoveryState.Cancelled) throw new OperationCanceledException();
                TrialCandidate trial = new TrialCandidate { Code = code, Result = done }; attempts.Add(trial);
                // Unverified attempts stay listed in Trials but promote no files.
                if (!done.Verified) continue;
                // Collects the main output, segments, verified exports and verified frames with a
                // path, dropping empty paths and case-insensitive duplicates.
                string[] files = new[] { done.OutputPath }.Concat(done.Segments.Select(segment => segment.OutputPath)).Concat(done.Exports.Where(export => export.Verified).Select(export => export.Path)).Concat(done.Sequence.Frames.Where(frame => frame.Verified && frame.Path.Length > 0).Select(frame => frame.Path)).Where(path => !string.IsNullOrEmpty(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // A file outside the attempt's folder, a missing or empty file, or more than 128
                // files aborts the whole run, and the files already promoted are deleted.
                if (files.Length > 128 || files.Any(path => !FolderScan.Within(path, directory) || !File.Exists(path) || new FileInfo(path).Length == 0)) throw new IOException("候选输出范围或读取验证无效。");
                Dictionary<string, string> final = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string path in files)
                {
                SafeFiles.CheckOperation(request);
                // Sources are rechecked before each file is hashed and promoted, not only at the
                // end.
                input.AssertUnchanged(); if (reference != null) reference.AssertUnchanged();
                string hash = Hash(request, path); Tuple<string, string> shared;
                // Identical bytes reuse the earlier promoted path, and DuplicateOf records the
                // code that first produced them, which can be this same attempt.
                if (outputsByHash.TryGetValue(hash, out shared)) { final[path] = shared.Item2; trial.DuplicateOf = shared.Item1; continue; }
                string output = SafeFiles.Promote(path, request.InputPath, request.OutputDirectory, Path.GetExtension(path));
                promoted.Add(output); final[path] = output; outputsByHash[hash] = Tuple.Create(code, output);
                }
                // Every collected path has an entry in final, so these lookups point each
                // reference at its promoted or shared copy.
                if (done.OutputPath.Length > 0) done.OutputPath = final[done.OutputPath];
                foreach (RecoverySegment segment in done.Segments) segment.OutputPath = final[segment.OutputPath];
                foreach (ContentExport export in done.Exports.Where(export => export.Verified)) export.Path = final[export.Path];
                foreach (ImageFrameInfo frame in done.Sequence.Frames.Where(frame => frame.Verified && frame.Path.Length > 0)) frame.Path = final[frame.Path];
                done.PreviewPath = done.MediaType == "image" && done.OutputPath.Length > 0 ? done.OutputPath : "";
            }
            input.AssertUnchanged(); if (reference != null) reference.AssertUnchanged(); SafeFiles.CheckOperation(request);
            // A verified structure attempt is preferred; otherwise the first verified attempt in
            // plan order is recommended.
            TrialCandidate recommended = attempts.FirstOrDefault(item => item.Verified && item.Code == "structure");
            if (recommended == null) recommended = attempts.FirstOrDefault(item => item.Verified);
            RepairResult result = Clone(recommended == null ? diagnostic : recommended.Result);
            result.Trials = attempts; result.RecommendedTrialCode = recommended == null ? "" : recommended.Code;
            // With nothing verified, the diagnostic's clone is returned with outputs cleared and
            // an empty recommended code.
            if (recommended == null) { result.Verified = false; result.OutputPath = result.PreviewPath = ""; result.Message = "适用策略均未取得可验证恢复结果；请查看各候选的失败或参考条件。"; }
            else result.Message = "试修完成，优先选择已验证的保留编码方案；候选指标不证明原始内容完整。";
            result.Warnings.Add("各候选分别验证。相同字节的输出只保存一份；尺寸、时长及文件大小不代表恢复比例。未知或丢失内容不补造。");
            return result;
            }
            catch { foreach (string path in promoted) try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } throw; }
            }
        }

        static RepairResult Clone(RepairResult result)
        {
            // Copies by serializing to JSON and reading the text back.
            return Json.Deserialize<RepairResult>(Json.Serialize(result));
        }

        static string Hash(RepairRequest request, string file)
        {
            // Reads in 131072-byte chunks, checks the operation state between chunks and returns
            // uppercase hex.
            using (FileStream stream = File.OpenRead(file)) using (SHA256 sha = SHA256.Create())
            {
                byte[] data = new byte[131072]; int count;
                while ((count = stream.Read(data, 0, data.Length)) > 0) { SafeFiles.CheckOperation(request); sha.TransformBlock(data, 0, count, null, 0); }
                SafeFiles.CheckOperation(request); sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "");
            }
        }

        static void MergeTools(RepairRequest request, RepairResult result)
        {
            // Adds only result tools whose names are not yet in the trace, so the first entry per
            // name wins; without a trace nothing is merged.
            if (request.Trace == null) return;
            foreach (ReportedTool tool in result.Details.Tools) if (!request.Trace.Tools.Any(existing => existing.Name == tool.Name)) request.Trace.Tools.Add(tool);
        }
    }
}
