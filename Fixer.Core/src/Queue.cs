/*
 * Keeps a saved list of repair jobs and writes JSON files so that a half-written file never
 * replaces a complete one. QueueEntry moves through QueueStage values: Begin marks it Running and
 * counts the attempt, Finish maps the RepairResult to the next stage, and ShouldRun decides which
 * entries a pass picks up. QueuePersistence reads and validates a QueueSnapshot, falls back to the
 * .bak copy when the main file fails, and saves through AtomicJson, which writes a temporary file
 * and then moves or replaces it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Fixer.Core
{
    public sealed class QueueEntry
    {
        public string InputPath { get; set; } = "";
        public string ReferencePath { get; set; } = "";
        public RepairMode Mode { get; set; }
        public bool ForceRepair { get; set; }
        public double NoReferenceFrameRate { get; set; } = 25;
        public double AudioOffsetSeconds { get; set; }
        public bool RebuildContinuousTiming { get; set; }
        public bool SalvageWithoutReference { get; set; }
        public QueueStage Stage { get; set; }
        public string LastOperation { get; set; } = "";
        public int Attempts { get; set; }
        public int Priority { get; set; }
        public RepairResult Result { get; set; }
        /// <summary>
        /// With retryOnly, only Attention and Paused entries run. Otherwise Pending and Paused
        /// entries run, and a Diagnosed entry runs again only for "repair", so diagnose is never
        /// repeated on a diagnosed entry.
        /// </summary>
        public bool ShouldRun(string operation, bool retryOnly = false)
        {
            if (retryOnly) return Stage == QueueStage.Attention || Stage == QueueStage.Paused;
            return Stage == QueueStage.Pending || Stage == QueueStage.Paused
                || (operation == "repair" && Stage == QueueStage.Diagnosed);
        }
        /// <summary>
        /// Must come before Finish, which reads LastOperation to choose Diagnosed. Attempts grows
        /// on every call, including retries.
        /// </summary>
        public void Begin(string operation)
        {
            LastOperation = operation;
            Stage = QueueStage.Running;
            Attempts++;
        }
        /// <summary>
        /// Example: after Begin("repair"), a Partial result with Verified true gives Completed,
        /// Verified false gives Attention, and a Cancelled result gives Paused whatever Verified
        /// is.
        /// </summary>
        public void Finish(RepairResult result)
        {
            Result = result;
            // Cancellation wins first. A diagnose that did not end Unsupported stops at Diagnosed
            // even when unverified. Otherwise only a verified result counts as Completed.
            Stage = result.State == RecoveryState.Cancelled ? QueueStage.Paused
                : LastOperation == "diagnose" && result.State != RecoveryState.Unsupported ? QueueStage.Diagnosed
                : result.Verified ? QueueStage.Completed : QueueStage.Attention;
        }
        /// <summary>
        /// Only the stage is reset; Attempts, Result and LastOperation keep their values.
        /// </summary>
        public void Retry() { Stage = QueueStage.Pending; }
    }
    public sealed class QueueSnapshot
    {
        public int Version { get; set; } = 1;
        public string OutputDirectory { get; set; } = "";
        public RepairMode DefaultMode { get; set; }
        public bool DefaultForceRepair { get; set; }
        public List<QueueEntry> Items { get; set; } = new List<QueueEntry>();
        public int Concurrency { get; set; } = 1;
    }
    public static class QueuePersistence
    {
        /// <summary>
        /// Returns an empty snapshot when neither file exists. A missing main file raises
        /// FileNotFoundException, an IOException, so it falls through to the .bak copy just like an
        /// unreadable or invalid one, and usedBackup reports that.
        /// </summary>
        public static QueueSnapshot Load(string file, out bool usedBackup)
        {
            usedBackup = false;
            if (!File.Exists(file) && !File.Exists(file + ".bak")) return new QueueSnapshot();
            try { return Read(file); }
            catch (Exception error) when (error is IOException || error is ArgumentException || error is InvalidOperationException || error is InvalidDataException)
            {
                if (!File.Exists(file + ".bak")) throw;
                // Errors from reading the backup are not caught and reach the caller.
                QueueSnapshot backup = Read(file + ".bak"); usedBackup = true; return backup;
            }
        }
        static QueueSnapshot Read(string file)
        {
            QueueSnapshot result = Json.Deserialize<QueueSnapshot>(File.ReadAllText(file, Encoding.UTF8));
            // Any failed rule rejects the whole snapshot, so Load turns to the backup rather than
            // returning a partial queue.
            if (result == null || result.Version != 1 || result.Items == null || result.Items.Count > 5000
                || result.Concurrency < 1 || result.Concurrency > 2) throw new InvalidDataException("队列记录格式不受支持，原记录已保留。");
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<QueueEntry> cleaned = new List<QueueEntry>();
            foreach (QueueEntry item in result.Items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.InputPath) || !Enum.IsDefined(typeof(QueueStage), item.Stage)
                    || !Enum.IsDefined(typeof(RepairMode), item.Mode) || item.Priority < 0 || item.Priority > 2)
                    throw new InvalidDataException("队列记录包含无效任务。");
                // Paths are made absolute before the case-insensitive duplicate check, so a
                // relative and a full path to one file collapse and the first entry wins.
                item.InputPath = Path.GetFullPath(item.InputPath);
                if (!paths.Add(item.InputPath)) continue;
                // An entry stored as Running comes back Paused, which ShouldRun accepts in both
                // normal and retry passes.
                if (item.Stage == QueueStage.Running) item.Stage = QueueStage.Paused;
                cleaned.Add(item);
            }
            result.Items = cleaned;
            return result;
        }
        public static void Save(string file, QueueSnapshot snapshot)
        {
            string text = Json.Serialize(snapshot);
            bool hasPrevious = false;
            if (File.Exists(file))
            {
                // The current file becomes the backup only if it passes Read, so a corrupt main
                // file never overwrites a good .bak.
                try { Read(file); hasPrevious = true; }
                catch (Exception error) when (error is IOException || error is ArgumentException || error is InvalidOperationException || error is InvalidDataException) { }
            }
            AtomicJson.WriteText(file, text, hasPrevious ? file + ".bak" : null);
        }
    }
    public static class AtomicJson
    {
        public static void Save(string file, object value)
        {
            WriteText(file, Json.Serialize(value), null);
        }
        public static void WriteText(string file, string text, string backup = null)
        {
            file = Path.GetFullPath(file);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The temporary file sits beside the target, on the same volume that File.Replace
            // expects, and the GUID keeps concurrent writers apart.
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally block deletes the temporary file whenever it was not moved into place,
            // including after a failed write.
            try
            {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) { writer.Write(text); writer.Flush(); stream.Flush(true); }
                // Up to five tries: a sharing or lock error on tries 0 to 3 sleeps 50, 100, 200
                // then 400 ms. A fifth failure, any other error, or a consumed temp file lets the
                // exception escape.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        if (File.Exists(file)) { SafeFiles.AssertNotOpen(file); File.Replace(temp, file, backup); }
                        else File.Move(temp, file);
                        break;
                    }
                    catch (IOException error) when (attempt < 4 && File.Exists(temp) && IsTransientFileLock(error)) { Thread.Sleep(50 << attempt); }
                }
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        private static bool IsTransientFileLock(IOException error)
        {
            // The low 16 bits of an HResult carry the Win32 code: 32 is a sharing violation, 33 a
            // lock violation, 1175 a failure to remove the file being replaced.
            int code = error.HResult & 0xFFFF;
            return code == 32 || code == 33 || code == 1175;
        }
    }
}
