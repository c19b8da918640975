/*
 * Runs one region-recovery operation, "jpeg-regions" by default or "heic-grid", through
 * WorkerClient for a chosen input and shows the result. The recovered image sits over a
 * checkerboard, the regions are listed in a grid, and rectangles on an overlay mark unverified
 * regions and the selected row. The busy, cancelled and cancellation fields connect the UI with
 * the worker callbacks: the worker reports a path, and writing "cancel" to that path requests a
 * stop. Closing during a run is deferred until RunAsync finishes. RunSmokeAsync drives the same
 * flow by clicking the recover button, checks the outcome, then writes evidence files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fixer.Core;
using Microsoft.Win32;

namespace Fixer.Desktop;

public sealed class RegionRecoveryWindow : Window
{
    private readonly TextBox input = new() { IsReadOnly = true, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Image picture = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly Canvas overlay = new() { IsHitTestVisible = false, ClipToBounds = true };
    private readonly CheckBox mark = new() { Content = "标出未恢复区域", IsChecked = true, Margin = new(0, 6, 0, 12) };
    private readonly DataGrid rows = new()
    {
        AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
        EnableRowVirtualization = true, RowHeight = 32, Background = System.Windows.Media.Brushes.White,
        GridLinesVisibility = DataGridGridLinesVisibility.None
    };
    private readonly Button choose = new() { Content = "选择原图" }, folder = new() { Content = "结果目录" },
        recover = new() { Content = "检查并另存区域" }, cancel = new() { Content = "取消" },
        report = new() { Content = "导出区域报告" };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) };
    private readonly ProgressBar progress = new() { Height = 7, Maximum = 100, Margin = new(0, 12, 0, 12) };
    private readonly ToolSettings tools;
    /// <summary>
    /// destination can be changed by the folder button. busy blocks re-entry into RunAsync, and
    /// closeAfter records a close request made while busy.
    /// </summary>
    private readonly String cache, operation; private String destination; private Boolean busy, closeAfter;
    /// <summary>
    /// Both values are read inside callbacks handed to WorkerClient; volatile makes writes from the
    /// UI thread visible to reads on any thread. cancellation is empty until the worker supplies a
    /// path.
    /// </summary>
    private volatile Boolean cancelled; private volatile String cancellation = "";
    public RepairResult? Result { get; private set; }

    public RegionRecoveryWindow(ToolSettings settings, String store, String path, String output,
        String action = "jpeg-regions")
    {
        tools = settings; cache = store; destination = output; operation = action; input.Text = path ?? "";
        // FindResource throws if the application resources lack a Window-typed style, or the
        // "Primary" and "Card" keys used below.
        Style = (Style)FindResource(typeof(Window));
        Title = "Fixer · 图片区域抢救"; Width = 1100; Height = 760; MinWidth = 940; MinHeight = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new(24) }; Content = root;
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "保留可验证的区域，标明缺失的位置", FontSize = 25, FontWeight = System.Windows.FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = (operation == "heic-grid"
            ? "HEIC：8位SDR网格主图，按引用拼接并裁切边缘。"
            : "JPEG：重启边界完整的8位基线图像。")
            + "透明部分为未知内容；红框只用于界面标示。",
            Foreground = System.Windows.Media.Brushes.SlateGray, TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 10, 0, 14) });
        header.Children.Add(input); header.Children.Add(progress); header.Children.Add(mark);
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var footer = new StackPanel();
        var commands = new WrapPanel(); recover.Style = (Style)FindResource("Primary");
        foreach (var button in new[] { choose, folder, recover, cancel, report })
        {
            button.Margin = new(0, 12, 8, 0); commands.Children.Add(button);
        }
        footer.Children.Add(commands); footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        var split = new Grid();
        split.ColumnDefinitions.Add(new() { Width = new(3, GridUnitType.Star) });
        split.ColumnDefinitions.Add(new() { Width = new(2, GridUnitType.Star) });
        // Builds a 20×20 tile with two 10×10 grey squares; tiled in absolute units, it makes
        // transparent (unknown) pixels visible as a checkerboard.
        var paper = new System.Windows.Media.DrawingGroup();
        paper.Children.Add(new System.Windows.Media.GeometryDrawing(System.Windows.Media.Brushes.WhiteSmoke, null,
            new System.Windows.Media.RectangleGeometry(new(0, 0, 20, 20))));
        paper.Children.Add(new System.Windows.Media.GeometryDrawing(System.Windows.Media.Brushes.Gainsboro, null,
            new System.Windows.Media.RectangleGeometry(new(0, 0, 10, 10))));
        paper.Children.Add(new System.Windows.Media.GeometryDrawing(System.Windows.Media.Brushes.Gainsboro, null,
            new System.Windows.Media.RectangleGeometry(new(10, 10, 10, 10))));
        var preview = new Grid { Background = new System.Windows.Media.DrawingBrush(paper)
        {
            TileMode = System.Windows.Media.TileMode.Tile, Viewport = new(0, 0, 20, 20),
            ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
            Stretch = System.Windows.Media.Stretch.None
        } };
        // The overlay is added after the picture so it draws on top; it is not hit-testable, so it
        // never intercepts input.
        preview.Children.Add(picture); preview.Children.Add(overlay);
        split.Children.Add(new Border { Style = (Style)FindResource("Card"), Padding = new(8), Margin = new(0, 0, 12, 0), Child = preview });
        var areas = new Border { Style = (Style)FindResource("Card"), Padding = new(8), Child = rows };
        Grid.SetColumn(areas, 1); split.Children.Add(areas); root.Children.Add(split);
        foreach (var column in new[] { ("区间", "Index"), ("可读", "Verified"), ("X", "X"), ("Y", "Y"), ("宽", "Width"), ("高", "Height") })
            rows.Columns.Add(new DataGridTextColumn { Header = column.Item1, Binding = new System.Windows.Data.Binding(column.Item2), Width = new(1, DataGridLengthUnitType.Star) });
        // Picking a new file clears the previous result, image and rows, so old regions are never
        // drawn over a new input.
        choose.Click += (_, _) => { var dialog = new OpenFileDialog
        { Filter = operation == "heic-grid" ? "HEIC|*.heic;*.heif|全部文件|*.*" : "JPEG|*.jpg;*.jpeg|全部文件|*.*" }; if (dialog.ShowDialog(this) == true) { input.Text = dialog.FileName; Result = null; picture.Source = null; rows.ItemsSource = null; Draw(); Controls(); } };
        folder.Click += (_, _) => { using var browser = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = destination }; if (browser.ShowDialog() == System.Windows.Forms.DialogResult.OK) destination = browser.SelectedPath; };
        recover.Click += async (_, _) => await RunAsync();
        cancel.Click += (_, _) => Cancel();
        report.Click += (_, _) => { if (Result != null) new ReportWindow(new[] { Result }, tools) { Owner = this }.ShowDialog(); };
        // Draw depends on the overlay's actual size, so it is redrawn on resize as well as on
        // toggle or selection changes.
        mark.Checked += (_, _) => Draw(); mark.Unchecked += (_, _) => Draw(); overlay.SizeChanged += (_, _) => Draw();
        rows.SelectionChanged += (_, _) => Draw();
        // While a run is active, closing is vetoed and cancellation is requested; the finally
        // block in RunAsync closes the window once the run ends.
        Closing += (_, e) => { if (busy) { e.Cancel = true; closeAfter = true; Cancel(); } };
        status.Text = "结果目录：" + destination; Controls();
    }

    private void Controls()
    {
        // Recover needs an existing input file. Cancel is disabled once cancellation has been
        // requested, so it fires once per run.
        choose.IsEnabled = folder.IsEnabled = !busy; recover.IsEnabled = !busy && File.Exists(input.Text);
        cancel.IsEnabled = busy && !cancelled;
        report.IsEnabled = !busy && Result is not null;
    }

    private void Cancel()
    {
        cancelled = true;
        // IO or access errors are ignored because the cancelled flag is still polled through the
        // callback passed to WorkerClient.
        if (cancellation.Length > 0) { try { File.WriteAllText(cancellation, "cancel"); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        Controls();
    }

    private void Draw()
    {
        overlay.Children.Clear();
        var data = Result?.Regions;
        if (data == null || data.Width <= 0 || data.Height <= 0) return;
        // Reproduces Uniform fit. For example, an 800×600 overlay and a 4000×2000 image give scale
        // min(0.2, 0.3) = 0.2, so the image is drawn 800×400 with left 0 and top 100; a region at
        // X=1000 lands at 200.
        var scale = Math.Min(overlay.ActualWidth / data.Width, overlay.ActualHeight / data.Height);
        var left = (overlay.ActualWidth - data.Width * scale) / 2;
        var top = (overlay.ActualHeight - data.Height * scale) / 2;
        // && binds tighter than ||: unverified regions are shown only when marking is on, and the
        // selected row is always shown, with a blue stroke if it is verified.
        foreach (var region in data.Areas.Where(region => !region.Verified && mark.IsChecked.GetValueOrDefault() || region == rows.SelectedItem))
        {
            var block = new System.Windows.Shapes.Rectangle
            {
                Width = region.Width * scale, Height = region.Height * scale,
                Stroke = region.Verified ? System.Windows.Media.Brushes.RoyalBlue : System.Windows.Media.Brushes.IndianRed,
                StrokeThickness = 2, Fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(45, 210, 70, 70))
            };
            Canvas.SetLeft(block, left + region.X * scale); Canvas.SetTop(block, top + region.Y * scale);
            overlay.Children.Add(block);
        }
    }

    private async Task RunAsync()
    {
        // busy is set before the first await, so a second click or RunSmokeAsync's polling sees it
        // immediately.
        if (busy) return;
        busy = true; cancelled = false; progress.Value = 0; Controls();
        try
        {
            var request = new RepairRequest { InputPath = input.Text, OutputDirectory = destination, Operation = operation, Tools = tools };
            // Progress updates are marshalled to the UI thread with Dispatcher.Invoke. When the
            // worker reports its cancel-file path, the path is stored, and the file is written at
            // once if cancellation was already requested before the path arrived.
            Result = await WorkerClient.ExecuteAsync(request, cache, update => Dispatcher.Invoke(() =>
            { status.Text = update.Message; progress.Value = update.Percent; }),
                path => { cancellation = path; if (cancelled) File.WriteAllText(path, "cancel"); },
                () => cancelled);
            rows.ItemsSource = Result.Regions.Areas; picture.Source = null;
            if (Result.Verified)
            {
                var image = new System.Windows.Media.Imaging.BitmapImage();
                // OnLoad reads the whole file during EndInit so the output file is not kept open;
                // Freeze makes the bitmap immutable and usable across threads.
                image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(Result.OutputPath); image.EndInit(); image.Freeze();
                picture.Source = image; progress.Value = 100;
            }
            status.Text = Result.Message + "\n已恢复区域像素 " + Result.Regions.RecoveredPixels + " · 未知像素 " + Result.Regions.UnknownPixels
                + "\n" + String.Join(" ", Result.Warnings)
                + (Result.OutputPath.Length > 0 ? "\n保存到：" + Result.OutputPath : "");
            Draw();
        }
        catch (Exception error) when (error is IOException or ArgumentException or InvalidOperationException or NotSupportedException)
        { status.Text = error.Message; }
        finally { busy = false; cancellation = ""; Controls(); if (closeAfter) Close(); }
    }

    public async Task RunSmokeAsync(String evidence)
    {
        // The input is hashed before and after the run to prove the recovery never modified the
        // original.
        var original = FileIntegrity.Hash(input.Text, System.Threading.CancellationToken.None).Sha256;
        // RaiseEvent runs the click handler synchronously up to its first await, so busy is
        // already true when the polling loop starts.
        recover.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        while (busy) await Task.Delay(25);
        // The smoke run requires a verified result that still has unknown pixels, a loaded preview
        // and an enabled report button.
        if (Result?.Verified != true || Result.Regions.UnknownPixels == 0 || picture.Source == null || !report.IsEnabled)
            throw new InvalidOperationException("区域恢复或预览失败。");
        rows.SelectedItem = Result.Regions.Areas.First(region => !region.Verified);
        // UpdateLayout gives the overlay its real size before Draw, and the short delay lets
        // rendering settle.
        UpdateLayout(); Draw(); await Task.Delay(80);
        if (overlay.Children.Count == 0) throw new InvalidOperationException("未知区域标注未显示。");
        if (original != FileIntegrity.Hash(input.Text, System.Threading.CancellationToken.None).Sha256) throw new InvalidOperationException("原件发生变化。");
        AtomicJson.Save(Path.Combine(evidence, "regions.json"), Result);
        File.WriteAllText(Path.Combine(evidence, "regions.html"), HtmlRecoveryReport.Render(new[] { Result }));
        // Captures the whole window at 96 DPI; ActualWidth and ActualHeight are truncated to whole
        // pixels.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((Int32)ActualWidth, (Int32)ActualHeight, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var output = File.Create(Path.Combine(evidence, "regions-ui.png")); encoder.Save(output);
    }
}
