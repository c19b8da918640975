using System;
using System.IO;
using System.Linq;

namespace Fixer.Core
{
    /// <summary>
    /// Request checks, deadlines, space checks and the only way results reach the output folder:
    /// a finished candidate is moved to a new name there and never overwrites a file.
    /// </summary>
    public static class SafeFiles
    {
        public static bool IsKnownOperation(string operation) { return operation != null && RepairEngine.Operations.ContainsKey(operation); }
        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Throws ArgumentException for settings that are not usable and FileNotFoundException for a
        /// missing input. Nothing is created or written.
        /// </summary>
        public static void Validate(RepairRequest request)
        {
            if (request == null || !IsKnownOperation(request.Operation) || !Enum.IsDefined(typeof(RepairMode), request.Mode) || request.Tools == null
                || string.IsNullOrWhiteSpace(request.InputPath) || string.IsNullOrWhiteSpace(request.OutputDirectory)
                || request.TimeoutSeconds < 1 || request.TimeoutSeconds > 86400
                || !Finite(request.AudioOffsetSeconds) || Math.Abs(request.AudioOffsetSeconds) > 600
                || (request.SalvageWithoutReference && (!Finite(request.NoReferenceFrameRate) || request.NoReferenceFrameRate < 1 || request.NoReferenceFrameRate > 120 || request.AudioOffsetSeconds != 0)))
                throw new ArgumentException("处理设置无效。");
            string input = Path.GetFullPath(request.InputPath), output = Path.GetFullPath(request.OutputDirectory);
            if (!File.Exists(input)) throw new FileNotFoundException("原文件不存在。", input);
            if (File.Exists(output)) throw new ArgumentException("结果目录不能是文件。");
        }
        public static bool IsCancelled(RepairRequest request) { return !string.IsNullOrEmpty(request.CancellationFile) && File.Exists(request.CancellationFile); }
        public static int RemainingSeconds(RepairRequest request)
        {
            double used = request.Resources == null ? 0 : request.Resources.Watch.Elapsed.TotalSeconds;
            return (int)Math.Max(0, Math.Floor(request.TimeoutSeconds - used));
        }
        /// <summary>
        /// Called between steps: cancellation, the job deadline and, once a space estimate was made,
        /// the output folder's free space at most once a second.
        /// </summary>
        public static void CheckOperation(RepairRequest request)
        {
            if (IsCancelled(request)) throw new OperationCanceledException();
            var resources = request.Resources;
            if (resources == null) return;
            if (resources.Watch.Elapsed.TotalSeconds > request.TimeoutSeconds) throw new TimeoutException();
            long now = resources.Watch.ElapsedMilliseconds;
            if (resources.CheckOutputSpace && now - resources.LastSpaceCheck >= 1000)
            {
                resources.LastSpaceCheck = now;
                RequireSpace(request.OutputDirectory, 16L * 1024 * 1024);
            }
        }
        public static void EnsureSpace(RepairRequest request, long bytes)
        {
            CheckOperation(request);
            long available = AvailableBytes(request.OutputDirectory);
            if (request.Resources != null)
            {
                request.Resources.Usage.EstimatedWorkBytes = Math.Max(request.Resources.Usage.EstimatedWorkBytes, bytes);
                request.Resources.Usage.MinimumAvailableBytes = request.Resources.Usage.MinimumAvailableBytes == 0 ? available : Math.Min(request.Resources.Usage.MinimumAvailableBytes, available);
                request.Resources.CheckOutputSpace = true;
            }
            RequireSpace(request.OutputDirectory, bytes);
        }
        /// <summary>
        /// The folder need not exist; the volume that would hold it is measured and nothing is
        /// created.
        /// </summary>
        public static void RequireSpace(string directory, long bytes)
        {
            long available = AvailableBytes(directory);
            if (bytes < 0 || bytes > available) throw new ResourceException("OUTPUT_SPACE_INSUFFICIENT", "结果目录可用空间不足：需要约 " + (bytes / 1048576) + " MB。");
        }
        public static long AvailableBytes(string directory)
        {
            string full = Path.GetFullPath(directory);
            // The longest mounted root that contains the folder is its volume, on Windows and Linux.
            var drive = DriveInfo.GetDrives().Where(item => { try { return item.IsReady && FolderScan.Within(full, item.RootDirectory.FullName); } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } })
                .OrderByDescending(item => item.RootDirectory.FullName.Length).FirstOrDefault();
            return drive == null ? 0 : drive.AvailableFreeSpace;
        }
        /// <summary>
        /// Moves a finished candidate to a new name beside the others, such as "photo_恢复.jpg", then
        /// "photo_恢复_2.jpg"; an existing file is never replaced.
        /// </summary>
        public static string Promote(string candidate, string input, string outputDirectory, string extension)
        {
            Directory.CreateDirectory(outputDirectory);
            string stem = Path.GetFileNameWithoutExtension(input) + "_恢复";
            for (int n = 1; n < 10000; n++)
            {
                string target = Path.Combine(Path.GetFullPath(outputDirectory), stem + (n == 1 ? "" : "_" + n) + extension);
                if (File.Exists(target) || Directory.Exists(target)) continue;
                try { File.Move(candidate, target); return target; }
                catch (IOException) when (File.Exists(target)) { }
            }
            throw new IOException("结果目录中同名文件过多。");
        }
        /// <summary>
        /// Mono checks a new handle only against the sharing of handles already open, so it lets
        /// File.Replace pass over a file this process holds open, and a shared read over a file it
        /// writes, where Windows reports a sharing violation. On Mono an exclusive probe raises that
        /// IOException (error 32) for any handle this process holds; on Windows this does nothing.
        /// </summary>
        public static void AssertNotOpen(string file) { if (Type.GetType("Mono.Runtime") != null) new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None).Dispose(); }
        /// <summary>
        /// Copies in 1 MiB blocks and checks cancellation, the deadline and space between blocks.
        /// </summary>
        public static void Copy(RepairRequest request, string source, string destination)
        {
            EnsureSpace(request, new FileInfo(source).Length + 64L * 1024 * 1024);
            using (var from = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var to = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[1048576]; int read;
                while ((read = from.Read(buffer, 0, buffer.Length)) > 0) { CheckOperation(request); to.Write(buffer, 0, read); }
            }
        }
    }

    /// <summary>
    /// A job's scratch folder, output/.fixer-work/&lt;id&gt;. Disposing removes the folder only when
    /// this instance created it, so routines of the same job can share one id.
    /// </summary>
    public sealed class JobWorkspace : IDisposable
    {
        readonly bool created;
        public string Root { get; }
        public JobWorkspace(string root, string id = "")
        {
            if (string.IsNullOrEmpty(id)) id = Guid.NewGuid().ToString("N");
            if (!ValidId(id)) throw new ArgumentException("工作目录编号无效。");
            Root = Path.Combine(Path.GetFullPath(root), ".fixer-work", id);
            created = !Directory.Exists(Root);
            Directory.CreateDirectory(Root);
        }
        static bool ValidId(string id) { return !string.IsNullOrEmpty(id) && id.Length <= 64 && id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'); }
        public string FilePath(string name)
        {
            string full = Path.GetFullPath(Path.Combine(Root, name ?? ""));
            if (string.IsNullOrEmpty(name) || Path.IsPathRooted(name) || !full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new ArgumentException("工作文件名无效。");
            return full;
        }
        public static void Cleanup(string root, string id)
        {
            if (string.IsNullOrEmpty(root) || !ValidId(id)) return;
            string work = Path.Combine(Path.GetFullPath(root), ".fixer-work");
            try
            {
                if (Directory.Exists(Path.Combine(work, id))) Directory.Delete(Path.Combine(work, id), true);
                if (Directory.Exists(work) && !Directory.EnumerateFileSystemEntries(work).Any()) Directory.Delete(work);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        public void Dispose()
        {
            if (!created) return;
            Cleanup(Path.GetDirectoryName(Path.GetDirectoryName(Root)), Path.GetFileName(Root));
        }
    }

    /// <summary>
    /// Length and write time of a source taken when work starts; AssertUnchanged refuses to go on
    /// once either differs or the file is gone.
    /// </summary>
    public sealed class SourceIdentity
    {
        readonly string path; readonly long length; readonly DateTime written;
        public SourceIdentity(string path)
        {
            this.path = path; var info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("原文件不存在。", path);
            length = info.Length; written = info.LastWriteTimeUtc;
        }
        public void AssertUnchanged()
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != length || info.LastWriteTimeUtc != written) throw new IOException("原文件在处理期间发生变化，未保存结果。");
        }
    }

    public sealed class ResourceException : IOException
    {
        public string Code { get; }
        public ResourceException(string code, string message) : base(message) { Code = code; }
    }

    /// <summary>
    /// The SHA-256 of a file, for RepairRequest.SourceFingerprint.
    /// </summary>
    public static class Fingerprint
    {
        public static string Of(string path) { return FileIntegrity.Hash(path, System.Threading.CancellationToken.None).Sha256; }
    }
}
