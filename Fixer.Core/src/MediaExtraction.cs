/*
 * Exports part of a media file's content: a timeline clip, the first audio track as a WAV, or one
 * PNG a second from a window. Extract checks the tools and the window, keeps the input open for
 * reading, probes it, runs ffmpeg into a job workspace and re-decodes every produced file with
 * Strict. Only after the source identity and the operation are confirmed again are the files
 * promoted into the output directory. Clip hands off to DamageTimeline.Export and only relabels
 * the method.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Fixer.Core
{
    /// <summary>
    /// Strict reading checks for one kind of track: every packet is decoded and the first decode
    /// error, or any message, fails the check.
    /// </summary>
    public static class MediaExtraction
    {
        /// <summary>
        /// Each wrapper decodes only the first track of its kind, so an exported PNG is read as a
        /// one-frame video stream and a WAV as its audio stream.
        /// </summary>
        public static bool StrictVideo(RepairRequest request, string file) { return Strict(request, file, "0:v:0"); }
        public static bool StrictAudio(RepairRequest request, string file) { return Strict(request, file, "0:a:0"); }
        static bool Strict(RepairRequest request, string file, string stream)
        {
            // -xerror stops at the first error, -err_detect explode turns stream damage into
            // errors, and the null muxer throws the output away so only decoding is tested.
            var decoded = VideoRepair.Run(request, request.Tools.FfmpegPath, new[] { "-v", "error", "-nostdin", "-protocol_whitelist", "file,pipe", "-xerror", "-err_detect", "explode", "-i", file, "-map", stream, "-f", "null", "-" });
            // A zero exit code is not enough: any text left on the error stream also fails the
            // check.
            return decoded.ExitCode == 0 && string.IsNullOrWhiteSpace(decoded.Error);
        }
        /// <summary>
        /// NaN fails every comparison, so without this test it would slip past the range checks in
        /// Extract.
        /// </summary>
        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// The invariant culture keeps a dot separator in any locale, with at most six decimals and
        /// no trailing zeros: 3.0 becomes "3" and 1.23456789 becomes "1.234568".
        /// </summary>
        static string Number(double value) { return value.ToString("0.######", CultureInfo.InvariantCulture); }

        /// <summary>
        /// extract-clip is the timeline's selected-window export, reported under its own method.
        /// </summary>
        public static RepairResult Clip(RepairRequest request, Action<RepairProgress> progress)
        {
            RepairResult result = DamageTimeline.Export(request, progress);
            // The method is overwritten with the requested operation whatever Export set.
            result.Method = request.Operation;
            return result;
        }

        /// <summary>
        /// extract-audio saves the first audio track as PCM WAV; extract-frames saves one PNG a
        /// second from the chosen window. Each file is strictly re-read before it is promoted, and a
        /// file with no audio track writes nothing.
        /// </summary>
        public static RepairResult Extract(RepairRequest request, Action<RepairProgress> progress)
        {
            // Any operation other than exactly "extract-audio" takes the frame path.
            bool audio = request.Operation == "extract-audio";
            if (!File.Exists(request.Tools.FfmpegPath) || !File.Exists(request.Tools.FfprobePath)) throw new NotSupportedException("内容导出需要完整视频工具。");
            // The window is checked for audio too, even though the audio command never uses it; a
            // duration of 0 fails.
            if (!Finite(request.ExtractStartSeconds) || request.ExtractStartSeconds < 0 || request.ExtractStartSeconds > 31536000 || !Finite(request.ExtractDurationSeconds) || request.ExtractDurationSeconds <= 0 || request.ExtractDurationSeconds > DamageTimeline.MaxWindowSeconds) throw new ArgumentException("起点必须非负，长度需在0至300秒之间。");
            // FileShare.Read lets ffmpeg and ffprobe read the file while no one can open it for
            // writing until the job ends.
            using (var held = new FileStream(request.InputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var identity = new SourceIdentity(request.InputPath);
                VideoInfo media = VideoRepair.Probe(request, request.InputPath);
                if (media == null) throw new NotSupportedException("内容导出需要可读取的视频文件。");
                var result = new RepairResult { InputPath = request.InputPath, MediaType = audio ? "audio" : "image", Method = request.Operation };
                // No files are written here, and OutputPath and Verified stay unset; the source is
                // still checked for change.
                if (audio && media.AudioTracks == 0)
                {
                    Diagnostics.Add(result, "VIDEO_NO_AUDIO_TRACK", "未发现音轨", "探测未发现音轨；不能区分原本无声与声音数据丢失。", "缺失声音不能补造；有音轨但静音也需人工检查。", "observed", "info", "original");
                    result.Message = "文件没有音轨，未导出声音。";
                    identity.AssertUnchanged();
                    return result;
                }
                // With a probed Duration of 8.0, a start of 8 is rejected.
                if (!audio && request.ExtractStartSeconds >= media.Duration) throw new ArgumentException("起点超出可靠视频时长。");
                SafeFiles.EnsureSpace(request, 335544320);
                using (var workspace = new JobWorkspace(request.OutputDirectory, request.WorkspaceId))
                {
                    // ffmpeg expands %04d to frame-0001.png, frame-0002.png and so on.
                    string output = workspace.FilePath(audio ? "audio.wav" : "frame-%04d.png");
                    if (progress != null) progress(new RepairProgress { Stage = "extract", Message = audio ? "正在另存第一音轨" : "正在每秒导出一张画面", Percent = 20 });
                    // Like the timeline export, any read error stops the job; audio is stored as PCM
                    // and frames as PNG, so no source packet is reused.
                    ProcessResult extract = VideoRepair.Run(request, request.Tools.FfmpegPath, audio
                        ? new[] { "-v", "error", "-nostdin", "-n", "-protocol_whitelist", "file,pipe", "-xerror", "-err_detect", "explode", "-i", request.InputPath, "-map", "0:a:0", "-c:a", "pcm_s16le", output }
                        : new[] { "-v", "error", "-nostdin", "-n", "-protocol_whitelist", "file,pipe", "-xerror", "-err_detect", "explode", "-seek_timestamp", "1", "-ss", Number(request.ExtractStartSeconds + (media.VideoStart ?? 0)), "-i", request.InputPath, "-t", Number(request.ExtractDurationSeconds), "-map", "0:v:0", "-vf", "fps=1", "-c:v", "png", output });
                    if (extract.ExitCode != 0 || !string.IsNullOrWhiteSpace(extract.Error)) throw new InvalidDataException("读取有错误，未发布未验证内容。");
                    if (progress != null) progress(new RepairProgress { Stage = "validate", Message = "正在重新读取导出内容", Percent = 80 });
                    // Zero-padded numbers sort in time order under an ordinal comparison.
                    string[] files = audio ? new[] { output } : Directory.GetFiles(workspace.Root, "frame-*.png").OrderBy(file => file, StringComparer.Ordinal).ToArray();
                    // An empty list also fails, for instance when the window yields no frame.
                    if (files.Length == 0 || !files.All(file => File.Exists(file) && (audio ? StrictAudio(request, file) : StrictVideo(request, file)))) throw new InvalidDataException("导出内容未通过重新读取检查。");
                    // Both checks run after every re-read and before any promotion, so a failure
                    // here publishes nothing.
                    identity.AssertUnchanged();
                    SafeFiles.CheckOperation(request);
                    foreach (string file in files)
                    {
                        string final = SafeFiles.Promote(file, request.InputPath, request.OutputDirectory, audio ? ".wav" : ".png");
                        result.Exports.Add(new ContentExport { Kind = result.MediaType, Path = final, Verified = true });
                        result.OutputBytes += new FileInfo(final).Length;
                    }
                    // OutputPath is the WAV or the earliest frame; the state is Partial because
                    // the original is not rebuilt.
                    result.OutputPath = result.Exports[0].Path; result.Verified = true; result.State = RecoveryState.Partial;
                    result.Message = audio ? "第一音轨已另存为WAV并全程读取通过；原文件整体未重建。" : "已导出 " + files.Length + " 张画面（每秒一张），逐张读取通过；原文件整体未重建。";
                    return result;
                }
            }
        }
    }
}
