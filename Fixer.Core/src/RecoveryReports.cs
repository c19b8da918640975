/*
 * Builds an export-safe recovery report from repair results by copying each result field by field
 * into fresh report objects. Along the way, counts are clamped to fixed ranges, strings are
 * checked against fixed allow-lists or patterns, and free text is replaced with catalog text.
 * Create makes one ReportItem per non-null result: it first clones the result and normalizes the
 * clone through ReportDetails.Complete, then copies the nested sections and sub-lists, each with
 * its own bounds. Save runs Create and hands the finished report to AtomicJson. The private
 * helpers at the end normalize numbers, validate time values and map method keys to display
 * titles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Fixer.Core
{
    /// <summary>由单次保守分析和多种候选恢复构成的本机化恢复报告。
    /// <para>RecoveryReports 的公开接口。</para></summary>
    public static class RecoveryReports
    {
        /// <summary>
        /// Turns NaN, infinities and negatives into 0 and keeps other values unchanged, so -3.5
        /// becomes 0.0 while 2.0 stays 2.0; used wherever a duration, rate or elapsed time must be
        /// a finite non-negative number.
        /// </summary>
        static double Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) ? Math.Max(0.0, value) : 0.0;
        }

        /// <summary>构造经过范围验证的恢复报告。 <para>RecoveryReports.Create 的公开接口。</para></summary>
        public static RecoveryReport Create(IEnumerable<RepairResult> results)
        {
            // Round-trip "o" format with the invariant culture gives the same ISO 8601 text
            // whatever the machine's locale.
            var report = new RecoveryReport { CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) };
            // Null results are skipped, so they consume no item number and the report may have
            // fewer items than the input sequence.
            foreach (RepairResult result in results.Where(result => result != null))
            {
                // 代表性结果和每个子项都要经过独立防线。先克隆待验证的结果，避免
                // ReportDetails 的防御清洗写回原结果对象。
                var validatedResult = new RepairResult
                {
                    State = Enum.IsDefined(typeof(RecoveryState), result.State) ? result.State : RecoveryState.Failed,
                    Verified = Enum.IsDefined(typeof(RecoveryState), result.State)
                        ? result.Verified
                        : false,
                    MediaType = result.MediaType,
                    OutputPath = result.OutputPath,
                    Method = result.Method,
                    Width = result.Width,
                    Height = result.Height,
                    DurationSeconds = result.DurationSeconds,
                    OutputBytes = result.OutputBytes,
                    Warnings = result.Warnings,
                    Diagnosis = result.Diagnosis,
                    Resources = result.Resources,
                    Details = new RecoveryDetails
                    {
                        ErrorCode = result.Details?.ErrorCode ?? "",
                        Operation = result.Details?.Operation ?? "unknown",
                        Strategy = result.Details?.Strategy ?? "unknown",
                        Steps = result.Details?.Steps,
                        Tools = result.Details?.Tools,
                    },
                };
                // An undefined State was already forced to Failed with Verified false above, so
                // the rest of this item never reports an unknown state as verified.
                string representativeCode = validatedResult.Details?.ErrorCode ?? "";
                // Must run before the item is built, because the item reads ErrorCode, Advice,
                // VerificationScope and VerificationTarget from the clone's Details. Advice and
                // the two verification fields were not copied into the clone, so their values come
                // from this call or stay at their defaults.
                ReportDetails.Complete(null, validatedResult, representativeCode);
                // Each missing section is replaced with an empty default, so the clamps below can
                // read every field without null checks. Timing, copy and region data come from the
                // original result because the clone does not carry them.
                var resources = validatedResult.Resources ?? new ResourceUsage();
                var timing = result.Timing ?? new TimingCorrection();
                var copy = result.CopyRecovery ?? new CopyRecoveryData();
                var regions = result.Regions ?? new RegionalRecoveryData();
                // Region dimensions are capped to 0..65535 before use; the area filter and the
                // pixel caps below both depend on these cleaned values rather than on the raw
                // ones.
                int regionWidth = Math.Max(0, Math.Min(65535, regions.Width));
                int regionHeight = Math.Max(0, Math.Min(65535, regions.Height));
                // The product is computed in long because 65535 × 65535 = 4,294,836,225 exceeds
                // int; for a 4000×3000 region the cap on recovered and unknown pixels is
                // 12,000,000.
                long maximumRegionPixels = (long)regionWidth * regionHeight;
                // Ids follow the running item count, so the third non-null result becomes
                // "file-003"; the width, enum and string fallbacks below keep each field inside a
                // fixed set or range.
                var item = new ReportItem
                {
                    Id = "file-" + (report.Items.Count + 1).ToString("D3", CultureInfo.InvariantCulture),
                    State = Enum.IsDefined(typeof(RecoveryState), validatedResult.State)
                        ? validatedResult.State : RecoveryState.Failed,
                    MediaType = validatedResult.MediaType == "image"
                        || validatedResult.MediaType == "video"
                        || validatedResult.MediaType == "audio"
                            ? validatedResult.MediaType : "unknown",
                    ErrorCode = validatedResult.Details.ErrorCode,
                    Advice = validatedResult.Details.Advice,
                    Verified = validatedResult.Verified,
                    Operation = SafeFiles.IsKnownOperation(validatedResult.Details.Operation)
                        ? validatedResult.Details.Operation : "unknown",
                    Strategy = new[] { "balanced", "structure-only" }.Contains(validatedResult.Details.Strategy)
                        ? validatedResult.Details.Strategy : "unknown",
                    RecoveryMethod = MethodTitle(result.Method),
                    VerificationScope = validatedResult.Details.VerificationScope,
                    VerificationTarget = validatedResult.Details.VerificationTarget,
                    Width = Math.Max(0, validatedResult.Width),
                    Height = Math.Max(0, validatedResult.Height),
                    DurationSeconds = Finite(validatedResult.DurationSeconds),
                    OutputBytes = Math.Max(0, validatedResult.OutputBytes),
                    WarningCount = validatedResult.Warnings?.Count ?? 0,
                    Resources = new ResourceUsage
                    {
                        InputBytes = Math.Max(0, resources.InputBytes),
                        EstimatedWorkBytes = Math.Max(0, resources.EstimatedWorkBytes),
                        MinimumAvailableBytes = Math.Max(0, resources.MinimumAvailableBytes),
                        ToolPeakWorkingSetBytes = Math.Max(0, resources.ToolPeakWorkingSetBytes),
                        ElapsedSeconds = Finite(resources.ElapsedSeconds),
                    },
                    Timing = new TimingCorrection
                    {
                        // 只有原子验证的最终文件才允许显示为已修正；预览、候选及取消后的
                        // 中间文件都不能继承请求的偏移。
                        Applied = timing.Applied && validatedResult.Verified,
                        ContinuousRebuild = timing.ContinuousRebuild,
                        RequestedAudioShiftSeconds = Signed(timing.RequestedAudioShiftSeconds) ?? 0.0,
                        BeforeStartDifferenceSeconds = Signed(timing.BeforeStartDifferenceSeconds),
                        AfterStartDifferenceSeconds = Signed(timing.AfterStartDifferenceSeconds),
                        PacketsInspected = Math.Max(0, Math.Min(512, timing.PacketsInspected)),
                        ReversedDts = Math.Max(0, Math.Min(512, timing.ReversedDts)),
                        LongGaps = Math.Max(0, Math.Min(512, timing.LongGaps)),
                    },
                    CopyRecovery = new CopyRecoveryData
                    {
                        Method = new[] { "png-crc", "majority" }.Contains(copy.Method) ? copy.Method : "",
                        Bytes = Math.Max(0, copy.Bytes),
                        DifferentBytes = Math.Max(0, Math.Min(copy.Bytes, copy.DifferentBytes)),
                        ConflictingBytes = Math.Max(0, Math.Min(copy.Bytes, copy.ConflictingBytes)),
                        Compared = copy.Compared,
                        ExpectedHashMatched = copy.ExpectedHashMatched,
                        RangesLimited = copy.RangesLimited,
                    },
                    Regions = new RegionalRecoveryData
                    {
                        Format = new[] { "JPEG", "HEIC" }.Contains(regions.Format) ? regions.Format : "",
                        Width = regionWidth,
                        Height = regionHeight,
                        RecoveredPixels = Math.Max(0, Math.Min(maximumRegionPixels, regions.RecoveredPixels)),
                        UnknownPixels = Math.Max(0, Math.Min(maximumRegionPixels, regions.UnknownPixels)),
                    },
                };
                // Areas must lie fully inside the cleaned region. The bound is written as X <=
                // regionWidth - Width so that X + Width cannot overflow: with width 100, X 90 and
                // Width 10 pass, but Width 11 is dropped. A zero-size region admits no areas, and
                // at most 16384 valid areas are kept after filtering.
                foreach (PixelRegion area in (regions.Areas ?? new List<PixelRegion>())
                    .Where(area => area != null
                        && area.X >= 0 && area.Y >= 0 && area.Width > 0 && area.Height > 0
                        && area.X <= regionWidth - area.Width
                        && area.Y <= regionHeight - area.Height).Take(16384))
                {
                    // Only geometry, index and verification flag are copied; the index is forced
                    // into 1..16384 even when the source value is 0 or negative.
                    item.Regions.Areas.Add(new PixelRegion
                    {
                        Index = Math.Max(1, Math.Min(16384, area.Index)),
                        X = area.X,
                        Y = area.Y,
                        Width = area.Width,
                        Height = area.Height,
                        Verified = area.Verified,
                    });
                }
                // Only the first eight non-null sources are considered, matching the 1..8 range
                // that the byte ranges below require for SourceIndex.
                foreach (CopyContribution source in (copy.Sources ?? new List<CopyContribution>())
                    .Where(source => source != null).Take(8))
                {
                    // A hash is kept only if it is exactly 64 hex characters; otherwise it is
                    // empty. SelectedBytes is capped by the already cleaned total Bytes, not by
                    // the raw value.
                    item.CopyRecovery.Sources.Add(new CopyContribution
                    {
                        Index = Math.Max(1, Math.Min(8, source.Index)),
                        Sha256 = Regex.IsMatch(source.Sha256 ?? "", @"\A[0-9a-fA-F]{64}\z") ? source.Sha256 : "",
                        SelectedBytes = Math.Max(0, Math.Min(item.CopyRecovery.Bytes, source.SelectedBytes)),
                    });
                }
                // Ranges are checked against the cleaned byte total, with Length <= Bytes - Offset
                // avoiding overflow. For 1000 bytes, offset 900 with length 100 passes and length
                // 101 is dropped. A range naming source 0 or 9 is discarded, not clamped.
                foreach (CopyByteRange range in (copy.Ranges ?? new List<CopyByteRange>())
                    .Where(range => range != null && range.Offset >= 0 && range.Length > 0
                        && range.Offset <= item.CopyRecovery.Bytes
                        && range.Length <= item.CopyRecovery.Bytes - range.Offset
                        && range.SourceIndex >= 1 && range.SourceIndex <= 8).Take(4096))
                {
                    item.CopyRecovery.Ranges.Add(new CopyByteRange { Offset = range.Offset, Length = range.Length, SourceIndex = range.SourceIndex });
                }
                // Source bit depth must be one of 8, 12, 14 or 16 and stored depth exactly 16; any
                // other value is reported as 0. Preserved tag ids are limited to 0..65535,
                // de-duplicated, and cut to the first 64.
                DngRecoveryData dng = result.Dng ?? new DngRecoveryData();
                item.Dng = new DngRecoveryData
                {
                    SourceBitDepth = new[] { 8, 12, 14, 16 }.Contains(dng.SourceBitDepth) ? dng.SourceBitDepth : 0,
                    StoredBitDepth = dng.StoredBitDepth == 16 ? 16 : 0,
                    Samples = Math.Max(0, Math.Min(40000000L, dng.Samples)),
                    WhiteLevel = Math.Max(0, Math.Min(65535, dng.WhiteLevel)),
                    IndependentSamplesMatched = dng.IndependentSamplesMatched,
                    SampleSha256 = Regex.IsMatch(dng.SampleSha256 ?? "", "^[a-fA-F0-9]{64}$") ? dng.SampleSha256.ToLowerInvariant() : "",
                    PreservedTags = (dng.PreservedTags ?? new List<int>()).Where(id => id >= 0 && id <= 65535).Distinct().Take(64).ToList(),
                };
                // Only the kind and verification flag of each export are reported; unlisted kinds
                // become "content". Ids are numbered per item as "export-0001" onward, up to 2048.
                foreach (ContentExport export in (result.Exports ?? new List<ContentExport>()).Where(export => export != null).Take(2048))
                    item.Exports.Add(new ReportExport { Id = "export-" + (item.Exports.Count + 1).ToString("D4"),
                        Kind = new[] { "video", "audio", "frame", "image-page", "image", "sensor-inspection" }.Contains(export.Kind) ? export.Kind : "content",
                        Verified = export.Verified });
                // LastByte is raised to at least the cleaned FirstByte, so FirstByte 500 with
                // LastByte 200 reports 500..500. The frame cap is chosen from the raw
                // result.Method string, frame rate is bounded to 0..120, and original timing is
                // always reported as unknown.
                foreach (RecoverySegment segment in (result.Segments ?? new List<RecoverySegment>()).Where(segment => segment != null).Take(64))
                {
                    // H264/H265 参数保留抢救的片段最多记录 4096 帧，
                    // 其余方法的片段最多记录 512 帧。
                    item.Segments.Add(new ReportSegment
                    {
                        Id = "segment-" + (item.Segments.Count + 1).ToString("D3"),
                        FirstByte = Math.Max(0, segment.FirstByte),
                        LastByte = Math.Max(Math.Max(0, segment.FirstByte), segment.LastByte),
                        Frames = Math.Max(0, Math.Min(result.Method == "parameter-preserved NAL salvage"
                            ? 4096 : 512, segment.Frames)),
                        PlaybackFrameRate = Math.Min(120.0, Finite(segment.PlaybackFrameRate)),
                        DurationSeconds = Finite(segment.DurationSeconds),
                        OriginalTimingKnown = false,
                    });
                }
                // Findings are rebuilt from their code alone: title and suggested action come from
                // the catalog, and the evidence is fixed text, so no free text from the finding
                // reaches the report.
                foreach (DiagnosticFinding finding in validatedResult.Diagnosis?.Findings
                    ?? new List<DiagnosticFinding>())
                {
                    if (finding == null)
                        continue;
                    // Title and advice are looked up with the normalized code, so the two can
                    // never disagree with the code that is exported. Certainty falls back to
                    // "observed", severity to "warning", and any target other than "output"
                    // becomes "original".
                    string code = ReportCatalog.KnownCode(finding.Code);
                    item.Findings.Add(new DiagnosticFinding
                    {
                        Code = code,
                        Title = ReportCatalog.Title(code),
                        Evidence = "详见此诊断类型与本项验证结果；原始自由文本未导出。",
                        SuggestedAction = ReportCatalog.Advice(code),
                        Certainty = new[] { "observed", "confirmed", "suspected" }.Contains(finding.Certainty)
                            ? finding.Certainty : "observed",
                        Severity = new[] { "info", "warning", "error" }.Contains(finding.Severity)
                            ? finding.Severity : "warning",
                        Target = finding.Target == "output" ? "output" : "original",
                    });
                }
                // 结构报告只导出已批准恢复动作的代码名，不导出自由编排描述。
                foreach (RecoveryStep step in validatedResult.Details.Steps ?? new List<RecoveryStep>())
                {
                    // Steps with an unlisted code are dropped, not renamed. The exported action
                    // text comes from ReportDetails.StepTitle rather than from the step's own
                    // Action.
                    if (step != null && new[]
                    {
                        "check-input", "diagnose", "probe", "decode", "reference", "remux",
                        "salvage", "timing", "segments", "validate", "audio-diagnose",
                        "extract", "reference-search", "nal-salvage", "trials", "timeline",
                        "image-frames", "image-publish", "tiff-pages", "raw-sensor",
                        "dng-rebuild", "image-regions", "copy-compare",
                    }.Contains(step.Code))
                        item.Steps.Add(new RecoveryStep { Code = step.Code, Action = ReportDetails.StepTitle(step.Code),
                            StartedSeconds = Finite(step.StartedSeconds) });
                }
                // Only the four listed tool names pass. A version such as "6.1.1" or
                // "v12-abcdef1-dirty" is kept, while "n6.1" becomes "unknown"; hashes are
                // lowercased or emptied.
                foreach (ReportedTool tool in validatedResult.Details.Tools ?? new List<ReportedTool>())
                {
                    if (tool != null && new[] { "ffmpeg", "ffprobe", "untrunc", "libtiff.net" }.Contains(tool.Name))
                        item.Tools.Add(new ReportedTool
                        {
                            Name = tool.Name,
                            // 版本只允许版本号、发行构建或修订标识；编码名、工具输出
                            // 和工作目录关键词都不能随报告导出。
                            Version = Regex.IsMatch(tool.Version ?? "", @"^(?:[0-9]+\.[0-9]+(?:\.[0-9]+)?|v[0-9]+-[a-f0-9]{7,40}(?:-dirty)?)$")
                                ? tool.Version : "unknown",
                            Sha256 = Regex.IsMatch(tool.Sha256 ?? "", "^[a-fA-F0-9]{64}$")
                                ? tool.Sha256.ToLowerInvariant() : "",
                        });
                }
                // The item is added before its Assessment, Sequence, Timeline and Trials are
                // filled in. Because the list holds the same object, those later assignments still
                // appear in the returned report.
                report.Items.Add(item);
                // Like the other sections, a missing timeline or assessment is replaced with a
                // default so that the copies below need no null checks.
                var timeline = result.Timeline ?? new TimelineData();
                var assessment = result.Assessment ?? new FormatAssessment();
                // Format, primary type and colour type must match their short lists or become
                // "unknown"; item, grid and link counts are bounded, while width and height are
                // only floored at 0.
                item.Assessment = new FormatAssessment
                {
                    Format = new[] { "HEIF", "RAW" }.Contains(assessment.Format) ? assessment.Format : "unknown",
                    MetadataValid = assessment.MetadataValid,
                    PayloadRangesValid = assessment.PayloadRangesValid,
                    Limited = assessment.Limited,
                    PrimaryId = assessment.PrimaryId,
                    PrimaryType = new[] { "hvc1", "grid", "iden", "iovl", "CFA" }.Contains(assessment.PrimaryType) ? assessment.PrimaryType : "unknown",
                    ItemCount = Math.Max(0, Math.Min(1024, assessment.ItemCount)),
                    Width = Math.Max(0, assessment.Width),
                    Height = Math.Max(0, assessment.Height),
                    BitDepth = Math.Max(0, Math.Min(32, assessment.BitDepth)),
                    GridRows = Math.Max(0, Math.Min(256, assessment.GridRows)),
                    GridColumns = Math.Max(0, Math.Min(256, assessment.GridColumns)),
                    AuxiliaryLinks = Math.Max(0, Math.Min(1024, assessment.AuxiliaryLinks)),
                    ColorType = new[] { "ICC", "nclx" }.Contains(assessment.ColorType) ? assessment.ColorType : "unknown",
                    ColorTransfer = Math.Max(0, Math.Min(65535, assessment.ColorTransfer)),
                };
                // Only the first eight non-null features are kept, and an unlisted feature code is
                // kept as "unknown" rather than dropped.
                foreach (AssessmentFeature feature in (assessment.Features ?? new List<AssessmentFeature>()).Where(feature => feature != null).Take(8))
                    item.Assessment.Features.Add(new AssessmentFeature
                    {
                        Code = new[] { "direct-hevc", "grid", "auxiliary", "hdr", "icc", "nclx", "sensor" }.Contains(feature.Code)
                            ? feature.Code : "unknown",
                        Present = feature.Present,
                        CanTry = feature.CanTry,
                    });
                // The sequence default is taken here but used after the sensor loop. Sensors are
                // read from the assessment, at most 128, with Index forced into 0..127.
                var sequence = result.Sequence ?? new ImageSequenceInfo();
                foreach (RawSensorRegion sensor in (assessment.Sensors ?? new List<RawSensorRegion>()).Where(sensor => sensor != null).Take(128))
                {
                    RawSensorRegion reportedSensor = new RawSensorRegion
                    {
                        Index = Math.Max(0, Math.Min(127, sensor.Index)),
                        DirectoryOffset = Math.Max(0L, sensor.DirectoryOffset),
                        Width = Math.Max(0, sensor.Width),
                        Height = Math.Max(0, sensor.Height),
                        BitDepth = Math.Max(0, Math.Min(32, sensor.BitDepth)),
                        Compression = Math.Max(0, Math.Min(65535, sensor.Compression)),
                        ByteOrder = (new[] { "little", "big" }.Contains(sensor.ByteOrder)) ? sensor.ByteOrder : "unknown",
                        CfaPattern = (new[] { "RGGB", "BGGR", "GRBG", "GBRG" }.Contains(sensor.CfaPattern)) ? sensor.CfaPattern : "unknown",
                        BoundsValid = sensor.BoundsValid,
                        CanExport = sensor.CanExport,
                        Bytes = Math.Max(0, sensor.Bytes),
                        Sha256 = Regex.IsMatch(sensor.Sha256 ?? "", "^[a-fA-F0-9]{64}$") ? sensor.Sha256.ToLowerInvariant() : "",
                    };
                    // Raw data ranges are only floored at 0; unlike the copy ranges, they are not
                    // checked against a sensor byte total. At most 4096 are kept per sensor.
                    foreach (RawDataRange range in (sensor.Ranges ?? new List<RawDataRange>()).Where(range => range != null).Take(4096))
                        reportedSensor.Ranges.Add(new RawDataRange { Offset = Math.Max(0, range.Offset), Length = Math.Max(0, range.Length) });
                    item.Assessment.Sensors.Add(reportedSensor);
                }
                // Declared frames are capped at 128, matching the 128-frame limit on the copied
                // frame list below.
                item.Sequence = new ImageSequenceInfo
                {
                    Format = new[] { "PNG", "APNG", "GIF", "WebP", "TIFF", "BigTIFF" }.Contains(sequence.Format)
                        ? sequence.Format : "unknown",
                    CanvasWidth = Math.Max(0, sequence.CanvasWidth),
                    CanvasHeight = Math.Max(0, sequence.CanvasHeight),
                    DeclaredFrames = Math.Max(0, Math.Min(128, sequence.DeclaredFrames)),
                    OrderingKnown = sequence.OrderingKnown,
                    ContainerComplete = sequence.ContainerComplete,
                    Limited = sequence.Limited,
                };
                // Frame timing counts as known only when the sequence ordering is also known.
                // Dispose is bounded to 0..3 and Blend to 0..1. An error is kept only as
                // "pixels-unreadable"; empty or null becomes "" and any other text becomes
                // "unknown".
                foreach (ImageFrameInfo frame in (sequence.Frames ?? new List<ImageFrameInfo>()).Where(frame => frame != null).Take(128))
                    item.Sequence.Frames.Add(new ImageFrameInfo
                    {
                        Index = Math.Max(0, Math.Min(127, frame.Index)),
                        Width = Math.Max(0, frame.Width), Height = Math.Max(0, frame.Height),
                        X = Math.Max(0, frame.X), Y = Math.Max(0, frame.Y),
                        // 导出项只保存可定位字段；任意诊断或像素字节一律清空。
                        BitDepth = new[] { 1, 2, 4, 8, 16 }.Contains(frame.BitDepth) ? frame.BitDepth : 0,
                        DelaySeconds = Finite(frame.DelaySeconds),
                        TimingKnown = frame.TimingKnown && sequence.OrderingKnown,
                        Dispose = Math.Max(0, Math.Min(3, frame.Dispose)), Blend = Math.Max(0, Math.Min(1, frame.Blend)),
                        Verified = frame.Verified, Error = frame.Error == "pixels-unreadable" ? frame.Error
                            : string.IsNullOrEmpty(frame.Error) ? "" : "unknown",
                    });
                // Packet, window and range limits come from DamageTimeline. Origin may be negative
                // but falls back to 0.0 when it is not finite. Resumed windows cannot exceed
                // completed windows, so 10 completed and 15 resumed report 10. An empty stop
                // reason is allowed.
                item.Timeline = new TimelineData
                {
                    Duration = Finite(timeline.Duration),
                    Origin = TimelineTime(timeline.Origin) ?? 0.0,
                    Packets = Math.Max(0, Math.Min(DamageTimeline.LongPacketLimit, timeline.Packets)),
                    Limited = timeline.Limited,
                    PacketScanFinished = timeline.PacketScanFinished,
                    UnlocatedCount = Math.Max(0, Math.Min(DamageTimeline.LongPacketLimit, timeline.UnlocatedCount)),
                    Mode = new[] { "quick", "full", "range" }.Contains(timeline.Mode) ? timeline.Mode : "unknown",
                    RequestedStart = Finite(timeline.RequestedStart),
                    RequestedEnd = Finite(timeline.RequestedEnd),
                    WindowSeconds = Math.Max(0, Math.Min(DamageTimeline.MaxWindowSeconds, timeline.WindowSeconds)),
                    PlannedWindows = Math.Max(0, Math.Min(DamageTimeline.MaxWindows, timeline.PlannedWindows)),
                    CompletedWindows = Math.Max(0, Math.Min(DamageTimeline.MaxWindows, timeline.CompletedWindows)),
                    ResumedWindows = Math.Max(0, Math.Min(Math.Min(DamageTimeline.MaxWindows, timeline.CompletedWindows), timeline.ResumedWindows)),
                    ScannedSeconds = Finite(timeline.ScannedSeconds),
                    WindowScanFinished = timeline.WindowScanFinished,
                    PacketLimitReached = timeline.PacketLimitReached, AnomaliesTruncated = timeline.AnomaliesTruncated,
                    StopReason = new[] { "", "cancelled", "timeout", "resource", "unknown-duration", "window-limit" }.Contains(timeline.StopReason)
                        ? timeline.StopReason : "unknown",
                };
                // Range times stay null when they are missing or not finite, a negative byte
                // offset becomes null, and Stream is bounded to -1..1023.
                foreach (TimelineRange range in (timeline.Ranges ?? new List<TimelineRange>())
                    .Where(range => range != null).Take(DamageTimeline.RangeLimit))
                {
                    item.Timeline.Ranges.Add(new TimelineRange
                    {
                        Kind = new[] { "read-error", "readable-window", "reverse", "gap", "corrupt-packet", "unknown-time", "unscanned" }.Contains(range.Kind)
                            ? range.Kind : "unknown",
                        Start = TimelineTime(range.Start), End = TimelineTime(range.End),
                        ByteOffset = range.ByteOffset >= 0 ? range.ByteOffset : (long?)null,
                        Stream = Math.Max(-1, Math.Min(1023, range.Stream)),
                    });
                }
                // Candidates without a result are skipped, and only the first three remaining
                // candidates are reported.
                foreach (TrialCandidate candidate in (result.Trials ?? new List<TrialCandidate>())
                    .Where(candidate => candidate?.Result != null)
                    .Take(3))
                {
                    RepairResult candidateResult = candidate.Result;
                    // Recommended compares the normalized code with the raw RecommendedTrialCode,
                    // so a recommendation is flagged only when that raw code equals the normalized
                    // form.
                    string code = TrialRepair.KnownCode(candidate.Code);
                    item.Trials.Add(new ReportTrial
                    {
                        Code = code,
                        Title = TrialRepair.Title(code),
                        DuplicateOf = string.IsNullOrEmpty(candidate.DuplicateOf) ? "" :
                            TrialRepair.KnownCode(candidate.DuplicateOf),
                        Recommended = code == result.RecommendedTrialCode,
                        State = Enum.IsDefined(typeof(RecoveryState), candidateResult.State)
                            ? candidateResult.State : RecoveryState.Failed,
                        Verified = candidateResult.Verified,
                        Width = Math.Max(0, candidateResult.Width),
                        Height = Math.Max(0, candidateResult.Height),
                        DurationSeconds = Finite(candidateResult.DurationSeconds),
                        OutputBytes = Math.Max(0, candidateResult.OutputBytes),
                        Method = MethodTitle(candidateResult.Method),
                    });
                }
            }
            // Items appear in the same order as the non-null input results.
            return report;
        }

        /// <summary>原子保存恢复报告。 <para>RecoveryReports.Save 的公开接口。</para></summary>
        public static void Save(string file, IEnumerable<RepairResult> results)
        {
            // The whole report is built by Create before AtomicJson.Save is called, so an
            // exception during building happens before any write is attempted.
            AtomicJson.Save(file, Create(results));
        }

        /// <summary>
        /// Accepts finite values within one day (±86400 seconds): -2.5 stays -2.5, while 90000 or
        /// NaN become null. The requested shift then falls back to 0.0, but the before and after
        /// differences stay null.
        /// </summary>
        static double? Signed(double? value)
        {
            return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) && Math.Abs(value.Value) <= 86400.0
                ? value : null;
        }

        /// <summary>
        /// Rejects only NaN and infinities; negative and very large times are kept, unlike with
        /// Signed.
        /// </summary>
        static double? TimelineTime(double? value)
        {
            return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) ? value : null;
        }

        /// <summary>
        /// Uses exact, case-sensitive string matching; the same mapping serves both the main result
        /// and the trial candidates, so identical method keys get identical titles.
        /// </summary>
        static string MethodTitle(string method)
        {
            if (method == "timeline-export") return "另存选中视频区段并验证画面和音轨";
            if (method == "timeline-export-many") return "批量另存可读区段并逐段验证画面和音轨";
            if (method == "copy-png-crc") return "PNG有效校验块互补并严格读取验证";
            if (method == "copy-majority") return "等长副本逐字节多数一致并严格读取验证";
            if (method == "JPEG restart regions") return "JPEG重启区间熵验证及独立像素区域恢复";
            if (method == "HEIC grid regions") return "HEIC网格图块独立解码及按引用拼接";
            if (method == "PNG structure") return "PNG 结构修复";
            if (method == "APNG structure") return "APNG全部帧像素与原时序结构验证";
            if (method == "APNG verified rectangles") return "APNG独立原位深帧矩形抢救";
            if (method == "animation verified rectangles") return "动画独立RGBA帧矩形检查与导出";
            if (method == "animation container structure") return "全部已读取帧验证后的动画容器长度修复";
            if (method == "PNG readable rows") return "PNG 可读像素行抢救";
            if (method == "JPEG ending and tolerant decode") return "JPEG 文件尾修复与容错读取";
            if (method == "JPEG reference tables") return "JPEG 参考编码表恢复，表一致性未知";
            if (method == "reference index reconstruction") return "正常视频参考索引重建";
            if (method == "stream copy remux") return "视频重封装";
            if (method == "transcoded readable content") return "可解码视频内容抢救";
            if (method == "audio timestamp shift") return "手动音轨时间调整";
            if (method == "continuous timing rebuild") return "按解码内容重建连续时间轴";
            if (method == "MJPEG byte range salvage") return "无参考 MJPEG 字节范围片段抢救";
            if (method == "BMP header structure") return "BMP 头部结构修复";
            if (method == "BMP readable rows") return "BMP 完整可读行抢救";
            if (method == "TIFF readable pages") return "TIFF 前面可读页面目录修复";
            if (method == "TIFF independent pages") return "独立TIFF页，保留条带编码或重排未压缩块";
            if (method == "WebP RIFF structure") return "静态 WebP RIFF 结构修复";
            if (method == "EXIF embedded JPEG extraction") return "内嵌JPEG缩略图抢救";
            if (method == "RAW intact embedded JPEG preview") return "RAW内嵌JPEG预览抢救";
            if (method == "DNG sensor reconstruction") return "DNG重建：原采样和校准参数保留，独立解码逐采样核对";
            if (method == "DNG source sensor bytes") return "未压缩DNG传感器源字节与校验描述，RAW本体未重建";
            if (method == "progressive JPEG verified scans") return "渐进JPEG逐扫描检查与缺表恢复";
            if (method == "HEIF container length repair") return "HEIF媒体块长度检查与修复";
            if (method == "decoded readable audio") return "可读取声音解码抢救";
            if (method == "audio stream copy") return "音频重封装";
            if (method == "deterministic WAV chunk lengths") return "WAV确定长度修复";
            if (method == "parameter-preserved NAL salvage") return "H264/H265参数保留片段抢救";
            if (method == "extract-audio") return "独立声音导出";
            if (method == "extract-frames") return "有效画面采样导出";
            if (method == "extract-clip") return "指定视频片段导出";
            if (method == "metadata-info") return "有效拍摄信息读取";
            if (method == "metadata-strip") return "定位元数据移除副本";
            if (method == "metadata-organize") return "按拍摄日期另存副本";
            // Reached for null, empty or unlisted method keys, so the raw method text is never
            // exported.
            return "未记录可导出方法，或本次没有生成恢复文件";
        }
    }
}
