/*
 * Plans and runs a damage scan over a video's timeline with ffmpeg and ffprobe, and saves chosen
 * readable windows as separate clips. Inspect probes the duration and builds a TimelinePlan. It
 * decodes each window into a readable-window or read-error range, saving a checkpoint after every
 * window, then ScanPackets feeds ffprobe packet lines through Observe to record anomalies in the
 * same TimelineData. ExportMany checks a selection against the ranges restored from checkpoints
 * and calls Export once per range with a cloned request. Export re-encodes one range in a
 * workspace, verifies it, and promotes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Fixer.Core
{
    /// <summary>
    /// The window grid from Plan. Start and End are seconds from the media start, without Origin
    /// added. Limited is true when MaxWindows cut End short. An all-zero instance is returned when
    /// the duration is unusable.
    /// </summary>
    public sealed class TimelinePlan
    {
        public double Start { get; internal set; }
        public double End { get; internal set; }
        public int WindowSeconds { get; internal set; }
        public int Windows { get; internal set; }
        public bool Limited { get; internal set; }
    }

    /// <summary>
    /// One timeline entry. Window and unscanned entries store times with Origin added, while packet
    /// entries store the raw dts or pts values that ffprobe printed. Note looks up its text from
    /// Kind.
    /// </summary>
    public sealed class TimelineRange
    {
        public string Kind { get; set; } = "unknown";
        // Requested seek positions and ordered packet times are not located
        // decoder error offsets. Kind and packet sequence define the meaning.
        public double? Start { get; set; }
        public double? End { get; set; }
        /// <summary>
        /// -1 when the packet had no valid stream index, and for entries that are not packet
        /// entries.
        /// </summary>
        public int Stream { get; set; } = -1;
        /// <summary>
        /// The packet's pos field; null when it is absent, unparseable or negative.
        /// </summary>
        public long? ByteOffset { get; set; }
        public string Note => DamageTimeline.Title(Kind);
    }

    /// <summary>
    /// Accumulated scan state. Inspect fills it, and the checkpoint Restore and Save calls read and
    /// write it so that an interrupted scan can resume.
    /// </summary>
    public sealed class TimelineData
    {
        public double Duration { get; set; }
        public double Origin { get; set; }
        public string Mode { get; set; } = "quick";
        public double RequestedStart { get; set; }
        public double RequestedEnd { get; set; }
        public int WindowSeconds { get; set; }
        public int PlannedWindows { get; set; }
        public int CompletedWindows { get; set; }
        public int ResumedWindows { get; set; }
        /// <summary>
        /// Sum of completed window lengths; on resume, Inspect restarts at plan.Start plus this
        /// value.
        /// </summary>
        public double ScannedSeconds { get; set; }
        public bool WindowScanFinished { get; set; }
        public int Packets { get; set; }
        public bool Limited { get; set; }
        public bool PacketLimitReached { get; set; }
        public bool AnomaliesTruncated { get; set; }
        public bool PacketScanFinished { get; set; }
        public string StopReason { get; set; } = "";
        /// <summary>
        /// Counts packets without a dts; only the first one adds an unknown-time range.
        /// </summary>
        public int UnlocatedCount { get; set; }
        public List<TimelineRange> Ranges { get; set; } = new List<TimelineRange>();
    }

    public static class DamageTimeline
    {
        /// <summary>
        /// Packet cap for quick mode and for ParsePackets; full and range scans use
        /// LongPacketLimit.
        /// </summary>
        public const int PacketLimit = 20000;
        public const int LongPacketLimit = 1000000;
        /// <summary>
        /// Caps both the number of planned windows and the size of an ExportMany selection.
        /// </summary>
        public const int MaxWindows = 2048;
        public const int MaxWindowSeconds = 300;
        public const int RangeLimit = 2308;
        /// <summary>
        /// Maps a range kind to its user-facing note; "unknown" and any unlisted kind fall to the
        /// default text.
        /// </summary>
        public static string Title(string kind)
        {
            switch (kind)
            {
                case "read-error": return "请求窗口读取失败，错误帧的精确位置未知";
                case "readable-window": return "请求窗口取得可读帧，完整性未知";
                case "reverse": return "已观察到解码时间倒退";
                case "gap": return "解码时间间隔超过两秒，可能合法";
                case "corrupt-packet": return "容器标记损坏包";
                case "unknown-time": return "包时间缺失，不能定位";
                case "unscanned": return "未执行完整窗口读取检查";
                default: return "范围未知或不能定位";
            }
        }
        /// <summary>
        /// Rejects null options, a mode other than the three listed, a start that is not finite or
        /// is out of bounds, a non-positive duration, a start plus duration that overflows to
        /// infinity, and a window outside 10 to 300. WindowSeconds is checked even in quick mode,
        /// where Plan ignores it.
        /// </summary>
        public static void ValidateOptions(TimelineOptions options)
        {
            if (options == null || !(new[] { "quick", "full", "range" }).Contains(options.Mode) || !Finite(options.StartSeconds)
                || options.StartSeconds < 0 || options.StartSeconds > 31536000 || !Finite(options.DurationSeconds)
                || options.DurationSeconds <= 0 || !Finite(options.StartSeconds + options.DurationSeconds)
                || options.WindowSeconds < 10 || options.WindowSeconds > MaxWindowSeconds)
            {
                throw new ArgumentException("请选择快速、全片或指定范围；起点为0至31536000秒、长度大于零，窗口为10至300秒。");
            }
        }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        private static string Number(double value) { return value.ToString("0.######", CultureInfo.InvariantCulture); }
        public static TimelinePlan Plan(TimelineOptions options, double duration)
        {
            ValidateOptions(options);
            // NaN, infinite or non-positive durations yield an empty plan with zero windows.
            if (!Finite(duration) || duration <= 0) return new TimelinePlan();
            double start = options.Mode == "range" ? options.StartSeconds : 0;
            // Quick covers at most the first 120 seconds from 0, range is clamped to the duration,
            // and full covers everything.
            double end = options.Mode == "quick" ? Math.Min(120, duration) : (options.Mode == "range" ? Math.Min(duration, start + options.DurationSeconds) : duration);
            // Can only fire in range mode, since the other modes start at 0 and duration is
            // positive here.
            if (start >= duration) throw new ArgumentException("扫描起点已经超过可读取的标称时长。");
            // Keep full checkpoints below both the retained range limit
            // and OperationTimeout. Quick mode retains its fixed 10-second map.
            double requiredWindow = Math.Ceiling((end - start) / MaxWindows);
            // Quick mode always uses 10-second windows, so 120 s gives 12 windows.
            int seconds = options.Mode == "quick" ? 10 : (int)Math.Min(MaxWindowSeconds, Math.Max(options.WindowSeconds, requiredWindow));
            double finalEnd = Math.Min(end, start + seconds * (double)MaxWindows);
            return new TimelinePlan { Start = start, End = finalEnd, WindowSeconds = seconds, Windows = (int)Math.Ceiling((finalEnd - start) / seconds), Limited = finalEnd < end };
        }
        /// <summary>
        /// Parses already captured ffprobe lines offline with PacketLimit and a fresh per-stream
        /// history; no tool is run.
        /// </summary>
        public static TimelineData ParsePackets(IEnumerable<string> lines, double duration = 0, double origin = 0)
        {
            var data = new TimelineData { Duration = duration, Origin = origin };
            var previous = new Dictionary<int, double>();
            foreach (string line in lines) Observe(data, previous, line, PacketLimit);
            return data;
        }
        /// <summary>
        /// Lines not starting with "packet|" and any line after the limit are ignored. Fields are
        /// key=value pairs after the first '|'. Parts with no '=' or a leading '=' are dropped, and
        /// a repeated key keeps its last value.
        /// </summary>
        private static void Observe(TimelineData data, Dictionary<int, double> previous, string line, int limit)
        {
            if (!line.StartsWith("packet|", StringComparison.Ordinal) || data.Packets >= limit) return;
            data.Packets++;
            var fields = new Dictionary<string, string>();
            foreach (string part in line.Split('|').Skip(1))
            {
                int split = part.IndexOf('=');
                if (split > 0) fields[part.Substring(0, split)] = part.Substring(split + 1);
            }
            // Indexes that fail to parse or fall outside 0 to 1023 become -1. Such packets skip
            // the ordering checks but can still be reported as corrupt.
            int stream; if (!int.TryParse(Value(fields, "stream_index"), out stream) || stream < 0 || stream > 1023) stream = -1;
            double? time = VideoTiming.Numeric(Value(fields, "dts_time"));
            double? shown = VideoTiming.Numeric(Value(fields, "pts_time"));
            long offset; long? pos = long.TryParse(Value(fields, "pos"), out offset) && offset >= 0 ? offset : (long?)null;
            // The anomaly cap subtracts CompletedWindows because window results are added one per
            // completed window before the packet scan. Once 256 remain, later anomalies only set
            // Limited and AnomaliesTruncated.
            Action<string, double?, double?> add = (kind, a, b) =>
            {
                if (data.Ranges.Count - data.CompletedWindows < 256)
                    data.Ranges.Add(new TimelineRange { Kind = kind, Start = a, End = b, Stream = stream, ByteOffset = pos });
                else { data.Limited = true; data.AnomaliesTruncated = true; }
            };
            // Packets without a dts cannot be placed; only the first one is recorded, with no
            // times.
            if (time == null) { data.UnlocatedCount++; if (data.UnlocatedCount == 1) add("unknown-time", null, null); }
            else if (stream >= 0)
            {
                // Compares against the previous dts of the same stream. If last is 5.0, then 4.9
                // gives reverse(4.9, 5.0), 7.5 gives gap(5.0, 7.5), and 7.0 gives nothing because
                // 2.0 is not over 2.
                double last; if (previous.TryGetValue(stream, out last))
                {
                    if (time < last) add("reverse", time, last);
                    else if (time - last > 2) add("gap", last, time);
                }
                // Updated even after a reverse, so the next packet is compared with the latest
                // dts, not the maximum.
                previous[stream] = time.Value;
            }
            // A C in flags marks the packet as corrupt; it is placed at pts, or dts when pts is
            // missing, and both may be null.
            if (Value(fields, "flags").Contains("C")) add("corrupt-packet", shown ?? time, shown ?? time);
            // ScanPackets watches PacketLimitReached to cancel ffprobe as soon as the cap is hit.
            if (data.Packets >= limit) { data.Limited = true; data.PacketLimitReached = true; }
        }
        /// <summary>
        /// Missing keys give an empty string, so callers can call Contains or TryParse without a
        /// null check.
        /// </summary>
        private static string Value(Dictionary<string, string> fields, string key) { string value; return fields.TryGetValue(key, out value) ? value : ""; }
        /// <summary>
        /// A window counts as readable only with exit code 0, empty stderr, and a -progress line
        /// starting with frame= and a nonzero count; frame=0 fails.
        /// </summary>
        private static bool Readable(ProcessResult check)
        {
            return check.ExitCode == 0 && string.IsNullOrWhiteSpace(check.Error) && Regex.IsMatch(check.Output, @"(?m)^frame=[1-9][0-9]*");
        }
        // These public calls are one-shot APIs, so the selected source is held
        // open by their own checkpoints and verifies identity after each call.
        private static void ToolsRequired(RepairRequest request)
        {
            // Both the ffmpeg and ffprobe paths must exist before any scan or export starts.
            if (!File.Exists(request.Tools.FfmpegPath) || !File.Exists(request.Tools.FfprobePath)) throw new NotSupportedException("时间线需要完整视频工具。");
            // Inputs that the image, audio or raw-photo checks recognise are refused.
            if (ImageRepair.IsImage(request.InputPath) || AudioRepair.IsAudio(request.InputPath) || RawPhotos.IsRaw(request.InputPath)) throw new NotSupportedException("时间线需要视频文件。");
        }
        /// <summary>
        /// Runs probe, plan, checkpoint restore, window decoding and packet scan in that order.
        /// Cancellation, timeout and resource errors end the scan but still return the partial
        /// result; other exceptions propagate.
        /// </summary>
        public static RepairResult Inspect(RepairRequest request, Action<RepairProgress> progress)
        {
            ToolsRequired(request); ValidateOptions(request.Timeline);
            // The FileShare.Read handle makes other opens for writing fail while the scan runs.
            using (var held = new FileStream(request.InputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (TimelineCheckpoints checkpoints = TimelineCheckpoints.Open(request, progress))
            {
                var identity = new SourceIdentity(request.InputPath);
                var result = new RepairResult { InputPath = request.InputPath, MediaType = "video", State = RecoveryState.Partial, Message = "所选范围检查结束；读取窗口通过不证明原始内容完整。" };
                TimelineData data = result.Timeline;
                data.Mode = request.Timeline.Mode;
                TimelinePlan plan = null; double position = 0;
                try
                {
                    if (progress != null) progress(new RepairProgress { Stage = "timeline", Message = "正在读取视频时长与轨道", Percent = 0 });
                    VideoInfo media = VideoRepair.Probe(request, request.InputPath);
                    // A null probe or a bad duration leaves 0, which selects the unknown-duration
                    // branch below.
                    data.Duration = media != null && Finite(media.Duration) && media.Duration > 0 ? media.Duration : 0;
                    // Origin converts the plan's relative seconds into stream timestamps for
                    // ffmpeg -ss and for stored window ranges.
                    data.Origin = media?.VideoStart ?? 0;
                    if (data.Duration > 0)
                    {
                        result.Width = media.Width; result.Height = media.Height; result.DurationSeconds = data.Duration;
                        plan = Plan(request.Timeline, data.Duration); position = plan.Start;
                        data.RequestedStart = plan.Start;
                        // Recomputes the end that Plan used before the MaxWindows cut, so it can
                        // exceed plan.End.
                        data.RequestedEnd = request.Timeline.Mode == "range" ? Math.Min(data.Duration, plan.Start + request.Timeline.DurationSeconds) : request.Timeline.Mode == "quick" ? Math.Min(data.Duration, 120) : data.Duration;
                        data.WindowSeconds = plan.WindowSeconds; data.PlannedWindows = plan.Windows; data.Limited = plan.Limited;
                        // Restore may bring back completed windows and scanned seconds; the loop
                        // then resumes at CompletedWindows and the position recomputed below.
                        checkpoints?.Restore(data, plan);
                        position = plan.Start + data.ScannedSeconds;
                        for (int i = data.CompletedWindows; i < plan.Windows; i++)
                        {
                            SafeFiles.CheckOperation(request);
                            // The next boundary on the fixed grid, clamped to plan.End, so the
                            // last window can be shorter. For plan 0 to 115 with step 10, i = 11
                            // gives 115.
                            double next = Math.Min(plan.End, plan.Start + (i + 1.0) * plan.WindowSeconds);
                            // Window progress spans 5 to 85 percent; the packet scan reports 85.
                            if (progress != null) progress(new RepairProgress { Stage = "timeline", Message = "读取窗口 " + (i + 1) + "/" + plan.Windows + " · " + Number(position) + "–" + Number(next) + " 秒", Percent = 5 + 80.0 * i / plan.Windows });
                            // Decodes the first video stream and any audio to the null muxer,
                            // stopping on the first error, with a 600-second limit. -progress on
                            // stdout supplies the frame= lines that Readable checks.
                            ProcessResult window = VideoRepair.Run(request, request.Tools.FfmpegPath, new[] { "-v", "error", "-nostdin", "-protocol_whitelist", "file,pipe", "-xerror", "-err_detect", "explode", "-seek_timestamp", "1", "-ss", Number(position + data.Origin), "-i", request.InputPath, "-t", Number(next - position), "-map", "0:v:0", "-map", "0:a?", "-progress", "pipe:1", "-f", "null", "-" }, 600);
                            // A read-error range marks only the requested window, not the frame
                            // that failed.
                            data.Ranges.Add(new TimelineRange { Kind = Readable(window) ? "readable-window" : "read-error", Start = position + data.Origin, End = next + data.Origin });
                            // The checkpoint is saved after every window, so a stop resumes just
                            // after the last completed one.
                            data.CompletedWindows++; data.ScannedSeconds += next - position; position = next; checkpoints?.Save(data);
                        }
                        // Counts as finished only when MaxWindows did not shorten the plan.
                        data.WindowScanFinished = !plan.Limited;
                    }
                    else { data.Ranges.Add(new TimelineRange { Kind = "unknown" }); data.StopReason = "unknown-duration"; result.Message = "无法取得可靠时长；不生成猜测时间轴，只显示可观察包。"; }
                    // The packet scan runs whether or not the duration was known.
                    ScanPackets(request, data, progress); SafeFiles.CheckOperation(request);
                }
                catch (Exception error) when (error is OperationCanceledException || error is TimeoutException || error is ResourceException)
                {
                    // Maps the exception to a state and diagnosis while keeping the windows
                    // gathered so far.
                    RepairResult failure = Diagnostics.Failure(request, error);
                    result.State = failure.State; result.Diagnosis = failure.Diagnosis;
                    result.Message = failure.Message + " 已完成窗口保留，其余范围未检查。";
                    // Names the stop so the window-limit check below does not overwrite it.
                    data.StopReason = error is OperationCanceledException ? "cancelled" : error is TimeoutException ? "timeout" : "resource"; data.Limited = true;
                }
                if (data.Duration > 0)
                {
                    // plan is null when the duration was unknown or the failure came before Plan,
                    // so started falls back to 0.
                    double started = plan?.Start ?? 0;
                    // In range mode, everything before the requested start is reported as
                    // unscanned.
                    if (started > 0) data.Ranges.Add(new TimelineRange { Kind = "unscanned", Start = data.Origin, End = started + data.Origin });
                    // Covers the tail after the last completed window: past 120 s in quick mode,
                    // past a window-limit cut, or after a stop.
                    if (position < data.Duration) data.Ranges.Add(new TimelineRange { Kind = "unscanned", Start = position + data.Origin, End = data.Duration + data.Origin });
                    if (started > 0 || position < data.Duration) data.Limited = true;
                    // window-limit is set only when no earlier stop reason was recorded.
                    if (plan?.Limited == true && data.StopReason.Length == 0) { data.StopReason = "window-limit"; result.Message = "达到窗口数量上限；剩余范围未检查，可选择后续时间段继续。"; }
                }
                // The scope summary is stored in the diagnosis and also repeated as a warning.
                result.Diagnosis.ChecksScope = "完成 " + data.CompletedWindows + "/" + data.PlannedWindows + " 个读取窗口，共 " + Number(data.ScannedSeconds) + " 秒；包检查 " + data.Packets + " 个。窗口请求位置不是错误帧精确时间；包定位可能落在相邻关键帧。";
                if (!data.PacketScanFinished) result.Warnings.Add("包扫描未确认到全片结尾，不能据此证明全部包完整。");
                if (data.AnomaliesTruncated) result.Warnings.Add("异常详情达到256条上限，后续异常未逐条保存。");
                result.Warnings.Add(result.Diagnosis.ChecksScope);
                // Throws if the source changed during the scan, so no result is returned for
                // altered input.
                identity.AssertUnchanged();
                return result;
            }
        }
        /// <summary>
        /// Range mode with a known duration reads only the requested interval; otherwise ffprobe
        /// reads the first limit packets from the start. Example: range 30 to 90 with Origin 1.5
        /// gives "31.5%91.5".
        /// </summary>
        private static void ScanPackets(RepairRequest request, TimelineData data, Action<RepairProgress> progress)
        {
            int limit = request.Timeline.Mode == "quick" ? PacketLimit : LongPacketLimit;
            bool windowed = request.Timeline.Mode == "range" && data.Duration > 0;
            string interval = windowed ? Number(data.RequestedStart + data.Origin) + "%" + Number(data.RequestedEnd + data.Origin) : "%+#" + limit;
            var previous = new Dictionary<int, double>();
            if (progress != null) progress(new RepairProgress { Stage = "timeline", Message = "正在检查媒体包；上限 " + limit + " 个", Percent = 85 });
            using (var capped = new CancellationTokenSource())
            {
                // Each stdout line goes to Observe as it arrives. When the cap is reached, the
                // capped token stops ffprobe early; the time limit is the smaller of 600 and the
                // operation's remaining seconds.
                ProcessResult probe = ProcessRunner.Run(request.Tools.FfprobePath, new[] { "-v", "error", "-max_alloc", "268435456", "-protocol_whitelist", "file,pipe", "-read_intervals", interval, "-show_packets", "-show_entries", "packet=stream_index,pts_time,dts_time,pos,flags", "-of", "compact", request.InputPath }, Math.Min(600, SafeFiles.RemainingSeconds(request)), capped.Token, request.CancellationFile, "", () => SafeFiles.CheckOperation(request), 0, line => { Observe(data, previous, line, limit); if (data.PacketLimitReached) capped.Cancel(); });
                // Only a cancellation not caused by the cap counts as a user stop; Inspect catches
                // it.
                if (probe.Cancelled && !data.PacketLimitReached) throw new OperationCanceledException();
                if (probe.TimedOut) throw new TimeoutException();
                if (request.Resources != null) request.Resources.Usage.ToolPeakWorkingSetBytes = Math.Max(request.Resources.Usage.ToolPeakWorkingSetBytes, probe.PeakWorkingSetBytes);
                // Finished only for a whole-file read with a clean exit and no cap; windowed reads
                // never count as finished.
                data.PacketScanFinished = !windowed && probe.ExitCode == 0 && string.IsNullOrWhiteSpace(probe.Error) && !data.PacketLimitReached;
                // A tool error adds an unplaced unknown range, unless the cap's own cancellation
                // caused it.
                if ((probe.ExitCode != 0 || !string.IsNullOrWhiteSpace(probe.Error)) && !data.PacketLimitReached) { data.Ranges.Add(new TimelineRange { Kind = "unknown" }); data.Limited = true; }
            }
        }
        /// <summary>
        /// Needs the resume flag, a checkpoint store and 1 to 2048 non-null selections. Only
        /// windows that the earlier Inspect saved as readable, restored from its checkpoints, can
        /// be exported.
        /// </summary>
        public static RepairResult ExportMany(RepairRequest request, Action<RepairProgress> progress)
        {
            ToolsRequired(request); ValidateOptions(request.Timeline);
            if (!request.ResumeTimeline || string.IsNullOrWhiteSpace(request.TimelineStore) || request.TimelineSelection == null || request.TimelineSelection.Count < 1 || request.TimelineSelection.Count > MaxWindows || request.TimelineSelection.Any(range => range == null)) throw new ArgumentException("批量导出需要本次扫描的断点和1至2048个可读窗口。");
            using (var held = new FileStream(request.InputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (TimelineCheckpoints checkpoints = TimelineCheckpoints.Open(request, progress))
            {
                VideoInfo media = VideoRepair.Probe(request, request.InputPath);
                if (media == null || media.Duration <= 0) throw new InvalidDataException("无法核对原件时间轴。");
                var data = new TimelineData { Duration = media.Duration, Origin = media.VideoStart ?? 0 };
                checkpoints.Restore(data, Plan(request.Timeline, data.Duration));
                // After sorting by Start, each range must begin at or after the previous End.
                // [0,10] then [10,20] passes; [0,10] then [5,15], or a repeated [0,10], fails.
                List<TimelineRange> ranges = request.TimelineSelection.OrderBy(range => range.Start).ToList();
                double end = double.NegativeInfinity;
                foreach (TimelineRange range in ranges)
                {
                    // Start and End must equal a saved readable window exactly; these values
                    // include Origin.
                    if (range.Kind != "readable-window" || range.Start == null || range.End == null || range.Start < end || !data.Ranges.Any(saved => saved.Kind == "readable-window" && saved.Start == range.Start && saved.End == range.End)) throw new ArgumentException("仅可导出已核对原件的可读窗口，不能包含重复、重叠或未检查范围。");
                    end = range.End.Value;
                }
                var result = new RepairResult { InputPath = request.InputPath, MediaType = "video", Method = "timeline-export-many", State = RecoveryState.Partial };
                int skipped = 0;
                try
                {
                    for (int index = 0; index < ranges.Count; index++)
                    {
                        SafeFiles.CheckOperation(request);
                        TimelineRange range = ranges[index];
                        // Each range inherits the source identity, configured
                        // temporary and final roots, consent and cancellation.
                        RepairRequest child = Json.Deserialize<RepairRequest>(Json.Serialize(request));
                        child.Resources = request.Resources;
                        child.Trace = request.Trace;
                        child.WorkspaceId = Guid.NewGuid().ToString("N");
                        // Subtracts Origin because Export adds the probed VideoStart back for -ss.
                        child.ExtractStartSeconds = range.Start.Value - data.Origin;
                        child.ExtractDurationSeconds = range.End.Value - range.Start.Value;
                        try
                        {
                            if (progress != null) progress(new RepairProgress { Stage = "extract", Message = "另存区段 " + (index + 1) + "/" + ranges.Count, Percent = 100.0 * index / ranges.Count });
                            // Segment i takes the slice from 100i/n to 100(i+1)/n percent; with n
                            // = 4, index 1 and inner 50, the reported value is 37.5.
                            RepairResult current = Export(child, update => { if (progress != null) progress(new RepairProgress { Stage = update.Stage, Message = "区段 " + (index + 1) + "/" + ranges.Count + " · " + update.Message, Percent = (100.0 * index + update.Percent) / ranges.Count }); });
                            // Exports and bytes accumulate, while OutputPath, size and duration
                            // end up describing the last successful segment.
                            result.Exports.AddRange(current.Exports); result.OutputPath = current.OutputPath;
                            result.OutputBytes += current.OutputBytes; result.Width = current.Width; result.Height = current.Height; result.DurationSeconds = current.DurationSeconds;
                        }
                        catch (InvalidDataException) { skipped++; result.Warnings.Add("区段 " + (index + 1) + "（" + Number(range.Start.Value) + "–" + Number(range.End.Value) + "秒）读取或验证失败，未发布。"); }
                    }
                }
                catch (Exception error) when (error is OperationCanceledException || error is TimeoutException || error is IOException || error is UnauthorizedAccessException)
                {
                    // Preserve temporary outputs already verified and promoted.
                    RepairResult failure = Diagnostics.Failure(request, error);
                    // The loop stops here, but segments already promoted stay listed in Exports.
                    result.State = failure.State; result.Diagnosis = failure.Diagnosis;
                    result.Warnings.Add(failure.Message + " 已发布片段保留，当前候选清理。");
                }
                // The batch counts as verified if at least one segment was published; if none was
                // and no failure state was set, the state becomes Failed.
                result.Verified = result.Exports.Count > 0;
                if (!result.Verified && result.State == RecoveryState.Partial) result.State = RecoveryState.Failed;
                // "Other unfinished" means selected segments that were never reached after a stop:
                // selected minus exported minus skipped.
                result.Message = "选中 " + ranges.Count + " 段；已验证另存 " + result.Exports.Count + " 段，读取失败 " + skipped + " 段，其他未完成 " + (ranges.Count - result.Exports.Count - skipped) + " 段。";
                result.Warnings.Add("每段单独保存MKV，画面重编码、声音转PCM；原始完整性未知。取消不会删除已经验证并发布的片段。");
                return result;
            }
        }
        /// <summary>
        /// Extracts one range of at most 300 seconds into a workspace MKV, fully decodes it, and
        /// publishes it only after the checks pass. Its InvalidDataException is what ExportMany
        /// counts as a skipped segment.
        /// </summary>
        public static RepairResult Export(RepairRequest request, Action<RepairProgress> progress)
        {
            ToolsRequired(request);
            if (!Finite(request.ExtractStartSeconds) || request.ExtractStartSeconds < 0 || request.ExtractStartSeconds > 31536000 || !Finite(request.ExtractDurationSeconds) || request.ExtractDurationSeconds <= 0 || request.ExtractDurationSeconds > MaxWindowSeconds) throw new ArgumentException("区段起点必须非负，长度需在0至300秒之间。");
            using (var held = new FileStream(request.InputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var workspace = new JobWorkspace(request.OutputDirectory, request.WorkspaceId))
            {
                var identity = new SourceIdentity(request.InputPath);
                VideoInfo media = VideoRepair.Probe(request, request.InputPath);
                // The start must lie inside the freshly probed duration; an end past it is left to
                // ffmpeg's -t.
                if (media == null || media.Duration <= 0 || request.ExtractStartSeconds >= media.Duration) throw new ArgumentException("区段超出可靠视频时长。");
                SafeFiles.EnsureSpace(request, 335544320);
                string output = workspace.FilePath("selected-window.mkv");
                if (progress != null) progress(new RepairProgress { Stage = "extract", Message = "正在另存选中窗口的画面和可用音轨", Percent = 20 });
                // -n refuses to overwrite. Video is re-encoded to mpeg4 at quality 3 and every
                // audio stream is written as 16-bit PCM.
                ProcessResult extract = VideoRepair.Run(request, request.Tools.FfmpegPath, new[] { "-v", "error", "-nostdin", "-n", "-protocol_whitelist", "file,pipe", "-xerror", "-err_detect", "explode", "-seek_timestamp", "1", "-ss", Number(request.ExtractStartSeconds + (media.VideoStart ?? 0)), "-i", request.InputPath, "-t", Number(request.ExtractDurationSeconds), "-map", "0:v:0", "-map", "0:a?", "-c:v", "mpeg4", "-q:v", "3", "-c:a", "pcm_s16le", output });
                // Any stderr text or nonzero exit aborts before validation, so a clip read with
                // errors is never promoted.
                if (extract.ExitCode != 0 || !string.IsNullOrWhiteSpace(extract.Error)) throw new InvalidDataException("选中区段读取有错误，未发布未验证片段。");
                if (progress != null) progress(new RepairProgress { Stage = "validate", Message = "正在全程验证另存片段的画面和声音", Percent = 80 });
                // Decodes the whole clip again with the same strict error settings to confirm that
                // it plays through.
                ProcessResult check = VideoRepair.Run(request, request.Tools.FfmpegPath, new[] { "-v", "error", "-nostdin", "-protocol_whitelist", "file,pipe", "-xerror", "-err_detect", "explode", "-i", output, "-map", "0:v:0", "-map", "0:a?", "-progress", "pipe:1", "-f", "null", "-" });
                VideoInfo clip = VideoRepair.Probe(request, output);
                // The clip must be readable, have a positive duration, and keep the source's audio
                // track count, since 0:a? maps every audio stream.
                if (!Readable(check) || clip == null || clip.Duration <= 0 || clip.AudioTracks != media.AudioTracks) throw new InvalidDataException("另存片段未通过全程画面及音轨检查。");
                // The identity check comes before promotion, so a clip cut from a changed source
                // is never published.
                identity.AssertUnchanged();
                SafeFiles.CheckOperation(request);
                // The path returned by Promote is what the result and its export entry report.
                string final = SafeFiles.Promote(output, request.InputPath, request.OutputDirectory, ".mkv");
                return new RepairResult { InputPath = request.InputPath, OutputPath = final, MediaType = "video", Method = "timeline-export", State = RecoveryState.Partial, Verified = true, Width = clip.Width, Height = clip.Height, DurationSeconds = clip.Duration, OutputBytes = new FileInfo(final).Length,
                    Message = "选中区段已另存，画面和保留的音轨全程读取通过；原文件整体未重建。",
                    Exports = { new ContentExport { Path = final, Kind = "video", Verified = true } }, Warnings = { "另存为MKV，画面重新编码、可用音轨保存为PCM；标称窗口可能含时间空缺，原始完整性未知。" } };
            }
        }
    }
}
