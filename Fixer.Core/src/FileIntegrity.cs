/*
 * Records and checks file contents by length and SHA-256, and supports a folder watcher that acts
 * on files once they stop changing. FileIntegrity hashes a file or a whole folder into a manifest,
 * saves or loads it as JSON, and verifies a copy against it. Each file is reported as matching,
 * changed, missing, unreadable or new. WatchConfiguration and WatchSettingsStore validate and
 * persist the watcher settings, and StableFileTracker keeps per-path state across successive scans
 * so that each file revision is handed out until it is marked complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Fixer.Core
{
    public sealed class ChecksumEntry
    {
        public string RelativePath { get; set; }
        public long Bytes { get; set; }
        public string Sha256 { get; set; }
    }

    public sealed class ChecksumManifest
    {
        public int Version { get; set; } = 1;
        public List<ChecksumEntry> Files { get; set; } = new List<ChecksumEntry>();
    }

    public sealed class IntegrityFinding
    {
        public string RelativePath { get; set; }
        public string State { get; set; }
        public string Detail { get; set; }
    }

    public static class FileIntegrity
    {
        public static ChecksumEntry Hash(string file, System.Threading.CancellationToken token)
        {
            // The source identity captured before opening is asserted after hashing, so a hash is
            // returned only if that check passes.
            var identity = new SourceIdentity(file);
            long bytes = 0;
            using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var hash = SHA256.Create())
            {
                // Reads in 1 MB blocks and checks for cancellation between blocks; RelativePath is
                // left unset for callers to fill in.
                var buffer = new byte[1024 * 1024];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    hash.TransformBlock(buffer, 0, read, null, 0);
                    bytes += read;
                }
                token.ThrowIfCancellationRequested();
                hash.TransformFinalBlock(new byte[0], 0, 0);
                identity.AssertUnchanged();
                return new ChecksumEntry
                {
                    Bytes = bytes,
                    Sha256 = BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant()
                };
            }
        }

        public static ChecksumManifest Create(string directory, System.Threading.CancellationToken token)
        {
            // The baseline must be complete: reaching the 10000-file limit or hitting any listing
            // error throws rather than producing a partial manifest.
            var listing = FolderScan.List(directory, token, null, false, 10000);
            if (listing.Limited || listing.Errors.Count > 0)
            {
                throw new IOException("目录未完全读取，不能创建完整校验基线。");
            }
            var manifest = new ChecksumManifest();
            foreach (string file in listing.Files)
            {
                var entry = Hash(file, token);
                entry.RelativePath = FolderScan.Relative(directory, file);
                manifest.Files.Add(entry);
            }
            return manifest;
        }

        public static void SaveNew(ChecksumManifest manifest, string path)
        {
            // CreateNew makes saving fail if the target already exists, so an earlier baseline is
            // never overwritten; UTF-8 is written without a byte order mark.
            using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(output, new UTF8Encoding(false)))
            {
                writer.Write(Json.Serialize(manifest));
            }
        }

        public static ChecksumManifest Load(string path)
        {
            // The 4 MB size limit is checked before the text is read, and every loaded manifest
            // must pass Validate before it is returned.
            if (new FileInfo(path).Length > 4L * 1024 * 1024)
            {
                throw new InvalidDataException("清单超过4MB限制。");
            }
            var manifest = Json.Deserialize<ChecksumManifest>(File.ReadAllText(path, Encoding.UTF8));
            Validate(manifest);
            return manifest;
        }

        private static void Validate(ChecksumManifest manifest)
        {
            // Only version 1 with a non-null list of at most 10000 entries is accepted.
            if (manifest == null || manifest.Version != 1 || manifest.Files == null ||
                manifest.Files.Count > 10000)
            {
                throw new InvalidDataException("校验清单版本或规模无效。");
            }
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest.Files)
            {
                // Each entry needs a relative path with no colon, dot segments, empty segments or
                // trailing spaces or dots, plus a non-negative length and a 64-digit hex hash;
                // paths that differ only in slash direction or case count as duplicates.
                if (file == null || string.IsNullOrWhiteSpace(file.RelativePath) ||
                    Path.IsPathRooted(file.RelativePath) || file.RelativePath.Contains(':') ||
                    file.RelativePath.Split('\\', '/').Any(p => p == ".." || p == "." || p.Length == 0 || p.TrimEnd(' ', '.') != p) ||
                    !names.Add(file.RelativePath.Replace('/', '\\')) || file.Bytes < 0 ||
                    !Regex.IsMatch(file.Sha256 ?? "", "^[a-fA-F0-9]{64}$"))
                {
                    throw new InvalidDataException("清单路径、哈希或重复项无效。");
                }
            }
        }

        private static string Resolve(string directory, string relative)
        {
            string root = Path.GetFullPath(directory);
            string full = Path.GetFullPath(Path.Combine(root, relative));
            if (!FolderScan.Within(full, root)) throw new InvalidDataException("清单路径越界。");
            // Climbs from the target toward the root and rejects any existing file or folder on
            // the way, the root included, that is a reparse point; the walk stops at the root or
            // once it leaves it.
            for (string cursor = full; FolderScan.Within(cursor, root); cursor = Path.GetDirectoryName(cursor))
            {
                if ((File.Exists(cursor) || Directory.Exists(cursor)) && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("校验清单不跟随文件或目录链接。");
                }
                if (cursor.Equals(root, StringComparison.OrdinalIgnoreCase)) break;
            }
            return full;
        }

        public static List<IntegrityFinding> Verify(ChecksumManifest manifest, string directory, System.Threading.CancellationToken token)
        {
            // Validation runs here as well, so a manifest passed in directly is held to the same
            // rules as one from Load.
            Validate(manifest);
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("副本目录不存在。");
            var findings = new List<IntegrityFinding>();
            foreach (var item in manifest.Files)
            {
                token.ThrowIfCancellationRequested();
                // File-level read errors become an unreadable finding, so one bad file does not
                // stop the rest.
                try
                {
                    string path = Resolve(directory, item.RelativePath);
                    if (!File.Exists(path))
                    {
                        findings.Add(new IntegrityFinding { RelativePath = item.RelativePath, State = "缺失", Detail = "未找到清单文件" });
                        continue;
                    }
                    var current = Hash(path, token);
                    // A file counts as unchanged only when both the length and the hash match.
                    bool same = current.Bytes == item.Bytes &&
                        current.Sha256.Equals(item.Sha256, StringComparison.OrdinalIgnoreCase);
                    findings.Add(new IntegrityFinding { RelativePath = item.RelativePath, State = same ? "一致" : "变化", Detail = same ? "长度与SHA256一致" : "文件内容与基线不同" });
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    findings.Add(new IntegrityFinding { RelativePath = item.RelativePath, State = "无法读取", Detail = exception.Message });
                }
            }
            // A second scan finds files absent from the baseline; unlike Create, scan errors and
            // the file limit are reported as findings instead of throwing.
            var listing = FolderScan.List(directory, token, null, false, 10000);
            var known = new HashSet<string>(manifest.Files.Select(e => e.RelativePath.Replace('/', '\\')), StringComparer.OrdinalIgnoreCase);
            foreach (string file in listing.Files)
            {
                string relative = FolderScan.Relative(directory, file);
                if (!known.Contains(relative.Replace('/', '\\'))) findings.Add(new IntegrityFinding { RelativePath = relative, State = "新增", Detail = "基线中没有此文件" });
            }
            foreach (string error in listing.Errors)
            {
                findings.Add(new IntegrityFinding { RelativePath = error, State = "无法读取", Detail = "目录扫描未完整" });
            }
            if (listing.Limited) findings.Add(new IntegrityFinding { State = "扫描上限", Detail = "未扫描项未知" });
            return findings;
        }

        public static List<IntegrityFinding> Compare(string source, string copy, System.Threading.CancellationToken token)
        {
            // For a folder, the source is hashed fresh into a baseline and the copy is verified
            // against it; otherwise both paths are hashed as single files.
            if (Directory.Exists(source))
            {
                return Verify(Create(source, token), copy, token);
            }
            var left = Hash(source, token);
            var right = Hash(copy, token);
            return new List<IntegrityFinding>
            {
                new IntegrityFinding
                {
                    RelativePath = Path.GetFileName(copy),
                    State = left.Bytes == right.Bytes && left.Sha256 == right.Sha256 ? "一致" : "变化",
                    Detail = "逐字节内容的SHA256校验；一致不证明源文件本身健康。"
                }
            };
        }
    }

    public sealed class WatchConfiguration
    {
        public string Directory { get; set; } = "";
        public string OutputDirectory { get; set; } = "";
        public int IntervalSeconds { get; set; } = 60;
        public int StableSeconds { get; set; } = 15;
        public int MaxFiles { get; set; } = 10000;

        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(Directory) || string.IsNullOrWhiteSpace(OutputDirectory))
            {
                throw new ArgumentException("请选择监控与结果目录。");
            }
            // Both paths are required and every numeric setting is range-checked, so the defaults
            // 60, 15 and 10000 all pass.
            if (IntervalSeconds < 1 || IntervalSeconds > 3600 || StableSeconds < 1 || StableSeconds > 3600 ||
                MaxFiles < 1 || MaxFiles > 10000)
            {
                throw new ArgumentException("检查间隔、稳定时间需为1至3600秒，文件上限需为1至10000。");
            }
            if (FolderScan.Within(Directory, OutputDirectory))
            {
                throw new ArgumentException("监控目录不能位于结果目录内。");
            }
        }
    }

    public sealed class FileObservation
    {
        public string Path { get; set; }
        public long Bytes { get; set; }
        public DateTime WrittenUtc { get; set; }
        /// <summary>
        /// The revision joins the length and the write-time ticks, as in 2048:500, so any change in
        /// size or timestamp gives a new revision.
        /// </summary>
        public string Revision { get { return Bytes.ToString() + ":" + WrittenUtc.Ticks.ToString(); } }
    }

    internal sealed class StableEntry
    {
        internal FileObservation File;
        internal DateTime Since;
        internal string Completed;
    }

    public sealed class StableFileTracker
    {
        private readonly Dictionary<string, StableEntry> entries = new Dictionary<string, StableEntry>(StringComparer.OrdinalIgnoreCase);

        public List<FileObservation> Observe(IEnumerable<FileObservation> observations, DateTime now, int quietSeconds)
        {
            // Only the first 10000 observations are considered; paths not among them are dropped
            // from tracking, so a file that reappears starts its quiet period again.
            var input = observations.Take(10000).ToArray();
            var found = new HashSet<string>(input.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            foreach (string removed in entries.Keys.Where(p => !found.Contains(p)).ToArray()) entries.Remove(removed);
            var result = new List<FileObservation>();
            foreach (var file in input)
            {
                StableEntry entry;
                // A new path or a changed revision restarts the quiet clock.
                if (!entries.TryGetValue(file.Path, out entry))
                {
                    entry = new StableEntry { File = file, Since = now };
                    entries.Add(file.Path, entry);
                }
                else if (entry.File.Revision != file.Revision)
                {
                    entry.File = file;
                    entry.Since = now;
                }
                // With 15 quiet seconds, a file first seen at 0 is returned from 15 on, but if it
                // changes at 10 it is not returned until 25; it keeps being returned on each scan
                // until Complete records its revision.
                if ((now - entry.Since).TotalSeconds >= quietSeconds && entry.Completed != file.Revision)
                {
                    result.Add(file);
                }
            }
            return result;
        }
        public void Complete(FileObservation file)
        {
            StableEntry entry;
            // Completion is ignored if the file changed after it was handed out, so the newer
            // revision is still returned once it settles.
            if (entries.TryGetValue(file.Path, out entry) && entry.File.Revision == file.Revision)
            {
                entry.Completed = file.Revision;
            }
        }
    }

    public static class WatchSettingsStore
    {
        public static void Save(string path, WatchConfiguration config)
        {
            // Validation happens before anything is written, so an invalid configuration never
            // reaches disk.
            config.Validate();
            string full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // Writes to a unique temporary file beside the target and then replaces or moves it
            // into place, so the target only ever receives a completely written file; the finally
            // block deletes the temporary file whenever one is left behind.
            string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, Json.Serialize(config), new UTF8Encoding(false));
                if (File.Exists(full))
                {
                    SafeFiles.AssertNotOpen(full);
                    File.Replace(temp, full, null);
                }
                else
                {
                    File.Move(temp, full);
                }
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        public static WatchConfiguration Load(string path)
        {
            // Files over 65536 bytes are refused before reading, and an empty or invalid result
            // throws instead of returning defaults.
            if (new FileInfo(path).Length > 65536)
            {
                throw new InvalidDataException("监控配置过大。");
            }
            var config = Json.Deserialize<WatchConfiguration>(File.ReadAllText(path, Encoding.UTF8));
            if (config == null) throw new InvalidDataException("监控配置为空。");
            config.Validate();
            return config;
        }
    }
}
