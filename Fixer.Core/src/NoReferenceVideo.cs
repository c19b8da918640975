/*
 * Defines the request, result and diagnostic data for repair jobs, a JSON helper, and a
 * no-reference salvage of raw H.264/H.265 video. NoReferenceVideo.Recover takes byte ranges from
 * Ranges (a whole raw stream file, or each mdat payload) and splits each range into NAL units with
 * Units. It groups units that start at a complete keyframe while matching parameter sets are
 * known, writes each group as an Annex B stream, and keeps only groups that ffmpeg decodes without
 * any error. Kept groups are moved out of a JobWorkspace with SafeFiles.Promote and listed as
 * RecoverySegment entries of a Partial result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Fixer.Core
{
    /// <summary>
    /// Recover reads InputPath, OutputDirectory, WorkspaceId, Tools, NoReferenceFrameRate and
    /// NoReferenceCodec directly, and passes the whole request on to SafeFiles, VideoRepair and
    /// MediaExtraction.
    /// </summary>
    public sealed class RepairRequest
    {
        internal ResourceContext Resources;
        internal ReportTrace Trace;
        public bool ForceRepair { get; set; }
        public bool RemoveLocationMetadata { get; set; }
        public double ExtractStartSeconds { get; set; }
        public double AudioOffsetSeconds { get; set; }
        public bool RebuildContinuousTiming { get; set; }
        public bool SalvageWithoutReference { get; set; }
        public string InputPath { get; set; } = "";
        public string OutputDirectory { get; set; } = "";
        public string ReferencePath { get; set; } = "";
        public bool ResumeTimeline { get; set; }
        public string CancellationFile { get; set; } = "";
        public string Operation { get; set; } = "repair";
        public TimelineOptions Timeline { get; set; } = new TimelineOptions();
        public string TimelineStore { get; set; } = "";
        public List<TimelineRange> TimelineSelection { get; set; } = new List<TimelineRange>();
        public List<string> Copies { get; set; } = new List<string>();
        public string CopyMethod { get; set; } = "auto";
        public string ExpectedOriginalSha256 { get; set; } = "";
        public bool SameSourceConfirmed { get; set; }
        public RepairMode Mode { get; set; }
        public int ImageIndex { get; set; } = -1;
        public double ExtractDurationSeconds { get; set; } = 10;
        /// <summary>
        /// Defaults for salvage are 25 frames per second and H.264; Recover accepts only 1 to 120
        /// and "h264" or "hevc".
        /// </summary>
        public double NoReferenceFrameRate { get; set; } = 25;
        public string NoReferenceCodec { get; set; } = "h264";
        public int TimeoutSeconds { get; set; } = 1800;
        public string WorkspaceId { get; set; } = "";
        public string SourceFingerprint { get; set; } = "";
        public ToolSettings Tools { get; set; } = ToolSettings.Bundled();
    }
    public sealed class ToolSettings
    {
        /// <summary>
        /// Builds paths to executables in a tools folder under the application base directory
        /// without checking that they exist; Recover checks ffmpeg and ffprobe before starting.
        /// </summary>
        public static ToolSettings Bundled()
        {
            string dir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");
            return new ToolSettings { FfmpegPath = System.IO.Path.Combine(dir, "ffmpeg.exe"), FfprobePath = System.IO.Path.Combine(dir, "ffprobe.exe"), UntruncPath = System.IO.Path.Combine(dir, "untrunc.exe") };
        }
        public string FfmpegPath { get; set; } = "";
        public string FfprobePath { get; set; } = "";
        public string UntruncPath { get; set; } = "";
    }
    public sealed class RepairResult
    {
        public bool Verified { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double DurationSeconds { get; set; }
        public long OutputBytes { get; set; }
        public PhotoInformation Photo { get; set; }
        public string InputPath { get; set; } = "";
        public string OutputPath { get; set; } = "";
        public string PreviewPath { get; set; } = "";
        public string MediaType { get; set; } = "";
        /// <summary>
        /// Starts as Failed, so a result returned before any success reads as a failure.
        /// </summary>
        public RecoveryState State { get; set; } = RecoveryState.Failed;
        public string Message { get; set; } = "";
        public string Method { get; set; } = "";
        public List<string> Warnings { get; set; } = new List<string>();
        public DiagnosisInfo Diagnosis { get; set; } = new DiagnosisInfo();
        public ResourceUsage Resources { get; set; } = new ResourceUsage();
        public RecoveryDetails Details { get; set; } = new RecoveryDetails();
        public TimingCorrection Timing { get; set; } = new TimingCorrection();
        public List<RecoverySegment> Segments { get; set; } = new List<RecoverySegment>();
        public List<ReferenceCandidate> ReferenceCandidates { get; set; } = new List<ReferenceCandidate>();
        public List<ContentExport> Exports { get; set; } = new List<ContentExport>();
        public List<TrialCandidate> Trials { get; set; } = new List<TrialCandidate>();
        public string RecommendedTrialCode { get; set; } = "";
        public TimelineData Timeline { get; set; } = new TimelineData();
        public ImageSequenceInfo Sequence { get; set; } = new ImageSequenceInfo();
        public FormatAssessment Assessment { get; set; } = new FormatAssessment();
        public CopyRecoveryData CopyRecovery { get; set; } = new CopyRecoveryData();
        public RegionalRecoveryData Regions { get; set; } = new RegionalRecoveryData();
        public DngRecoveryData Dng { get; set; } = new DngRecoveryData();
    }
    public sealed class RecoverySegment
    {
        public string OutputPath { get; set; } = "";
        /// <summary>
        /// In salvage, FirstByte is the file offset of the first NAL payload and LastByte is the
        /// offset plus length of the last one.
        /// </summary>
        public long FirstByte { get; set; }
        public long LastByte { get; set; }
        public int Frames { get; set; }
        public double PlaybackFrameRate { get; set; }
        public double DurationSeconds { get; set; }
        /// <summary>
        /// False for salvaged segments, whose duration comes from the user's frame rate rather than
        /// from the source.
        /// </summary>
        public bool OriginalTimingKnown { get; set; }
    }
    public sealed class ResourceUsage
    {
        public long InputBytes { get; set; }
        public long EstimatedWorkBytes { get; set; }
        public long MinimumAvailableBytes { get; set; }
        public long ToolPeakWorkingSetBytes { get; set; }
        public double ElapsedSeconds { get; set; }
    }
    internal sealed class ResourceContext
    {
        internal readonly System.Diagnostics.Stopwatch Watch = System.Diagnostics.Stopwatch.StartNew();
        internal readonly ResourceUsage Usage = new ResourceUsage();
        internal bool CheckOutputSpace;
        internal long LastSpaceCheck;
    }
    public sealed class DiagnosisInfo
    {
        public string Format { get; set; } = "";
        public bool CanAttemptRepair { get; set; }
        public string ChecksScope { get; set; } = "";
        public string RecommendedStrategy { get; set; } = "";
        public List<DiagnosticFinding> Findings { get; set; } = new List<DiagnosticFinding>();
    }
    public sealed class DiagnosticFinding
    {
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
        public string Severity { get; set; } = "warning";
        public string Certainty { get; set; } = "observed";
        public string Target { get; set; } = "original";
        public string Evidence { get; set; } = "";
        public string SuggestedAction { get; set; } = "";
    }
    public sealed class RepairProgress
    {
        public string Stage { get; set; } = "";
        public string Message { get; set; } = "";
        public double Percent { get; set; }
    }
    public static class Json
    {
        /// <summary>
        /// Output is limited to MaxJsonLength characters; longer results make the serializer throw.
        /// </summary>
        public static string Serialize(object value) { return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4194304 }.Serialize(value); }
        // Mono's parser rejects a bare "null", which .NET reads as null, and throws
        // InvalidOperationException for some malformed text, where .NET throws ArgumentException.
        public static T Deserialize<T>(string text)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4194304 };
            if (text != null && text.Trim() == "null") return default(T);
            try { return serializer.Deserialize<T>(text); }
            catch (InvalidOperationException error) when (!Parses(serializer, text)) { throw new ArgumentException(error.Message, error); }
        }
        /// <summary>
        /// Reparsing untyped separates malformed text, which the caller turns into
        /// ArgumentException, from well-formed JSON that only fails to fit T, which keeps its
        /// InvalidOperationException.
        /// </summary>
        static bool Parses(System.Web.Script.Serialization.JavaScriptSerializer serializer, string text) { try { serializer.DeserializeObject(text); return true; } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; } }
    }
    /// <summary>
    /// Offset and Length locate a NAL payload within the range buffer, without its start code or
    /// length prefix; Type -1 marks a unit that failed the checks in Units.
    /// </summary>
    internal sealed class NalUnit { internal int Offset; internal int Length; internal int Type; internal bool Key; internal bool First; }
    /// <summary>
    /// Base is the file offset of the buffer that the units index into; Parameters is a snapshot of
    /// the sets in force when the group began.
    /// </summary>
    internal sealed class NalGroup { internal List<NalUnit> Units = new List<NalUnit>(); internal byte[][] Parameters; internal long Base; }
    public static class NoReferenceVideo
    {
        private static uint Be(byte[] b, int p) { return ((uint)b[p] << 24) | ((uint)b[p + 1] << 16) | ((uint)b[p + 2] << 8) | b[p + 3]; }
        /// <summary>
        /// Raw stream extensions give one range from the start of at most 134217728 bytes; other
        /// files are walked as top-level ISO boxes, and each mdat payload is returned with the same
        /// cap.
        /// </summary>
        private static IEnumerable<Tuple<long, int>> Ranges(string file)
        {
            long length = new FileInfo(file).Length;
            if (new[] { ".h264", ".264", ".h265", ".265", ".hevc" }.Contains(Path.GetExtension(file).ToLowerInvariant()))
            {
                yield return Tuple.Create(0L, (int)Math.Min(length, 134217728));
                yield break;
            }
            using (FileStream stream = File.OpenRead(file))
            {
                long position = 0; int boxes = 0; byte[] header = new byte[8];
                while (position + 8 <= length && boxes++ < 4096)
                {
                    stream.Position = position;
                    if (stream.Read(header, 0, 8) != 8) yield break;
                    uint size = Be(header, 0); string type = Encoding.ASCII.GetString(header, 4, 4);
                    if (size == 1) throw new InvalidDataException("当前NAL扫描不支持64位扩展块。");
                    long end = size == 0 ? length : Math.Min(length, position + size);
                    // Catches sizes 2 to 7, which cannot cover their own header and would stall
                    // the walk; a 64-bit size is rejected just above.
                    if (end < position + 8) throw new InvalidDataException("媒体块长度异常。");
                    // An mdat is reported before the truncation check, so a cut-off mdat still
                    // yields the bytes present: a box claiming 10 MB with 4 MB left in the file
                    // yields about those 4 MB.
                    if (type == "mdat") yield return Tuple.Create(position + 8, (int)Math.Min(end - position - 8, 134217728));
                    // A truncated box of any other type ends the scan with an error.
                    if (size != 0 && position + size > length && type != "mdat") throw new InvalidDataException("容器截断在非媒体块。");
                    position = end;
                }
            }
        }
        /// <summary>
        /// Returns 3 or 4 for an Annex B start code at p, or 0 if there is none; 00 00 00 01 fails
        /// the 3-byte test, so the 4-byte form is still found.
        /// </summary>
        private static int StartCode(byte[] b, int p)
        {
            if (p + 3 <= b.Length && b[p] == 0 && b[p + 1] == 0 && b[p + 2] == 1) return 3;
            if (p + 4 <= b.Length && b[p] == 0 && b[p + 1] == 0 && b[p + 2] == 0 && b[p + 3] == 1) return 4;
            return 0;
        }
        private static List<NalUnit> Units(byte[] b, bool hevc)
        {
            // The layout is chosen once: a start code at offset 0 means Annex B, and anything else
            // means 4-byte big-endian length prefixes, as in mdat.
            List<NalUnit> units = new List<NalUnit>(); int position = 0; bool byteStream = StartCode(b, 0) > 0;
            while (position < b.Length && units.Count < 200000)
            {
                int offset, length;
                if (byteStream)
                {
                    int code = StartCode(b, position); if (code == 0) break; offset = position + code;
                    // A unit runs until the next start code; trailing zero bytes are then trimmed,
                    // since they belong to a following 4-byte code or to padding.
                    int next = offset; while (next < b.Length && StartCode(b, next) == 0) next++;
                    length = next - offset; position = next;
                    while (length > 0 && b[offset + length - 1] == 0) length--;
                }
                else
                {
                    if (position + 4 > b.Length) break; uint n = Be(b, position); offset = position + 4;
                    // A zero, over-large or overrunning length ends parsing rather than guessing
                    // where the next unit starts.
                    if (n == 0 || n > 16777216 || offset + n > b.Length) break;
                    length = (int)n; position = offset + length;
                }
                // Units that are too short, over-large or have the forbidden bit set are kept as
                // Type -1, so Recover can treat them as breaks in the stream.
                if (length < (hevc ? 3 : 2) || length > 16777216 || (b[offset] & 0x80) != 0) { units.Add(new NalUnit { Offset = offset, Length = length, Type = -1 }); continue; }
                // The NAL type is bits 1 to 6 of the first byte in H.265 and the low five bits in
                // H.264.
                int type = hevc ? ((b[offset] >> 1) & 63) : (b[offset] & 31);
                // An H.265 temporal id field of zero, or an H.264 type outside 1 to 23, is invalid
                // and is also marked -1.
                if (hevc && (b[offset + 1] & 7) == 0 || !hevc && (type < 1 || type > 23)) type = -1;
                // Keyframes are H.265 types 16 to 21 (random access points) or H.264 type 5 (IDR).
                bool keyframe = hevc ? type >= 16 && type <= 21 : type == 5;
                // First tests the top bit of the first slice header byte, which means H.265's
                // first_slice_segment_in_pic_flag is set or H.264's first_mb_in_slice is 0, so
                // only a slice that starts a picture can open a group.
                units.Add(new NalUnit { Offset = offset, Length = length, Type = type, Key = keyframe, First = keyframe && (b[offset + (hevc ? 2 : 1)] & 0x80) != 0 });
            }
            return units;
        }
        /// <summary>
        /// Validates the options and reserves space, then builds groups for each range and decodes
        /// each group strictly; at most 64 segments are kept in total, and the result stays Failed
        /// when none pass.
        /// </summary>
        public static RepairResult Recover(RepairRequest request, Action<RepairProgress> progress = null)
        {
            if (double.IsNaN(request.NoReferenceFrameRate) || double.IsInfinity(request.NoReferenceFrameRate) || request.NoReferenceFrameRate < 1 || request.NoReferenceFrameRate > 120) throw new ArgumentException("播放帧率需为1至120。");
            bool hevc = request.NoReferenceCodec == "hevc"; if (!hevc && request.NoReferenceCodec != "h264") throw new ArgumentException("请选择H264或H265编码。");
            if (!File.Exists(request.Tools.FfmpegPath) || !File.Exists(request.Tools.FfprobePath)) throw new IOException("完整媒体组件缺失。");
            RepairResult result = new RepairResult { InputPath = request.InputPath, MediaType = "video", State = RecoveryState.Failed, Method = "parameter-preserved NAL salvage", Message = "未找到参数集和关键帧完整、可严格解码的片段。" };
            SourceIdentity source = new SourceIdentity(request.InputPath);
            // Space is requested for three times the scanned size plus 64 MiB; a 200 MB input asks
            // for 3 × 134217728 bytes plus 64 MiB.
            SafeFiles.EnsureSpace(request, Math.Min(new FileInfo(request.InputPath).Length, 134217728) * 3 + 64L * 1024 * 1024);
            using (JobWorkspace workspace = new JobWorkspace(request.OutputDirectory, request.WorkspaceId))
            {
                int found = 0; long scanned = 0;
                foreach (Tuple<long, int> range in Ranges(request.InputPath))
                {
                    SafeFiles.CheckOperation(request);
                    // The 134217728-byte budget covers all ranges together; a range that would
                    // exceed it ends the scan with a warning instead of being cut.
                    if (scanned + range.Item2 > 134217728) { result.Warnings.Add("扫描达到128MB上限，剩余媒体未知。"); break; }
                    scanned += range.Item2;
                    byte[] data = new byte[range.Item2];
                    using (FileStream stream = File.OpenRead(request.InputPath))
                    {
                        stream.Position = range.Item1; int offset = 0;
                        while (offset < data.Length) { SafeFiles.CheckOperation(request); int count = stream.Read(data, offset, Math.Min(1048576, data.Length - offset)); if (count == 0) throw new IOException("媒体读取中断。"); offset += count; }
                    }
                    // Parameter sets are keyed by NAL type, so only the latest set of each type is
                    // kept, and none carry over to the next range.
                    List<NalGroup> groups = new List<NalGroup>(); Dictionary<int, byte[]> parameters = new Dictionary<int, byte[]>(); NalGroup current = null;
                    foreach (NalUnit unit in Units(data, hevc))
                    {
                        SafeFiles.CheckOperation(request); bool set = hevc ? unit.Type >= 32 && unit.Type <= 34 : unit.Type == 7 || unit.Type == 8;
                        // An invalid unit ends the open group and forgets all parameter sets, so
                        // no group spans damage or uses sets from before it.
                        if (unit.Type < 0) { current = null; parameters.Clear(); continue; }
                        if (set)
                        {
                            current = null;
                            // A set over 65536 bytes clears all sets; either way the open group
                            // ends, so sets that appear mid-group are never mixed into it.
                            if (unit.Length <= 65536) parameters[unit.Type] = data.Skip(unit.Offset).Take(unit.Length).ToArray();
                            else parameters.Clear();
                            continue;
                        }
                        bool complete = hevc
                            ? parameters.ContainsKey(32) && parameters.ContainsKey(33) && parameters.ContainsKey(34)
                            : parameters.ContainsKey(7) && parameters.ContainsKey(8);
                        // A group opens only at a picture-starting keyframe slice while VPS, SPS
                        // and PPS (H.265) or SPS and PPS (H.264) are all known.
                        if (unit.Key && unit.First && complete)
                        {
                            if (groups.Count >= 64) break;
                            // Ordering by type writes VPS, SPS, PPS or SPS, PPS in the order a
                            // decoder needs them.
                            current = new NalGroup { Base = range.Item1, Parameters = parameters.OrderBy(p => p.Key).Select(p => p.Value).ToArray() };
                            groups.Add(current);
                        }
                        // Non-key units after the keyframe join the open group; units before any
                        // qualifying keyframe are dropped.
                        if (current != null) current.Units.Add(unit);
                    }
                    foreach (NalGroup group in groups)
                    {
                        SafeFiles.CheckOperation(request); if (found >= 64) break;
                        string bare = workspace.FilePath("nal-" + found + (hevc ? ".h265" : ".h264"));
                        string output = workspace.FilePath("nal-" + found + ".mkv");
                        // Leftover files from an earlier group with the same index are removed,
                        // because ffmpeg's -n refuses to overwrite.
                        if (File.Exists(bare)) File.Delete(bare); if (File.Exists(output)) File.Delete(output);
                        using (FileStream stream = File.Create(bare))
                        {
                            // Each set and unit is written with a 4-byte start code, which turns
                            // length-prefixed mdat data into an Annex B stream that the raw
                            // demuxer reads.
                            foreach (byte[] set in group.Parameters) { stream.Write(new byte[] { 0, 0, 0, 1 }, 0, 4); stream.Write(set, 0, set.Length); }
                            foreach (NalUnit unit in group.Units) { stream.Write(new byte[] { 0, 0, 0, 1 }, 0, 4); stream.Write(data, unit.Offset, unit.Length); }
                        }
                        if (progress != null) progress(new RepairProgress { Stage = "nal-salvage", Message = "正在严格验证参数完整的关键帧片段", Percent = 50 });
                        // -xerror and -err_detect explode make any decode error fatal; frames are
                        // re-encoded to MPEG-4 in Matroska at the chosen rate, up to 4096 frames.
                        ProcessResult decode = VideoRepair.Run(request, request.Tools.FfmpegPath, new[] { "-v", "error", "-nostdin", "-n", "-xerror", "-err_detect", "explode", "-f", hevc ? "hevc" : "h264", "-r", request.NoReferenceFrameRate.ToString(CultureInfo.InvariantCulture), "-i", bare, "-map", "0:v:0", "-an", "-c:v", "mpeg4", "-q:v", "3", "-frames:v", "4096", output }, 0, "");
                        // Any error text, even with exit code 0, or a failed
                        // MediaExtraction.StrictVideo check rejects the group.
                        if (decode.ExitCode != 0 || !string.IsNullOrWhiteSpace(decode.Error) || !File.Exists(output) || !MediaExtraction.StrictVideo(request, output)) { result.Warnings.Add("一个关键帧范围未通过严格读取，未保存。"); continue; }
                        int count;
                        // ffprobe counts the frames actually decoded; a group with no countable
                        // frame is skipped without a warning.
                        if (!int.TryParse(VideoRepair.Run(request, request.Tools.FfprobePath, new[] { "-v", "error", "-count_frames", "-select_streams", "v:0", "-show_entries", "stream=nb_read_frames", "-of", "default=nw=1:nk=1", output }, 0, "").Output.Trim(), out count) || count < 1) continue;
                        source.AssertUnchanged();
                        SafeFiles.CheckOperation(request); string final = SafeFiles.Promote(output, request.InputPath, request.OutputDirectory, ".mkv");
                        // Duration comes from the chosen rate, so 100 frames at 25 fps gives 4
                        // seconds; the byte offsets add Base to turn buffer positions into file
                        // positions.
                        found++; result.Segments.Add(new RecoverySegment { OutputPath = final, FirstByte = group.Base + group.Units[0].Offset, LastByte = group.Base + group.Units.Last().Offset + group.Units.Last().Length, Frames = count, PlaybackFrameRate = request.NoReferenceFrameRate, DurationSeconds = count / request.NoReferenceFrameRate, OriginalTimingKnown = false });
                        // A count of 4096 means the -frames:v cap was reached, so the segment may
                        // be cut short.
                        if (count >= 4096) result.Warnings.Add("片段达到4096帧上限，后续原内容未知。");
                    }
                }
                // Success is only partial: OutputPath and OutputBytes describe the first segment,
                // while Segments lists all of them.
                if (found > 0) { result.State = RecoveryState.Partial; result.Verified = true; result.OutputPath = result.Segments[0].OutputPath; result.OutputBytes = new FileInfo(result.OutputPath).Length; result.Message = "无参考抢救并验证 " + found + " 个参数完整片段。"; }
                result.Warnings.Add("只扫描裸流或mdat，支持AnnexB与4字节长度前缀；扫描最多128MB、64片段。只保存视频，无声音；原时间未知，播放帧率为用户指定，丢失参数和帧不补造。");
                source.AssertUnchanged(); return result;
            }
        }
    }
}
