/*
 * Repeatedly lists media files under a watched folder, waits until files look unchanged, then
 * passes each stable file to a caller-supplied diagnosis and reports every result or access
 * problem through a callback. FolderScan walks directories depth-first with an explicit stack,
 * skipping reparse points, excluded paths and ".fixer-" folders, and caps both the number of
 * directories and the number of files. FormatAssessment and AssessmentFeature hold parsed format
 * facts and turn feature codes into display text. GifLzw expands a GIF LZW code stream into a
 * fixed-size pixel-index buffer and throws on any malformed stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fixer.Core
{
    public static class FolderHealthMonitor
    {
        /// <summary>
        /// Runs until the token is cancelled, which surfaces as an OperationCanceledException; IO
        /// and access errors during a pass are reported and the loop waits for the next pass.
        /// </summary>
        public static async System.Threading.Tasks.Task Run(WatchConfiguration config, IEnumerable<string> excluded, Func<string, System.Threading.Tasks.Task<RepairResult>> diagnose, Action<string, RepairResult> observed, System.Threading.CancellationToken token)
        {
            config.Validate();
            // Created once outside the loop, so whatever the tracker records carries from one pass
            // to the next; Complete is called only for files whose size and write time held
            // through diagnosis.
            var tracker = new StableFileTracker();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // The output directory is added to the exclusions, so files written there are
                    // not picked up as input. An out-of-range MaxFiles makes List throw
                    // ArgumentOutOfRangeException, which the IO catch below does not handle, so
                    // Run ends.
                    var listing = await System.Threading.Tasks.Task.Run(() => FolderScan.List(config.Directory, token, (excluded ?? Array.Empty<string>()).Concat(new[] { config.OutputDirectory }), true, config.MaxFiles), token);
                    foreach (var error in listing.Errors) observed(error, new RepairResult { State = RecoveryState.Failed, Message = "目录或文件无法访问，本次检查不完整。" });
                    // An empty path marks a notice about the whole pass rather than one file.
                    if (listing.Limited) observed("", new RepairResult { State = RecoveryState.Partial, Message = "监控扫描达到上限，未扫描文件未知。" });
                    var observations = new List<FileObservation>();
                    foreach (var file in listing.Files)
                    {
                        token.ThrowIfCancellationRequested();
                        // Snapshots size and last write time; a file that vanishes or is locked in
                        // between is reported as failed and left out of this pass.
                        try { var info = new FileInfo(file); observations.Add(new FileObservation { Path = file, Bytes = info.Length, WrittenUtc = info.LastWriteTimeUtc }); }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { observed(file, new RepairResult { State = RecoveryState.Failed, Message = "无法取得当前文件状态。" }); }
                    }
                    int opened = 0;
                    foreach (var observation in tracker.Observe(observations, DateTime.UtcNow, config.StableSeconds))
                    {
                        token.ThrowIfCancellationRequested();
                        FileStream stream;
                        // FileShare.Read lets others read but not write while the stream is held.
                        // If the open fails, the file is skipped with no result reported.
                        try { SafeFiles.AssertNotOpen(observation.Path); stream = new FileStream(observation.Path, FileMode.Open, FileAccess.Read, FileShare.Read); }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { continue; }
                        using (stream)
                        {
                            var current = new FileInfo(observation.Path);
                            // Compares against the snapshot after opening; a file that changed
                            // since the listing is skipped, and the skip does not count toward the
                            // 32 limit.
                            if (current.Length != observation.Bytes || current.LastWriteTimeUtc != observation.WrittenUtc) continue;
                            var result = await diagnose(observation.Path);
                            token.ThrowIfCancellationRequested();
                            var seen = new FileInfo(observation.Path);
                            // The result is still reported when the file changed during diagnosis,
                            // but the tracker is not told it is complete.
                            if (seen.Exists && seen.Length == observation.Bytes && seen.LastWriteTimeUtc == observation.WrittenUtc) tracker.Complete(observation);
                            observed(observation.Path, result);
                        }
                        // Only files that reached diagnosis are counted, so a pass runs at most 32
                        // diagnoses.
                        if (++opened >= 32) break;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { observed("", new RepairResult { State = RecoveryState.Failed, Message = "监控目录暂不可用，本次检查未知；保留配置等待下次扫描。" }); }
                // The token is passed to Delay, so cancellation also ends the wait between passes.
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(config.IntervalSeconds), token);
            }
        }
    }

    /// <summary>
    /// Files holds full paths, Errors holds path-plus-message strings, and Limited is set when
    /// either scan cap was hit.
    /// </summary>
    public sealed class ScanListing
    {
        public List<string> Files { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
        public bool Limited { get; set; }
    }

    public static class FolderScan
    {
        /// <summary>
        /// Matching ignores case; a file with no extension has an empty extension and never
        /// matches.
        /// </summary>
        static readonly HashSet<string> Extensions = new HashSet<string>(".jpg .jpeg .png .apng .gif .bmp .tif .tiff .btf .tf8 .webp .heic .heif .cr2 .nef .arw .dng .mp4 .mov .m4v .3gp .avi .mkv .webm .wmv .flv .mpeg .mpg .ts .mts .m2ts .h264 .264 .h265 .265 .hevc".Split(' '), StringComparer.OrdinalIgnoreCase);
        public static bool IsMedia(string path) { return Extensions.Contains(Path.GetExtension(path)) || AudioRepair.IsAudio(path); }

        /// <summary>
        /// Throws for a limit outside 1..100000 or a missing root; per-entry access failures go
        /// into Errors instead of stopping the scan.
        /// </summary>
        public static ScanListing List(string root, System.Threading.CancellationToken cancel, IEnumerable<string> excluded = null, bool mediaOnly = true, int limit = 10000)
        {
            if (limit < 1 || limit > 100000) throw new ArgumentOutOfRangeException("limit");
            root = Path.GetFullPath(root);
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("扫描目录不存在。");
            var blocked = (excluded ?? Array.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).Select(Path.GetFullPath).ToArray();
            var result = new ScanListing();
            var stack = new Stack<string>();
            stack.Push(root);
            int directories = 0;
            while (stack.Count > 0)
            {
                cancel.ThrowIfCancellationRequested();
                var folder = stack.Pop();
                // Every popped directory counts, including ones skipped below; the 10001st stops
                // the scan and keeps the files found so far.
                if (++directories > 10000) { result.Limited = true; break; }
                try
                {
                    // The root itself is also checked, so a root inside an excluded path yields an
                    // empty listing.
                    if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0 || blocked.Any(p => Within(folder, p))) continue;
                    foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
                    {
                        cancel.ThrowIfCancellationRequested();
                        try
                        {
                            var attrs = File.GetAttributes(entry);
                            if ((attrs & FileAttributes.ReparsePoint) != 0) continue;
                            if ((attrs & FileAttributes.Directory) != 0)
                            {
                                // Folders named with the ".fixer-" prefix are never descended
                                // into.
                                if (Path.GetFileName(entry).StartsWith(".fixer-", StringComparison.OrdinalIgnoreCase)) continue;
                                stack.Push(entry);
                            }
                            else if (!mediaOnly || IsMedia(entry))
                            {
                                // The cap is checked only when another match appears: with limit 3
                                // and exactly 3 media files, Limited stays false; a fourth match
                                // sets it and returns at once.
                                if (result.Files.Count >= limit) { result.Limited = true; return result; }
                                result.Files.Add(Path.GetFullPath(entry));
                            }
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { result.Errors.Add(entry + "：无法访问"); }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { result.Errors.Add(folder + "：无法访问"); }
            }
            return result;
        }

        /// <summary>
        /// Trailing separators are trimmed and one is added back before the prefix test, so "C:\a"
        /// contains "C:\a\b" but not "C:\ab"; comparison ignores case.
        /// </summary>
        public static bool Within(string path, string directory)
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.Equals(root, StringComparison.OrdinalIgnoreCase) || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For root "C:\photos" and file "C:\photos\x\y.jpg" the result is "x\y.jpg"; passing the
        /// root itself throws because it lacks the trailing separator.
        /// </summary>
        public static string Relative(string root, string file)
        {
            var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            file = Path.GetFullPath(file);
            if (!file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("文件不属于指定目录。");
            return file.Substring(prefix.Length);
        }
    }

    public sealed class AssessmentFeature
    {
        public string Code { get; set; } = "unknown";
        public bool Present { get; set; }
        public bool CanTry { get; set; }
        /// <summary>
        /// Computed on each read from Code.
        /// </summary>
        public string Title { get { return FormatAssessment.Title(Code); } }
    }

    public sealed class FormatAssessment
    {
        public string Format { get; set; } = "";
        public bool MetadataValid { get; set; }
        public bool PayloadRangesValid { get; set; }
        public bool Limited { get; set; }
        public string PrimaryType { get; set; } = "unknown";
        public string ColorType { get; set; } = "unknown";
        public uint PrimaryId { get; set; }
        public int ItemCount { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int BitDepth { get; set; }
        public int GridRows { get; set; }
        public int GridColumns { get; set; }
        public int AuxiliaryLinks { get; set; }
        public int ColorTransfer { get; set; }
        public List<AssessmentFeature> Features { get; set; } = new List<AssessmentFeature>();
        public List<RawSensorRegion> Sensors { get; set; } = new List<RawSensorRegion>();
        /// <summary>
        /// Any code not listed, including the default "unknown", gets the generic unsupported text.
        /// </summary>
        public static string Title(string code)
        {
            switch (code)
            {
                case "direct-hevc": return "直接HEVC主图：8位SDR可尝试现有结构修复，仍需实际解码验证";
                case "grid": return "网格派生主图：评估条目与引用，完整拼接尚未验证";
                case "auxiliary": return "辅助图：读取关联，不把深度或透明辅助图当主图";
                case "hdr": return "高位深或HDR声明：编码及显示语义尚未完整验证";
                case "icc": return "ICC色彩配置：记录存在，不承诺颜色转换准确";
                case "nclx": return "nclx色彩声明：属性值不证明编码或显示正确";
                case "sensor": return "RAW传感器目录与有效数据范围";
                default: return "未支持或未知属性";
            }
        }

        public string Summary
        {
            get
            {
                // The booleans print as "True" or "False"; size is shown only when both dimensions
                // are positive.
                return "目录有效 " + MetadataValid + "；载荷范围有效 " + PayloadRangesValid + "；声明类型 " + PrimaryType +
                    "，" + (Width > 0 && Height > 0 ? Width + "×" + Height : "尺寸未知") +
                    "，位深 " + (BitDepth > 0 ? BitDepth.ToString() : "未知") + "；属性评估不证明像素、组合画面或原色彩恢复。";
            }
        }
    }

    static class GifLzw
    {
        /// <summary>
        /// Accepts a minimum code size of 2..8 and 1..40000000 expected pixels; the stream must
        /// begin with a clear code and end with the end code after exactly the expected number of
        /// pixels.
        /// </summary>
        internal static byte[] Decode(byte[] data, int minimum, int expected, RepairRequest request)
        {
            if (minimum < 2 || minimum > 8 || expected < 1 || expected > 40000000) throw new InvalidDataException("GIF编码或像素数量无效。");
            // With minimum 8, clear is 256, the end code 257, the first free entry 258, and codes
            // start 9 bits wide.
            int clear = 1 << minimum, ending = clear + 1, free = clear + 2, size = minimum + 1, old = -1, position = 0, count = 0, written = 0, polls = 0;
            uint buffer = 0;
            bool restarted = false;
            int[] dictionaryPrefix = new int[4096];
            byte[] dictionarySuffix = new byte[4096], stack = new byte[4097], output = new byte[expected];
            while (true)
            {
                // Checks the request's state once every 1024 codes.
                if (++polls % 1024 == 0) SafeFiles.CheckOperation(request);
                while (count < size)
                {
                    if (position >= data.Length) throw new InvalidDataException("GIF缺少完整结束代码。");
                    // Bytes are appended above the bits already held, so codes are read
                    // least-significant bit first.
                    buffer |= (uint)data[position++] << count;
                    count += 8;
                }
                int code = (int)(buffer & ((1 << size) - 1));
                buffer >>= size;
                count -= size;
                if (code == clear)
                {
                    // A clear code empties the dictionary and resets the width, and the next code
                    // gets no entry because old is -1.
                    free = clear + 2;
                    size = minimum + 1;
                    old = -1;
                    restarted = true;
                    continue;
                }
                if (!restarted) throw new InvalidDataException("GIF缺少清除代码。");
                if (code == ending)
                {
                    if (written != expected) throw new InvalidDataException("GIF完整像素数量不符。");
                    return output;
                }
                int incoming = code, depth = 0;
                // Only existing entries or the single next slot may be referenced.
                if (code > free || code >= 4096) throw new InvalidDataException("GIF字典索引越界。");
                // The code names the entry about to be made, whose string is old's string plus
                // old's first byte; that first byte is found by walking prefixes to a root and is
                // pushed first so it comes out last.
                if (code == free)
                {
                    if (old < 0) throw new InvalidDataException("GIF字典引用无效。");
                    int candidate = old;
                    for (int hops = 0; candidate >= clear; )
                    {
                        if (candidate >= free || ++hops > 4096) throw new InvalidDataException("GIF字典循环。");
                        candidate = dictionaryPrefix[candidate];
                    }
                    stack[depth++] = (byte)candidate;
                    code = old;
                }
                // Walks the prefix chain back to a root code, pushing suffix bytes; the stack
                // reverses them into output order.
                while (code >= clear)
                {
                    if (code >= free || depth >= 4096 || code == clear || code == ending) throw new InvalidDataException("GIF字典链无效。");
                    stack[depth++] = dictionarySuffix[code];
                    code = dictionaryPrefix[code];
                }
                // The root byte is the first byte of the decoded string and becomes the suffix of
                // the new entry.
                byte appended = (byte)code;
                stack[depth++] = appended;
                // Rejects the string before writing when it would exceed the expected pixel count.
                if (written + depth > output.Length) throw new InvalidDataException("GIF多余像素未验证。");
                while (depth > 0) output[written++] = stack[--depth];
                // Once 4096 entries exist, no more are added until the next clear code.
                if (old >= 0 && free < 4096)
                {
                    dictionaryPrefix[free] = old;
                    dictionarySuffix[free] = appended;
                    free++;
                    // The width grows when the next slot needs another bit, such as 9 to 10 when
                    // free reaches 512, and stops at 12.
                    if (free == 1 << size && size < 12) size++;
                }
                // Keeps the code as read, not the rewritten one from the free-slot case, as the
                // prefix for the next entry.
                old = incoming;
            }
        }
    }
}
