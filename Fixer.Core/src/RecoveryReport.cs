/*
 * Builds the diagnostic part of a repair result and the anonymous report model it feeds. While
 * repair code runs, Record and ObserveTool append to the request's Trace. Complete then copies
 * that trace into the result's Details, chooses an error code, and derives the verification scope
 * and target. ReportCatalog holds the fixed table that turns a code into a title and advice, and
 * maps any unlisted code to CHECK_INCONCLUSIVE. The remaining classes are property bags for the
 * serialized report, and their lists and nested objects start non-null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Fixer.Core {
    /// <summary>
    /// Collects progress steps and tool identities on a request's trace, then folds them into the
    /// final result details.
    /// </summary>
    public static class ReportDetails {
        /// <summary>
        /// Adds a step only when the request has a trace and the code differs from the last
        /// recorded step. Repeated calls for the same stage in a row leave one entry, but a stage
        /// recorded again after a different stage gets a second entry. StartedSeconds is read from
        /// the trace's stopwatch, so it is relative to that watch, not wall-clock time.
        /// </summary>
        internal static void Record(RepairRequest request, string code) {
            var trace = request?.Trace;
            if (trace == null || trace.Steps.LastOrDefault()?.Code == code) return;
            trace.Steps.Add(new RecoveryStep { Code = code, Action = StepTitle(code), StartedSeconds = trace.Watch.Elapsed.TotalSeconds });
        }

        /// <summary>
        /// Maps a stage code to its fixed display title. Codes outside the switch, including null,
        /// fall through to the default text.
        /// </summary>
        public static string StepTitle(string code) {
            switch (code) {
            case "check-input": return "检查输入与输出设置";
            case "diagnose": return "检查图片结构和可读取像素";
            case "probe": return "探测视频容器与轨道";
            case "decode": return "检查原视频全程可解码性";
            case "audio-diagnose": return "检查声音全程解码与实际样本";
            case "extract": return "单独导出可读取内容";
            case "reference-search": return "筛选并验证正常参考候选";
            case "nal-salvage": return "验证参数完整的无参考视频片段";
            case "reference": return "使用正常视频副本重建索引";
            case "remux": return "保留编码重新封装";
            case "salvage": return "重新编码抢救可解码内容";
            case "timing": return "按所选参数调整音视频时间轴";
            case "segments": return "从媒体块提取完整 MJPEG 片段";
            case "validate": return "重新读取候选恢复结果";
            case "trials": return "分别验证适用试修候选";
            case "timeline": return "检查所选范围的媒体包与读取窗口";
            case "copy-compare": return "比较同源副本并记录字节来源";
            case "image-regions": return "按可定位边界检查独立图片区域";
            case "image-frames": return "逐帧检查原编码像素与时序";
            case "image-publish": return "另存已验证的独立帧";
            case "tiff-pages": return "流式检查独立TIFF页面与编码块";
            case "dng-rebuild": return "重建DNG并独立核对全部传感器采样";
            case "raw-sensor": return "核对源范围与未压缩DNG传感器字节副本";
            default: return "此前记录未包含此阶段的可导出说明";
            }
        }

        /// <summary>
        /// Records each tool kind at most once per trace. Any path that is neither the configured
        /// ffmpeg nor the ffprobe path is named untrunc. The entry is added before hashing and
        /// probing, so a failure caught below still leaves it listed, carrying only what was filled
        /// in before the failure.
        /// </summary>
        internal static void ObserveTool(RepairRequest request, string executable) {
            var trace = request?.Trace;
            if (trace == null) return;
            string name = executable == request.Tools.FfmpegPath ? "ffmpeg"
                : executable == request.Tools.FfprobePath ? "ffprobe" : "untrunc";
            // Deduplication is by tool name, not by path, so a second ffmpeg path seen later is
            // not recorded.
            if (trace.Tools.Any(tool => tool.Name == name)) return;
            var tool = new ReportedTool { Name = name };
            trace.Tools.Add(tool);
            try {
                // Stores the SHA-256 as lowercase hex without dashes; for example, bytes 0xAB 0x01
                // become "ab01".
                using (var stream = System.IO.File.OpenRead(executable))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    tool.Sha256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                // The version probe gets at most 3 seconds, or less if the request has less time
                // remaining, and it watches the request's cancellation file. untrunc is asked with
                // -V and the other tools with -version.
                ProcessResult identity = ProcessRunner.Run(executable,
                    new[] { name == "untrunc" ? "-V" : "-version" },
                    Math.Min(3, SafeFiles.RemainingSeconds(request)), CancellationToken.None,
                    request.CancellationFile);
                // Cancellation is raised as OperationCanceledException. The filter below does not
                // catch it, so it reaches the caller, unlike IO and process-start errors, which
                // are swallowed.
                if (identity.Cancelled) throw new OperationCanceledException();
                // Searches stdout and stderr together. For ffmpeg and ffprobe the match must start
                // a line, so "ffprobe version 6.1.1 ..." yields "6.1.1", while a version not
                // starting with digits leaves Version unset. For untrunc the quoted value must be
                // v, digits, a dash, then 7 to 40 hex characters, optionally followed by "-dirty".
                var version = Regex.Match(identity.Output + "\n" + identity.Error, name == "untrunc"
                    ? @"version '((?:v[0-9]+-[a-f0-9]{7,40})(?:-dirty)?)'"
                    : "^" + name + @" version ([0-9]+\.[0-9]+(?:\.[0-9]+)?)", RegexOptions.Multiline);
                if (version.Success) tool.Version = version.Groups[1].Value;
            } catch (Exception exception) when (exception is System.IO.IOException
                || exception is UnauthorizedAccessException
                || exception is Win32Exception || exception is ArgumentException
                || exception is InvalidOperationException) {}
        }

        /// <summary>
        /// Finalizes result.Details and returns the same result object. The trace lists are
        /// assigned by reference, so later additions to the trace also appear in the details. An
        /// operation that is not known becomes "unknown", and the strategy only separates
        /// StructureOnly from every other mode.
        /// </summary>
        public static RepairResult Complete(RepairRequest request, RepairResult result, string explicitCode = "") {
            result.Details = result.Details ?? new RecoveryDetails();
            if (request?.Trace != null) {
                result.Details.Steps = request.Trace.Steps;
                result.Details.Tools = request.Trace.Tools;
            }
            if (request != null) {
                result.Details.Operation = SafeFiles.IsKnownOperation(request.Operation) ? request.Operation : "unknown";
                result.Details.Strategy = request.Mode == RepairMode.StructureOnly ? "structure-only" : "balanced";
            }
            // With no explicit code, the first matching rule wins: NeedsReference, then Cancelled,
            // then Unsupported, then verified Partial. For an unverified result it then takes the
            // code of the first error finding, else the first non-info finding, else
            // CHECK_INCONCLUSIVE. For example, unverified findings [warning W, error E] give E. A
            // verified result in any other state keeps an empty code.
            string code = explicitCode;
            if (code.Length == 0) {
                if (result.State == RecoveryState.NeedsReference) code = "REFERENCE_REQUIRED";
                else if (result.State == RecoveryState.Cancelled) code = "CHECK_CANCELLED";
                else if (result.State == RecoveryState.Unsupported) code = "FORMAT_UNSUPPORTED";
                else if (result.State == RecoveryState.Partial && result.Verified) code = "PARTIAL_RECOVERY";
                else if (!result.Verified) code = (result.Diagnosis?.Findings?.FirstOrDefault(finding => finding != null && finding.Severity == "error")?.Code
                    ?? result.Diagnosis?.Findings?.FirstOrDefault(finding => finding != null && finding.Severity != "info")?.Code)
                    ?? "CHECK_INCONCLUSIVE";
            }
            // An empty code yields an empty ErrorCode plus generic advice. Any other code passes
            // through KnownCode, so a finding code missing from the catalog is reported as
            // CHECK_INCONCLUSIVE with that entry's advice.
            result.Details.ErrorCode = code.Length == 0 ? "" : ReportCatalog.KnownCode(code);
            result.Details.Advice = code.Length == 0 ? "请核对内容并继续保留原件，读取通过不证明全部原始数据完整。" : ReportCatalog.Advice(code);
            // The base scope comes from the media type, so a verified result whose type is not
            // video, audio or image gets the legacy scope. The method checks below can override
            // it.
            result.Details.VerificationScope = !result.Verified ? "not-verified"
                : result.MediaType == "video" ? "video-full-decode"
                : result.MediaType == "audio" ? "audio-full-decode"
                : result.MediaType == "image" ? "image-read" : "legacy-read-verification";
            // The target is "output" when a non-empty output path exists, so a verified in-place
            // check reports "original".
            result.Details.VerificationTarget = !result.Verified ? "none"
                : !string.IsNullOrEmpty(result.OutputPath) ? "output" : "original";
            // Completeness is set to unknown on every path through this method.
            result.Details.Completeness = "unknown";
            // These overrides compare exact method names, except the "animation " prefix test,
            // which is ordinal and case-sensitive. The names are distinct, so at most one override
            // applies.
            if (result.Verified && result.Method == "APNG structure")
                result.Details.VerificationScope = "animation-frame-payloads";
            if (result.Verified && result.Method == "APNG verified rectangles")
                result.Details.VerificationScope = "independent-image-rectangles";
            if (result.Verified && (result.Method?.StartsWith("animation ", StringComparison.Ordinal) ?? false))
                result.Details.VerificationScope = "animation-frame-payloads";
            if (result.Verified && result.Method == "TIFF independent pages")
                result.Details.VerificationScope = "independent-tiff-pages";
            if (result.Verified && result.Method == "DNG sensor reconstruction")
                result.Details.VerificationScope = "dng-sensor-samples-and-independent-decode";
            if (result.Verified && result.Method == "DNG source sensor bytes")
                result.Details.VerificationScope = "source-sensor-byte-ranges-and-sha256";
            if (result.Verified && result.Method == "JPEG restart regions")
                result.Details.VerificationScope = "jpeg-entropy-and-independent-regions";
            if (result.Verified && result.Method == "HEIC grid regions")
                result.Details.VerificationScope = "heic-grid-independent-tiles";
            return result;
        }
    }
    /// <summary>
    /// Static lookup from error code to a title and advice text, built once by the field
    /// initializer.
    /// </summary>
    public static class ReportCatalog {
        static readonly Dictionary<string, string[]> entries = Create();
        /// <summary>
        /// Each row is split on '|' into code, title and advice, so the texts must not contain '|'
        /// or the advice gets cut short. Keys compare ordinally, so case must match exactly. A
        /// repeated code makes Dictionary.Add throw during type initialization, and after that
        /// every ReportCatalog call fails.
        /// </summary>
        static Dictionary<string, string[]> Create() {
            var values = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (string row in new[] {
                "CHECK_INCONCLUSIVE|诊断依据不足|检查工具与读取条件，保留原件供进一步分析。",
                "INPUT_NOT_FOUND|原文件不存在|将文件放回原路径或重新添加后重试。",
                "INPUT_ACCESS_DENIED|文件权限不足|检查原件和输出目录的读取、写入权限。",
                "FILE_IO_FAILURE|文件操作失败|检查文件占用、目录权限与磁盘状态。",
                "REQUEST_INVALID|处理设置无效|检查输入、输出目录和时间限制。",
                "FILE_EMPTY|文件为零字节|从原设备、下载来源或备份重新取得文件。",
                "IMAGE_HEADER_TOO_SHORT|图片头部数据不足|从来源或备份重新取得文件。",
                "JPEG_HEADER_UNREADABLE|JPEG 头部无法读取|检查真实格式，保留原件供进一步分析。",
                "JPEG_DIMENSIONS_UNREADABLE|JPEG 编码头或尺寸不可用|保留原件，当前无法可靠重建关键编码信息。",
                "JPEG_END_UNEXPECTED|JPEG 文件尾异常|尝试结束标记修复并检查缺失区域。",
                "JPEG_PIXELS_UNREADABLE|JPEG 像素无法读取|尝试结构修复，候选输出必须重新验证。",
                "PNG_HEADER_UNREADABLE|PNG 头部无法读取|检查真实格式并保留原件。",
                "PNG_STRUCTURE_INVALID|PNG 结构或尺寸异常|保留原件，当前尚未取得可靠像素。",
                "PNG_SIGNATURE_INVALID|PNG 签名异常|完整像素可验证时尝试修复签名。",
                "PNG_CRC_MISMATCH|PNG 块校验异常|先验证压缩数据和像素，再重建校验。",
                "PNG_IEND_NOT_FOUND|未读取到 PNG 结束块|完整像素可验证时补齐结构，否则尝试可读行抢救。",
                "PNG_CHUNK_INCOMPLETE|PNG 块数据不完整|平衡模式可抢救完整可读行，不补画缺失区域。",
                "PNG_PIXELS_UNREADABLE|PNG 未取得可读像素行|保留原件供进一步分析。",
                "PNG_ROWS_PARTIAL|PNG 只能读取部分像素行|另存可读行，核对实际缺损。",
                "PNG_COMPRESSION_UNVERIFIED|PNG 压缩完整性未知|按部分恢复核对结果。",
                "VIDEO_TOOLS_MISSING|视频工具缺失|配置完整 FFmpeg 和 ffprobe 后重试。",
                "IMAGE_VARIANT_UNSUPPORTED|图片格式或变体暂不支持|不据此判断损坏，保留原件并使用相应格式工具。",
                "IMAGE_PAYLOAD_UNREADABLE|未取得可靠图片像素|关键像素或目录无法验证，不猜测重建。",
                "BMP_ROWS_PARTIAL|BMP 只保留部分完整行|另存完整行，不补画丢失区域。",
                "BMP_HEADER_INVALID|BMP 头部字段异常|尺寸和完整像素可验证时重建头部。",
                "TIFF_DIRECTORY_INCOMPLETE|TIFF 后续目录不可读|只保留前面可验证页面，后续范围未知。",
                "WEBP_CONTAINER_INVALID|WebP RIFF 结构头异常|完整块及严格像素解码通过后另存结构修复结果。",
                "VIDEO_NO_AUDIO_TRACK|未发现音轨|不能区分原本无声与声音丢失，缺失声音不补造。",
                "VIDEO_TRACK_START_OFFSET|音视频起始时间不同|起始差不证明内容不同步，预览核对后手动调整。",
                "VIDEO_PACKET_TIMING_ANOMALY|已扫描包有时间异常|前512包检查不代表全文件；人工核对后选择连续重建。",
                "VIDEO_AUDIO_CORRECTION_UNAVAILABLE|无可调整音轨|取得包含声音的原文件，缺失声音不能重建。",
                "VIDEO_TIMING_ADJUSTED|所选时间调整已验证|口型与声音内容仍需人工核对。",
                "VIDEO_NO_SELF_CONTAINED_FRAMES|未找到自描述可读帧|缺失编码参数无法通用无参考重建，尝试匹配参考。",
                "VIDEO_SEGMENTS_VERIFIED|片段全程读取通过|字节范围不代表原时间，检查所有片段且保留原件。",
                "JPEG_TABLES_INVALID|JPEG 编码参数异常|保留原件，当前不猜测无效表或扫描参数。",
                "JPEG_TABLES_MISSING|JPEG 编码表缺失|显式选择同设备同设置的正常 JPEG 参考，缺失表原值未知。",
                "JPEG_REFERENCE_MISMATCH|JPEG 参考不匹配|重新选择尺寸、采样与编码参数匹配的正常照片。",
                "JPEG_SCAN_DAMAGED|JPEG 局部扫描数据损坏|保留原件，当前不把填充区域当作恢复像素。",
                "VIDEO_TRACKS_UNREADABLE|视频轨道无法读取|检查真实格式、文件来源和编码支持。",
                "VIDEO_STRUCTURE_UNREADABLE|视频结构无法读取|保留原件，尝试匹配的正常视频参考。",
                "VIDEO_ATOM_INCOMPLETE|视频容器块不完整|尝试可读内容抢救，关键参数缺失时需要参考。",
                "VIDEO_INDEX_SUSPECTED_MISSING|疑似缺少视频索引|选择同设备、同设置的正常视频作为参考。",
                "VIDEO_DECODE_ERRORS|视频读取存在错误|先重封装，必要时抢救可解码内容。",
                "VIDEO_FRAME_COUNT_SHORT|读取帧数少于索引记录|按部分恢复核对时长和内容。",
                "REFERENCE_REQUIRED|需要正常参考媒体|选择同设备同参数的正常 JPEG 或 MP4/MOV。",
                "PARTIAL_RECOVERY|部分恢复，完整性未知|检查缺失画面、帧、音频和实际时长。",
                "OUTPUT_SPACE_INSUFFICIENT|输出空间不足|释放空间或更换保存目录后重试。",
                "MEMORY_INSUFFICIENT|可用内存不足|关闭占用内存的程序或换用资源充足的机器。",
                "OPERATION_TIMEOUT|处理超时|检查文件大小和资源，必要时调整期限。",
                "CHECK_CANCELLED|操作已取消|需要时继续未完成项目。",
                "FORMAT_UNSUPPORTED|当前格式不支持|使用支持该格式的工具检查。",
                "WORKER_MISSING|修复工作程序缺失|重新解压完整软件包。",
                "WORKER_START_FAILED|工作程序启动或读取失败|检查完整软件包、系统环境和目录权限。",
                "WORKER_NO_RESULT|工作程序没有返回有效结果|重新解压完整包，保留原件和诊断编号。",
                "INPUT_READABLE|原件读取检查通过|无需修复，继续保留原件与备份。",
                "VIDEO_FULL_DECODE_READABLE|视频全程读取通过|核对时长与声音，读取通过不证明原始完整性。",
                "OUTPUT_READ_VERIFIED|恢复输出读取通过|人工核对内容后使用，继续保留原件。" })
                values.Add(row.Split('|')[0], new[] { row.Split('|')[1], row.Split('|')[2] });
            return values;
        }
        /// <summary>
        /// Null or unlisted codes become CHECK_INCONCLUSIVE. Because that row exists, Title and
        /// Advice never fail on a missing key.
        /// </summary>
        public static string KnownCode(string code) { return code != null && entries.ContainsKey(code) ? code : "CHECK_INCONCLUSIVE"; }
        public static string Title(string code) { return entries[KnownCode(code)][0]; }
        public static string Advice(string code) { return entries[KnownCode(code)][1]; }
    }
    public sealed class RecoveryReport {
        public int SchemaVersion { get; set; } = 2;
        public string Product { get; set; } = "Fixer";
        public string Version { get; set; } = typeof(RepairEngine).Assembly.GetName().Version.ToString(3);
        /// <summary>
        /// Starts empty, so whoever builds the report must fill in the creation time.
        /// </summary>
        public string CreatedUtc { get; set; } = "";
        /// <summary>
        /// The privacy statement is a fixed constant rather than being built from the items.
        /// </summary>
        public string Privacy { get; set; } = "匿名编号；不含路径、文件名、媒体、运行命令或原始日志；文本来自固定诊断说明。";
        public List<ReportItem> Items { get; set; } = new List<ReportItem>();
    }
    /// <summary>
    /// One report entry, mirroring fields of a result and its Details. Completeness defaults to
    /// unknown, and every list and nested object starts non-null, so an entry built without them
    /// serializes empty values rather than nulls unless a caller assigns null.
    /// </summary>
    public sealed class ReportItem {
        public string Id { get; set; }
        public RecoveryState State { get; set; }
        public string MediaType { get; set; }
        public string Operation { get; set; }
        public string Strategy { get; set; }
        public string RecoveryMethod { get; set; }
        public string ErrorCode { get; set; }
        public string Advice { get; set; }
        public bool Verified { get; set; }
        public string VerificationScope { get; set; }
        public string VerificationTarget { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double DurationSeconds { get; set; }
        public long OutputBytes { get; set; }
        /// <summary>
        /// Holds a count only, so warning texts themselves are not carried in the item.
        /// </summary>
        public int WarningCount { get; set; }
        public ResourceUsage Resources { get; set; }
        public TimingCorrection Timing { get; set; }
        public string Completeness { get; set; } = "unknown";
        public List<DiagnosticFinding> Findings { get; set; } = new List<DiagnosticFinding>();
        public List<RecoveryStep> Steps { get; set; } = new List<RecoveryStep>();
        public List<ReportedTool> Tools { get; set; } = new List<ReportedTool>();
        public List<ReportSegment> Segments { get; set; } = new List<ReportSegment>();
        public List<ReportExport> Exports { get; set; } = new List<ReportExport>();
        public CopyRecoveryData CopyRecovery { get; set; } = new CopyRecoveryData();
        public RegionalRecoveryData Regions { get; set; } = new RegionalRecoveryData();
        public DngRecoveryData Dng { get; set; } = new DngRecoveryData();
        public List<ReportTrial> Trials { get; set; } = new List<ReportTrial>();
        public TimelineData Timeline { get; set; } = new TimelineData();
        public ImageSequenceInfo Sequence { get; set; } = new ImageSequenceInfo();
        public FormatAssessment Assessment { get; set; } = new FormatAssessment();
    }
    /// <summary>
    /// Summary of one trial candidate: its state, verification flag, dimensions, duration, output
    /// size and method. Recommended and DuplicateOf are plain values set by whoever builds the
    /// trial.
    /// </summary>
    public sealed class ReportTrial {
        public string Code { get; set; }
        public string Title { get; set; }
        public string DuplicateOf { get; set; }
        public bool Recommended { get; set; }
        public RecoveryState State { get; set; }
        public bool Verified { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double DurationSeconds { get; set; }
        public long OutputBytes { get; set; }
        public string Method { get; set; }
    }
    /// <summary>
    /// One extracted segment, described by a byte range, frame count and playback rate.
    /// OriginalTimingKnown records whether the segment's timing came from the source rather than
    /// from the playback rate.
    /// </summary>
    public sealed class ReportSegment {
        public string Id { get; set; }
        public long FirstByte { get; set; }
        public long LastByte { get; set; }
        public int Frames { get; set; }
        public double PlaybackFrameRate { get; set; }
        public double DurationSeconds { get; set; }
        public bool OriginalTimingKnown { get; set; }
    }
    /// <summary>
    /// One exported file, described only by an identifier, a kind and whether it passed
    /// verification, with no path or name.
    /// </summary>
    public sealed class ReportExport {
        public string Id { get; set; }
        public string Kind { get; set; }
        public bool Verified { get; set; }
    }
}
