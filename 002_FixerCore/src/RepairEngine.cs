using System;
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
            RepairResult result; bool valid = false;
            try
            {
                if (request != null) { request.Resources = request.Resources ?? new ResourceContext(); request.Trace = request.Trace ?? new ReportTrace(); }
                ReportDetails.Record(request, "check-input");
                SafeFiles.Validate(request); valid = true;
                if (string.IsNullOrEmpty(request.WorkspaceId)) request.WorkspaceId = Guid.NewGuid().ToString("N");
                request.Resources.Usage.InputBytes = new FileInfo(request.InputPath).Length;
                // Every stage reached is recorded for the report, and an exception thrown by the
                // caller's callback ends the job like any other failure.
                Action<RepairProgress> report = update => { ReportDetails.Record(request, update.Stage); if (progress != null) progress(update); };
                result = Dispatch(request, report);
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
                if (valid) JobWorkspace.Cleanup(request.OutputDirectory, request.WorkspaceId);
            }
            if (request?.Resources != null)
            {
                request.Resources.Usage.ElapsedSeconds = request.Resources.Watch.Elapsed.TotalSeconds;
                result.Resources = request.Resources.Usage;
            }
            return ReportDetails.Complete(request, result);
        }

        static RepairResult Dispatch(RepairRequest request, Action<RepairProgress> progress)
        {
            switch (request.Operation)
            {
            case "trial": return TrialRepair.Run(request, progress);
            case "timeline": return DamageTimeline.Inspect(request, progress);
            case "timeline-export": return DamageTimeline.Export(request, progress);
            case "timeline-export-many": return DamageTimeline.ExportMany(request, progress);
            case "copy-recover": case "copy-compare": return CopyRecovery.Run(request, progress);
            case "nal-salvage": return NoReferenceVideo.Recover(request, progress);
            case "heic-assess": return HeifAssessment.Run(request);
            case "heic-grid": return HeifGrid.Recover(request, progress);
            case "raw-assess": case "raw-sensor": return RawAssessment.Run(request, progress);
            case "raw-preview": return RawPhotos.Recover(request, progress);
            case "thumbnail": return EmbeddedPhotos.Recover(request, progress);
            case "tiff-pages": return TiffPages.Process(request, progress);
            case "animation-frames": return ImageRepair.Repair(request, progress);
            case "dng-rebuild": return DngRecovery.Recover(request, progress);
            case "references": return ReferenceSearch.Find(request, progress);
            case "extract-audio": case "extract-frames": return MediaExtraction.Extract(request, progress);
            case "extract-clip": return MediaExtraction.Clip(request, progress);
            case "jpeg-regions": return JpegRegions.Recover(request, progress);
            case "metadata-info": case "metadata-strip": case "metadata-organize": return PhotoMetadata.Run(request, progress);
            case "repair": case "diagnose":
                if (RawPhotos.IsRaw(request.InputPath)) return RawPhotos.Recover(request, progress);
                if (AudioRepair.IsAudio(request.InputPath)) return AudioRepair.Repair(request, progress);
                if (ImageRepair.IsImage(request.InputPath)) return ImageRepair.Repair(request, progress);
                return VideoRepair.Repair(request, progress);
            default: throw new NotSupportedException("此操作尚未支持。");
            }
        }

        /// <summary>
        /// Removes the files that a result promoted into the output folder; the input is never
        /// touched.
        /// </summary>
        static void Discard(RepairRequest request, RepairResult result)
        {
            foreach (string file in new[] { result.OutputPath, result.PreviewPath }.Concat(result.Segments.Select(segment => segment.OutputPath)).Concat(result.Exports.Select(export => export.Path))
                .Where(path => !string.IsNullOrEmpty(path) && FolderScan.Within(path, request.OutputDirectory) && !Path.GetFullPath(path).Equals(Path.GetFullPath(request.InputPath), StringComparison.OrdinalIgnoreCase)).Distinct())
                try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
