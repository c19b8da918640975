/*
 * Edits the file paths of three external video tools in a modal dialog. It also provides display
 * wrappers for sample cases and past sample runs. The constructor copies the incoming settings
 * into the text boxes, and each browse handler overwrites one box with a picked .exe. SaveClick
 * checks the paths, builds a fresh ToolSettings and closes the dialog with a true DialogResult.
 * SampleRow and SampleHistoryChoice turn stored codes and timestamps into labels for the validate
 * tab.
 */
using System;
using System.IO;
using System.Windows;
using Fixer.Core;
using Microsoft.Win32;

namespace Fixer.Desktop
{
    // 设置 / Settings dialog: where the bundled video tools live. Paths are validated before they are
    // accepted.
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Stays null unless Save passes validation, so callers should read it only after
        /// ShowDialog returns true; the settings passed to the constructor are not changed.
        /// </summary>
        public ToolSettings Tools { get; private set; }

        public SettingsWindow(ToolSettings tools)
        {
            InitializeComponent();
            FfmpegBox.Text = tools.FfmpegPath;
            FfprobeBox.Text = tools.FfprobePath;
            UntruncBox.Text = tools.UntruncPath;
        }

        private void Browse(System.Windows.Controls.TextBox box)
        {
            var dialog = new OpenFileDialog { Filter = "程序文件|*.exe", Title = "选择本地视频工具" };
            // ShowDialog returns bool?, so comparing with true treats a closed or cancelled picker
            // as leaving the box unchanged.
            if (dialog.ShowDialog(this) == true) box.Text = dialog.FileName;
        }

        private void BrowseFfmpeg(object sender, RoutedEventArgs e) => Browse(FfmpegBox);
        private void BrowseFfprobe(object sender, RoutedEventArgs e) => Browse(FfprobeBox);
        private void BrowseUntrunc(object sender, RoutedEventArgs e) => Browse(UntruncBox);

        private void CancelClick(object sender, RoutedEventArgs e) { DialogResult = false; }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            // Untrunc is optional (an empty path turns reference recovery off), but ffmpeg and ffprobe
            // are required.
            if (!File.Exists(FfmpegBox.Text) || !File.Exists(FfprobeBox.Text))
            {
                // A failed check leaves DialogResult unset, so the dialog stays open with the hint
                // shown.
                Hint.Text = "请为 FFmpeg 和 ffprobe 选择存在的程序文件。";
                return;
            }
            if (!string.IsNullOrWhiteSpace(UntruncBox.Text) && !File.Exists(UntruncBox.Text))
            {
                Hint.Text = "参考恢复程序路径不存在；可留空以暂时关闭参考恢复。";
                return;
            }
            // Normalize only once every path has been validated.
            Tools = new ToolSettings
            {
                FfmpegPath = Path.GetFullPath(FfmpegBox.Text),
                FfprobePath = Path.GetFullPath(FfprobeBox.Text),
                UntruncPath = string.IsNullOrWhiteSpace(UntruncBox.Text) ? "" : Path.GetFullPath(UntruncBox.Text)
            };
            // Setting DialogResult on a modal window also closes it.
            DialogResult = true;
        }
    }

    // Rows and past-run pickers for the 样本 (validate) tab.
    public sealed class SampleRow
    {
        public SampleCase Item { get; set; }

        public string FileLabel => Path.GetFileName(Item.InputPath);

        /// <summary>
        /// Any origin other than the two known codes, including null, falls through to the
        /// unconfirmed label.
        /// </summary>
        public string OriginLabel =>
            Item.Origin == "real" ? "真实损坏" :
            Item.Origin == "synthetic" ? "人为构造" :
            "尚未确认";

        public string ScenarioLabel =>
            Item.Scenario == "copy" ? "拷贝后" :
            Item.Scenario == "download" ? "下载后" :
            Item.Scenario == "capture" ? "拍摄中" :
            "未知场景";

        /// <summary>
        /// Any non-empty array of expected states counts as having expectations, while an empty
        /// array means observe only.
        /// </summary>
        public string ExpectationLabel => Item.ExpectedStates.Length != 0 ? "已设预期" : "仅观察";

        public string ResultLabel { get; set; }

        public string Change { get; set; }
    }

    public sealed class SampleHistoryChoice
    {
        public SampleRun Run { get; set; }

        /// <summary>
        /// The label drops the year, so runs started at the same month, day and time in different
        /// years look the same.
        /// </summary>
        public string Label =>
            DateTime.Parse(Run.StartedUtc).ToLocalTime().ToString("MM-dd HH:mm:ss")
            + "  ·  " + Run.Cases.Count + " 个案例"
            + (Run.Cancelled ? " · 已取消" : "");
    }
}
