/*
 * Execute runs one job end to end: it fills in missing resources and trace, validates the request,
 * looks up the routine by operation name in Operations, rechecks the input's fingerprint when one
 * was given, and hands the routine's result to Diagnostics.Finish. Any exception, including one
 * from validation, becomes the result of Diagnostics.Failure. The workspace is cleaned only after
 * a valid request, and elapsed time and resource usage are attached before ReportDetails.Complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fixer.Core
{
    /// <summary>
    /// The one entry point for every file job. It never throws: an invalid request writes nothing,
    /// each failure becomes a result through Diagnostics, and the job's workspace is removed.
    /// </summary>
    public static class RepairEngine
    {
        public static RepairResult Execute(RepairRequest request, Action<RepairProgress> progress = null)
        {
            // valid turns true only after Validate succeeds, so the finally block never touches a
            // folder named by a request that failed its checks.
            RepairResult result; bool valid = false;
            try
            {
                // A null request skips these defaults; Validate then throws ArgumentException, so
                // the job ends in Diagnostics.Failure with no cleanup and no resource usage.
                if (request != null) { request.Resources = request.Resources ?? new ResourceContext(); request.Trace = request.Trace ?? new ReportTrace(); }
                ReportDetails.Record(request, "check-input");
                SafeFiles.Validate(request); valid = true;
                // A caller-supplied id is kept so routines can share the job's workspace; a new
                // one is 32 hex digits, which JobWorkspace accepts.
                if (string.IsNullOrEmpty(request.WorkspaceId)) request.WorkspaceId = Guid.NewGuid().ToString("N");
                request.Resources.Usage.InputBytes = new FileInfo(request.InputPath).Length;
                // Every stage reached is recorded for the report, and an exception thrown by the
                // caller's callback ends the job like any other failure.
                Action<RepairProgress> report = update => { ReportDetails.Record(request, update.Stage); if (progress != null) progress(update); };
                result = Dispatch(request, report);
                // The hash is taken again after the routine has finished; any difference removes
                // what the routine promoted before throwing, so no result built from a changed
                // source stays in the output folder.
                if (!string.IsNullOrEmpty(request.SourceFingerprint) && Fingerprint.Of(request.InputPath) != request.SourceFingerprint)
                {
                    Discard(request, result);
                    throw new IOException("原文件在处理期间发生变化，未保存结果。");
                }
                result = Diagnostics.Finish(request, result);
            }
            catch (Exception exception)
            {
                result = Diagnostics.Failure(request, exception);
            }
            finally
            {
                // Runs on success and on failure alike, after Finish or Failure, so the workspace
                // is gone before usage is recorded.
                if (valid) JobWorkspace.Cleanup(request.OutputDirectory, request.WorkspaceId);
            }
            if (request?.Resources != null)
            {
                // Measured after cleanup, so the elapsed time includes it.
                request.Resources.Usage.ElapsedSeconds = request.Resources.Watch.Elapsed.TotalSeconds;
                result.Resources = request.Resources.Usage;
            }
            return ReportDetails.Complete(request, result);
        }

        /// <summary>
        /// Every operation a request may name, with its routine; SafeFiles.IsKnownOperation reads
        /// the same table.
        /// </summary>
        internal static readonly Dictionary<string, Func<RepairRequest, Action<RepairProgress>, RepairResult>> Operations = new Dictionary<string, Func<RepairRequest, Action<RepairProgress>, RepairResult>>
        {
            ["repair"] = Repair, ["diagnose"] = Repair,
            ["trial"] = TrialRepair.Run,
            ["timeline"] = DamageTimeline.Inspect,
            ["timeline-export"] = DamageTimeline.Export,
            ["timeline-export-many"] = DamageTimeline.ExportMany,
            ["copy-recover"] = CopyRecovery.Run, ["copy-compare"] = CopyRecovery.Run,
            ["nal-salvage"] = NoReferenceVideo.Recover,
            ["heic-assess"] = (request, progress) => HeifAssessment.Run(request),
            ["heic-grid"] = HeifGrid.Recover,
            ["raw-assess"] = RawAssessment.Run, ["raw-sensor"] = RawAssessment.Run,
            ["raw-preview"] = RawPhotos.Recover,
            ["thumbnail"] = EmbeddedPhotos.Recover,
            ["tiff-pages"] = TiffPages.Process,
            ["animation-frames"] = ImageRepair.Repair,
            ["dng-rebuild"] = DngRecovery.Recover,
            ["references"] = ReferenceSearch.Find,
            ["extract-audio"] = MediaExtraction.Extract, ["extract-frames"] = MediaExtraction.Extract,
            ["extract-clip"] = MediaExtraction.Clip,
            ["jpeg-regions"] = JpegRegions.Recover,
            ["metadata-info"] = PhotoMetadata.Run, ["metadata-strip"] = PhotoMetadata.Run, ["metadata-organize"] = PhotoMetadata.Run
        };

        static RepairResult Dispatch(RepairRequest request, Action<RepairProgress> progress)
        {
            Func<RepairRequest, Action<RepairProgress>, RepairResult> routine;
            // Validate has already required an operation from this table before Dispatch runs.
            if (!Operations.TryGetValue(request.Operation, out routine)) throw new NotSupportedException("此操作尚未支持。");
            return routine(request, progress);
        }

        static RepairResult Repair(RepairRequest request, Action<RepairProgress> progress)
        {
            // The first match wins, in this order; an input that is not RAW, audio or an image is
            // handed to video repair.
            if (RawPhotos.IsRaw(request.InputPath)) return RawPhotos.Recover(request, progress);
            if (AudioRepair.IsAudio(request.InputPath)) return AudioRepair.Repair(request, progress);
            if (ImageRepair.IsImage(request.InputPath)) return ImageRepair.Repair(request, progress);
            return VideoRepair.Repair(request, progress);
        }

        /// <summary>
        /// Removes the files that a result promoted into the output folder; the input is never
        /// touched.
        /// </summary>
        static void Discard(RepairRequest request, RepairResult result)
        {
            // Empty paths, paths outside the output folder and the input itself are skipped, and
            // Distinct deletes a shared path once; a failed delete is ignored so that the
            // IOException that follows still reports the change.
            foreach (string file in new[] { result.OutputPath, result.PreviewPath }.Concat(result.Segments.Select(segment => segment.OutputPath)).Concat(result.Exports.Select(export => export.Path))
                .Where(path => !string.IsNullOrEmpty(path) && FolderScan.Within(path, request.OutputDirectory) && !Path.GetFullPath(path).Equals(Path.GetFullPath(request.InputPath), StringComparison.OrdinalIgnoreCase)).Distinct())
                try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
