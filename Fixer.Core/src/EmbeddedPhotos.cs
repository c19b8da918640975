/*
 * Recovers the thumbnail JPEG that a photo carries inside its TIFF directories when the main image
 * cannot be trusted. Recover reads the whole file and walks each directory that has both an offset
 * tag and a length tag. It slices out the bytes those tags point at and keeps the first slice that
 * StrictJpeg accepts. StrictJpeg checks the trailer, parses the header, decodes in-process and
 * then decodes again with FFmpeg. A match is reported as a partial, verified recovery; unless the
 * operation is diagnose, the bytes are written in a job workspace and promoted into the output
 * folder.
 */
using System;
using System.IO;
using System.Linq;

namespace Fixer.Core
{
    public static class EmbeddedPhotos
    {
        public static RepairResult Recover(RepairRequest request, Action<RepairProgress> progress = null)
        {
            // Starts as a failed result, so returning without any accepted candidate reports that
            // no verifiable thumbnail was found.
            var result = new RepairResult
            {
                InputPath = request.InputPath,
                MediaType = "image",
                State = RecoveryState.Failed,
                Method = "EXIF embedded JPEG extraction",
                Message = "未找到可独立验证的EXIF缩略图。"
            };
            if (new FileInfo(request.InputPath).Length > 64L * 1024 * 1024)
            {
                throw new InvalidDataException("照片超过64MB限制。");
            }

            var source = new SourceIdentity(request.InputPath);
            var bytes = File.ReadAllBytes(request.InputPath);
            foreach (var tiff in TiffDirectoryReader.FromJpeg(bytes))
            {
                foreach (var directory in tiff.Directories)
                {
                    SafeFiles.CheckOperation(request);
                    TiffTag offsets, lengths;
                    if (!directory.Tags.TryGetValue(513, out offsets) || !directory.Tags.TryGetValue(514, out lengths)) continue;
                    // Single throws when a tag holds no value or more than one, so a directory
                    // with a list of offsets aborts the whole recovery instead of being skipped.
                    int offset = TiffDirectoryReader.Checked(tiff.Values(offsets).Single());
                    int length = TiffDirectoryReader.Checked(tiff.Values(lengths).Single());
                    tiff.Bound(offset, length);
                    // The offset counts from the TIFF header start, so with Start 12, offset 500
                    // and length 8000 the slice is bytes 512 to 8511.
                    var candidate = bytes.Skip(tiff.Start + offset).Take(length).ToArray();
                    if (!StrictJpeg(candidate, request)) continue;

                    using (var image = ImageRepair.Decode(candidate))
                    {
                        result.Width = image.Width;
                        result.Height = image.Height;
                    }
                    result.State = RecoveryState.Partial;
                    result.Verified = true;
                    result.Message = "仅抢救内嵌缩略图 " + result.Width + "×" + result.Height +
                        "，主图及原始分辨率未恢复。";
                    result.Warnings.Add("这是原文件内嵌预览，不能据此判断主图完整性或替代原始图像。");
                    source.AssertUnchanged();
                    if (request.Operation != "diagnose")
                    {
                        // Requires room for twice the thumbnail plus 64 MB; a 10000-byte thumbnail
                        // asks for 67128864 bytes.
                        SafeFiles.EnsureSpace(request, length * 2L + 64L * 1024 * 1024);
                        using (var workspace = new JobWorkspace(request.OutputDirectory, request.WorkspaceId))
                        {
                            string partial = workspace.FilePath("thumbnail.jpg");
                            File.WriteAllBytes(partial, candidate);
                            SafeFiles.CheckOperation(request);
                            result.OutputPath = SafeFiles.Promote(partial, request.InputPath, request.OutputDirectory, ".jpg");
                            result.PreviewPath = result.OutputPath;
                            result.OutputBytes = length;
                        }
                    }
                    return result;
                }
            }
            source.AssertUnchanged();
            return result;
        }

        internal static bool StrictJpeg(byte[] jpeg, RepairRequest request)
        {
            // A candidate shorter than four bytes, or one not ending in the FF D9 marker, is
            // rejected before any parsing.
            if (jpeg.Length < 4 || jpeg[jpeg.Length - 2] != 0xFF || jpeg[jpeg.Length - 1] != 0xD9) return false;
            var header = JpegRecovery.Parse(jpeg);
            if (header.MissingTables || JpegRecovery.PrematureEnding(jpeg, header)) return false;
            using (ImageRepair.Decode(jpeg)) { }
            if (!File.Exists(request.Tools.FfmpegPath))
            {
                throw new IOException("独立预览严格验证需要完整FFmpeg组件。");
            }
            using (var workspace = new JobWorkspace(request.OutputDirectory, ""))
            {
                string check = workspace.FilePath("check.jpg");
                File.WriteAllBytes(check, jpeg);
                var process = VideoRepair.Run(request, request.Tools.FfmpegPath,
                    new[] { "-v", "error", "-nostdin", "-xerror", "-err_detect", "explode", "-i", check, "-f", "null", "-" },
                    0, "");
                // FFmpeg runs with error detection set to explode, so acceptance needs a zero exit
                // code and nothing at all written to its error output.
                return process.ExitCode == 0 && string.IsNullOrWhiteSpace(process.Error);
            }
        }
    }
}
