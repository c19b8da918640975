/*
 * Keeps an ordered list of copy paths and sends it to the worker through
 * WorkerClient.ExecuteAsync, together with the chosen method, the expected hash and the
 * confirmation, as either copy-compare or copy-recover. The returned CopyRecovery data is then
 * shown in the grid and the status line. busy guards every run, and Controls recomputes which
 * buttons are enabled after each change. Cancelling works through a file: the worker reports a
 * path and Cancel writes to it, whichever comes first. RunSmokeAsync drives the same buttons with
 * generated copies and saves the result, a report and a screenshot as evidence.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fixer.Core;
using Microsoft.Win32;

namespace Fixer.Desktop;

/// <summary>
/// Compares 2 to 8 damaged copies of one file (copy-compare) and, once the user confirms that they
/// come from the same original, merges them into a new verified file (copy-recover). The copies are
/// only read.
/// </summary>
public sealed class CopyRecoveryWindow : Window
{
    /// <summary>
    /// Ordered list of copy paths; entry 0 is sent as InputPath and the whole list as Copies. New
    /// entries are compared by exact string.
    /// </summary>
    private readonly ObservableCollection<String> copies = new();
    private readonly ListBox list = new() { Height = 120 };
    private readonly ComboBox method = new() { Width = 170, Margin = new(0, 0, 8, 0) };
    private readonly TextBox expected = new() { Width = 470, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly CheckBox confirm = new() { Content = "我确认这些副本来自同一原文件（文件名或尺寸相同不能证明同源）", Margin = new(0, 10, 0, 0) };
    private readonly DataGrid rows = new()
    {
        AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, RowHeight = 32,
        Background = System.Windows.Media.Brushes.White, GridLinesVisibility = DataGridGridLinesVisibility.None
    };
    private readonly Button add = new() { Content = "添加副本" }, remove = new() { Content = "移除所选" }, folder = new() { Content = "结果目录" },
        compare = new() { Content = "比较副本" }, recover = new() { Content = "互补恢复" }, cancel = new() { Content = "取消" },
        report = new() { Content = "导出副本报告" };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) };
    private readonly ProgressBar progress = new() { Height = 7, Maximum = 100, Margin = new(0, 12, 0, 12) };
    private readonly ToolSettings tools;
    /// <summary>
    /// destination can change through the folder button and is read at each run; closeAfter records
    /// a close requested while busy.
    /// </summary>
    private readonly String cache; private String destination; private Boolean busy, closeAfter;
    /// <summary>
    /// Read and written from worker callbacks as well as from the UI thread.
    /// </summary>
    private volatile Boolean cancelled; private volatile String cancellation = "";
    /// <summary>
    /// Null until the first run returns; each run replaces it, and the report button stays disabled
    /// while it is null.
    /// </summary>
    public RepairResult? Result { get; private set; }

    public CopyRecoveryWindow(ToolSettings settings, String store, String path, String output)
    {
        tools = settings; cache = store; destination = output;
        // A file chosen in the caller becomes the first copy, which the worker treats as the main file.
        if (File.Exists(path)) copies.Add(Path.GetFullPath(path));
        Style = (Style)FindResource(typeof(Window));
        Title = "Fixer · 副本互补恢复"; Width = 1000; Height = 760; MinWidth = 880; MinHeight = 660;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new(24) }; Content = root;
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "用同一文件的多份损坏副本互补", FontSize = 25, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = "副本需等长、同扩展名（PNG、JPEG、MP4、MOV、MKV、AVI）。比较只统计差异；恢复按PNG块校验或逐字节多数一致合并，严格读取通过后另存。所有副本共有的错误无法互补。",
            Foreground = System.Windows.Media.Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 14) });
        list.ItemsSource = copies; header.Children.Add(list);
        var options = new WrapPanel { Margin = new(0, 10, 0, 0) };
        // Each item's Tag is the method code sent as CopyMethod; index 0 selects auto.
        foreach (var item in new[] { ("自动选择方式", "auto"), ("PNG块校验", "png-crc"), ("逐字节多数一致", "majority") })
            method.Items.Add(new ComboBoxItem { Content = item.Item1, Tag = item.Item2 });
        method.SelectedIndex = 0;
        options.Children.Add(method);
        options.Children.Add(new TextBlock { Text = "原文件SHA-256（未知留空）", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) });
        options.Children.Add(expected);
        header.Children.Add(options); header.Children.Add(confirm); header.Children.Add(progress);
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var footer = new StackPanel();
        var commands = new WrapPanel(); recover.Style = (Style)FindResource("Primary");
        foreach (var button in new[] { add, remove, folder, compare, recover, cancel, report })
        {
            button.Margin = new(0, 12, 8, 0); commands.Children.Add(button);
        }
        footer.Children.Add(commands); footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        root.Children.Add(new Border { Style = (Style)FindResource("Card"), Padding = new(8), Child = rows });
        // The bindings name properties of each item in CopyRecovery.Sources; the hash column takes
        // 4 of 6 star shares, two thirds of the width.
        foreach (var column in new[] { ("来源", "Index"), ("选用字节", "SelectedBytes"), ("SHA-256", "Sha256") })
            rows.Columns.Add(new DataGridTextColumn { Header = column.Item1, Binding = new System.Windows.Data.Binding(column.Item2),
                Width = new(column.Item2 == "Sha256" ? 4 : 1, DataGridLengthUnitType.Star) });
        // New files are appended, so the first copy stays the main file unless it is removed.
        add.Click += (_, _) => { var dialog = new OpenFileDialog { Multiselect = true, Filter = "副本|*.png;*.jpg;*.jpeg;*.mp4;*.mov;*.mkv;*.avi|全部文件|*.*" };
            if (dialog.ShowDialog(this) == true) foreach (var file in dialog.FileNames.Where(file => !copies.Contains(file))) copies.Add(file); Controls(); };
        // Removing entry 0 makes the next copy the main file.
        remove.Click += (_, _) => { if (list.SelectedItem is String file) copies.Remove(file); Controls(); };
        // The new folder applies to the next run; the status line is only rewritten by runs.
        folder.Click += (_, _) => { using var browser = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = destination }; if (browser.ShowDialog() == System.Windows.Forms.DialogResult.OK) destination = browser.SelectedPath; };
        compare.Click += async (_, _) => await RunAsync("copy-compare");
        recover.Click += async (_, _) => await RunAsync("copy-recover");
        confirm.Checked += (_, _) => Controls(); confirm.Unchecked += (_, _) => Controls();
        cancel.Click += (_, _) => Cancel();
        report.Click += (_, _) => { if (Result != null) new ReportWindow(new[] { Result }, tools) { Owner = this }.ShowDialog(); };
        // Closing during a run requests cancellation; RunAsync closes the window when the worker
        // returns.
        Closing += (_, e) => { if (busy) { e.Cancel = true; closeAfter = true; Cancel(); } };
        status.Text = "结果目录：" + destination; Controls();
    }

    /// <summary>
    /// Every state change calls this; it reads busy, cancelled, the copy count, the checkbox and
    /// Result.
    /// </summary>
    private void Controls()
    {
        add.IsEnabled = remove.IsEnabled = folder.IsEnabled = confirm.IsEnabled = !busy;
        // Fewer than two copies disables both compare and recover.
        compare.IsEnabled = !busy && copies.Count >= 2;
        // Recovery is offered only after the user has confirmed the copies share one original.
        recover.IsEnabled = compare.IsEnabled && confirm.IsChecked == true;
        // Disabled once a cancel has been requested, so the button can be used once per run.
        cancel.IsEnabled = busy && !cancelled;
        report.IsEnabled = !busy && Result is not null;
    }

    private void Cancel()
    {
        cancelled = true;
        // Before the worker has reported its path, the path callback writes the file instead.
        if (cancellation.Length > 0) { try { File.WriteAllText(cancellation, "cancel"); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        Controls();
    }

    private async Task RunAsync(String operation)
    {
        // A second click during a run is ignored.
        if (busy) return;
        // cancelled is reset so that a cancel from the last run does not end this one.
        busy = true; cancelled = false; progress.Value = 0; Controls();
        try
        {
            // An unknown original hash is sent as an empty string, and the confirmation is sent
            // for compare too, as whatever the box shows.
            var request = new RepairRequest
            {
                InputPath = copies[0], Copies = copies.ToList(), OutputDirectory = destination, Operation = operation, Tools = tools,
                CopyMethod = (String)((ComboBoxItem)method.SelectedItem).Tag, ExpectedOriginalSha256 = expected.Text.Trim(),
                SameSourceConfirmed = confirm.IsChecked == true
            };
            // Progress updates are marshalled to the UI thread. The path callback stores the
            // cancellation file and writes it at once if cancel was pressed before the path
            // arrived, and the last delegate lets the client read cancelled.
            Result = await WorkerClient.ExecuteAsync(request, cache, update => Dispatcher.Invoke(() =>
            { status.Text = update.Message; progress.Value = update.Percent; }),
                path => { cancellation = path; if (cancelled) File.WriteAllText(path, "cancel"); },
                () => cancelled);
            // rows lists the per-source data the worker returned, replacing the previous run's
            // rows.
            var data = Result.CopyRecovery;
            rows.ItemsSource = data.Sources;
            if (Result.Verified) progress.Value = 100;
            // Comparison figures are appended only when Compared is set, and the saved path only
            // when OutputPath is not empty.
            status.Text = Result.Message + (data.Compared ? "\n方式 " + data.Method + " · " + data.Bytes + " 字节 · 不同位置 " + data.DifferentBytes
                + " · 未决冲突 " + data.ConflictingBytes + " · 原SHA-256一致：" + (data.ExpectedHashMatched ? "是" : "未确认") : "")
                + (Result.Warnings.Count > 0 ? "\n" + String.Join(" ", Result.Warnings) : "")
                + (Result.OutputPath.Length > 0 ? "\n保存到：" + Result.OutputPath : "");
        }
        catch (Exception error) when (error is IOException or ArgumentException or InvalidOperationException or NotSupportedException)
        { status.Text = error.Message; }
        finally { busy = false; cancellation = ""; Controls(); if (closeAfter) Close(); }
    }

    /// <summary>
    /// Makes three JPEG copies of one picture, each with one different damaged byte, and drives
    /// both buttons: the comparison must count three differences and write nothing, recovery must
    /// stay disabled until confirmed, and the confirmed recovery must equal the original byte for
    /// byte while every copy stays unchanged.
    /// </summary>
    public async Task RunSmokeAsync(String evidence)
    {
        // The generated copies are appended after any copy already in the list.
        var directory = Path.Combine(evidence, "copies"); Directory.CreateDirectory(directory);
        var original = Path.Combine(directory, "original.jpg");
        using (var bitmap = new System.Drawing.Bitmap(24, 24))
        {
            for (var y = 0; y < 24; y++)
                for (var x = 0; x < 24; x++) bitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(x * 10, y * 10, 100));
            bitmap.Save(original, System.Drawing.Imaging.ImageFormat.Jpeg);
        }
        var bytes = File.ReadAllBytes(original);
        for (var i = 0; i < 3; i++)
        {
            // Offsets 200, 217 and 234 are each damaged in one copy only, so every byte keeps a
            // two-of-three majority.
            var damaged = (Byte[])bytes.Clone(); damaged[200 + i * 17] ^= 31;
            var path = Path.Combine(directory, "copy-" + i + ".jpg"); File.WriteAllBytes(path, damaged); copies.Add(path);
        }
        // Hashes are taken before either run so that the copies can be checked as unchanged at the
        // end.
        var hashes = copies.Select(path => FileIntegrity.Hash(path, System.Threading.CancellationToken.None).Sha256).ToArray();
        var expectedHash = FileIntegrity.Hash(original, System.Threading.CancellationToken.None).Sha256;
        // Giving the original's hash lets recovery report ExpectedHashMatched.
        expected.Text = expectedHash; Controls();
        // RaiseEvent runs the async click handler only up to its first await, so the loop below
        // polls busy until the finally block of RunAsync clears it.
        compare.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        while (busy) await Task.Delay(25);
        // The comparison must find the three damaged bytes, verify and save nothing, and leave
        // recover disabled because the box is unchecked.
        if (Result?.CopyRecovery.Compared != true || Result.CopyRecovery.DifferentBytes != 3 || Result.Verified || Result.OutputPath.Length > 0 || recover.IsEnabled)
            throw new InvalidOperationException("副本比较失败或未确认时允许恢复。");
        // Checking fires Checked, whose handler calls Controls and enables recover.
        confirm.IsChecked = true;
        recover.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        while (busy) await Task.Delay(25);
        // At offset 217, for example, copies 0 and 2 hold the original byte and copy 1 the flipped
        // one, so a byte-majority merge restores it; the output must hash the same as the
        // original.
        if (Result?.Verified != true || !Result.CopyRecovery.ExpectedHashMatched || FileIntegrity.Hash(Result.OutputPath, System.Threading.CancellationToken.None).Sha256 != expectedHash)
            throw new InvalidOperationException("副本互补恢复失败。");
        if (!copies.Select(path => FileIntegrity.Hash(path, System.Threading.CancellationToken.None).Sha256).SequenceEqual(hashes)) throw new InvalidOperationException("副本发生变化。");
        // The result, its HTML report and a screenshot are saved under evidence.
        AtomicJson.Save(Path.Combine(evidence, "copy.json"), Result);
        File.WriteAllText(Path.Combine(evidence, "copy.html"), HtmlRecoveryReport.Render(new[] { Result }));
        // Layout is updated before the capture so that it shows the final status text.
        UpdateLayout(); await Task.Delay(80);
        MainWindow.Capture(this, Path.Combine(evidence, "copy-ui.png"));
    }
}
