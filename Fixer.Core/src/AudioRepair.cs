/*
 * Diagnoses an audio file and, when asked, saves a repaired copy, publishing only output that
 * passes MediaExtraction.StrictAudio. For a WAV of at most 64 MiB, CanonicalWav rewrites the RIFF
 * and data lengths from the bytes actually present and crops to whole sample frames; if that
 * changes any byte, the rewritten bytes become the candidate. Otherwise FFmpeg stream-copies the
 * first audio track into Matroska and, if that fails outside StructureOnly mode, decodes it to
 * 16-bit PCM WAV. Candidates are built in a JobWorkspace and promoted after AssertUnchanged is
 * called on the source identity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fixer.Core
{
    public static class AudioRepair
    {
        public static bool IsAudio(string file)
        {
            return new[] { ".wav", ".mp3", ".aac", ".m4a", ".flac", ".ogg", ".wma", ".aif", ".aiff", ".mka" }
                .Contains(Path.GetExtension(file).ToLowerInvariant());
        }

        /// <summary>
        /// Makes the RIFF and data chunk sizes match the bytes present, throwing
        /// InvalidDataException for anything the fmt parameters cannot settle. Unless it crops, it
        /// writes into the array it is given, which is why Repair passes a clone; cropped is set
        /// only when the data chunk claimed more bytes than the file holds.
        /// </summary>
        private static byte[] CanonicalWav(byte[] bytes, out bool cropped)
        {
            cropped = false;
            if (bytes.Length < 44 || System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF"
                || System.Text.Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
                throw new InvalidDataException("WAV头无法确定。");
            var position = 12;
            var blockAlign = 0;
            var data = false;
            // Walks chunks in order from offset 12, each with a 4-byte id and a 4-byte size; fewer
            // than 8 trailing bytes end the walk and are kept as they are.
            while (position + 8 <= bytes.Length)
            {
                var id = System.Text.Encoding.ASCII.GetString(bytes, position, 4);
                var size = BitConverter.ToUInt32(bytes, position + 4);
                var start = position + 8;
                long next;
                if (id == "fmt ")
                {
                    if (size < 16 || size > 4096 || start + size > bytes.Length)
                        throw new InvalidDataException("WAV编码参数不足。");
                    var format = BitConverter.ToUInt16(bytes, start);
                    var channels = BitConverter.ToUInt16(bytes, start + 2);
                    var bits = BitConverter.ToUInt16(bytes, start + 14);
                    var rate = BitConverter.ToUInt32(bytes, start + 4);
                    if ((format != 1 && format != 3)
                        || channels < 1 || channels > 8 || rate < 8000 || rate > 192000
                        || !new[] { 8, 16, 24, 32 }.Contains(bits)
                        || (format == 3 && bits != 32))
                        throw new InvalidDataException("WAV仅支持明确的PCM或32位浮点参数。");
                    // Bytes per frame: stereo 16-bit gives 2 * 2 = 4, so the stored block align
                    // must be 4 and 44100 Hz needs a stored byte rate of 176400.
                    blockAlign = channels * (bits / 8);
                    if (BitConverter.ToUInt16(bytes, start + 12) != blockAlign ||
                        BitConverter.ToUInt32(bytes, start + 8) != (long)rate * blockAlign)
                        throw new InvalidDataException("WAV样本对齐参数矛盾。");
                }
                if (id == "data")
                {
                    if (blockAlign == 0 || data)
                        throw new InvalidDataException("WAV数据顺序或多数据块不支持。");
                    data = true;
                    var available = bytes.Length - start;
                    // The file was cut short, so only whole frames are kept: 1003 bytes available
                    // with blockAlign 4 keeps 1000, the rest is dropped and 1000 is written into
                    // the size field.
                    if (size > available)
                    {
                        var keep = available - available % blockAlign;
                        if (keep == 0) throw new InvalidDataException("没有完整声音样本。");
                        bytes = bytes.Take(start + keep).ToArray();
                        BitConverter.GetBytes((uint)keep).CopyTo(bytes, position + 4);
                        cropped = true;
                        // RIFF chunks pad to an even length, so an odd kept length gains one zero
                        // byte; nothing follows the cropped data, so the walk stops.
                        if ((keep & 1) == 1)
                            Array.Resize(ref bytes, bytes.Length + 1);
                        break;
                    }
                    if (size % blockAlign != 0 || size == 0)
                        throw new InvalidDataException("WAV数据块没有完整对齐声音样本。");
                }
                // Adds the pad byte for odd sizes; only the data chunk is ever cropped, so any
                // other chunk overrunning the file is rejected.
                next = start + size + (size % 2);
                if (next > bytes.Length || next > int.MaxValue) throw new InvalidDataException("WAV块越界。");
                position = (int)next;
            }
            if (!data) throw new InvalidDataException("WAV缺少声音数据。");
            // The RIFF size becomes the total length minus its own 8-byte header.
            BitConverter.GetBytes((uint)(bytes.Length - 8)).CopyTo(bytes, 4);
            return bytes;
        }

        public static RepairResult Repair(RepairRequest request, Action<RepairProgress> progress = null)
        {
            var result = new RepairResult
            {
                InputPath = request.InputPath,
                MediaType = "audio",
                State = RecoveryState.Failed,
                Message = "没有取得可验证的声音样本。"
            };
            var source = new SourceIdentity(request.InputPath);
            if (!File.Exists(request.Tools.FfmpegPath)) throw new IOException("音频组件缺失。");
            result.Diagnosis.Format = Path.GetExtension(request.InputPath).TrimStart('.').ToUpperInvariant();
            result.Diagnosis.ChecksScope = "第一音轨全程严格解码及实际声音样本时间；不证明原始时长或声音完整性。";
            if (progress != null) progress(new RepairProgress { Stage = "audio-diagnose", Message = "正在检查完整声音样本", Percent = 15 });
            byte[] canonicalWav = null;
            var headerChanged = false;
            var cropped = false;
            // Only WAVs up to 64 MiB are read whole; a structural rejection becomes a warning and
            // the file falls through to the FFmpeg routes.
            if (result.Diagnosis.Format == "WAV" && new FileInfo(request.InputPath).Length <= 64L * 1024 * 1024)
                try
                {
                    var original = File.ReadAllBytes(request.InputPath);
                    canonicalWav = CanonicalWav((byte[])original.Clone(), out cropped);
                    headerChanged = !original.SequenceEqual(canonicalWav);
                }
                catch (InvalidDataException)
                {
                    result.Warnings.Add("WAV结构未通过可确定参数检查，后续只能尝试读取声音。");
                }
            // A changed header counts as unreadable without calling StrictAudio, so a WAV with
            // wrong lengths is never reported Healthy.
            var readable = !headerChanged && MediaExtraction.StrictAudio(request, request.InputPath);
            if (readable && !request.ForceRepair)
            {
                source.AssertUnchanged();
                result.State = RecoveryState.Healthy;
                result.Verified = true;
                result.Message = "声音可全程解码并取得样本，未发现可检测读取错误。";
                return result;
            }
            // Diagnose writes nothing; with ForceRepair set, a readable file still reaches this
            // point and is reported Healthy.
            if (request.Operation == "diagnose")
            {
                result.State = readable ? RecoveryState.Healthy : RecoveryState.Partial;
                result.Verified = readable;
                result.Message = headerChanged
                    ? "WAV长度与实际数据不一致，可尝试修正或抢救完整样本。"
                    : "声音读取异常或没有可验证样本。";
                source.AssertUnchanged();
                return result;
            }
            SafeFiles.EnsureSpace(request, new FileInfo(request.InputPath).Length * 4 + 64L * 1024 * 1024);
            using (var workspace = new JobWorkspace(request.OutputDirectory, request.WorkspaceId))
            {
                var output = workspace.FilePath("sound.wav");
                if (headerChanged)
                {
                    File.WriteAllBytes(output, canonicalWav);
                    result.Method = "deterministic WAV chunk lengths";
                }
                else
                {
                    output = workspace.FilePath("sound.mka");
                    // The return value of Run is not checked; success is judged by the output
                    // existing and passing StrictAudio, and -n refuses to overwrite an existing
                    // file.
                    VideoRepair.Run(request, request.Tools.FfmpegPath,
                        new[]
                        {
                            "-v", "error", "-nostdin", "-n", "-protocol_whitelist", "file,pipe",
                            "-fflags", "+discardcorrupt", "-err_detect", "ignore_err",
                            "-i", request.InputPath, "-map", "0:a:0", "-vn", "-c:a", "copy", output
                        }, 0, "");
                    result.Method = "audio stream copy";
                    if (!File.Exists(output) || !MediaExtraction.StrictAudio(request, output))
                    {
                        if (request.Mode == RepairMode.StructureOnly) return result;
                        output = workspace.FilePath("sound.wav");
                        VideoRepair.Run(request, request.Tools.FfmpegPath,
                            new[]
                            {
                                "-v", "error", "-nostdin", "-n", "-protocol_whitelist", "file,pipe",
                                "-err_detect", "ignore_err",
                                "-i", request.InputPath, "-map", "0:a:0", "-vn", "-c:a", "pcm_s16le", output
                            }, 0, "");
                        result.Method = "decoded readable audio";
                    }
                }
                if (!File.Exists(output) || !MediaExtraction.StrictAudio(request, output)) return result;
                source.AssertUnchanged();
                SafeFiles.CheckOperation(request);
                result.OutputPath = SafeFiles.Promote(output, request.InputPath, request.OutputDirectory, Path.GetExtension(output));
                result.OutputBytes = new FileInfo(result.OutputPath).Length;
                result.Verified = true;
                // RecoveredReadable only for a length rewrite without cropping; cropped WAVs and
                // FFmpeg outputs are Partial and get the warning that missing samples and the
                // original duration are unknown.
                result.State = (headerChanged && !cropped) ? RecoveryState.RecoveredReadable : RecoveryState.Partial;
                result.Message = "声音候选已全程解码验证并另存。";
                if (cropped || !headerChanged)
                    result.Warnings.Add("只保留可读取声音，缺失样本与原始时长未知；未补声音或证明录音完整。");
                return result;
            }
        }
    }
}
