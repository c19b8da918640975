/*
 * Checks a video file and, when asked, produces a repaired copy that has passed full decoding,
 * using ffprobe, FFmpeg and untrunc as child processes. Repair is the entry point. It probes the
 * container, decodes the whole file and samples packet timing. It then takes one of several paths:
 * an early healthy or diagnose-only result, a timing shift or rebuild, a reference-based index
 * rebuild, a stream-copy remux that falls back to re-encoding, or an MJPEG byte-range salvage.
 * Every candidate is built in a job workspace and checked with Usable before SafeFiles.Promote
 * copies it to the output directory. Every tool call goes through Run, which applies the request's
 * remaining time, cancellation and resource checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Fixer.Core
{
    public static class VideoRepair
    {
        /// <summary>
        /// Caps the tool's run time at the request's remaining seconds, or at limit when a positive
        /// limit is smaller. For example, a limit of 60 with 45 seconds left gives 45. The peak
        /// working set is folded into the request's usage as a running maximum. Cancellation and
        /// timeout become exceptions. Out-of-space and out-of-memory text on stderr becomes a
        /// ResourceException, so no caller goes on to treat that output as a candidate.
        /// </summary>
        internal static ProcessResult Run(RepairRequest request, string executable, IEnumerable<string> args, int limit = 0, string cwd = "")
        {
            var timeout = SafeFiles.RemainingSeconds(request);
            ReportDetails.ObserveTool(request, executable);
            timeout = SafeFiles.RemainingSeconds(request);
            // Every FFmpeg call gets a per-allocation cap and two threads prepended ahead of its
            // own arguments; ffprobe and untrunc calls are left unchanged.
            if (executable.Equals(request.Tools.FfmpegPath, StringComparison.OrdinalIgnoreCase))
                args = new[] { "-max_alloc", "268435456", "-threads", "2" }.Concat(args);
            // The monitor callback lets SafeFiles.CheckOperation stop the child process while it
            // runs, not just before or after it.
            var result = ProcessRunner.Run(executable, args, limit > 0 ? Math.Min(limit, timeout) : timeout, cancellationFile: request.CancellationFile, workingDirectory: cwd, monitor: () => SafeFiles.CheckOperation(request));
            if (request.Resources != null) request.Resources.Usage.ToolPeakWorkingSetBytes = Math.Max(request.Resources.Usage.ToolPeakWorkingSetBytes, result.PeakWorkingSetBytes);
            if (result.Cancelled) throw new OperationCanceledException();
            if (result.TimedOut) throw new TimeoutException();
            if (result.Error.IndexOf("No space left on device", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new ResourceException("OUTPUT_SPACE_INSUFFICIENT", "写入恢复候选时磁盘空间不足，未导出未验证结果。");
            if (result.Error.IndexOf("Cannot allocate memory", StringComparison.OrdinalIgnoreCase) >= 0
                || result.Error.IndexOf("Out of memory", StringComparison.OrdinalIgnoreCase) >= 0
                || result.Error.IndexOf("bad_alloc", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new ResourceException("MEMORY_INSUFFICIENT", "视频处理工具报告内存不足，未导出未验证结果。");
            return result;
        }

        /// <summary>
        /// A missing key yields an empty string rather than null, so callers can feed the result
        /// straight into Number or string comparisons.
        /// </summary>
        private static string Text(Dictionary<string, object> item, string key)
        {
            object value;
            return item.TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Unparseable or empty text becomes 0. A stream with no width therefore reports width 0,
        /// and a missing nb_frames gives ExpectedFrames 0, which later code reads as an unknown
        /// frame count.
        /// </summary>
        private static double Number(string text)
        {
            double value;
            return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        internal static VideoInfo Probe(RepairRequest request, string file)
        {
            // Probing is limited to 60 seconds, and the whitelist keeps ffprobe to local file and
            // pipe protocols. A nonzero exit or empty JSON gives null, which callers read as an
            // unreadable container.
            var result = Run(request, request.Tools.FfprobePath, new[] { "-v", "error", "-protocol_whitelist", "file,pipe", "-show_streams", "-show_format", "-of", "json", file }, 60);
            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.Output)) return null;
            try
            {
                var root = Json.Deserialize<Dictionary<string, object>>(result.Output);
                object rawStreams;
                if (!root.TryGetValue("streams", out rawStreams)) return null;
                var info = new VideoInfo(); object rawFormat;
                foreach (Dictionary<string, object> item in (System.Collections.IEnumerable)rawStreams)
                {
                    var type = Text(item, "codec_type");
                    // All audio streams are counted, but only the first one's start time is kept
                    // for later audio-versus-video start comparisons.
                    if (type == "audio") { info.AudioTracks++; if (info.AudioTracks == 1) info.AudioStart = VideoTiming.Numeric(Text(item, "start_time")); }
                    if (type != "video") continue;
                    info.VideoTracks++;
                    // Only the first video stream fills in size, frame count, codec, duration,
                    // start and rate; later video streams are only counted.
                    if (info.VideoTracks != 1) continue;
                    info.Width = (int)Number(Text(item, "width")); info.Height = (int)Number(Text(item, "height"));
                    info.ExpectedFrames = (long)Number(Text(item, "nb_frames")); info.Codec = Text(item, "codec_name");
                    info.Duration = Number(Text(item, "duration")); info.VideoStart = VideoTiming.Numeric(Text(item, "start_time"));
                    info.FrameRate = VideoTiming.Rate(Text(item, "r_frame_rate"));
                }
                if (root.TryGetValue("format", out rawFormat))
                {
                    var item = (Dictionary<string, object>)rawFormat;
                    info.Format = Text(item, "format_name");
                    // The container duration is used only when the first video stream reported
                    // none or a non-numeric value.
                    if (info.Duration == 0) info.Duration = Number(Text(item, "duration"));
                }
                // A file with streams but no video stream is treated the same as an unreadable
                // one.
                return info.VideoTracks > 0 ? info : null;
            }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        private static ProcessResult Decode(RepairRequest request, string file)
        {
            // Because of -err_detect explode, decoding stops at the first bitstream error. The
            // null muxer discards the frames. The first video stream and any audio streams are
            // decoded, and -progress writes frame= lines to stdout for Frames to read.
            return Run(request, request.Tools.FfmpegPath, new[] { "-hide_banner", "-v", "error", "-nostdin", "-protocol_whitelist", "file,pipe", "-err_detect", "explode", "-i", file, "-map", "0:v:0", "-map", "0:a?", "-progress", "pipe:1", "-nostats", "-f", "null", "-" });
        }

        private static long Frames(ProcessResult decoded)
        {
            // The progress report repeats frame= many times, so the last match is the final total.
            // For example, lines frame=120 then frame=250 give 250, and output with no such line
            // gives 0.
            var values = Regex.Matches(decoded.Output, @"(?m)^frame=(\d+)");
            return values.Count == 0 ? 0 : long.Parse(values[values.Count - 1].Groups[1].Value, CultureInfo.InvariantCulture);
        }

        private static bool Clean(ProcessResult decoded)
        {
            // A decode counts as clean only with exit code 0, nothing at all on stderr, and at
            // least one frame.
            return decoded.ExitCode == 0 && string.IsNullOrWhiteSpace(decoded.Error) && Frames(decoded) > 0;
        }

        private static bool IsIso(string file)
        {
            // ISO base media files begin with a size field followed by a four-character box type.
            // A read shorter than 8 bytes returns false, and only ftyp, mdat or moov in bytes 4–7
            // count as ISO-like.
            using (var stream = File.OpenRead(file)) { var head = new byte[12]; if (stream.Read(head, 0, head.Length) < 8) return false; var tag = System.Text.Encoding.ASCII.GetString(head, 4, 4); return tag == "ftyp" || tag == "mdat" || tag == "moov"; }
        }

        public static RepairResult Repair(RepairRequest request, Action<RepairProgress> progress)
        {
            // Bundled tool paths are filled in when the request carries none, so later checks and
            // calls always have a Tools object.
            request.Tools = request.Tools ?? ToolSettings.Bundled();
            var result = new RepairResult { InputPath = request.InputPath, MediaType = "video" };
            result.Diagnosis.ChecksScope = "容器探测、主视频与可读取音频的全程解码；未知的原始时长和丢失内容不能据此重建。";
            if (!File.Exists(request.Tools.FfmpegPath) || !File.Exists(request.Tools.FfprobePath))
            {
                result.Message = "视频工具未安装，请在设置中检查 FFmpeg 和 ffprobe。";
                Diagnostics.Add(result, "VIDEO_TOOLS_MISSING", "视频检查工具缺失", "配置位置未找到 FFmpeg 或 ffprobe，尚未检查媒体内容。", "在工具设置中配置完整视频组件后重新诊断。", "confirmed", "error", "original");
                return result;
            }
            // The source's identity is captured before any tool touches it, so each
            // AssertUnchanged can confirm the input was not modified along the way.
            var identity = new SourceIdentity(request.InputPath);
            if (progress != null) progress(new RepairProgress { Stage = "probe", Message = "正在检查视频容器与媒体轨道", Percent = 10 });
            var info = Probe(request, request.InputPath);
            result.Diagnosis.Format = (info == null ? null : info.Format) ?? "未识别";
            // Image-style container formats return a new result marked Unsupported, which does not
            // carry the diagnosis gathered so far.
            if (info != null && (info.Format.EndsWith("_pipe", StringComparison.Ordinal) || info.Format == "image2" || info.Format == "gif")) return new RepairResult { InputPath = request.InputPath, State = RecoveryState.Unsupported, Message = "图片首版支持 JPG/JPEG 和 PNG。" };
            // Timing work is requested by either a nonzero audio offset or a continuous-timing
            // rebuild, and it sends Repair down the timing branch instead of the remux branch.
            ProcessResult decoded = null; var playable = false; var changesTiming = request.AudioOffsetSeconds != 0 || request.RebuildContinuousTiming;
            if (info != null)
            {
                result.Width = info.Width; result.Height = info.Height; result.DurationSeconds = info.Duration;
                if (progress != null) progress(new RepairProgress { Stage = "decode", Message = "正在检查全程可解码性，大视频可能需要较长时间", Percent = 25 });
                decoded = Decode(request, request.InputPath);
                // Packet timestamps from only the first 512 packets are sampled, within 30
                // seconds, and VideoTiming.Observe records the audio and video start relationship
                // from them.
                var timingProbe = Run(request, request.Tools.FfprobePath, new[] { "-v", "error", "-protocol_whitelist", "file,pipe", "-read_intervals", "%+#512", "-show_packets", "-show_entries", "packet=stream_index,dts_time", "-of", "json", request.InputPath }, 30);
                VideoTiming.Observe(result, info, timingProbe.Output);
                // An audio shift on a file with no audio tracks stops here with an error
                // diagnosis, except in diagnose mode.
                if (changesTiming && info.AudioTracks == 0 && request.AudioOffsetSeconds != 0 && request.Operation != "diagnose")
                {
                    Diagnostics.Add(result, "VIDEO_AUDIO_CORRECTION_UNAVAILABLE", "音轨校时不可用", "没有可调整音轨，未生成声音或同步成功结果。", "取得包含原声音的文件；丢失声音无法重建。", "confirmed", "error", "original");
                    result.Message = "没有音轨，无法调整声音时间。"; return result;
                }
                // Frame-count completeness is judged only for mov-family formats with a positive
                // nb_frames. For example, an index of 300 frames with 290 decoded counts as
                // incomplete, and every other format counts as complete.
                var complete = !info.Format.Contains("mov") || info.ExpectedFrames <= 0 || Frames(decoded) >= info.ExpectedFrames;
                playable = Clean(decoded) && complete;
                if (playable) Diagnostics.Add(result, "VIDEO_FULL_DECODE_READABLE", "主视频与所选音频读取通过", "全程解码未报告错误，取得视频帧；不能证明与原始文件完全一致。", "当前无需修复；若只需重建容器，可显式选择重新封装。", "confirmed", "info", "original");
                if (!Clean(decoded)) Diagnostics.Add(result, "VIDEO_DECODE_ERRORS", "全程解码未通过", "当前视频解码退出码 " + decoded.ExitCode + "，读取帧数 " + Frames(decoded) + "；存在读取错误或未取得视频帧。", "先重封装，再按需抢救可解码内容；输出需全程验证。", "observed", "warning", "original");
                if (!complete) Diagnostics.Add(result, "VIDEO_FRAME_COUNT_SHORT", "读取帧数少于索引记录", "当前读取帧数 " + Frames(decoded) + "，索引标称 " + info.ExpectedFrames + "；索引记录也可能不准确。", "按部分恢复处理，核对实际时长与内容。", "observed", "warning", "original");
                // The early healthy return happens when the file plays and no forced repair or
                // timing change was asked for, or whenever the operation is diagnose.
                if (playable && ((!request.ForceRepair && !changesTiming) || request.Operation == "diagnose")) { result.State = RecoveryState.Healthy; result.Verified = true; result.Message = "视频可全程解码，未发现可检测的文件错误。"; identity.AssertUnchanged(); return result; }
            }
            else if (IsIso(request.InputPath)) Diagnostics.CheckIsoStructure(result, request.InputPath); else Diagnostics.Add(result, "VIDEO_TRACKS_UNREADABLE", "未识别可用视频轨道", "媒体探测未取得视频信息，可能格式不支持、结构异常或数据不足。", "检查真实文件格式、文件来源及编码支持情况。", "observed", "error", "original");
            // In diagnose mode, an unprobeable ISO-like file asks for a reference. A probeable
            // file with errors is Partial, and anything else is Unsupported.
            if (request.Operation == "diagnose") { result.State = info == null && IsIso(request.InputPath) ? RecoveryState.NeedsReference : info != null ? RecoveryState.Partial : RecoveryState.Unsupported; result.Message = result.State == RecoveryState.NeedsReference ? "视频索引或结构无法读取，可选择同设备同设置的正常视频进行参考恢复。" : info != null ? "视频存在读取异常，可尝试修复或抢救。" : "无法识别可用的视频轨道。"; return result; }
            var referenceLength = File.Exists(request.ReferencePath) ? new FileInfo(request.ReferencePath).Length : 0;
            // Space is reserved before any copying: three times the input, plus twice the
            // reference, plus 64 MiB. For example, a 100 MB input and a 50 MB reference need 464
            // MB. The checked multiplication turns an overflow into an exception instead of a
            // wrapped size.
            SafeFiles.EnsureSpace(request, checked(new FileInfo(request.InputPath).Length * 3 + referenceLength * 2 + 64L * 1024 * 1024));
            // Disposing the workspace at the end of this block applies to every return inside it,
            // including the ones that fail.
            using (var workspace = new JobWorkspace(request.OutputDirectory, request.WorkspaceId))
            {
                // Reference-free MJPEG carving is tried only for an unprobeable ISO-like file when
                // no reference path is given and the request opts into salvage.
                if (info == null && IsIso(request.InputPath) && string.IsNullOrEmpty(request.ReferencePath) && request.SalvageWithoutReference) return SalvageMjpeg(request, result, workspace, identity, progress);
                string candidate;
                if (changesTiming)
                {
                    // A rebuild is refused when the probed frame rate falls outside 1–120 or the
                    // mode is structure-only, because the setpts expression below divides by that
                    // rate.
                    if (info == null || (request.RebuildContinuousTiming && (request.Mode == RepairMode.StructureOnly || info.FrameRate < 1 || info.FrameRate > 120))) { result.Message = "无法取得可信轨道参数，或仅结构模式不允许重建连续时间轴；未导出。"; return result; }
                    candidate = workspace.FilePath("timing.mkv"); if (progress != null) progress(new RepairProgress { Stage = "timing", Message = "正在按所选参数调整时间轴", Percent = 50 });
                    var signedOffset = request.AudioOffsetSeconds.ToString("0.########", CultureInfo.InvariantCulture);
                    var args = new List<string> { "-hide_banner", "-v", "error", "-nostdin", "-n", "-protocol_whitelist", "file,pipe" };
                    // The input is opened twice: video comes from the first copy and the first
                    // audio track from the second, whose timestamps -itsoffset moves. -copyts
                    // keeps the original timestamps, so the shift shows up as a change in the
                    // start difference.
                    if (!request.RebuildContinuousTiming) args.AddRange(new[] { "-copyts", "-i", request.InputPath, "-itsoffset", signedOffset, "-i", request.InputPath, "-map", "0:v:0", "-map", "1:a:0?", "-c", "copy" });
                    else
                    {
                        // For an input with no audio tracks, an unknown start difference falls
                        // back to 0; it only feeds the audio filter, which is added only when
                        // audio exists.
                        var before = result.Timing.BeforeStartDifferenceSeconds ?? 0;
                        if (info.AudioTracks > 0 && result.Timing.BeforeStartDifferenceSeconds == null) { result.Message = "音视频起始关系未知，当前不猜测连续重建后的同步位置。"; return result; }
                        // Video timestamps are rewritten to frame index over frame rate, so at 25
                        // fps frame 50 lands at 2 seconds. The result is re-encoded because the
                        // timestamps change.
                        args.AddRange(new[] { "-fflags", "+genpts+discardcorrupt", "-err_detect", "ignore_err", "-i", request.InputPath, "-map", "0:v:0", "-map", "0:a:0?", "-vf", "setpts=N/(" + info.FrameRate.ToString("0.########", CultureInfo.InvariantCulture) + "*TB)", "-fps_mode", "passthrough", "-c:v", "mpeg4", "-q:v", "3", "-threads", "2" });
                        // Audio timestamps become sample index over sample rate, plus the original
                        // start difference and the requested offset. For example, 0.2 s plus 0.5 s
                        // starts the audio at 0.7 s.
                        if (info.AudioTracks > 0) args.AddRange(new[] { "-af", "asetpts=N/SR/TB+(" + (before + request.AudioOffsetSeconds).ToString("0.########", CultureInfo.InvariantCulture) + ")/TB", "-c:a", "aac", "-b:a", "192k" });
                    }
                    args.AddRange(new[] { "-avoid_negative_ts", "make_non_negative", candidate });
                    // A nonzero exit fails here only when no file was written; a file that was
                    // written still has to pass validation below.
                    var fixedResult = Run(request, request.Tools.FfmpegPath, args); if (fixedResult.ExitCode != 0 && !File.Exists(candidate)) { result.Message = "时间轴调整未生成候选结果。"; return result; }
                    result.Method = request.RebuildContinuousTiming ? "continuous timing rebuild" : "audio timestamp shift";
                    result.Timing.RequestedAudioShiftSeconds = request.AudioOffsetSeconds;
                    result.Warnings.Add("音轨调整 " + signedOffset + " 秒（正值延后，负值提前）。只保留主视频与第一音轨；字幕、其他轨道和部分元数据未保留。");
                    if (request.RebuildContinuousTiming) result.Warnings.Add("按标称帧率及已解码音频样本重建连续时间，原始间隔被合并，坏帧和声音可能丢失；丢失量未知，未补帧或补声音。");
                }
                else if (info == null)
                {
                    if (!IsIso(request.InputPath)) { result.Message = "文件无法解析，未找到可恢复的视频容器。"; return result; }
                    if (string.IsNullOrEmpty(request.ReferencePath)) { result.State = RecoveryState.NeedsReference; result.Message = "需要同设备、同设置的正常视频作为修复参考。"; return result; }
                    if (!File.Exists(request.Tools.UntruncPath)) { result.Message = "参考恢复工具未安装，请检查 untrunc 设置。"; return result; }
                    if (!File.Exists(request.ReferencePath) || request.ReferencePath.Equals(request.InputPath, StringComparison.OrdinalIgnoreCase)) { result.Message = "请选择另一份存在的正常参考视频。"; return result; }
                    var referenceInfo = Probe(request, request.ReferencePath);
                    // A reference must itself probe as mov-family and decode cleanly, since
                    // untrunc copies its structure.
                    if (referenceInfo == null || !referenceInfo.Format.Contains("mov") || !Clean(Decode(request, request.ReferencePath))) { result.Message = "参考视频不能正常读取或不是 MP4/MOV 系列，请换用匹配样本。"; return result; }
                    var referenceIdentity = new SourceIdentity(request.ReferencePath);
                    if (progress != null) progress(new RepairProgress { Stage = "reference", Message = "正在参考正常视频重建索引，所有处理使用副本", Percent = 40 });
                    var broken = workspace.FilePath("broken.mp4"); var reference = workspace.FilePath("reference.mp4");
                    // Untrunc works on copies inside the workspace, so neither the input nor the
                    // reference file is handed to the tool.
                    SafeFiles.Copy(request, request.InputPath, broken); SafeFiles.Copy(request, request.ReferencePath, reference);
                    var referenceRepair = Run(request, request.Tools.UntruncPath, new[] { reference, broken }, cwd: workspace.Root);
                    // The tool's output is found by a file-name pattern in the workspace root, and
                    // the first match is used.
                    candidate = Directory.GetFiles(workspace.Root, "broken*fixed*.mp4").FirstOrDefault();
                    if (candidate == null || new FileInfo(candidate).Length == 0) { result.Message = "参考恢复未生成可用结果。请确认样本设备和拍摄参数一致；关键数据可能已丢失。"; return result; }
                    referenceIdentity.AssertUnchanged(); result.Method = "reference index reconstruction"; result.Warnings.Add("参考恢复无法证明已找回全部原始帧；请检查播放、时长和声音。参考视频与原文件均保持不变。"); if (referenceRepair.ExitCode != 0) result.Warnings.Add("参考工具报告异常，输出必须通过完整解码后才会保存。");
                }
                else
                {
                    // Mov-family inputs are remuxed into MP4, and everything else into Matroska.
                    var suffix = info.Format.Contains("mov") ? ".mp4" : ".mkv";
                    candidate = workspace.FilePath("candidate" + suffix); if (progress != null) progress(new RepairProgress { Stage = "remux", Message = "正在保留编码并重新封装可读取的轨道", Percent = 45 });
                    var args = new List<string> { "-hide_banner", "-v", "error", "-nostdin", "-n", "-protocol_whitelist", "file,pipe", "-fflags", "+genpts+discardcorrupt", "-err_detect", "ignore_err", "-i", request.InputPath, "-map", "0:v:0", "-map", "0:a?", "-c", "copy" }; if (suffix == ".mp4") args.AddRange(new[] { "-movflags", "+faststart" }); args.Add(candidate);
                    VideoInfo remuxInfo;
                    // Re-encoding is the fallback whenever the stream copy fails or its output
                    // does not decode cleanly, except in structure-only mode, which stops here.
                    if (Run(request, request.Tools.FfmpegPath, args).ExitCode != 0 || !Usable(request, candidate, out remuxInfo))
                    {
                        if (request.Mode == RepairMode.StructureOnly) { result.Message = "仅结构修复未能生成可全程读取的结果，可切换平衡模式抢救内容。"; return result; }
                        // The failed remux output is removed before switching to a new candidate
                        // name.
                        if (File.Exists(candidate)) File.Delete(candidate);
                        candidate = workspace.FilePath("salvaged.mp4"); if (progress != null) progress(new RepairProgress { Stage = "salvage", Message = "正在重新编码可解码内容，坏帧或音频可能丢失", Percent = 60 });
                        var salvage = Run(request, request.Tools.FfmpegPath, new[] { "-hide_banner", "-v", "error", "-nostdin", "-n", "-protocol_whitelist", "file,pipe", "-fflags", "+genpts+discardcorrupt", "-err_detect", "ignore_err", "-i", request.InputPath, "-map", "0:v:0", "-map", "0:a?", "-c:v", "mpeg4", "-q:v", "3", "-threads", "2", "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart", candidate });
                        if (!File.Exists(candidate) || new FileInfo(candidate).Length == 0) { result.Message = "没有可重新编码的视频内容。"; return result; }
                        result.Method = "transcoded readable content"; result.Warnings.Add("重新编码可能改变画质，坏帧或音频可能被丢弃。原始丢失数据不会补造。"); if (salvage.ExitCode != 0) result.Warnings.Add("读取原件时出现错误，已单独验证可导出的结果。");
                    }
                    else result.Method = "stream copy remux";
                    result.Warnings.Add("保留主视频和可读取的音频；字幕、附加视频、数据轨和部分元数据可能未保留。");
                }
                if (progress != null) progress(new RepairProgress { Stage = "validate", Message = "正在全程解码验证恢复结果", Percent = 85 });
                VideoInfo recovered;
                // Every candidate from the timing, reference and remux paths must pass the same
                // full probe-and-decode check before export.
                if (!Usable(request, candidate, out recovered)) { result.Message = "恢复候选未通过全程解码验证，未作为成功结果导出。"; return result; }
                if (changesTiming)
                {
                    var afterStart = recovered.AudioStart.HasValue && recovered.VideoStart.HasValue ? (double?)(recovered.AudioStart.Value - recovered.VideoStart.Value) : null;
                    // The measured start difference after repair must differ from the one before
                    // by the requested offset, within 0.08 s. For example, with 0.2 s before and a
                    // 0.5 s offset, any value between 0.62 and 0.78 s passes.
                    if (info.AudioTracks > 0 && (recovered.AudioTracks == 0 || !afterStart.HasValue || result.Timing.BeforeStartDifferenceSeconds == null || Math.Abs(afterStart.Value - result.Timing.BeforeStartDifferenceSeconds.Value - request.AudioOffsetSeconds) > 0.08)) { result.Message = "输出音轨或起始时间调整未通过核对，未导出。"; return result; }
                    result.Timing.AfterStartDifferenceSeconds = afterStart; result.Timing.Applied = true; result.Timing.ContinuousRebuild = request.RebuildContinuousTiming;
                    Diagnostics.Add(result, "VIDEO_TIMING_ADJUSTED", "所选时间调整已验证", "已重新读取输出轨道起始时间；口型和声画内容仍需人工核对。", "预览输出的声音和画面，完整性未知。", "confirmed", "info", "output");
                }
                // The source must still match its captured identity, and the operation must still
                // be active, immediately before the output is promoted.
                identity.AssertUnchanged(); SafeFiles.CheckOperation(request);
                result.OutputPath = SafeFiles.Promote(candidate, request.InputPath, request.OutputDirectory, Path.GetExtension(candidate));
                result.Width = recovered.Width; result.Height = recovered.Height; result.DurationSeconds = recovered.Duration;
                result.OutputBytes = new FileInfo(result.OutputPath).Length;
                // The result is Healthy only when the input already decoded fully and no
                // continuous rebuild was done; all other exports are Partial.
                result.Verified = true; result.State = playable && !request.RebuildContinuousTiming ? RecoveryState.Healthy : RecoveryState.Partial;
                result.Message = changesTiming ? "所选时间调整完成并全程解码通过；声画内容需人工核对。" : (playable ? "已重新封装，输出可全程解码。" : "已抢救可读取的视频，输出可全程解码；请检查是否缺帧、缺音频或时长变化。");
                TryPreview(request, result);
                return result;
            }
        }
        /// <summary>
        /// An expectedFrames of 0 accepts any positive frame count; otherwise the decoded count
        /// must match exactly. An empty or missing file fails before any tool runs.
        /// </summary>
        private static bool Usable(RepairRequest request, string file, out VideoInfo info, long expectedFrames = 0)
        {
            info = null; if (string.IsNullOrEmpty(file) || !File.Exists(file) || new FileInfo(file).Length == 0) return false;
            info = Probe(request, file); if (info == null) return false;
            var decoded = Decode(request, file); return Clean(decoded) && (expectedFrames == 0 || Frames(decoded) == expectedFrames);
        }
        private static RepairResult SalvageMjpeg(RepairRequest request, RepairResult result, JobWorkspace workspace, SourceIdentity identity, Action<RepairProgress> progress)
        {
            if (progress != null) progress(new RepairProgress { Stage = "segments", Message = "正在从媒体块扫描完整 MJPEG 帧，原始时间与声音未知", Percent = 45 });
            var collected = new List<RecoverySegment>(); RecoverySegment current = null; FileStream output = null; int width = 0, height = 0;
            try
            {
                // The operation is checked once per carved item, so cancellation can stop a long
                // scan between frames.
                foreach (var item in MjpegCarver.Scan(request))
                {
                    SafeFiles.CheckOperation(request); var valid = false; int itemWidth = 0, itemHeight = 0;
                    // A frame is kept only if its JPEG header includes its own tables, the data
                    // does not end early, and it decodes to a bitmap. Decode failures of the
                    // caught types just leave it marked invalid.
                    try { var header = JpegRecovery.Parse(item.Bytes); if (!header.MissingTables && !JpegRecovery.PrematureEnding(item.Bytes, header)) { using (var bitmap = ImageRepair.Decode(item.Bytes)) { itemWidth = bitmap.Width; itemHeight = bitmap.Height; valid = true; } } }
                    catch (Exception ex) when (ex is System.IO.InvalidDataException || ex is ArgumentException || ex is System.Runtime.InteropServices.ExternalException) { }
                    // Each surviving frame is written to the same scratch path and decoded with
                    // FFmpeg as a second, independent check.
                    if (valid) { var candidate = workspace.FilePath("frame.jpg"); File.WriteAllBytes(candidate, item.Bytes); valid = Clean(Decode(request, candidate)); }
                    // A segment ends on an invalid frame, a gap in the byte range or a size
                    // change. For example, if the current segment ends at byte 999, a frame
                    // starting at byte 1000 with the same size extends it, while one starting at
                    // byte 1200 begins a new segment.
                    if (!valid || (current != null && (item.FirstByte != current.LastByte + 1 || itemWidth != width || itemHeight != height))) { if (output != null) output.Dispose(); output = null; current = null; }
                    if (!valid) continue;
                    if (current == null)
                    {
                        // Once 64 segments exist, a new segment stops the scan and adds a warning.
                        if (collected.Count >= 64) { result.Warnings.Add("达到64个片段上限，后续媒体未扫描或导出。"); break; }
                        // CreateNew makes the stream throw if a segment file with that name
                        // already exists.
                        var output_path = workspace.FilePath("segment-" + collected.Count + ".mjpg"); output = new FileStream(output_path, FileMode.CreateNew, FileAccess.Write, FileShare.None); current = new RecoverySegment { OutputPath = output_path, FirstByte = item.FirstByte, PlaybackFrameRate = request.NoReferenceFrameRate }; collected.Add(current); width = itemWidth; height = itemHeight;
                    }
                    output.Write(item.Bytes, 0, item.Bytes.Length); current.LastByte = item.LastByte; current.Frames++;
                }
            }
            finally { if (output != null) output.Dispose(); }
            if (collected.Count == 0) { result.State = RecoveryState.NeedsReference; result.Message = "未找到自带完整编码表的可读 MJPEG 帧；H.264/H.265 等缺参数无法通用无参考重建。"; Diagnostics.Add(result, "VIDEO_NO_SELF_CONTAINED_FRAMES", "无参考扫描未找到可导出帧", "媒体块内未验证到完整自描述 JPEG 帧，不代表媒体主体全部丢失。", "尝试同设备正常视频参考；缺失参数不可猜测。", "observed", "warning", "original"); return result; }
            if (progress != null) progress(new RepairProgress { Stage = "validate", Message = "正在独立封装与全程验证每个片段", Percent = 75 });
            var validated = new List<RecoverySegment>();
            VideoInfo firstInfo = null;
            foreach (var segment in collected)
            {
                var container = workspace.FilePath("verified-" + validated.Count + ".mkv");
                VideoInfo itemInfo;
                // Each raw MJPEG segment is wrapped into Matroska at the user's chosen frame rate
                // without re-encoding. It must then decode exactly as many frames as were carved
                // into it.
                if (Run(request, request.Tools.FfmpegPath, new[] { "-v", "error", "-nostdin", "-n", "-protocol_whitelist", "file,pipe", "-f", "mjpeg", "-framerate", request.NoReferenceFrameRate.ToString("0.########", CultureInfo.InvariantCulture), "-i", segment.OutputPath, "-map", "0:v:0", "-c:v", "copy", container }).ExitCode != 0 || !Usable(request, container, out itemInfo, segment.Frames))
                { if (File.Exists(container)) File.Delete(container); result.Warnings.Add("有候选片段未通过逐段读取或帧数校验，未导出。"); continue; }
                // Width and height for the whole result come from the first segment that passed.
                firstInfo = firstInfo ?? itemInfo; segment.OutputPath = container; segment.DurationSeconds = itemInfo.Duration; validated.Add(segment);
            }
            if (validated.Count == 0) { result.Message = "所有片段候选均未通过全程解码，未导出。"; return result; }
            identity.AssertUnchanged(); SafeFiles.CheckOperation(request); var exported = new List<string>();
            // If any promotion fails, the segments already exported are deleted before the
            // exception propagates, so no partial set is left behind.
            try { foreach (var segment in validated) { segment.OutputPath = SafeFiles.Promote(segment.OutputPath, request.InputPath, request.OutputDirectory, ".mkv"); exported.Add(segment.OutputPath); } }
            catch { foreach (var path in exported) { try { File.Delete(path); } catch (IOException) { } } throw; }
            // The first segment becomes the main output path used for the preview, and durations
            // and sizes are summed across all validated segments.
            result.Segments = validated; result.OutputPath = validated[0].OutputPath; result.Width = firstInfo.Width; result.Height = firstInfo.Height;
            result.DurationSeconds = validated.Sum(segment => segment.DurationSeconds); result.OutputBytes = validated.Sum(segment => new FileInfo(segment.OutputPath).Length);
            result.State = RecoveryState.Partial; result.Verified = true; result.Method = "MJPEG byte range salvage"; result.Message = "已独立导出 " + validated.Count + " 个可全程读取的 MJPEG 片段；可预览首段，结果目录包含全部片段。";
            result.Warnings.Add("仅抢救自带完整表的 MJPEG 画面，不恢复声音。播放帧率由用户选择，不是原始时间；字节连续不能证明时间连续。原时长、缺失范围和完整性未知。"); result.Warnings.Add("本次最多扫描4096块、512MB媒体和512帧；单帧上限16MB、最多64段，未扫描范围未知。");
            foreach (var segment in validated) result.Warnings.Add("片段 " + (validated.IndexOf(segment) + 1) + "：原文件字节 " + segment.FirstByte + "–" + segment.LastByte + "，" + segment.Frames + " 帧；原始时间未知。");
            Diagnostics.Add(result, "VIDEO_SEGMENTS_VERIFIED", "独立片段已全程读取", "每段全程解码并核对提取帧数；原时间、声音及缺失范围未知。", "从结果目录检查各段，继续保留原件。", "confirmed", "info", "output"); TryPreview(request, result); return result;
        }
        /// <summary>
        /// Preview failures from I/O, timeout or cancellation only add a warning, so an
        /// already-verified result is never turned into a failure here.
        /// </summary>
        private static void TryPreview(RepairRequest request, RepairResult result)
        {
            try
            {
                // Previews go in a hidden folder under the output directory, named with a fresh
                // GUID so each call writes a new file.
                var folder = Path.Combine(request.OutputDirectory, ".fixer-previews"); Directory.CreateDirectory(folder); File.SetAttributes(folder, File.GetAttributes(folder) | FileAttributes.Hidden);
                var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".jpg");
                try
                {
                    // The first video frame is scaled to 640 pixels wide, with the height kept
                    // even and in proportion, within 30 seconds.
                    var preview = Run(request, request.Tools.FfmpegPath, new[] { "-v", "error", "-nostdin", "-n", "-protocol_whitelist", "file,pipe", "-i", result.OutputPath, "-frames:v", "1", "-vf", "scale=640:-2", path }, 30);
                    if (preview.ExitCode == 0 && File.Exists(path)) result.PreviewPath = path; else result.Warnings.Add("预览图未生成，可使用外部播放器打开已验证结果。");
                }
                finally { if (result.PreviewPath != path && File.Exists(path)) File.Delete(path); }
            }
            catch (IOException) { result.Warnings.Add("预览图未生成，修复视频仍已通过验证。"); }
            catch (TimeoutException) { result.Warnings.Add("预览图生成超时。"); }
            catch (OperationCanceledException) { result.Warnings.Add("结果已验证并保存，预览生成已取消。"); }
        }
    }
}
