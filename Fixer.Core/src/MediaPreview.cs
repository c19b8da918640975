/*
 * Gets preview data for a video through external tools: InspectVideo asks ffprobe for the first
 * video stream's size and nominal duration, Positions turns a duration into seek points, and
 * ReadVideoFrame has ffmpeg write one JPEG at a chosen point. Both tool calls capture a
 * SourceIdentity of the file before running and call AssertUnchanged afterwards. Each method turns
 * its listed I/O, argument and process errors into a Message instead of throwing, while
 * cancellation still throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Fixer.Core
{
    public static class MediaPreview
    {
        private sealed class ProbeData { public List<ProbeStream> streams { get; set; } public ProbeFormat format { get; set; } }
        private sealed class ProbeStream { public int width { get; set; } public int height { get; set; } public string duration { get; set; } }
        private sealed class ProbeFormat { public string duration { get; set; } }
        /// <summary>
        /// Returns the value only when it parses in invariant culture as a finite number above
        /// zero; anything else, such as missing, negative or unparsable text, becomes 0, which
        /// callers treat as unknown.
        /// </summary>
        private static double Number(string text)
        {
            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value) && value > 0 ? value : 0;
        }
        public static PreviewMetadata InspectVideo(string file, ToolSettings tools, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            token.ThrowIfCancellationRequested(); if (!File.Exists(file)) return new PreviewMetadata { Message = "文件不存在，无法读取尺寸和时长。" };
            try
            {
                var identity = new SourceIdentity(file);
                var probe = ProcessRunner.Run(tools.FfprobePath, new[] { "-v", "error", "-protocol_whitelist", "file,pipe", "-select_streams", "v:0", "-show_entries", "stream=width,height,duration:format=duration", "-of", "json", file }, 15, token);
                if (probe.Cancelled) throw new OperationCanceledException(token);
                identity.AssertUnchanged();
                if (probe.TimedOut || probe.ExitCode != 0) return new PreviewMetadata { Message = "视频信息无法读取或检查超时，时长未知。" };
                var data = Json.Deserialize<ProbeData>(probe.Output);
                var stream = data == null || data.streams == null ? null : data.streams.FirstOrDefault();
                if (stream == null) return new PreviewMetadata { Message = "没有可读取的视频轨道，时长未知。" };
                // Stream duration wins; if it is 0 the container duration is tried, and 0 from
                // both leaves the duration unknown.
                double duration = Number(stream.duration); if (duration == 0 && data.format != null) duration = Number(data.format.duration);
                return new PreviewMetadata { Width = stream.width, Height = stream.height, DurationSeconds = duration, Message = "探测到的尺寸和标称时长；不代表全部内容可读取。" };
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is ArgumentException || error is InvalidOperationException || error is Win32Exception) { return new PreviewMetadata { Message = "视频信息无法读取，请检查文件及视频工具。" }; }
        }
        /// <summary>
        /// A 40-second video gives 0, 20 and 38; an unknown or invalid duration gives only 0, so
        /// callers get at least one position.
        /// </summary>
        public static double[] Positions(double duration) { if (duration <= 0 || double.IsNaN(duration) || double.IsInfinity(duration)) return new[] { 0.0 }; return new[] { 0.0, duration * 0.5, duration * 0.95 }; }
        public static PreviewFrame ReadVideoFrame(string file, double seconds, string directory, ToolSettings tools, System.Threading.CancellationToken token = default(System.Threading.CancellationToken), int timeoutSeconds = 15)
        {
            if (seconds < 0 || seconds > 1000000000 || double.IsNaN(seconds) || double.IsInfinity(seconds)) throw new ArgumentOutOfRangeException("seconds");
            if (timeoutSeconds < 1 || timeoutSeconds > 120) throw new ArgumentOutOfRangeException("timeoutSeconds");
            token.ThrowIfCancellationRequested();
            PreviewFrame frame = new PreviewFrame { RequestedSeconds = seconds }; if (!File.Exists(file)) { frame.Message = "文件不存在，无法预览。"; return frame; }
            string output = ""; try
            {
                // A fresh GUID name under the full directory path keeps concurrent previews apart,
                // and ffmpeg's -n (no overwrite) does not meet an existing file.
                Directory.CreateDirectory(directory); string root = Path.GetFullPath(directory); Guid id = Guid.NewGuid(); output = Path.Combine(root, id.ToString("N") + ".jpg");
                SourceIdentity identity = new SourceIdentity(file);
                // -ss before -i seeks in the input; one frame is scaled to fit within 1280x720
                // keeping its aspect ratio; seconds use up to six invariant-culture decimals, so
                // 12.5 becomes "12.5".
                var result = ProcessRunner.Run(tools.FfmpegPath, new[] { "-hide_banner", "-v", "error", "-nostdin", "-n", "-max_alloc", "268435456", "-threads", "2", "-protocol_whitelist", "file,pipe", "-ss", seconds.ToString("0.######", CultureInfo.InvariantCulture), "-i", file, "-map", "0:v:0", "-frames:v", "1", "-an", "-vf", "scale=1280:720:force_original_aspect_ratio=decrease", "-c:v", "mjpeg", "-q:v", "2", "-threads", "2", output }, timeoutSeconds, token);
                if (result.Cancelled) throw new OperationCanceledException(token);
                identity.AssertUnchanged(); token.ThrowIfCancellationRequested();
                if (result.TimedOut) { frame.Message = "此位置预览超时，可尝试其他位置或外部播放器。"; return frame; }
                if (result.ExitCode != 0 || !File.Exists(output)) { frame.Message = "此位置未读取到可显示的视频帧；不改变原来的修复验证结果。"; return frame; }
                // Decoding with GDI+ proves the JPEG is a real image; GDI+ reports bad image data
                // as OutOfMemoryException, which the catch filter includes, and the using block
                // releases the file before its path is returned.
                using (Image image = Image.FromFile(output)) { if (image.Width <= 0 || image.Height <= 0) throw new InvalidDataException(); }
                // Readable is set only here; the finally block deletes the JPEG while Readable is
                // false, so a failed attempt tries to leave no file and a successful one hands the
                // file to the caller.
                frame.File = output; frame.Readable = true; frame.Message = "请求位置 " + seconds.ToString("0.00", CultureInfo.InvariantCulture) + " 秒附近的可读帧；单帧预览不证明整个视频完整。";
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is ArgumentException || error is InvalidOperationException || error is Win32Exception || error is OutOfMemoryException || error is ExternalException) { frame.Message = "此位置预览失败，请检查文件、工具或可用资源。"; }
            finally { if (!frame.Readable && File.Exists(output)) { try { File.Delete(output); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
            return frame;
        }
    }
}
