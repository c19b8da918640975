/*
 * Shows a review of an array of repair results and offers two exports. The constructor pairs each
 * report item with the result at the same index and lists its local file name, label, error code,
 * advice, verification state and stage count. The JSON export calls RecoveryReports.Save on the UI
 * thread. The HTML export reads the three checkboxes into HtmlReportOptions and saves on a
 * background task, using a busy flag and disabled controls to block overlapping saves.
 * RunSmokeAsync runs the HTML path twice, checks each output, captures the window as a PNG and
 * writes a JSON marker.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Fixer.Core;
using Microsoft.Win32;

namespace Fixer.Desktop
{
    public partial class ReportWindow : Window
    {
        /// <summary>
        /// Report items are indexed into this array by position, so item 0 is shown with
        /// results[0].
        /// </summary>
        readonly RepairResult[] results;
        readonly ToolSettings tools;
        /// <summary>
        /// Set only after a save call returns without throwing, and never reset to false.
        /// </summary>
        internal bool Saved { get; private set; }
        public ReportWindow(RepairResult[] results, ToolSettings settings = null)
        {
            InitializeComponent();
            this.results = results;
            // A null settings argument falls back to the bundled tools, which are used only by the
            // HTML export.
            tools = settings ?? ToolSettings.Bundled();
            // Called straight after InitializeComponent so the scope text matches the checkbox
            // states before the user changes anything.
            ScopeChanged(null, null);
            Title = "导出诊断与可打印恢复报告";
            RecoveryReport report = RecoveryReports.Create(results);
            // The error code suffix appears only when the code is non-empty, and the verification
            // text depends on item.Verified.
            ReviewText.Text = string.Join("\n\n", report.Items.Select((ReportItem item, int index) =>
                item.Id + " ↔ " + Path.GetFileName(results[index].InputPath) +
                "（此处显示本机文件名；导出范围见上方选项）\n" +
                QueueItem.Label(results[index]) + (item.ErrorCode.Length > 0 ? " · " + item.ErrorCode : "") +
                "\n" + item.Advice + "\n读取验证：" + (item.Verified ? "通过；完整性仍未知" : "未通过") +
                " · 已记录 " + item.Steps.Count + " 个处理阶段"));
            SaveStatus.Text = report.Items.Count + " 项结果 · 匿名报告可用于定位问题";
        }
        internal void SaveTo(string file)
        {
            RecoveryReports.Save(file, results);
            Saved = true;
            SaveStatus.Text = "报告已保存。路径和文件名未导出。";
        }

        HtmlReportOptions Options()
        {
            // An unchecked or indeterminate (null) checkbox counts as false because of the
            // comparison with true.
            return new HtmlReportOptions { IncludeFileNames = NamesBox.IsChecked == true,
                IncludeThumbnails = ThumbnailsBox.IsChecked == true, IncludeClips = ClipsBox.IsChecked == true };
        }
        void ScopeChanged(object sender, RoutedEventArgs e)
        {
            // The null check skips the update until the named controls have been assigned.
            if (NamesBox != null && ScopeText != null) ScopeText.Text = Options().Scope + " JSON始终保持原匿名范围；下方对应关系仅在本机显示。";
        }
        bool busy;
        async System.Threading.Tasks.Task SaveHtmlAsync(string file)
        {
            // A second call made while a save is running returns at once and writes nothing.
            if (busy) return;
            busy = true;
            // Options are captured before the await, so changing a checkbox during the save does
            // not affect this file.
            HtmlReportOptions options = Options();
            HtmlButton.IsEnabled = NamesBox.IsEnabled = ThumbnailsBox.IsEnabled =
                ClipsBox.IsEnabled = false;
            try
            {
                // An exception from the background save reaches the caller through the await,
                // after the finally block has re-enabled the controls.
                await System.Threading.Tasks.Task.Run(() =>
                    HtmlRecoveryReport.Save(file, results, options, tools));
                Saved = true;
                SaveStatus.Text = "可打印HTML已保存。" + options.Scope;
            }
            finally
            {
                busy = false;
                HtmlButton.IsEnabled = NamesBox.IsEnabled = ThumbnailsBox.IsEnabled =
                    ClipsBox.IsEnabled = true;
            }
        }
        async void HtmlClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog {
                Title = "保存所选范围的可打印恢复报告",
                FileName = "Fixer_恢复报告_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".html",
                Filter = "可打印报告 HTML|*.html" };
            if (dialog.ShowDialog(this) != true) return;
            // Only these four exception types become a status message. Any other exception escapes
            // the async void handler.
            try { await SaveHtmlAsync(dialog.FileName); }
            catch (Exception ex) when (ex is IOException ||
                ex is UnauthorizedAccessException || ex is ArgumentException ||
                ex is InvalidOperationException)
            {
                SaveStatus.Text = "报告未保存，请检查位置、权限或大小限制；已有报告保留。";
            }
        }

        /// <summary>
        /// Needs at least one result, since it reads results[0]. Each failed check throws
        /// InvalidOperationException.
        /// </summary>
        public async System.Threading.Tasks.Task RunSmokeAsync(string evidence)
        {
            Directory.CreateDirectory(evidence);
            await SaveHtmlAsync(Path.Combine(evidence, "anonymous.html"));
            string anonymousText = File.ReadAllText(
                Path.Combine(evidence, "anonymous.html"));
            // The first export must contain neither the first file name nor a PNG data URI.
            if (anonymousText.Contains(Path.GetFileName(results[0].InputPath)) ||
                anonymousText.Contains("data:image/png"))
                throw new InvalidOperationException("默认报告范围失败。");
            ThumbnailsBox.IsChecked = true;
            ClipsBox.IsChecked = true;
            await SaveHtmlAsync(Path.Combine(evidence, "visual.html"));
            string html = File.ReadAllText(Path.Combine(evidence, "visual.html"));
            // With thumbnails and clips checked, the output must embed both PNG and MP4 data URIs,
            // and the scope text must contain the expected marker.
            if (!html.Contains("data:image/png") || !html.Contains("data:video/mp4") ||
                !ScopeText.Text.Contains("私人"))
                throw new InvalidOperationException("媒体选择与报告范围失败。");
            UpdateLayout();
            await System.Threading.Tasks.Task.Delay(80);
            const double dpi = 96;
            // At 96 dpi, one pixel is one device-independent unit, so the bitmap size is the
            // window size truncated to whole pixels.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)ActualWidth, (int)ActualHeight, dpi, dpi,
                System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(this);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using (FileStream stream = File.Create(Path.Combine(evidence, "report-window.png")))
                encoder.Save(stream);
            // Written last, so this file exists only if every earlier check passed.
            AtomicJson.Save(Path.Combine(evidence, "report-ui.json"), new {
                html = true, names = true, thumbnails = true, video = true });
        }
        void SaveClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog {
                Title = "保存匿名诊断报告（不含路径和媒体）",
                FileName = "Fixer_诊断报告_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".json",
                Filter = "诊断报告 JSON|*.json" };
            if (dialog.ShowDialog(this) != true) return;
            // A failure leaves Saved unchanged and keeps the status message from before.
            try { SaveTo(dialog.FileName); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                ex is ArgumentException || ex is InvalidOperationException)
            {
                SaveStatus.Text = "报告未能保存，请检查位置、权限和磁盘空间。已有报告保留。";
            }
        }
    }
}
