/*
 * Runs a desktop queue that diagnoses or repairs image and video files by sending each one to
 * WorkerClient, keeping every original file untouched and writing results to a chosen output
 * folder. The queue, the settings and a capped history are stored as JSON under storeRoot; the
 * queue is saved after each edit and before and after each job, and a failed save stops new jobs
 * from starting. ProcessQueue starts one or two async workers on the UI thread that share one job
 * list and index, and the busy flag locks the editing controls until they finish. Cancelling sets
 * a shared flag and writes marker files that the workers watch. The internal Run…SmokeAsync
 * methods drive the same paths end to end and throw if any result differs from what they expect.
 */
using Fixer.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Fixer.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound to FileGrid; each QueueItem wraps the QueueEntry that SaveQueue persists, so state
        /// that must survive a restart has to live on the entry.
        /// </summary>
        private readonly ObservableCollection<QueueItem> queue = new ObservableCollection<QueueItem>();
        /// <summary>
        /// Every finished job is appended here, and SaveHistory writes only the newest 100 records.
        /// </summary>
        private readonly List<HistoryRecord> history = new List<HistoryRecord>();
        /// <summary>
        /// Starts from the bundled tools. LoadPreferences replaces it only when the saved ffmpeg
        /// path still exists, and SettingsClick replaces it only when its dialog is accepted.
        /// </summary>
        private ToolSettings tools = ToolSettings.Bundled();
        /// <summary>
        /// True only while ProcessQueue runs; editing handlers return early on it and
        /// UpdateControls disables their buttons.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Volatile so that any thread evaluating the cancel check handed to WorkerClient sees the
        /// latest write from CancelClick, WindowClosing or the stop action.
        /// </summary>
        private volatile bool cancelRequested;
        /// <summary>
        /// When true and no profile directory is passed, the constructor skips loading settings and
        /// queue, so the run starts from an empty state.
        /// </summary>
        private readonly bool smoke;
        /// <summary>
        /// Root for settings.json, history.json and queue.json, and for the assessment, frames and
        /// samples subfolders handed to the tool windows.
        /// </summary>
        private string storeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fixer");
        /// <summary>
        /// TryCancelFile writes to this path along with the per-job paths, skipping it while it is
        /// empty; ProcessQueue resets it to empty when a batch ends.
        /// </summary>
        private volatile string cancellationFile = "";
        /// <summary>
        /// Cleared when queue.json cannot be read. SaveQueue then refuses to write, so the
        /// unreadable record is never overwritten, and ProcessQueue will not start.
        /// </summary>
        private bool queueWritable = true;
        /// <summary>
        /// Set while code changes ModeBox and ForceBox itself, so StrategyChanged does not copy
        /// those loaded values back onto the selected entry.
        /// </summary>
        private bool selectingStrategy;
        /// <summary>
        /// Set when the user closes the window during a batch; ProcessQueue calls Close once its
        /// workers have unwound.
        /// </summary>
        private bool closeAfterCancel;
        /// <summary>
        /// Maps each running input path to the cancel marker path WorkerClient reports for it.
        /// Entries are removed when a job ends and cleared at the start and end of a batch.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> cancellationFiles =
            new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        /// <summary>
        /// Stays false until loading finishes, so strategy events raised by InitializeComponent or
        /// by LoadQueue do not trigger saves.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Highest number of jobs active at the same moment in the current batch; the batch smoke
        /// test expects 2.
        /// </summary>
        private int batchPeak;
        /// <summary>
        /// Input paths in the order jobs actually started, used to check that priority ordering was
        /// honoured.
        /// </summary>
        private readonly List<string> batchStarts = new List<string>();

        public MainWindow(bool smokeMode = false, string profileDirectory = null)
        {
            smoke = smokeMode;
            // A given profile directory is made absolute before use, so later Path.Combine results
            // do not depend on the working directory.
            if (profileDirectory != null) storeRoot = Path.GetFullPath(profileDirectory);
            InitializeComponent();
            FileGrid.ItemsSource = queue;
            // Default result folder under the user's Documents; a saved setting or a restored
            // queue snapshot may replace it.
            OutputBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Fixer 恢复结果");
            // A smoke run without its own profile loads nothing, while a run with a profile, such
            // as the upgrade check, reads the existing files.
            if (!smoke || profileDirectory != null) LoadPreferences();
            if (!smoke || profileDirectory != null) LoadQueue();
            // Set only after both loads, so the UI state they restore does not trigger
            // StrategyChanged saves.
            initialized = true;
            UpdateControls();
        }

        /// <summary>
        /// Adds existing files once each, skipping paths already queued (compared
        /// case-insensitively on the full path). Each new entry takes the current mode and force
        /// flag, and the queue is saved afterwards. Does nothing while a batch runs.
        /// </summary>
        private void AddFiles(IEnumerable<string> paths)
        {
            if (busy) return;
            foreach (string path in paths)
            {
                // Missing paths and folders are skipped silently, so a drop of folders adds
                // nothing.
                if (!File.Exists(path)) continue;
                string full = Path.GetFullPath(path);
                if (queue.Any(item => item.InputPath.Equals(full, StringComparison.OrdinalIgnoreCase))) continue;
                try
                {
                    // Sizes of 1 MiB or more show in MB, smaller ones in KB: 1,572,864 bytes
                    // becomes "1.5 MB" and 2,048 bytes becomes "2.0 KB".
                    long size = new FileInfo(full).Length;
                    queue.Add(new QueueItem
                    {
                        Entry = new QueueEntry { InputPath = full, Mode = CurrentMode, ForceRepair = ForceBox.IsChecked == true },
                        SizeText = size >= 1024 * 1024 ? (size / 1048576.0).ToString("0.0") + " MB" : (size / 1024.0).ToString("0.0") + " KB"
                    });
                }
                catch (IOException) { StatusText.Text = "部分文件无法读取，请检查权限或占用情况。"; }
            }
            // Selects the first row if nothing is selected, so SelectionChanged fills the
            // reference label and strategy controls.
            if (FileGrid.SelectedItem == null && queue.Count > 0) FileGrid.SelectedIndex = 0;
            UpdateControls();
            // The save result is ignored here; a failure only shows in the status text and
            // surfaces when processing refuses to start.
            SaveQueue();
        }

        /// <summary>
        /// Re-derives every button's enabled state from busy, the selection and the entries'
        /// ShouldRun answers, refreshes the filtered view and rewrites the summary line. Called
        /// after any change to the queue or busy state.
        /// </summary>
        private void UpdateControls()
        {
            ModeBox.IsEnabled = ForceBox.IsEnabled = FolderButton.IsEnabled = ClearButton.IsEnabled = AddButton.IsEnabled = PriorityButton.IsEnabled = ConcurrencyBox.IsEnabled = !busy;
            // Diagnose, Repair and Retry each enable only if at least one entry would run under
            // the same ShouldRun arguments that ProcessQueue will use.
            DiagnoseButton.IsEnabled = !busy && queue.Any(item => item.Entry.ShouldRun("diagnose", false));
            RepairButton.IsEnabled = !busy && queue.Any(item => item.Entry.ShouldRun("repair", false));
            RetryFailedButton.IsEnabled = !busy && queue.Any(item => item.Entry.ShouldRun("repair", true));
            ApplyStrategyButton.IsEnabled = !busy && queue.Count > 0;
            ReferenceButton.IsEnabled = !busy && FileGrid.SelectedItem != null;
            VideoOptionsButton.IsEnabled = !busy && FileGrid.SelectedItem != null;
            ReportButton.IsEnabled = !busy && queue.Any(item => item.Result != null);
            CancelButton.IsEnabled = busy;
            // Refresh re-applies MatchesFilter, so rows whose stage changed move in or out of the
            // current filter.
            CollectionViewSource.GetDefaultView(queue).Refresh();
            // A verified Partial result counts in the readable total only, and any unverified
            // result counts as needing attention, so the two counts may not add up to the queue
            // size.
            int ready = queue.Count(item => item.Result?.Verified == true);
            int attention = queue.Count(item => item.Result != null && (item.Result.State == RecoveryState.Partial || !item.Result.Verified));
            QueueSummary.Text = queue.Count == 0
                ? "还没有文件，添加后开始诊断或修复。"
                : queue.Count + " 个文件  ·  " + ready + " 个可读取  ·  " + attention + " 个待处理或需要关注";
        }

        private void AddClick(object sender, RoutedEventArgs e)
        {
            // The extension filter only narrows the dialog; AddFiles accepts any existing file,
            // including those chosen under the all-files entry.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = true,
                Title = "选择要诊断或修复的图片、视频",
                Filter = "图片与视频|*.jpg;*.jpeg;*.png;*.apng;*.gif;*.bmp;*.tif;*.tiff;*.btf;*.tf8;*.webp;*.heic;*.heif;*.mp4;*.mov;*.m4v;*.3gp;*.avi;*.mkv;*.webm;*.wmv;*.flv;*.mpeg;*.mpg;*.ts;*.mts;*.m2ts;*.vob;*.ogv|所有文件|*.*"
            };
            if (dialog.ShowDialog(this) == true) AddFiles(dialog.FileNames);
        }

        private void ClearClick(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            // Clearing also saves, so the emptied queue is what the next start restores.
            queue.Clear();
            BatchProgress.Value = 0;
            StatusText.Text = "准备就绪";
            UpdateControls();
            SaveQueue();
        }

        private void FilesDragOver(object sender, DragEventArgs e)
        {
            // Shows the copy cursor only for file drops while idle; anything else is refused.
            e.Effects = busy || !e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.None : DragDropEffects.Copy;
            e.Handled = true;
        }

        private void FilesDrop(object sender, DragEventArgs e)
        {
            // The busy check repeats here because a drop can arrive even after DragOver refused
            // it.
            if (!busy && e.Data.GetDataPresent(DataFormats.FileDrop)) AddFiles((string[])e.Data.GetData(DataFormats.FileDrop));
            e.Handled = true;
        }

        private void FolderClick(object sender, RoutedEventArgs e)
        {
            // Uses the WinForms folder picker, seeded with the current output folder.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "选择恢复结果的保存目录";
                dialog.SelectedPath = OutputBox.Text;
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    OutputBox.Text = dialog.SelectedPath;
                    // Both stores are written because the settings and the queue snapshot each
                    // carry the output directory, and LoadQueue applies the queue's copy after
                    // LoadPreferences.
                    SavePreferences();
                    SaveQueue();
                }
            }
        }

        private void WizardClick(object sender, RoutedEventArgs e)
        {
            // The wizard gets the current tools, output folder and profile root; nothing in the
            // queue changes here.
            if (!busy) new RepairWizardWindow(tools, OutputBox.Text, storeRoot) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Lets the user attach a healthy sample to the selected row: a JPEG for a JPEG with
        /// missing tables, or a video from the same device for a video. Other listed image types
        /// are refused with a status message.
        /// </summary>
        private void ReferenceClick(object sender, RoutedEventArgs e)
        {
            var item = FileGrid.SelectedItem as QueueItem;
            if (item == null) return;
            // TypeName is compared in upper case, so these formats take no reference file.
            if (new[] { "PNG", "BMP", "TIF", "TIFF", "WEBP", "HEIC", "HEIF" }.Contains(item.TypeName)) { StatusText.Text = "此图片格式不使用正常参考文件。"; return; }
            bool jpeg = item.TypeName == "JPG" || item.TypeName == "JPEG";
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = jpeg ? "选择同设备、同设置的正常 JPEG；缺失编码表一致性未知" : "选择同设备、同拍摄设置的正常视频",
                Filter = jpeg ? "参考照片|*.jpg;*.jpeg|所有文件|*.*" : "参考视频|*.mp4;*.mov;*.m4v;*.3gp|所有文件|*.*"
            };
            if (dialog.ShowDialog(this) == true)
            {
                // SelectionChanged is called by hand so the label shows the new reference file
                // name right away.
                item.SetReference(dialog.FileName);
                SelectionChanged(null, null);
                SaveQueue();
                UpdateControls();
            }
        }

        /// <summary>
        /// Opens the audio offset, continuous timing and no-reference salvage options for the
        /// selected video and copies the accepted values onto its entry. Listed image types are
        /// refused.
        /// </summary>
        private void VideoOptionsClick(object sender, RoutedEventArgs e)
        {
            var item = FileGrid.SelectedItem as QueueItem;
            if (item == null || busy) return;
            if (new[] { "JPG", "JPEG", "PNG", "BMP", "TIF", "TIFF", "WEBP", "HEIC", "HEIF" }.Contains(item.TypeName))
            { StatusText.Text = "请选中视频设置声音与时间。"; return; }
            var dialog = new VideoOptionsWindow(item.Entry) { Owner = this };
            // A cancelled dialog leaves the entry untouched.
            if (dialog.ShowDialog() != true) return;
            item.Entry.AudioOffsetSeconds = dialog.Offset;
            item.Entry.RebuildContinuousTiming = dialog.Continuous;
            item.Entry.Retry();
            item.Entry.SalvageWithoutReference = dialog.NoReference;
            item.Entry.NoReferenceFrameRate = dialog.FrameRate;
            // Choosing salvage without a reference drops any stored reference path.
            if (dialog.NoReference) item.Entry.ReferencePath = "";
            SaveQueue();
            UpdateControls();
            StatusText.Text = "所选视频时间设置已保存；点击修复后执行。";
        }

        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can fire while InitializeComponent is still creating controls, before
            // ReferenceLabel exists.
            if (ReferenceLabel == null) return;
            var item = FileGrid.SelectedItem as QueueItem;
            // Shows the file name of the selected row's reference, or a hint when none is set.
            ReferenceLabel.Text = item == null || string.IsNullOrWhiteSpace(item.ReferencePath) ? "JPEG 编码表 / 视频索引缺失时使用" : Path.GetFileName(item.ReferencePath);
            if (ReferenceButton != null) ReferenceButton.IsEnabled = !busy && item != null;
            // Loads the row's own mode and force flag into the shared controls. The guard flag
            // keeps StrategyChanged from writing those values straight back.
            if (item != null && ModeBox != null && ForceBox != null)
            {
                selectingStrategy = true;
                ModeBox.SelectedIndex = item.Entry.Mode == RepairMode.Balanced ? 1 : 0;
                ForceBox.IsChecked = item.Entry.ForceRepair;
                selectingStrategy = false;
            }
        }

        /// <summary>
        /// Index 1 means Balanced; any other index, including -1 when nothing is selected, means
        /// StructureOnly.
        /// </summary>
        private RepairMode CurrentMode { get { return ModeBox.SelectedIndex == 1 ? RepairMode.Balanced : RepairMode.StructureOnly; } }

        /// <summary>
        /// Copies the mode and force flag onto the selected row only, then saves, because the
        /// snapshot also keeps them as defaults for new files. Ignored during setup, during
        /// programmatic selection, while busy, and while controls are still null.
        /// </summary>
        private void StrategyChanged(object sender, RoutedEventArgs e)
        {
            if (!initialized || selectingStrategy || busy || ForceBox == null || OutputBox == null) return;
            var selected = FileGrid?.SelectedItem as QueueItem;
            if (selected != null)
            {
                selected.Entry.Mode = CurrentMode;
                selected.Entry.ForceRepair = ForceBox.IsChecked == true;
            }
            SaveQueue();
        }

        /// <summary>
        /// Applies the current strategy to every row that is not Completed, so finished results
        /// keep the settings they were made with.
        /// </summary>
        private void ApplyStrategyClick(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            foreach (var item in queue.Where(value => value.Entry.Stage != QueueStage.Completed))
            {
                item.Entry.Mode = CurrentMode;
                item.Entry.ForceRepair = ForceBox.IsChecked == true;
            }
            SaveQueue();
            StatusText.Text = "当前策略已应用到未完成文件。";
        }

        private void FilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting Filter on the default view re-evaluates every row against the newly chosen
            // index.
            CollectionViewSource.GetDefaultView(queue).Filter = MatchesFilter;
        }

        /// <summary>
        /// Runs repair only on entries that ShouldRun marks as retryable.
        /// </summary>
        private async void RetryFailedClick(object sender, RoutedEventArgs e) { await ProcessQueue("repair", true); }
        /// <summary>
        /// Processes just the clicked row with retryOnly false, skipping the ShouldRun filter, so a
        /// completed row can be redone.
        /// </summary>
        private async void RetryItemClick(object sender, RoutedEventArgs e) { var item = (sender as FrameworkElement)?.DataContext as QueueItem; if (!busy && item != null) await ProcessQueue("repair", false, item); }
        private async void RepairClick(object sender, RoutedEventArgs e) { await ProcessQueue("repair"); }
        private async void DiagnoseClick(object sender, RoutedEventArgs e) { await ProcessQueue("diagnose"); }

        /// <summary>
        /// Returns 0 for a missing, unreadable or denied path and for an empty path, so an item
        /// without a reference adds nothing to the space reserve.
        /// </summary>
        private static long LengthOf(string path)
        {
            try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
            catch (IOException) { return 0; }
            catch (UnauthorizedAccessException) { return 0; }
        }

        private void PriorityClick(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            var item = FileGrid.SelectedItem as QueueItem;
            // What ChangePriority does is defined on QueueItem; in the batch smoke test two calls
            // leave Priority at 2, which sorts that row ahead of the others.
            if (item != null) item.ChangePriority();
            SaveQueue();
        }

        /// <summary>
        /// Runs one batch: selects and sorts jobs, checks free space, starts `concurrency` workers
        /// that pull from a shared index, and afterwards returns any still-running jobs to Paused,
        /// clears busy and saves. Every job is saved before it starts and after it finishes, and a
        /// failed save stops the batch.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessQueue(string operation, bool retryOnly = false, QueueItem only = null)
        {
            if (busy || queue.Count == 0) return;
            // With `only` set, the single row is used as is; otherwise rows are filtered by
            // ShouldRun. OrderByDescending is stable, so rows with equal priority keep their queue
            // order.
            var jobs = (only == null
                ? queue.Where(item => item.Entry.ShouldRun(operation, retryOnly))
                : new[] { only }).OrderByDescending(item => item.Entry.Priority).ToList();
            // The status text points the user to the per-row redo button for finished rows.
            if (jobs.Count == 0) { StatusText.Text = "没有待处理文件。已完成文件可用行内重做按钮再次处理。"; return; }
            // Saving before busy is set means an unwritable queue stops the batch before any job
            // starts or any control is locked.
            if (!SaveQueue()) return;
            busy = true; cancelRequested = false; cancellationFiles.Clear(); batchStarts.Clear(); batchPeak = 0; UpdateControls();
            // Read once, so changing the folder box during a run does not split a batch across
            // folders.
            string output = OutputBox.Text;
            // Combo index 0–1 maps to 1–2 parallel files, the range QueuePersistence accepts.
            int concurrency = ConcurrencyBox.SelectedIndex + 1, completed = 0, next = 0, active = 0;
            // Set when a save fails. Every worker checks it before taking its next job, and
            // ProcessQueue uses it to keep the save error in the status text.
            bool persistenceFailed = false;
            // Throughput samples come only from verified jobs that report their input bytes, so
            // failed or instant results do not distort the speed estimate.
            int measured = 0; long finishedBytes = 0;
            // Input sizes are read once up front; they feed both the space reserve and the
            // remaining-bytes figure.
            var sizes = jobs.ToDictionary(item => item, item => LengthOf(item.InputPath));
            // Per-job progress from 0 to 100, kept in a dictionary keyed by the item object.
            var fractions = jobs.ToDictionary(item => item, item => 0.0);
            var watch = Stopwatch.StartNew();
            // Rebuilds the status line. Remaining bytes sum the sizes of jobs below 100%, and the
            // bar is the mean of all fractions: two jobs at 100 and 50 give 75. The remaining time
            // prints as days.hh:mm:ss, or a placeholder when BatchMetrics returns no estimate.
            Action updateBatch = () => {
                var estimate = BatchMetrics.Estimate(measured, finishedBytes,
                    jobs.Where(item => fractions[item] < 100).Sum(item => sizes[item]), watch.Elapsed.TotalSeconds);
                BatchProgress.Value = fractions.Values.Sum() / jobs.Count;
                StatusText.Text = "本轮 " + completed + "/" + jobs.Count + " · 同时处理 " + active + "/" + concurrency
                    + " · 已处理输入 " + estimate.MegabytesPerSecond.ToString("0.00") + " MB/s · 剩余估算 "
                    + (estimate.RemainingSeconds.HasValue ? TimeSpan.FromSeconds(estimate.RemainingSeconds.Value).ToString(@"d\.hh\:mm\:ss") : "样本不足或未知")
                    + "（随文件变化）";
            };
            // Sets the cancel flag and writes marker files at once, so running jobs see the
            // request whether they poll the predicate or watch their file.
            Action stop = () => { cancelRequested = true; TryCancelFile(); };
            // One worker. Its continuations resume on the UI dispatcher, so next, active,
            // completed and the dictionaries are changed only on the UI thread and need no
            // locking. It loops until the jobs run out, cancel is requested or a save fails.
            Func<Task> run = async () => {
                while (!cancelRequested && !persistenceFailed)
                {
                    // Taking and incrementing the shared index in one step gives each job to
                    // exactly one worker.
                    int index = next++;
                    if (index >= jobs.Count) return;
                    var item = jobs[index];
                    // The start order is recorded before any await, so it matches the order in
                    // which workers claimed jobs.
                    batchStarts.Add(item.InputPath);
                    item.Entry.Begin(operation);
                    active++; batchPeak = Math.Max(batchPeak, active); item.Progress("正在启动");
                    // The Running stage is saved before work begins. If that fails, the job is not
                    // started, its active count is undone and every worker is told to stop.
                    if (!SaveQueue()) { persistenceFailed = true; active--; stop(); break; }
                    var request = new RepairRequest { InputPath = item.InputPath, OutputDirectory = output, ReferencePath = item.ReferencePath,
                        Operation = operation, Mode = item.Entry.Mode, Tools = tools, ForceRepair = item.Entry.ForceRepair,
                        AudioOffsetSeconds = item.Entry.AudioOffsetSeconds, RebuildContinuousTiming = item.Entry.RebuildContinuousTiming,
                        SalvageWithoutReference = item.Entry.SalvageWithoutReference, NoReferenceFrameRate = item.Entry.NoReferenceFrameRate };
                    try
                    {
                        // Progress is marshalled to the dispatcher with BeginInvoke. Updates
                        // arriving after the item has left Running, for example after SetResult,
                        // are dropped so they cannot overwrite the final state.
                        RepairResult result = await WorkerClient.ExecuteAsync(request, storeRoot, progress =>
                            Dispatcher.BeginInvoke(new Action(() => {
                                if (item.Entry.Stage != QueueStage.Running) return;
                                item.Progress(progress.Message);
                                // Clamps to 0–99 and never lets progress go backwards; only
                                // completion writes 100. A report of 120 becomes 99, and a later
                                // 40 leaves it at 99.
                                fractions[item] = Math.Max(fractions[item], Math.Max(0, Math.Min(99, progress.Percent)));
                                updateBatch();
                            })), path => { cancellationFiles[item.InputPath] = path; if (cancelRequested) TryCancelFile(); },
                            () => cancelRequested);
                        // Counted as completed whatever the outcome; the 100% mark removes the job
                        // from the remaining-bytes sum.
                        item.SetResult(result); completed++; fractions[item] = 100;
                        if (result.Verified && result.Resources.InputBytes > 0)
                        {
                            finishedBytes += result.Resources.InputBytes;
                            measured++;
                        }
                        // The timestamp is stored as local time formatted to the minute.
                        history.Add(new HistoryRecord { Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), Result = result });
                        // A failed queue save stops the other workers, but the history is still
                        // written for the result already produced.
                        if (!SaveQueue()) { persistenceFailed = true; stop(); }
                        SaveHistory();
                    }
                    catch
                    {
                        // Any exception from a job cancels all other workers before it reaches
                        // Task.WhenAll; the outer filter then decides whether it becomes a status
                        // message.
                        stop();
                        throw;
                    }
                    finally { active--; string ignored; cancellationFiles.TryRemove(item.InputPath, out ignored); updateBatch(); }
                }
            };
            try
            {
                // Reserves space for the worst set that can run at once: the `concurrency` largest
                // inputs plus the `concurrency` largest references. With inputs of 10, 40 and 20
                // MB and two workers, 40 and 20 are passed. RequireSpace runs before any worker
                // starts.
                SafeFiles.RequireSpace(output,
                    BatchMetrics.Reserve(sizes.Values.OrderByDescending(value => value).Take(concurrency),
                        jobs.Select(item => LengthOf(item.ReferencePath)).OrderByDescending(value => value).Take(concurrency)));
                // Exactly `concurrency` workers start; when there are fewer jobs, the extra ones
                // find the index past the end and return at once.
                await Task.WhenAll(Enumerable.Range(0, concurrency).Select(_ => run()));
                // When a save failed, the save-error status from SaveQueue is left on screen.
                if (!persistenceFailed)
                    StatusText.Text = cancelRequested ? "处理已取消，已验证结果保留，原文件未修改。" : "本轮处理完成 · " + completed + " 个文件 · 原文件均保留";
                SaveHistory(); SavePreferences();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is OverflowException || ex is InvalidOperationException)
            {
                stop();
                StatusText.Text = "本轮处理未完成：" + ex.Message;
            }
            finally
            {
                // Jobs still marked Running because of cancellation or an error are put back to
                // Paused and their row display restored, so the saved queue never holds a Running
                // entry.
                foreach (var item in jobs.Where(value => value.Entry.Stage == QueueStage.Running)) { item.Entry.Stage = QueueStage.Paused; item.Restore(); }
                busy = false; cancellationFile = ""; cancellationFiles.Clear(); SaveQueue(); UpdateControls();
                // Closing is deferred to here when the window was closed during the batch; by now
                // busy is false, so WindowClosing saves and lets it close.
                if (closeAfterCancel) Close();
            }
        }

        /// <summary>
        /// Writes "cancel" into every distinct non-empty marker path, both the per-job ones and the
        /// single shared one. Paths whose folder no longer exists are skipped, and write errors are
        /// swallowed so one failure does not block the rest.
        /// </summary>
        private void TryCancelFile()
        {
            foreach (string file in cancellationFiles.Values.Concat(new[] { cancellationFile }).Where(path => !string.IsNullOrEmpty(path)).Distinct())
            {
                try { if (Directory.Exists(Path.GetDirectoryName(file))) File.WriteAllText(file, "cancel"); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Also called with null arguments by the batch smoke test; the batch itself ends when the
        /// workers notice the flag.
        /// </summary>
        private void CancelClick(object sender, RoutedEventArgs e) { cancelRequested = true; TryCancelFile(); StatusText.Text = "正在取消，保留已验证结果…"; }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Closing during a batch is refused and turned into a cancel; ProcessQueue closes the
            // window once its workers end. When idle, queue and settings are saved before closing.
            if (busy) { e.Cancel = true; closeAfterCancel = true; cancelRequested = true; TryCancelFile(); StatusText.Text = "正在取消并保存队列，随后关闭…"; }
            else { SaveQueue(); SavePreferences(); }
        }

        private void PreviewClick(object sender, RoutedEventArgs e)
        {
            // Works both from a row button, through its DataContext, and from the toolbar, through
            // the selected row.
            var item = (sender as FrameworkElement)?.DataContext as QueueItem ?? FileGrid.SelectedItem as QueueItem;
            if (item?.Result?.MediaType == "audio" && item.CanPreview)
            {
                // Audio opens in the system's associated player, using the output if it exists and
                // otherwise the original input.
                string file = File.Exists(item.Result.OutputPath) ? item.Result.OutputPath : item.InputPath;
                try { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); }
                catch (System.ComponentModel.Win32Exception) { StatusText.Text = "系统没有可用的音频关联播放器，可从结果目录打开声音。"; }
            }
            else if (item?.Result != null && item.CanInspect)
            {
                // Other results open the preview window only when the item says it can be
                // inspected, which includes failed results with a diagnosis.
                new PreviewWindow(item.Result, tools) { Owner = this }.ShowDialog();
            }
        }

        private void ReportClick(object sender, RoutedEventArgs e)
        {
            // The report covers only rows that have a result; the report window decides what goes
            // into the export.
            var window = new ReportWindow(queue.Where(item => item.Result != null).Select(item => item.Result).ToArray(), tools)
                { Owner = this }; window.ShowDialog();
            if (window.Saved) StatusText.Text = "诊断报告已按导出窗口中选择的范围保存。";
        }

        private void WorkspaceClick(object sender, RoutedEventArgs e)
        {
            FileGrid.Focus();
        }

        private void AssessmentClick(object sender, RoutedEventArgs e)
        {
            // The selected row's path may be null; each tool window gets its own subfolder under
            // the profile.
            if (!busy) new FormatAssessmentWindow(tools, (FileGrid.SelectedItem as QueueItem)?.InputPath, OutputBox.Text,
                Path.Combine(storeRoot, "assessment")) { Owner = this }.ShowDialog();
        }

        private void FramesClick(object sender, RoutedEventArgs e)
        {
            if (!busy) new FrameBrowserWindow(tools, (FileGrid.SelectedItem as QueueItem)?.InputPath, OutputBox.Text,
                Path.Combine(storeRoot, "frames")) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Opens the advanced tools. A reference picked there is attached to the matching row,
        /// adding the source file to the queue first if needed.
        /// </summary>
        private void AdvancedClick(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            var selected = FileGrid.SelectedItem as QueueItem;
            var window = new AdvancedToolsWindow(tools, storeRoot, selected?.InputPath, OutputBox.Text) { Owner = this };
            window.SetReferenceSelection((source, path) => {
                var item = queue.FirstOrDefault(q => q.InputPath.Equals(source, StringComparison.OrdinalIgnoreCase));
                // AddFiles can still skip the source, for example if the file no longer exists, so
                // the second lookup may return null and the reference is then dropped.
                if (item == null) { AddFiles(new[] { source }); item = queue.FirstOrDefault(q => q.InputPath.Equals(source, StringComparison.OrdinalIgnoreCase)); }
                if (item != null) { item.SetReference(path); SaveQueue(); }
            });
            window.ShowDialog();
        }

        private void EnvironmentClick(object sender, RoutedEventArgs e)
        {
            if (busy) { StatusText.Text = "请完成或取消当前处理后检查运行环境。"; return; }
            new EnvironmentWindow(tools, OutputBox.Text) { Owner = this }.ShowDialog();
        }

        private void SamplesClick(object sender, RoutedEventArgs e)
        {
            if (busy) { StatusText.Text = "请完成或取消当前处理后打开样本工作台。"; return; }
            new SampleLibraryWindow(Path.Combine(storeRoot, "samples"), OutputBox.Text) { Owner = this }.ShowDialog();
        }

        private void SettingsClick(object sender, RoutedEventArgs e)
        {
            if (busy) { StatusText.Text = "当前正在处理，请完成或取消后修改工具设置。"; return; }
            var window = new SettingsWindow(tools) { Owner = this };
            // Tools are replaced and saved only when the dialog returns true.
            if (window.ShowDialog() == true)
            {
                tools = window.Tools;
                SavePreferences();
                StatusText.Text = "视频工具设置已保存。";
            }
        }

        private void HelpClick(object sender, RoutedEventArgs e)
        {
            ShowText("使用指南", "1. 添加或拖入图片和视频。\n2. 选择结果保存目录与恢复策略。\n3. 可先诊断，再点击开始修复。\n4. 缺索引的视频需选中该行，提供同设备、同设置的正常视频。\n5. 预览输出并查看警告，再使用恢复结果。\n\n软件不会覆盖原件。部分恢复可能缺失像素行、帧或音频，已丢失的数据不会补画。\n图片首版支持 JPG/JPEG 和 PNG；视频支持常见容器，实际恢复能力取决于损坏情况和轨道编码。\n\n平衡模式先保留编码，失败后抢救可解码内容；结构模式不允许转码。\nWindows 7 SP1 需要 .NET Framework 4.8 与视频工具所需 UCRT，实机兼容性仍需验证。");
        }

        private void AboutClick(object sender, RoutedEventArgs e)
        {
            // Shows the first three parts of the version of the assembly that defines
            // RepairEngine.
            ShowText("关于 Fixer", "Fixer " + typeof(RepairEngine).Assembly.GetName().Version.ToString(3) + " · 本地图片与视频恢复\n\n当前为技术预览，先验证修复能力，尚未加入收费授权。\n自有界面与核心使用 C#，视频工具独立运行。\n\n基础视频处理使用 FFmpeg；参考恢复使用 untrunc；DNG采样验证使用 LibTiff.NET。\nThis product includes DNG technology under license by Adobe.\n第三方许可与源码来源位于软件包 legal 目录。正式商业发行仍需核对实际分发义务。\n\n运行目标：Windows 10 x64，兼顾 Windows 7 SP1 x64 / .NET Framework 4.8。\n文件在本机处理，不上传；软件业务结果与 AI 开发日志分别保存。");
        }

        /// <summary>
        /// Builds a plain modal text window centred on the main window, with wrapping and a
        /// vertical scroll bar when needed.
        /// </summary>
        private void ShowText(string title, string text)
        {
            var window = new Window
            {
                Owner = this,
                Title = title,
                Width = 580,
                Height = 530,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new ScrollViewer { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(28), LineHeight = 24 }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            };
            window.ShowDialog();
        }

        private void HistoryClick(object sender, RoutedEventArgs e)
        {
            var window = new Window { Owner = this, Title = "修复记录 · 保存在本机", Width = 760, Height = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new DockPanel { Margin = new Thickness(22) };
            var preview = new Button { Content = "预览选中的结果", Margin = new Thickness(0, 15, 0, 0) };
            DockPanel.SetDock(preview, Dock.Bottom);
            panel.Children.Add(preview);
            // Lists records newest first by reversing a copy, and shows each one through its
            // Display property.
            var list = new ListBox { ItemsSource = history.AsEnumerable().Reverse().ToArray(), DisplayMemberPath = "Display", BorderThickness = new Thickness(0), Background = Brushes.White };
            panel.Children.Add(list);
            // Preview opens only if the record's output or its original input still exists on
            // disk.
            preview.Click += (s, args) => { var record = list.SelectedItem as HistoryRecord; if (record != null && (File.Exists(record.Result.OutputPath) || File.Exists(record.Result.InputPath))) new PreviewWindow(record.Result, tools) { Owner = window }.ShowDialog(); };
            window.Content = panel;
            window.ShowDialog();
        }

        /// <summary>
        /// Shape of settings.json: the output folder and the tool settings.
        /// </summary>
        private sealed class Preferences { public string OutputDirectory { get; set; } public ToolSettings Tools { get; set; } }

        /// <summary>
        /// Loads settings and history from the profile. If reading fails, values already applied
        /// stay in place, the rest keep their defaults, and the status reports it.
        /// </summary>
        private void LoadPreferences()
        {
            try
            {
                string path = Path.Combine(storeRoot, "settings.json");
                if (File.Exists(path))
                {
                    var prefs = Json.Deserialize<Preferences>(File.ReadAllText(path));
                    if (!string.IsNullOrWhiteSpace(prefs.OutputDirectory)) OutputBox.Text = prefs.OutputDirectory;
                    // Saved tools are used only while their ffmpeg file exists, so a moved install
                    // falls back to the bundled tools.
                    if (prefs.Tools != null && File.Exists(prefs.Tools.FfmpegPath)) tools = prefs.Tools;
                }
                string historyPath = Path.Combine(storeRoot, "history.json");
                // Records without a result are dropped, so later previews can read record.Result
                // without a null check.
                if (File.Exists(historyPath)) history.AddRange(Json.Deserialize<HistoryRecord[]>(File.ReadAllText(historyPath)).Where(item => item.Result != null));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException)
            {
                StatusText.Text = "本机记录无法读取，已使用默认设置。";
            }
        }

        private void SavePreferences()
        {
            try { SaveLocal("settings.json", new Preferences { OutputDirectory = OutputBox.Text, Tools = tools }); }
            catch (IOException) { StatusText.Text = "修复结果保留，但本机设置未能保存。"; }
            catch (UnauthorizedAccessException) { StatusText.Text = "修复结果保留，但本机设置未能保存。"; }
        }

        /// <summary>
        /// Writes at most the newest 100 records: with 130 in memory, the first 30 are skipped. The
        /// in-memory list itself is not trimmed.
        /// </summary>
        private void SaveHistory() { SaveLocal("history.json", history.Skip(Math.Max(0, history.Count - 100)).ToArray()); }
        /// <summary>
        /// Every profile file goes through AtomicJson.Save under storeRoot.
        /// </summary>
        private void SaveLocal(string name, object value) { AtomicJson.Save(Path.Combine(storeRoot, name), value); }

        /// <summary>
        /// Restores output folder, concurrency, default strategy and entries from queue.json,
        /// possibly from its backup. Sizes here always show in MB. Any read error locks the queue
        /// against writing for this session.
        /// </summary>
        private void LoadQueue()
        {
            try
            {
                bool recovered;
                QueueSnapshot snapshot = QueuePersistence.Load(Path.Combine(storeRoot, "queue.json"), out recovered);
                if (!string.IsNullOrEmpty(snapshot.OutputDirectory)) OutputBox.Text = snapshot.OutputDirectory;
                // Concurrency is stored as 1 or 2 and maps back to combo index 0 or 1.
                ConcurrencyBox.SelectedIndex = snapshot.Concurrency - 1;
                // Guarded so that setting the defaults does not fire StrategyChanged onto a
                // selected row.
                selectingStrategy = true;
                ModeBox.SelectedIndex = snapshot.DefaultMode == RepairMode.Balanced ? 1 : 0;
                ForceBox.IsChecked = snapshot.DefaultForceRepair;
                selectingStrategy = false;
                foreach (var value in snapshot.Items)
                {
                    var item = new QueueItem { Entry = value };
                    // A missing input keeps an empty size; an unreadable one is ignored here.
                    try { if (File.Exists(value.InputPath)) item.SizeText = (new FileInfo(value.InputPath).Length / 1048576.0).ToString("0.0") + " MB"; }
                    catch (IOException) { }
                    // Restore rebuilds the row's display from the stored entry before it is shown.
                    item.Restore();
                    queue.Add(item);
                }
                if (queue.Count > 0)
                {
                    FileGrid.SelectedIndex = 0;
                    StatusText.Text = recovered ? "队列主记录损坏，已从上一份备份恢复。" : "已恢复本机队列，点击开始修复继续未完成文件。";
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException)
            {
                // From here SaveQueue returns false, so processing refuses to start and the record
                // on disk stays as it was.
                queueWritable = false;
                StatusText.Text = "队列记录无法读取，已保留原记录。本次暂停处理，请先备份并检查本机 queue.json。";
            }
        }

        /// <summary>
        /// Writes the whole queue plus the current defaults and returns whether that worked.
        /// ProcessQueue depends on the result to decide whether to start or continue.
        /// </summary>
        private bool SaveQueue()
        {
            if (!queueWritable) return false;
            try
            {
                string file = Path.Combine(storeRoot, "queue.json");
                var snapshot = new QueueSnapshot
                {
                    OutputDirectory = OutputBox.Text,
                    DefaultMode = CurrentMode,
                    DefaultForceRepair = ForceBox.IsChecked == true,
                    Concurrency = ConcurrencyBox.SelectedIndex + 1,
                    Items = queue.Select(item => item.Entry).ToList()
                };
                QueuePersistence.Save(file, snapshot);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException)
            {
                StatusText.Text = "队列未能保存，已停止启动下一项。已有恢复文件保留，请检查磁盘、权限及队列记录大小。";
                return false;
            }
        }

        /// <summary>
        /// Checks batch behaviour: two workers running in priority order, finished items skipped,
        /// selective retry of failed items, and cancelling a group while originals and existing
        /// results stay unchanged. Throws InvalidOperationException on any mismatch and writes a
        /// screenshot and batch.json as evidence.
        /// </summary>
        internal async System.Threading.Tasks.Task RunBatchSmokeAsync(string directory)
        {
            directory = Path.GetFullPath(directory); Directory.CreateDirectory(directory);
            // Index 1 sets concurrency to 2 for the checks below.
            storeRoot = Path.Combine(directory, "profile"); OutputBox.Text = Path.Combine(directory, "results"); ConcurrencyBox.SelectedIndex = 1;
            var files = new List<string>();
            for (int i = 0; i < 4; i++)
            {
                string path = Path.Combine(directory, "batch-" + i + ".jpg");
                using (var bmp = new System.Drawing.Bitmap(96, 64)) bmp.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
                // Dropping the final two bytes removes the end-of-image marker a JPEG normally
                // ends with, which gives four damaged but repairable files.
                byte[] jpeg = File.ReadAllBytes(path); File.WriteAllBytes(path, jpeg.Take(jpeg.Length - 2).ToArray()); files.Add(path);
            }
            // Hashes of the originals are taken before any processing and compared at the end.
            var hashes = files.Select(file => FileIntegrity.Hash(file, CancellationToken.None).Sha256).ToArray();
            // Priorities become 2 for the third file and 1 for the fourth, so the expected start
            // order is files 2, 3, 0, 1, with two at a time.
            AddFiles(files); queue[2].ChangePriority(); queue[2].ChangePriority(); queue[3].ChangePriority(); await ProcessQueue("repair");
            int peak = batchPeak;
            if (peak != 2 || batchStarts[0] != files[2] || batchStarts[1] != files[3] || queue.Any(item => !item.Result.Verified)
                || queue.Select(item => item.Result.OutputPath).Distinct().Count() != 4) throw new InvalidOperationException("实际批量并发或优先顺序失败。");
            bool recovered;
            QueueSnapshot saved = QueuePersistence.Load(Path.Combine(storeRoot, "queue.json"), out recovered);
            if (saved.Concurrency != 2 || saved.Items[2].Priority != 2) throw new InvalidOperationException("批量选项未保存。");
            // A second repair run must start nothing, since every item already completed once.
            await ProcessQueue("repair");
            if (queue.Any(item => item.Entry.Attempts != 1)) throw new InvalidOperationException("已完成项重复执行。");
            string failed = Path.Combine(directory, "bad.jpg"); File.WriteAllBytes(failed, new byte[] { 1, 2, 3, 4, 5 });
            // The five-byte file fails, and the retry-only run must pick up just that one, taking
            // its attempts to 2.
            AddFiles(new[] { failed }); await ProcessQueue("repair"); await ProcessQueue("repair", true);
            if (queue.Last().Entry.Attempts != 2 || queue.Take(4).Any(item => item.Entry.Attempts != 1)) throw new InvalidOperationException("选择性重试失败。");
            string video = Path.Combine(directory, "cancel-0.mp4");
            // Ten thousand frames make the video long enough to be cancelled mid-run.
            if ((await System.Threading.Tasks.Task.Run(() => ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-f", "lavfi", "-i", "color=size=64x64:rate=30", "-frames:v", "10000", "-c:v", "mpeg4", video }, 30))).ExitCode != 0) throw new IOException("取消测试视频生成失败。");
            string video1 = Path.Combine(directory, "cancel-1.mp4"), video2 = Path.Combine(directory, "cancel-2.mp4");
            File.Copy(video, video1); File.Copy(video, video2);
            AddFiles(new[] { video, video1, video2 });
            // Not awaited. Both workers should claim a job and reach their first await inside this
            // call, so batchPeak is already 2 when it returns.
            var active = ProcessQueue("repair");
            if (batchPeak != 2) throw new InvalidOperationException("两个取消任务未同时启动。");
            CancelClick(null, null);
            await active;
            // The two started videos must be Paused, and the third, never started, must have no
            // attempts.
            if (queue.Skip(5).Take(2).Any(item => item.Entry.Stage != QueueStage.Paused) || queue.Last().Entry.Attempts != 0)
                throw new InvalidOperationException("整组取消或未启动项保护失败。");
            if (files.Where((file, index) => FileIntegrity.Hash(file, CancellationToken.None).Sha256 != hashes[index]).Any() || queue.Take(4).Any(item => !File.Exists(item.Result.OutputPath)))
                throw new InvalidOperationException("原件或已有结果变化。");
            UpdateLayout();
            // Awaiting an empty action at Render priority lets layout and rendering finish before
            // the screenshot.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            Capture((FrameworkElement)Content, Path.Combine(directory, "batch.png"));
            AtomicJson.Save(Path.Combine(directory, "batch.json"), new { Ready = true, PeakActiveRepairs = peak, Resume = true, DefaultConcurrency = true,
                PriorityOrder = true, Skipped = true, FailedRetry = true, Cancellation = true });
        }

        /// <summary>
        /// Drives the main UI paths on generated samples: queue repair, skipping completed items,
        /// queue reload, filters, missing-file retry, single redo, preview windows, timing offsets,
        /// salvage without a reference, extra image formats, JPEG table reference, report privacy
        /// and worker cancellation. Writes screenshots, reports and ui-smoke.json into the
        /// directory.
        /// </summary>
        internal async System.Threading.Tasks.Task RunSmokeAsync(string directory)
        {
            directory = Path.GetFullPath(directory); Directory.CreateDirectory(directory);
            storeRoot = Path.Combine(directory, "profile");
            OutputBox.Text = Path.Combine(directory, "recovered");
            string image = Path.Combine(directory, "旅行照片_示例.jpg");
            string png = Path.Combine(directory, "设计预览_示例.png");
            string healthy = Path.Combine(directory, "正常照片_示例.jpg");
            using (var bmp = new System.Drawing.Bitmap(256, 160))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.Clear(System.Drawing.Color.FromArgb(196, 215, 250));
                    g.FillEllipse(System.Drawing.Brushes.Coral, 180, 20, 34, 34);
                    g.FillPolygon(System.Drawing.Brushes.SlateBlue, new[] { new System.Drawing.Point(0, 160), new System.Drawing.Point(90, 65), new System.Drawing.Point(200, 160) });
                }
                bmp.Save(healthy, System.Drawing.Imaging.ImageFormat.Jpeg);
                bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            }
            // The healthy JPEG loses its final two bytes, and the PNG below loses its last 12, the
            // size of the closing IEND chunk.
            byte[] jpeg = File.ReadAllBytes(healthy); File.WriteAllBytes(image, jpeg.Take(jpeg.Length - 2).ToArray());
            byte[] pngBytes = File.ReadAllBytes(png); File.WriteAllBytes(png, pngBytes.Take(pngBytes.Length - 12).ToArray());
            AddFiles(new[] { image, png, healthy });
            int ticks = 0;
            // Counting ticks during the batch shows the dispatcher kept running while repairs were
            // in progress.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            timer.Tick += (s, e) => ticks++; timer.Start();
            await ProcessQueue("repair");
            timer.Stop();
            if (queue.Count != 3 || queue.Any(item => item.Result?.Verified != true || item.Result.Diagnosis.Findings.Count == 0) || ticks == 0)
                throw new Exception("GUI 修复、结果状态、诊断或响应验证失败。");
            string[] outputs = queue.Select(item => item.Result.OutputPath).ToArray();
            await ProcessQueue("repair");
            if (!outputs.SequenceEqual(queue.Select(item => item.Result.OutputPath)) || queue.Any(item => item.Entry.Attempts != 1))
                throw new Exception("已完成文件被自动重复修复。");
            // Changes one entry's mode and reference, then saves, clears and reloads to prove
            // those settings survive a restart.
            queue[0].Entry.Mode = RepairMode.Balanced; queue[0].Entry.ReferencePath = healthy;
            if (!SaveQueue()) throw new Exception("队列保存失败。");
            queue.Clear(); LoadQueue();
            if (queue.Count != 3 || queue[0].Entry.Mode != RepairMode.Balanced || queue[0].ReferencePath != healthy || queue.Any(item => item.Entry.ShouldRun("repair", false)))
                throw new Exception("队列重启状态或单项配置丢失。");
            // Filter 2 (completed) must show all three rows and filter 1 (unfinished) none.
            FilterBox.SelectedIndex = 2;
            if (FileGrid.Items.Count != 3) throw new Exception("已完成筛选错误。");
            FilterBox.SelectedIndex = 1;
            if (FileGrid.Items.Count != 0) throw new Exception("未完成筛选错误。");
            FilterBox.SelectedIndex = 0;
            int[] attempts = queue.Select(item => item.Entry.Attempts).ToArray();
            string missing = Path.Combine(directory, "已移走的照片.jpg");
            // Queued without going through AddFiles, so a path that does not exist reaches the
            // worker and must end as Attention.
            var missingItem = new QueueItem { InputPath = missing };
            queue.Add(missingItem);
            await ProcessQueue("repair");
            if (missingItem.Entry.Stage != QueueStage.Attention || missingItem.Result.Verified) throw new Exception("丢失文件状态错误。");
            await ProcessQueue("repair", true);
            if (missingItem.Entry.Attempts != 2 || !attempts.SequenceEqual(queue.Take(3).Select(item => item.Entry.Attempts)))
                throw new Exception("失败重试重复处理了成功文件。");
            string previousOutput = queue[1].Result.OutputPath;
            // Redoing one row must leave the others' attempts unchanged and write a new output
            // while the previous file stays.
            await ProcessQueue("repair", false, queue[1]);
            if (queue[1].Entry.Attempts != 2 || queue[0].Entry.Attempts != 1 || queue[2].Entry.Attempts != 1 || queue[1].Result.OutputPath == previousOutput || !File.Exists(previousOutput))
                throw new Exception("单项重做覆盖了既有结果或处理了其他文件。");
            queue.Remove(missingItem);
            SaveQueue();
            UpdateControls(); UpdateLayout();
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            Capture((FrameworkElement)Content, Path.Combine(directory, "界面预览.png"));
            var preview = new PreviewWindow(queue[0].Result, tools) { Owner = this }; preview.Show(); preview.UpdateLayout();
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            await preview.Ready;
            if (!preview.DiagnosisText.Text.Contains(queue[0].Result.Diagnosis.Findings[0].Title) || preview.StrategyText.Text != queue[0].Result.Diagnosis.RecommendedStrategy)
                throw new Exception("诊断详情与核心结果不一致。");
            await System.Threading.Tasks.Task.Delay(100);
            Capture((FrameworkElement)preview.Content, Path.Combine(directory, "结果预览.png")); preview.Close();
            string empty = Path.Combine(directory, "空文件_示例.jpg"); File.WriteAllBytes(empty, new byte[0]);
            // Runs the worker directly on a zero-byte file; the result is expected to be
            // inspectable but not previewable and to carry FILE_EMPTY.
            var failure = await WorkerClient.ExecuteAsync(new RepairRequest { InputPath = empty, OutputDirectory = OutputBox.Text, Tools = tools }, storeRoot, progress => { }, path => { }, () => false);
            var failedItem = new QueueItem { InputPath = empty }; failedItem.SetResult(failure);
            if (!failedItem.CanInspect || failedItem.CanPreview) throw new Exception("失败文件诊断入口状态不正确。");
            var details = new PreviewWindow(failure, tools) { Owner = this }; details.Show(); details.UpdateLayout();
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            await details.Ready;
            if (!details.DiagnosisText.Text.Contains("零字节") || !details.OpenButton.IsEnabled) throw new Exception("失败文件诊断详情未显示。");
            if (!details.ErrorText.Text.Contains("FILE_EMPTY")) throw new Exception("失败详情未显示稳定错误编号。");
            Capture((FrameworkElement)details.Content, Path.Combine(directory, "诊断详情.png")); details.Close();
            string full = Path.Combine(directory, "局部对比.png");
            using (var bmp = new System.Drawing.Bitmap(1600, 1000))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp)) { g.Clear(System.Drawing.Color.LightSteelBlue); g.FillRectangle(System.Drawing.Brushes.Coral, 600, 300, 300, 200); }
                bmp.Save(full, System.Drawing.Imaging.ImageFormat.Png);
            }
            // Uses the same image as original and result to check that zoom and scroll offsets
            // stay in step between the two panes, within one pixel.
            var comparison = new PreviewWindow(new RepairResult { InputPath = full, OutputPath = full, MediaType = "image", State = RecoveryState.RecoveredReadable, Verified = true }, tools) { Owner = this };
            comparison.Show(); await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded); await comparison.Ready;
            comparison.ZoomSlider.Value = 150; comparison.UpdateLayout();
            comparison.OriginalScroll.ScrollToHorizontalOffset(800); comparison.OriginalScroll.ScrollToVerticalOffset(400);
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render); comparison.UpdateLayout();
            if (comparison.OriginalScale.ScaleX != comparison.ResultScale.ScaleX || Math.Abs(comparison.OriginalScroll.HorizontalOffset - comparison.ResultScroll.HorizontalOffset) > 1
                || Math.Abs(comparison.OriginalScroll.VerticalOffset - comparison.ResultScroll.VerticalOffset) > 1 || comparison.OriginalScroll.HorizontalOffset < 100)
                throw new Exception("图片缩放或对应像素区域滚动不同步。");
            Capture((FrameworkElement)comparison.Content, Path.Combine(directory, "图片局部对比.png")); comparison.Close();
            string videoSample = Path.Combine(directory, "多位置预览.mp4");
            if ((await System.Threading.Tasks.Task.Run(() => ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-f", "lavfi", "-i",
                "testsrc2=size=160x96:rate=12", "-t", "2", "-c:v", "mpeg4", "-q:v", "3", videoSample }, 20))).ExitCode != 0) throw new Exception("预览视频样本生成失败。");
            var videoView = new PreviewWindow(new RepairResult { InputPath = videoSample, MediaType = "video", State = RecoveryState.Healthy, Verified = true }, tools) { Owner = this };
            videoView.Show(); await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded); await videoView.Ready;
            // Each position from MediaPreview.Positions for a 2-second clip must produce a frame.
            foreach (double position in MediaPreview.Positions(2.0)) { await videoView.PreviewVideoAsync(position); if (videoView.VideoPicture.Source == null) throw new Exception("视频多位置预览未读取到画面。"); }
            if (!videoView.MetaText.Text.Contains("2.00") || !videoView.WarningsText.Text.Contains("未知")) throw new Exception("预览信息或缺损边界不正确。");
            videoView.UpdateLayout(); await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            await System.Threading.Tasks.Task.Delay(100);
            Capture((FrameworkElement)videoView.Content, Path.Combine(directory, "视频多位置预览.png")); videoView.Close();
            string timedSample = Path.Combine(directory, "带声音时间测试.mp4");
            // Adds a 440 Hz tone to the 2-second clip so there is an audio track to shift.
            if ((await System.Threading.Tasks.Task.Run(() => ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-i", videoSample, "-f", "lavfi", "-i",
                "sine=frequency=440:sample_rate=44100", "-t", "2", "-c:v", "copy", "-c:a", "aac", timedSample }, 20))).ExitCode != 0) throw new Exception("时间测试视频生成失败。");
            AddFiles(new[] { timedSample }); QueueItem timedItem = queue.Last(); timedItem.Entry.AudioOffsetSeconds = 0.5;
            var timing = new VideoOptionsWindow(timedItem.Entry) { Owner = this };
            timing.Show(); timing.UpdateLayout(); if (timing.OffsetBox.Text != 0.5.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)) throw new Exception("声音设置显示错误。");
            Capture((FrameworkElement)timing.Content, Path.Combine(directory, "声音时间设置.png")); timing.Close();
            bool recovered;
            if (!SaveQueue() || QueuePersistence.Load(Path.Combine(storeRoot, "queue.json"), out recovered).Items.Last().AudioOffsetSeconds != 0.5)
                throw new Exception("声音设置保存失败。");
            await ProcessQueue("repair", false, timedItem);
            // The start gap between audio and video must grow by the configured 0.5 s, within 0.05
            // s.
            if (!timedItem.Result.Verified || !timedItem.Result.Timing.Applied || Math.Abs(timedItem.Result.Timing.AfterStartDifferenceSeconds.Value - timedItem.Result.Timing.BeforeStartDifferenceSeconds.Value - 0.5) > 0.05)
                throw new Exception("界面声音时间调整失败。");
            RecoveryReports.Save(Path.Combine(directory, "时间调整报告.json"), new[] { timedItem.Result });
            queue.Remove(timedItem); SaveQueue(); UpdateControls();
            string mjpegSample = Path.Combine(directory, "MJPEG正常.mov"), mjpegBroken = Path.Combine(directory, "MJPEG丢索引.mov");
            if ((await System.Threading.Tasks.Task.Run(() => ProcessRunner.Run(tools.FfmpegPath, new[] { "-v", "error", "-i", videoSample, "-an",
                "-c:v", "mjpeg", "-q:v", "4", mjpegSample }, 20))).ExitCode != 0) throw new Exception("MJPEG生成失败。");
            byte[] media = File.ReadAllBytes(mjpegSample);
            using (var output = new MemoryStream())
            {
                int offset = 0;
                // Walks top-level MP4 boxes, each starting with a big-endian 32-bit size and a
                // 4-character type, and copies every box except moov. The result has media data
                // but no index.
                while (offset + 8 <= media.Length)
                {
                    int size = media[offset] << 24 | media[offset + 1] << 16 | media[offset + 2] << 8 | media[offset + 3];
                    if (size < 8 || offset + size > media.Length) throw new Exception("生成媒体块无效。");
                    if (Encoding.ASCII.GetString(media, offset + 4, 4) != "moov") output.Write(media, offset, size);
                    offset += size;
                }
                File.WriteAllBytes(mjpegBroken, output.ToArray());
            }
            AddFiles(new[] { mjpegBroken });
            // Salvage at 12 fps of a 2-second clip generated at 12 fps should give one segment of
            // 24 frames.
            QueueItem segmentItem = queue.Last(); segmentItem.Entry.SalvageWithoutReference = true; segmentItem.Entry.NoReferenceFrameRate = 12;
            await ProcessQueue("repair", false, segmentItem);
            if (!segmentItem.Result.Verified || segmentItem.Result.Segments.Count != 1 || segmentItem.Result.Segments[0].Frames != 24)
                throw new Exception("界面无参考片段抢救失败。");
            var segmentView = new PreviewWindow(segmentItem.Result, tools) { Owner = this }; segmentView.Show();
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded); await segmentView.Ready;
            if (!segmentView.WarningsText.Text.Contains("原文件字节") || !segmentView.WarningsText.Text.Contains("原始时间未知"))
                throw new Exception("片段范围说明缺失。");
            await segmentView.PreviewVideoAsync(0);
            if (segmentView.VideoPicture.Source == null) throw new Exception("恢复片段首帧未显示。");
            segmentView.UpdateLayout(); await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            await System.Threading.Tasks.Task.Delay(100);
            Capture((FrameworkElement)segmentView.Content, Path.Combine(directory, "片段抢救.png")); segmentView.Close();
            RecoveryReports.Save(Path.Combine(directory, "片段抢救报告.json"), new[] { segmentItem.Result });
            queue.Remove(segmentItem); SaveQueue(); UpdateControls();
            string bmpPath = Path.Combine(directory, "BMP正常.bmp"), brokenBmp = Path.Combine(directory, "BMP坏头.bmp"),
                brokenTiff = Path.Combine(directory, "TIFF坏目录.tif"), brokenWebp = Path.Combine(directory, "WebP坏长度.webp");
            using (var picture = new System.Drawing.Bitmap(healthy)) { picture.Save(bmpPath, System.Drawing.Imaging.ImageFormat.Bmp); picture.Save(brokenTiff, System.Drawing.Imaging.ImageFormat.Tiff); }
            // Zeroing the first signature byte and the four file-size bytes at offset 2 damages
            // the BMP header.
            byte[] bmpBytes = File.ReadAllBytes(bmpPath); bmpBytes[0] = 0; Array.Clear(bmpBytes, 2, 4); File.WriteAllBytes(brokenBmp, bmpBytes);
            // Reads the first directory offset at byte 4 and its entry count, then points the
            // next-directory link, which follows count × 12 bytes of entries, past the end of the
            // file. With 10 entries it is written at ifd + 122.
            byte[] tiffBytes = File.ReadAllBytes(brokenTiff); int ifd = BitConverter.ToInt32(tiffBytes, 4);
            ushort count = BitConverter.ToUInt16(tiffBytes, ifd); BitConverter.GetBytes(unchecked((uint)(tiffBytes.Length + 100))).CopyTo(tiffBytes, ifd + 2 + (count * 12));
            File.WriteAllBytes(brokenTiff, tiffBytes);
            byte[] webp = Convert.FromBase64String("UklGRiYAAABXRUJQVlA4TBoAAAAvA8AAEBcwUAKBJIn9UR/k+Q+DCydVjeh/OA==");
            // Zeroes the four bytes at offset 4, which in a RIFF-based WebP file hold the chunk
            // size.
            Array.Clear(webp, 4, 4); File.WriteAllBytes(brokenWebp, webp);
            // Rows after the first three are the three damaged images just added.
            AddFiles(new[] { brokenBmp, brokenTiff, brokenWebp }); QueueItem[] additionalItems = queue.Skip(3).ToArray();
            await ProcessQueue("repair");
            foreach (QueueItem expanded in additionalItems)
            {
                if (!expanded.Result.Verified || expanded.Result.OutputPath.Length == 0) throw new Exception("扩展图片输出验证失败。");
                var expandedView = new PreviewWindow(expanded.Result, tools) { Owner = this }; expandedView.Show();
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded); await expandedView.Ready;
                if (expandedView.Picture.Source == null) throw new Exception("扩展图片恢复预览未显示。");
                expandedView.UpdateLayout(); await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                await System.Threading.Tasks.Task.Delay(100);
                Capture((FrameworkElement)expandedView.Content, Path.Combine(directory, expanded.TypeName + "扩展预览.png"));
                expandedView.Close();
            }
            RecoveryReports.Save(Path.Combine(directory, "扩展图片报告.json"), additionalItems.Select(item => item.Result));
            foreach (QueueItem expanded in additionalItems) queue.Remove(expanded);
            SaveQueue(); UpdateControls();
            string missingTable = Path.Combine(directory, "JPEG缺表.jpg");
            using (var output = new MemoryStream())
            {
                // Copies JPEG segments after the start marker, leaving out every 0xDB
                // (quantization table) segment, until the 0xDA start-of-scan, after which the rest
                // is copied unchanged. Each length counts its own two bytes, so two more cover the
                // marker.
                output.Write(jpeg, 0, 2); int offset = 2;
                while (offset + 4 <= jpeg.Length)
                {
                    int marker = jpeg[offset + 1], length = (jpeg[offset + 2] << 8) | jpeg[offset + 3];
                    if (marker == 0xda) { output.Write(jpeg, offset, jpeg.Length - offset); break; }
                    if (marker != 0xdb) output.Write(jpeg, offset, length + 2); offset += length + 2;
                }
                File.WriteAllBytes(missingTable, output.ToArray());
            }
            AddFiles(new[] { missingTable });
            QueueItem referenceItem = queue.Last(); referenceItem.SetReference(healthy);
            await ProcessQueue("repair", false, referenceItem);
            // The repair must report the method that borrows tables from the reference.
            if (!referenceItem.Result.Verified || referenceItem.Result.Method != "JPEG reference tables") throw new Exception("界面JPEG编码表参考恢复失败。");
            RecoveryReports.Save(Path.Combine(directory, "JPEG参考报告.json"), new[] { referenceItem.Result });
            queue.Remove(referenceItem); SaveQueue(); UpdateControls();
            var reportWindow = new ReportWindow(queue.Select(item => item.Result).Concat(new[] { failure }).ToArray(), null) { Owner = this };
            reportWindow.Show(); reportWindow.UpdateLayout();
            if (!reportWindow.ScopeText.Text.Contains("不含文件路径") || !reportWindow.ReviewText.Text.Contains("FILE_EMPTY")) throw new Exception("报告范围或错误编号未显示。");
            string anonymous = Path.Combine(directory, "匿名诊断报告.json");
            reportWindow.SaveTo(anonymous); string report = File.ReadAllText(anonymous); RecoveryReport loaded = Json.Deserialize<RecoveryReport>(report);
            // Three verified items plus the failure make four, and the saved report must contain
            // neither the directory nor a sample file name.
            if (!reportWindow.Saved || loaded.Items.Count != 4 || !loaded.Items.Take(3).All(item => item.Verified) || loaded.Items[3].ErrorCode != "FILE_EMPTY" || report.Contains(directory) || report.Contains("旅行照片_示例"))
                throw new Exception("报告状态、编号或隐私验证失败。");
            Capture((FrameworkElement)reportWindow.Content, Path.Combine(directory, "报告导出范围.png")); reportWindow.Close();
            // The cancel predicate is always true and the marker is written as soon as its path is
            // known, so the result must be Cancelled.
            var cancelled = await WorkerClient.ExecuteAsync(new RepairRequest { InputPath = healthy, OutputDirectory = OutputBox.Text, Tools = tools },
                storeRoot, progress => { }, path => File.WriteAllText(path, "cancel"), () => true);
            if (cancelled.State != RecoveryState.Cancelled) throw new Exception("GUI 工作进程取消验证失败。");
            File.WriteAllText(Path.Combine(directory, "ui-smoke.json"), Json.Serialize(new { Ready = true, Tasks = queue.Count, Healthy = queue.Count(i => i.Result.Verified), VisibleTicks = ticks,
                TaskList = true, Preview = true, Diagnostics = true,
                ReferenceFile = true, Cancellation = true, Repair = true, Report = true, Queue = true, Filters = true, Retry = true, SingleRedo = true, Comparison = true, Timing = true, Segments = true,
                Images = queue.Select(item => item.Result).ToArray() }));
        }

        /// <summary>
        /// Renders the element at 96 DPI into a bitmap of its current layout size and saves it as
        /// PNG, replacing any existing file; layout must be up to date first.
        /// </summary>
        internal static void Capture(FrameworkElement element, string file)
        {
            var target = new System.Windows.Media.Imaging.RenderTargetBitmap((int)element.ActualWidth, (int)element.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            target.Render(element);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
            using (var output = File.Create(file)) encoder.Save(output);
        }

        /// <summary>
        /// Checks that a profile written by an earlier build loads unchanged: settings, queue
        /// entries field by field, history count, samples and original files. Concurrency must
        /// default to index 0, and nothing is processed. Expects the window to have been built with
        /// that profile, so the constructor already loaded it.
        /// </summary>
        internal async System.Threading.Tasks.Task RunUpgradeSmokeAsync(string evidence)
        {
            Directory.CreateDirectory(evidence);
            var before = Json.Deserialize<Preferences>(File.ReadAllText(Path.Combine(storeRoot, "settings.json")));
            bool recovered;
            QueueSnapshot queueBefore = QueuePersistence.Load(Path.Combine(storeRoot, "queue.json"), out recovered);
            // This local array shadows the history field; the field is reached through
            // this.history in the comparison.
            HistoryRecord[] history = Json.Deserialize<HistoryRecord[]>(File.ReadAllText(Path.Combine(storeRoot, "history.json")));
            var samples = new SampleLibraryStore(Path.Combine(storeRoot, "samples")).Load();
            if (recovered || !queueWritable || queue.Count == 0 || queue.Count != queueBefore.Items.Count || history.Length == 0 || history.Length != this.history.Count || samples.Cases.Count == 0)
                throw new InvalidOperationException("旧版队列、历史或样本库未恢复。");
            if (OutputBox.Text != before.OutputDirectory || OutputBox.Text != queueBefore.OutputDirectory || ConcurrencyBox.SelectedIndex != 0)
                throw new InvalidOperationException("旧版输出设置或缺省并发设置未恢复。");
            for (int i = 0; i < queue.Count; i++)
            {
                var current = queue[i].Entry;
                var restored = queueBefore.Items[i];
                if (current.InputPath != restored.InputPath || current.ReferencePath != restored.ReferencePath || current.Mode != restored.Mode
                    || current.ForceRepair != restored.ForceRepair || current.Attempts != restored.Attempts || current.Stage != restored.Stage
                    || current.Result?.OutputPath != restored.Result?.OutputPath)
                    throw new InvalidOperationException("旧版队列项目内容发生变化。");
            }
            if (queue.Any(item => !File.Exists(item.InputPath)) || samples.Cases.Any(item => !File.Exists(item.InputPath)))
                throw new InvalidOperationException("旧版原文件已丢失。");
            UpdateLayout();
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            Capture((FrameworkElement)Content, Path.Combine(evidence, "upgraded-queue.png"));
            AtomicJson.Save(Path.Combine(evidence, "upgrade-profile.json"), new {
                SettingsRestored = true,
                HistoryRestored = true,
                QueueRestored = true,
                Restored = queue.Count,
                OutputRestored = true,
                DefaultConcurrencyRestored = true,
                Samples = samples.Cases.Count,
                NoProcessing = true });
        }

        /// <summary>
        /// Filter 1 shows unfinished rows, 2 completed rows and 3 rows needing attention; any other
        /// index shows all. Paused rows appear under both 1 and 3, and a Partial result shows under
        /// 3 whatever its stage.
        /// </summary>
        private bool MatchesFilter(object value)
        {
            QueueStage stage = ((QueueItem)value).Entry.Stage;
            switch (FilterBox.SelectedIndex)
            {
                case 1: return stage == QueueStage.Pending || stage == QueueStage.Running || stage == QueueStage.Diagnosed || stage == QueueStage.Paused;
                case 2: return stage == QueueStage.Completed;
                case 3: return stage == QueueStage.Attention || stage == QueueStage.Paused || ((QueueItem)value).Result?.State == RecoveryState.Partial;
                default: return true;
            }
        }
    }
}
