/*
 * Builds and completes the diagnosis attached to a repair result. Every finding goes through Add,
 * which skips duplicates. Failure turns a thrown exception into a result with findings, then
 * passes it to Finish. Finish adds a fallback finding when none exist, decides whether repair can
 * be attempted, and picks the recommended strategy. CheckIsoStructure scans the top-level boxes of
 * an MP4/MOV-style file and records structural findings. DngRecoveryData is a separate settable
 * record of DNG recovery details.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using BitMiracle.LibTiff.Classic;

namespace Fixer.Core
{
    /// <summary>
    /// Carries the fields of one finding through a throw. Failure records it as an image finding
    /// with observed certainty and error severity. It derives from IOException, so Failure must
    /// test for it before its IOException branches.
    /// </summary>
    internal sealed class MediaDiagnosticException : IOException
    {
        internal string Code;
        internal string Title;
        internal string Evidence;
        internal string Action;
        internal string Format;

        internal MediaDiagnosticException(string code, string title, string evidence, string action, string format) : base(title)
        {
            Code = code;
            Title = title;
            Evidence = evidence;
            Action = action;
            Format = format;
        }
    }

    internal static class Diagnostics
    {
        internal static void Add(RepairResult result, string code, string title, string evidence,
            string action, string certainty = "confirmed", string severity = "warning", string target = "original")
        {
            // The key is code plus target, and the first finding stored for a key wins, so a later
            // call with different text is ignored. The same code may still appear once for
            // "original" and once for "output".
            if (result.Diagnosis.Findings.Any(item => item.Code == code && item.Target == target)) return;
            result.Diagnosis.Findings.Add(new DiagnosticFinding { Code = code, Title = title, Evidence = evidence, SuggestedAction = action, Certainty = certainty, Severity = severity, Target = target });
        }

        internal static RepairResult Finish(RepairRequest request, RepairResult result)
        {
            result.Diagnosis = result.Diagnosis ?? new DiagnosisInfo();
            // This fallback runs only when the result has no findings. After it, Findings always
            // holds at least one entry, which the final First() in the strategy chain relies on.
            if (result.Diagnosis.Findings.Count == 0)
            {
                if (result.State == RecoveryState.Healthy)
                    Add(result, "INPUT_READABLE", "本次读取检查通过", "在当前检查范围内未发现错误；不证明文件与原始版本完全一致。", "无需修复，可直接使用并保留备份。", "confirmed", "info", "original");
                else if (result.State == RecoveryState.Cancelled)
                    Add(result, "CHECK_CANCELLED", "检查或修复已取消", "当前操作未完成，无法据此确定损坏类型。", "需要时重新执行诊断。", "confirmed", "info", "original");
                else if (result.State == RecoveryState.Unsupported)
                    Add(result, "FORMAT_UNSUPPORTED", "当前格式暂不支持", "当前修复引擎不支持此输入，不能据此判断文件已损坏。", "使用支持该格式的工具检查或等待格式扩展。", "confirmed", "info", "original");
                else
                    Add(result, "CHECK_INCONCLUSIVE", "尚未取得足够诊断依据", "当前操作没有获得可验证结果，具体损坏原因未知。", "检查工具和读取条件，保留原件供进一步分析。", "observed", "error", "original");
            }
            // Only Partial, NeedsReference and RecoveredReadable allow a repair attempt. Healthy,
            // Cancelled, Unsupported and any other state do not.
            result.Diagnosis.CanAttemptRepair = result.State == RecoveryState.Partial || result.State == RecoveryState.NeedsReference || result.State == RecoveryState.RecoveredReadable;
            // The branches are checked in order: Healthy, then NeedsReference (text chosen by
            // media type), then Verified, then repairable (text chosen by mode). Otherwise the
            // strategy falls back to the first finding's suggested action.
            result.Diagnosis.RecommendedStrategy = result.State == RecoveryState.Healthy ? "当前无需修复；读取检查不能证明与原始版本完全一致。" :
                result.State == RecoveryState.NeedsReference ? (result.MediaType == "image" ? "提供同设备同设置的正常 JPEG，尝试补入缺失编码表，原始表一致性仍未知。" : "提供同设备、同拍摄参数的正常 MP4/MOV 视频，尝试重建索引。") :
                result.Verified ? "恢复结果已通过读取验证，请检查缺失区域、播放时长和声音。" :
                result.Diagnosis.CanAttemptRepair ? (request?.Mode == RepairMode.StructureOnly ? "先尝试仅结构修复；无法保留可读内容时再选择平衡修复。" : "先保留编码修复结构，必要时抢救可读像素或视频帧。") : result.Diagnosis.Findings.First().SuggestedAction;
            // This runs after the strategy is chosen, so the output-verified finding can never be
            // the one whose action becomes the strategy.
            if (result.Verified && result.OutputPath.Length > 0)
                Add(result, "OUTPUT_READ_VERIFIED", "另存结果通过读取验证", "恢复输出已重新读取；这不证明全部原始内容都已找回。", "核对内容后再使用，原文件继续保留。", "confirmed", "info", "output");
            return result;
        }

        internal static RepairResult Failure(RepairRequest request, Exception exception)
        {
            var result = new RepairResult { InputPath = request?.InputPath ?? "", Message = exception.Message };
            var diagnostic = exception as MediaDiagnosticException;
            if (diagnostic != null)
            {
                // Only image code throws this exception, so the media type is set to image without
                // checking.
                result.MediaType = "image";
                result.Diagnosis.Format = diagnostic.Format;
                Add(result, diagnostic.Code, diagnostic.Title, diagnostic.Evidence, diagnostic.Action, "observed", "error", "original");
            }
            else if (exception is ResourceException resource)
                Add(result, resource.Code, resource.Code == "MEMORY_INSUFFICIENT" ? "可用内存不足" : "结果目录空间不足",
                    exception.Message, resource.Code == "MEMORY_INSUFFICIENT" ? "关闭其他占用内存的程序或换用资源充足的机器后重试。" : "更换结果保存目录或释放空间后重试。",
                    "confirmed", "error", "original");
            else if (exception is OutOfMemoryException)
            {
                result.Message = "可用内存不足，未将未验证结果作为成功输出。";
                Add(result, "MEMORY_INSUFFICIENT", "可用内存不足", "当前操作的内存分配失败，尚未完成读取验证。", "关闭其他占用内存的程序或换用资源充足的机器后重试。", "confirmed", "error", "original");
            }
            else if (exception is IOException && ((exception.HResult & 0xffff) == 0x70 || (exception.HResult & 0xffff) == 0x27))
            {
                result.Message = "写入恢复候选时磁盘空间不足，未导出未验证结果。";
                Add(result, "OUTPUT_SPACE_INSUFFICIENT", "结果目录空间不足", "系统写入操作报告磁盘已满。", "更换结果保存目录或释放空间后重试。", "confirmed", "error", "original");
            }
            else if (exception is UnauthorizedAccessException)
                Add(result, "INPUT_ACCESS_DENIED", "文件访问被拒绝", "操作未能取得所需权限；不代表媒体数据损坏。", "检查原文件及输出目录权限后重试。", "confirmed", "error", "original");
            else if (exception is TimeoutException)
            {
                result.Message = "处理超时，未将未验证结果作为成功输出。";
                Add(result, "OPERATION_TIMEOUT", "处理时间超出限制", "尚未完成验证，不能把候选文件当作恢复成功。", "检查文件大小和运行资源，必要时调整时间限制。", "confirmed", "error", "original");
            }
            else if (exception is OperationCanceledException)
            {
                // The cancelled and unsupported branches set only the state. Finish then supplies
                // the CHECK_CANCELLED or FORMAT_UNSUPPORTED finding because no finding exists yet.
                result.State = RecoveryState.Cancelled;
                result.Message = "已取消，原文件保持不变。";
            }
            else if (exception is NotSupportedException)
                result.State = RecoveryState.Unsupported;
            else if (exception is IOException && !File.Exists(request?.InputPath))
                Add(result, "INPUT_NOT_FOUND", "原文件不存在", "尚未读取到原文件；可能已被移走或路径无效。", "将原文件放回原路径，或重新添加文件后重试。", "confirmed", "error", "original");
            else if (exception is ArgumentException)
                Add(result, "REQUEST_INVALID", "处理设置无效", "请求未通过设置检查，未完成修复。", "检查输入、输出目录和处理时间设置。", "confirmed", "error", "original");
            else if (exception is IOException)
                Add(result, "FILE_IO_FAILURE", "文件读取或写入失败", "文件操作未完成，尚未取得可靠输出。", "检查文件是否占用、目录是否可写、磁盘是否可用。", "observed", "error", "original");
            return Finish(request, result);
        }

        internal static void CheckIsoStructure(RepairResult result, string file)
        {
            // hasMoov and hasMdat record whether either box type was seen anywhere in the scan.
            // suspicious stops the scan at the first header that is malformed or too long.
            bool hasMoov = false, hasMdat = false, suspicious = false;
            using (var stream = File.OpenRead(file))
            {
                var header = new byte[16];
                // The scan is capped at 4096 boxes and needs at least 8 bytes left for a header.
                // Each pass jumps to offset + size, so only top-level boxes are visited.
                for (int count = 0; count < 4096 && stream.Position + 8 <= stream.Length; count++)
                {
                    long offset = stream.Position;
                    if (stream.Read(header, 0, 8) != 8) break;
                    string type = Encoding.ASCII.GetString(header, 4, 4);
                    hasMoov |= type == "moov";
                    hasMdat |= type == "mdat";
                    ulong size = PngRecovery.Number(header, 0);
                    int headerBytes = 8;
                    // A size of 1 means a 64-bit length follows the type. It is built from two
                    // 32-bit reads and makes the header 16 bytes long.
                    if (size == 1)
                    {
                        if (stream.Read(header, 8, 8) != 8) { suspicious = true; break; }
                        size = (((ulong)PngRecovery.Number(header, 8)) << 32) | PngRecovery.Number(header, 12);
                        headerBytes = 16;
                    }
                    // A size of 0 means the box runs to the end of the file. For example, a box at
                    // offset 100 in a 1000-byte file gets size 900, the position moves to 1000,
                    // and the loop ends.
                    if (size == 0) size = (ulong)(stream.Length - offset);
                    // A size smaller than its own header (for example 4 with an 8-byte header) or
                    // larger than the remaining bytes marks the file suspicious. This also keeps
                    // every seek inside the file.
                    if (size < (ulong)headerBytes || size > (ulong)(stream.Length - offset)) { suspicious = true; break; }
                    stream.Position = offset + (long)size;
                }
            }
            if (suspicious) Add(result, "VIDEO_ATOM_INCOMPLETE", "容器块长度与可读数据不符", "至少一个顶层块的声明长度超出剩余文件数据或头部不完整。", "尝试保留可读内容；缺少编码参数时需要正常参考视频。", "observed");
            if (hasMdat && !hasMoov) Add(result, "VIDEO_INDEX_SUSPECTED_MISSING", "疑似缺少视频索引", "在有限顶层结构扫描中发现媒体块，但未找到可读取的 moov 索引块。", "选择同设备同设置的正常 MP4/MOV 视频进行参考恢复。", "suspected");
            // This finding is added unconditionally, so callers should call this method only after
            // probing found no usable video track.
            Add(result, "VIDEO_STRUCTURE_UNREADABLE", "视频结构或编码参数无法读取", "媒体探测未找到可用视频轨道；结构扫描不能证明媒体主体完整。", "保留原件并尝试匹配的正常视频参考。", "observed");
        }
    }

    /// <summary>
    /// Summary of a DNG recovery. The bit depths and sample count describe the source and the
    /// stored data, and the hash defaults to an empty string until it is set.
    /// </summary>
    public sealed class DngRecoveryData
    {
        public List<int> PreservedTags { get; set; } = new List<int>();
        public int SourceBitDepth { get; set; }
        public int StoredBitDepth { get; set; }
        public long Samples { get; set; }
        public bool IndependentSamplesMatched { get; set; }
        public int WhiteLevel { get; set; }
        public string SampleSha256 { get; set; } = "";
    }
}
