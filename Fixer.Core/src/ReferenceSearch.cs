using System;
using System.IO;
using System.Linq;

namespace Fixer.Core
{
    /// <summary>
    /// Lists the files in the chosen folder that could serve as a repair reference: the same kind
    /// of media with the same picture size as the input, each read in full. The input itself is
    /// never offered, and nothing is written.
    /// </summary>
    public static class ReferenceSearch
    {
        public static RepairResult Find(RepairRequest request, Action<RepairProgress> progress)
        {
            // Only a JPEG borrows from a photo reference; any other input is screened as a video.
            bool video = !ImageRepair.IsImage(request.InputPath);
            if (video && (!File.Exists(request.Tools.FfmpegPath) || !File.Exists(request.Tools.FfprobePath))) throw new IOException("完整媒体组件缺失。");
            var result = new RepairResult { InputPath = request.InputPath, MediaType = video ? "video" : "image", Method = "reference screening" };
            var source = new SourceIdentity(request.InputPath);
            progress?.Invoke(new RepairProgress { Stage = "diagnose", Message = "正在读取原件类型和画面尺寸", Percent = 10 });
            string kind, otherKind; int width, height, otherWidth, otherHeight;
            if (!Measure(request, request.InputPath, video, out kind, out width, out height)) throw new NotSupportedException("无法读取原件的媒体类型和画面尺寸，不能按尺寸筛选参考。");
            string input = Path.GetFullPath(request.InputPath);
            foreach (var file in Directory.GetFiles(request.ReferencePath).OrderBy(name => name, StringComparer.Ordinal))
            {
                SafeFiles.CheckOperation(request);
                if (Path.GetFullPath(file).Equals(input, StringComparison.OrdinalIgnoreCase)) continue;
                // The damaged input only needs a readable header or probe; a candidate must also
                // read in full.
                if (!Measure(request, file, video, out otherKind, out otherWidth, out otherHeight) || otherKind != kind || otherWidth != width || otherHeight != height || !Readable(request, file, video)) continue;
                result.ReferenceCandidates.Add(new ReferenceCandidate { Path = file, ParametersKnown = true, Evidence = kind + "，" + width + "×" + height + "，与原件类型和尺寸一致，完整读取通过。" });
            }
            source.AssertUnchanged();
            result.State = result.ReferenceCandidates.Count > 0 ? RecoveryState.NeedsReference : RecoveryState.Failed;
            result.Message = "按同类媒体（" + kind + "）、相同画面尺寸 " + width + "×" + height + " 且完整读取通过筛选，找到 " + result.ReferenceCandidates.Count +
                " 个参考候选；类型和尺寸一致不能证明缺失部分的原值相同，修复时仍会检查兼容性。";
            return result;
        }

        /// <summary>
        /// A JPEG's size comes from its frame header; a video's from ffprobe, whose container and
        /// codec names make up its kind.
        /// </summary>
        static bool Measure(RepairRequest request, string file, bool video, out string kind, out int width, out int height)
        {
            kind = ""; width = height = 0;
            if (video)
            {
                var info = VideoRepair.Probe(request, file);
                if (info == null) return false;
                kind = info.Format + " " + info.Codec; width = info.Width; height = info.Height;
                return true;
            }
            if (new FileInfo(file).Length > 64L * 1024 * 1024) return false;
            try
            {
                var header = JpegRecovery.Parse(File.ReadAllBytes(file));
                // Frame bytes 1-2 hold the height and 3-4 the width, big-endian.
                kind = "JPEG"; height = header.Frame[1] << 8 | header.Frame[2]; width = header.Frame[3] << 8 | header.Frame[4];
                return true;
            }
            catch (InvalidDataException) { return false; }
        }

        /// <summary>
        /// A JPEG needs every table, its scan up to the end marker and a decode; a video a strict
        /// decode of its picture stream.
        /// </summary>
        static bool Readable(RepairRequest request, string file, bool video)
        {
            if (video) return MediaExtraction.StrictVideo(request, file);
            var bytes = File.ReadAllBytes(file); var header = JpegRecovery.Parse(bytes);
            if (header.MissingTables || JpegRecovery.PrematureEnding(bytes, header) || bytes[bytes.Length - 2] != 0xff || bytes[bytes.Length - 1] != 0xd9) return false;
            try { using (ImageRepair.Decode(bytes)) { } return true; }
            catch (ArgumentException) { return false; }
        }
    }
}
