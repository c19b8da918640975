/*
 * Lets the user pick a DNG and a result folder, sends a "dng-rebuild" request through
 * WorkerClient.ExecuteAsync, and shows the returned inspection image and sample figures. RunAsync
 * is the only path a run takes. It sets busy and refreshes the buttons through Controls, then
 * awaits the worker while progress updates are passed to the UI thread through the Dispatcher, and
 * finally fills picture, details and status. Cancellation reaches the worker in two ways: a polled
 * flag, and a file whose path the worker reports and into which "cancel" is written. Closing
 * during a run waits for RunAsync's finally block, and RunSmokeAsync drives the same click path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fixer.Core;
using Microsoft.Win32;

namespace Fixer.Desktop;

/// <summary>
/// Sends one DNG to the worker's dng-rebuild operation and shows the sensor inspection image with
/// the sample check it reports. The original is only read.
/// </summary>
public sealed class DngRecoveryWindow : Window
{
    /// <summary>
    /// Changed only by the constructor and the file dialog; Controls enables rebuild only while
    /// this text names an existing file.
    /// </summary>
    private readonly TextBox input = new() { IsReadOnly = true, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Image picture = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly TextBlock details = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button choose = new() { Content = "选择DNG" }, folder = new() { Content = "结果目录" },
        rebuild = new() { Content = "重建并核对采样" }, cancel = new() { Content = "取消" },
        report = new() { Content = "导出重建报告" };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) };
    private readonly ProgressBar progress = new() { Height = 7, Maximum = 100, Margin = new(0, 12, 0, 12) };
    private readonly ToolSettings tools;
    /// <summary>
    /// busy is true from the start of RunAsync until its finally block; closeAfter records a close
    /// that was refused during a run so it can happen afterwards.
    /// </summary>
    private readonly String cache; private String destination; private Boolean busy, closeAfter;
    /// <summary>
    /// Read and written from worker callbacks as well as from the UI thread.
    /// </summary>
    private volatile Boolean cancelled; private volatile String cancellation = "";
    /// <summary>
    /// Set by each completed run and reset to null when a new source is chosen; the report button
    /// is enabled only while it is non-null.
    /// </summary>
    public RepairResult? Result { get; private set; }

    /// <summary>
    /// A null path becomes an empty text, so rebuild stays disabled until a file is chosen.
    /// FindResource throws if the application lacks the Window style or the "Primary" and "Card"
    /// keys.
    /// </summary>
    public DngRecoveryWindow(ToolSettings settings, String store, String path, String output)
    {
        tools = settings; cache = store; destination = output; input.Text = path ?? "";
        Style = (Style)FindResource(typeof(Window));
        Title = "Fixer · DNG传感器重建"; Width = 1050; Height = 720; MinWidth = 900; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new(24) }; Content = root;
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "重建未压缩DNG，逐采样核对", FontSize = 25, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = "保留原采样与校准参数，另存新DNG和灰度检查图；检查图未去马赛克，不是最终色彩照片。",
            Foreground = System.Windows.Media.Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 14) });
        header.Children.Add(input); header.Children.Add(progress);
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var footer = new StackPanel();
        var commands = new WrapPanel(); rebuild.Style = (Style)FindResource("Primary");
        foreach (var button in new[] { choose, folder, rebuild, cancel, report })
        {
            button.Margin = new(0, 12, 8, 0); commands.Children.Add(button);
        }
        footer.Children.Add(commands); footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        var split = new Grid();
        // Star widths 3 and 2 give the image three fifths of the free width, e.g. of 1000 px about
        // 600 for the image and 400 for the facts.
        split.ColumnDefinitions.Add(new() { Width = new(3, GridUnitType.Star) });
        split.ColumnDefinitions.Add(new() { Width = new(2, GridUnitType.Star) });
        split.Children.Add(new Border { Style = (Style)FindResource("Card"), Padding = new(8), Margin = new(0, 0, 12, 0), Child = picture });
        var facts = new Border { Style = (Style)FindResource("Card"), Padding = new(12), Child = new ScrollViewer { Content = details } };
        Grid.SetColumn(facts, 1); split.Children.Add(facts); root.Children.Add(split);
        // A newly chosen source invalidates the previous result and its preview.
        choose.Click += (_, _) => { var dialog = new OpenFileDialog { Filter = "DNG|*.dng|全部文件|*.*" };
            if (dialog.ShowDialog(this) == true) { input.Text = dialog.FileName; Result = null; picture.Source = null; details.Text = ""; Controls(); } };
        // The chosen folder is used by the next run's request; a cancelled dialog keeps the
        // previous folder.
        folder.Click += (_, _) => { using var browser = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = destination }; if (browser.ShowDialog() == System.Windows.Forms.DialogResult.OK) destination = browser.SelectedPath; };
        rebuild.Click += async (_, _) => await RunAsync();
        cancel.Click += (_, _) => Cancel();
        report.Click += (_, _) => { if (Result != null) new ReportWindow(new[] { Result }, tools) { Owner = this }.ShowDialog(); };
        // Closing during a run requests cancellation; RunAsync closes the window when the worker
        // returns.
        Closing += (_, e) => { if (busy) { e.Cancel = true; closeAfter = true; Cancel(); } };
        // Controls runs last so the rebuild button already reflects whether the initial path
        // exists.
        status.Text = "结果目录：" + destination; Controls();
    }

    /// <summary>
    /// Every enabled state is derived from busy, cancelled, the input file and Result, so this runs
    /// after any of them changes.
    /// </summary>
    private void Controls()
    {
        choose.IsEnabled = folder.IsEnabled = !busy; rebuild.IsEnabled = !busy && File.Exists(input.Text);
        // Cancel is disabled once pressed, so only one cancel request is made per run.
        cancel.IsEnabled = busy && !cancelled;
        report.IsEnabled = !busy && Result is not null;
    }

    private void Cancel()
    {
        // The flag is set before the file is written so that a path callback arriving afterwards
        // still sees it. IO and access errors are ignored because the worker also polls this flag.
        cancelled = true;
        // Before the worker has reported its path, the path callback writes the file instead.
        if (cancellation.Length > 0) { try { File.WriteAllText(cancellation, "cancel"); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        Controls();
    }

    private async Task RunAsync()
    {
        // Ignores a second click while a run is active.
        if (busy) return;
        // Clearing cancelled here keeps a cancel from the previous run from stopping this one.
        busy = true; cancelled = false; progress.Value = 0; Controls();
        try
        {
            var request = new RepairRequest { InputPath = input.Text, OutputDirectory = destination, Operation = "dng-rebuild", Tools = tools };
            // The progress callback comes from the worker side and so uses Dispatcher.Invoke; the
            // path callback stores the cancel file and writes it at once if cancel was already
            // pressed; the last delegate is the polled flag.
            Result = await WorkerClient.ExecuteAsync(request, cache, update => Dispatcher.Invoke(() =>
            { status.Text = update.Message; progress.Value = update.Percent; }),
                path => { cancellation = path; if (cancelled) File.WriteAllText(path, "cancel"); },
                () => cancelled);
            // Cleared first so an unverified result never leaves the previous image on screen.
            picture.Source = null;
            // Only a verified rebuild has an inspection image; OnLoad releases the file at once.
            if (Result.Verified && File.Exists(Result.PreviewPath))
            {
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(Result.PreviewPath); image.EndInit(); image.Freeze();
                picture.Source = image; progress.Value = 100;
            }
            // Warnings follow the figures after an empty line; with no warnings the text ends
            // there.
            var dng = Result.Dng;
            details.Text = "源位深 " + dng.SourceBitDepth + " 位 · 存储 " + dng.StoredBitDepth + " 位\n采样数 " + dng.Samples
                + " · 白电平 " + dng.WhiteLevel + "\n独立解码逐采样核对：" + (dng.IndependentSamplesMatched ? "通过" : "未通过")
                + "\n采样SHA-256：" + dng.SampleSha256 + "\n保留校准标签 " + dng.PreservedTags.Count + " 个\n\n" + String.Join("\n", Result.Warnings);
            // An empty OutputPath means nothing was saved, so no save line is shown.
            status.Text = Result.Message + (Result.OutputPath.Length > 0 ? "\n保存到：" + Result.OutputPath : "");
        }
        catch (Exception error) when (error is IOException or ArgumentException or InvalidOperationException or NotSupportedException)
        { status.Text = error.Message; }
        finally { busy = false; cancellation = ""; Controls(); if (closeAfter) Close(); }
    }

    /// <summary>
    /// Drives the real Click path on the given damaged DNG. The rebuild must be verified with every
    /// sample matched, both files on disk and the original unchanged; JSON, HTML and a screenshot
    /// go to the evidence folder.
    /// </summary>
    public async Task RunSmokeAsync(String evidence)
    {
        // Hashed before the click so the comparison after the run shows the source was not
        // changed.
        var original = FileIntegrity.Hash(input.Text, System.Threading.CancellationToken.None).Sha256;
        // RaiseEvent reaches the same Click handler a user click would, so RunAsync runs
        // unchanged.
        rebuild.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        while (busy) await Task.Delay(25);
        if (Result?.Verified != true || !Result.Dng.IndependentSamplesMatched || !File.Exists(Result.OutputPath) || !File.Exists(Result.PreviewPath)
            || picture.Source == null || !report.IsEnabled)
            throw new InvalidOperationException("DNG重建或检查图显示失败。");
        if (original != FileIntegrity.Hash(input.Text, System.Threading.CancellationToken.None).Sha256) throw new InvalidOperationException("原件发生变化。");
        AtomicJson.Save(Path.Combine(evidence, "dng.json"), Result);
        File.WriteAllText(Path.Combine(evidence, "dng.html"), HtmlRecoveryReport.Render(new[] { Result }));
        // Layout is updated and a short delay allowed so the screenshot shows the final texts and
        // image.
        UpdateLayout(); await Task.Delay(80);
        MainWindow.Capture(this, Path.Combine(evidence, "dng-ui.png"));
    }
}
