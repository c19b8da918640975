/*
 * Persists progress of a windowed timeline scan so an interrupted scan can resume. Open locks a
 * per-source checkpoint file and hashes the source and both scan tools. On resume, Open loads the
 * record and rejects it if any hash or option differs. Restore checks the saved windows against
 * the current plan before seeding the data, and Save rewrites the record. The lock and hashed
 * streams stay open until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Fixer.Core
{
    public sealed class TimelineCheckpoints : IDisposable
    {
        /// <summary>
        /// handles owns the lock stream and every hashed file's stream; saved stays null unless
        /// resuming.
        /// </summary>
        readonly RepairRequest request; readonly string file; TimelineCheckpoint saved; string sourceHash, toolsHash; readonly List<FileStream> handles = new List<FileStream>();
        TimelineCheckpoints(RepairRequest value) { request = value; file = PathFor(value.TimelineStore, value.InputPath); }
        public static string PathFor(string store, string source)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The name is the hex SHA-256 of the invariant-uppercased full path, so relative
                // or differently cased spellings of one source share one checkpoint.
                string id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(source).ToUpperInvariant()))).Replace("-", "");
                return Path.Combine(Path.GetFullPath(store), id + ".json");
            }
        }
        public static TimelineCheckpoint Read(string file)
        {
            // Size is checked before reading; only argument and invalid-operation parse errors are
            // rewrapped, and others propagate unchanged.
            if (new FileInfo(file).Length > 2097152L) throw new InvalidDataException("断点记录过大；请重新扫描。");
            TimelineCheckpoint value;
            try { value = Json.Deserialize<TimelineCheckpoint>(File.ReadAllText(file)); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { throw new InvalidDataException("断点记录损坏；请重新扫描。", ex); }
            if (value == null || value.Version != 1 || value.Windows == null || value.Windows.Count > DamageTimeline.MaxWindows) throw new InvalidDataException("断点版本或窗口记录无效；请重新扫描。");
            DamageTimeline.ValidateOptions(value.Options);
            return value;
        }
        public static TimelineCheckpoints Open(RepairRequest request, Action<RepairProgress> progress)
        {
            // Without a store, checkpoints are off and null is returned, unless resuming was
            // requested.
            if (string.IsNullOrWhiteSpace(request.TimelineStore))
            {
                if (request.ResumeTimeline) throw new ArgumentException("续扫需要已保存的断点目录。");
                return null;
            }
            TimelineCheckpoints value = new TimelineCheckpoints(request);
            // On any failure, Dispose releases the lock and any opened streams before rethrowing.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(value.file));
                // FileShare.None makes any second opener of this checkpoint fail while this
                // instance holds it.
                value.handles.Add(new FileStream(value.file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
                if (progress != null) progress(new RepairProgress { Stage = "timeline", Message = "正在核对原件与扫描工具的完整校验值…" });
                value.sourceHash = value.Hash(request.InputPath);
                value.toolsHash = value.Hash(request.Tools.FfmpegPath) + value.Hash(request.Tools.FfprobePath);
                if (request.ResumeTimeline)
                {
                    if (!File.Exists(value.file)) throw new InvalidDataException("没有可继续的断点，请开始扫描。");
                    value.saved = Read(value.file);
                    // Options are compared as JSON text, so any option change rejects the saved
                    // record.
                    if (value.saved.SourceHash != value.sourceHash || value.saved.ToolsHash != value.toolsHash || Json.Serialize(value.saved.Options) != Json.Serialize(request.Timeline))
                        throw new InvalidDataException("原件、扫描工具或扫描选项已变化，不能沿用断点；请开始新扫描。");
                }
                return value;
            }
            catch { value.Dispose(); throw; }
        }
        string Hash(string path)
        {
            // The stream stays open in handles, and FileShare.Read blocks other writers until
            // Dispose.
            FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            handles.Add(file); using (SHA256 sha = SHA256.Create())
            {
                byte[] buffer = new byte[1048576]; int count;
                while ((count = file.Read(buffer, 0, buffer.Length)) > 0) { SafeFiles.CheckOperation(request); sha.TransformBlock(buffer, 0, count, null, 0); }
                SafeFiles.CheckOperation(request); sha.TransformFinalBlock(new byte[0], 0, 0); return BitConverter.ToString(sha.Hash).Replace("-", "");
            }
        }
        public void Restore(TimelineData data, TimelinePlan plan)
        {
            // Without a saved record, an initial one is written and nothing is seeded.
            if (saved == null) { Save(data); return; }
            if (saved.Duration != data.Duration || saved.Origin != data.Origin || saved.Windows.Count > plan.Windows) throw new InvalidDataException("断点与当前时间轴不一致；请重新扫描。");
            for (int index = 0; index < saved.Windows.Count; index++)
            {
                // Window i must span plan.Start + i·WindowSeconds to one window later, capped at
                // plan.End and shifted by Origin; with Start 0, WindowSeconds 60, End 150 and
                // Origin 2, window 2 must be 122 to 152.
                TimelineRange range = saved.Windows[index]; double start = plan.Start + index * plan.WindowSeconds + data.Origin; double end = Math.Min(plan.End, plan.Start + (index + 1.0) * plan.WindowSeconds) + data.Origin;
                if (range == null || range.Kind != "readable-window" && range.Kind != "read-error" || range.Start != start || range.End != end || range.Stream != -1 || range.ByteOffset.HasValue) throw new InvalidDataException("断点窗口顺序或边界无效；请重新扫描。");
            }
            data.Ranges.AddRange(saved.Windows); data.CompletedWindows = saved.Windows.Count; data.ResumedWindows = saved.Windows.Count; data.ScannedSeconds = saved.Windows.Sum(range => range.End.Value - range.Start.Value);
        }
        public void Save(TimelineData data)
        {
            // Only window-kind ranges are stored; other entries in data.Ranges are left out.
            AtomicJson.Save(file, new TimelineCheckpoint { SourceHash = sourceHash, ToolsHash = toolsHash, Options = request.Timeline, Duration = data.Duration, Origin = data.Origin, Windows = data.Ranges.Where(range => range.Kind == "readable-window" || range.Kind == "read-error").ToList() });
        }
        public void Dispose() { foreach (FileStream file in handles) file.Dispose(); handles.Clear(); }
    }
}
