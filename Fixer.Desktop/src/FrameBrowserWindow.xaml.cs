/*
 * A WPF window, built wholly in code, that loads a chosen image file's frames or TIFF pages into a
 * grid and previews the selected one. Every action goes through RunAsync. It sends a RepairRequest
 * with an operation name to WorkerClient.ExecuteAsync and keeps the returned RepairResult, which
 * the grid, ShowSelected and the two smoke tests read. Cancellation is shared between the UI and
 * the running request in two ways: the canceled flag, and a file path reported back through a
 * callback. Preview runs write into a temporary folder belonging to this window, which is deleted
 * when the window closes or when the TIFF smoke test ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fixer.Core;
using Microsoft.Win32;

namespace Fixer.Desktop;

public sealed class FrameBrowserWindow : Window
{
    /// <summary>
    /// Passed through unchanged as the Tools of every request.
    /// </summary>
    private readonly ToolSettings tools;
    /// <summary>
    /// Handed to ExecuteAsync as its second argument on every run.
    /// </summary>
    private readonly string cache;
    /// <summary>
    /// Not readonly, because the folder button can replace it between runs.
    /// </summary>
    private string destination;
    private readonly TextBox input = new() { IsReadOnly = true };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock detail = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Image image = new() { Stretch = Stretch.Uniform };
    private readonly DataGrid rows = new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false };
    private readonly Button choose = new() { Content = "选择图片" };
    private readonly Button folder = new() { Content = "结果目录" };
    private readonly Button inspect = new() { Content = "检查帧" };
    private readonly Button export = new() { Content = "导出可读帧" };
    private readonly Button cancel = new() { Content = "取消" };
    /// <summary>
    /// Stays null until the first run finishes, and is reset to null whenever a new file is chosen.
    /// </summary>
    private RepairResult result;
    /// <summary>
    /// busy blocks overlapping runs, and closeAfterDone records that a close was put off until the
    /// current run ends.
    /// </summary>
    private bool busy, closeAfterDone;
    /// <summary>
    /// Volatile because the delegates passed to ExecuteAsync read it, and they may run off the UI
    /// thread.
    /// </summary>
    private volatile bool canceled;
    /// <summary>
    /// Empty means no cancellation file has been reported yet, so Cancel has nothing to write to.
    /// </summary>
    private volatile string cancellation = "";
    private readonly Button previewPage = new() { Content = "预览所选页" };
    private readonly Button selectedPage = new() { Content = "导出所选页" };
    /// <summary>
    /// A new GUID in each window keeps two windows from sharing or deleting each other's preview
    /// pages.
    /// </summary>
    private readonly string previews = Path.Combine(Path.GetTempPath(), "Fixer-pages-" + Guid.NewGuid().ToString("N"));

    public FrameBrowserWindow(ToolSettings settings, string file, string output, string store)
    {
        tools = settings;
        destination = output;
        cache = store;
        // A null file becomes an empty path, so the later TiffPages.IsTiff checks and the request
        // still get a string.
        input.Text = file ?? "";
        Title = "Fixer · 图片帧与页面";
        Width = 1100; Height = 700;
        var root = new DockPanel { Margin = new Thickness(24) };
        Content = root;
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "独立可读帧与原时序", FontSize = 24 });
        header.Children.Add(new TextBlock { Text = "独立帧矩形保留可读像素、透明、位置及时间记录；预览不代表动画合成或完整恢复。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,8) });
        header.Children.Add(input);
        var actions = new WrapPanel();
        foreach (var button in new[] { choose, folder, inspect, previewPage, selectedPage, export, cancel })
        {
            button.Padding = new Thickness(12, 8, 12, 8);
            button.Margin = new Thickness(0, 8, 8, 8);
            actions.Children.Add(button);
        }
        header.Children.Add(actions);
        header.Children.Add(status);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var split = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        // The grid column takes two stars against the default one star, so the frame list gets two
        // thirds of the width.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        split.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(split);
        split.Children.Add(rows);
        var right = new DockPanel { Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(right, 1);
        split.Children.Add(right);
        // detail is docked before the image border is added, so the border is the last child and
        // fills the remaining space.
        DockPanel.SetDock(detail, Dock.Bottom);
        right.Children.Add(detail);
        right.Children.Add(new Border { Background = Brushes.LightGray, Child = image });
        // Each pair is a column header and the ImageFrameInfo property that the column binds to.
        foreach (var pair in new[] { new[]{"帧","Ordinal"}, new[]{"读取通过","Verified"}, new[]{"宽","Width"}, new[]{"高","Height"}, new[]{"X","X"}, new[]{"Y","Y"}, new[]{"位深","BitDepth"}, new[]{"延时秒","DelaySeconds"}, new[]{"时序可读","TimingKnown"}, new[]{"处置","Dispose"}, new[]{"混合","Blend"} })
        {
            rows.Columns.Add(new DataGridTextColumn { Header = pair[0], Binding = new System.Windows.Data.Binding(pair[1]) });
        }
        rows.SelectionChanged += (_, _) => ShowSelected();
        choose.Click += (_, _) =>
        {
            var ofd = new OpenFileDialog { Filter = "图片帧|*.png;*.apng;*.gif;*.webp;*.tif;*.tiff;*.btf;*.tf8|全部文件|*.*" };
            // Clearing the result, rows and image makes sure frames from the previous file are
            // never shown against the new path.
            if (ofd.ShowDialog(this) == true) { input.Text = ofd.FileName; result = null; rows.ItemsSource = null; image.Source = null; }
        };
        folder.Click += (_, _) =>
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = destination };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) destination = dialog.SelectedPath;
        };
        inspect.Click += async (_, _) => await RunAsync("diagnose");
        export.Click += async (_, _) => await RunAsync("animation-frames");
        cancel.Click += (_, _) => Cancel();
        // While a run is busy, the close is refused and flagged. RunAsync's finally block then
        // calls Close again, and because busy is false by then, the previews get cleaned up.
        Closing += (_, cancelEvent) =>
        {
            Cancel();
            if (busy) { cancelEvent.Cancel = true; closeAfterDone = true; }
            else CleanupPreviews();
        };
        // Previews only the selected page. Passing temporary=true sends its output to the previews
        // folder instead of the destination.
        previewPage.Click += async (_, _) => { if (rows.SelectedItem is ImageFrameInfo frame && TiffPages.IsTiff(input.Text)) await RunAsync("tiff-pages", frame.Index, true); };
        selectedPage.Click += async (_, _) => { if (rows.SelectedItem is ImageFrameInfo frame && TiffPages.IsTiff(input.Text)) await RunAsync("tiff-pages", frame.Index); };
        status.Text = "结果目录：" + destination;
        cancel.IsEnabled = false;
        // The per-page buttons only work for TIFF input, so they stay disabled for other formats.
        previewPage.IsEnabled = selectedPage.IsEnabled = TiffPages.IsTiff(input.Text);
    }

    private void Cancel()
    {
        canceled = true;
        // If the request has already reported its cancellation file, writing "cancel" there
        // signals it at once; an IOException is ignored. If no path has arrived yet, the path
        // callback in RunAsync writes the file when it does.
        if (cancellation.Length > 0) try { File.WriteAllText(cancellation, "cancel"); } catch (IOException) { }
    }

    /// <summary>
    /// index -1 asks for no particular frame, and the grid then selects row 0. temporary switches
    /// the output folder to previews.
    /// </summary>
    private async Task RunAsync(string operation, int index = -1, bool temporary = false)
    {
        // A second click while a run is active returns at once instead of queueing.
        if (busy) return;
        busy = true; canceled = false;
        choose.IsEnabled = folder.IsEnabled = inspect.IsEnabled = export.IsEnabled = false;
        previewPage.IsEnabled = selectedPage.IsEnabled = false;
        cancel.IsEnabled = true;
        try
        {
            // The earlier result is kept so that paths of pages previewed before can be carried
            // into the new result.
            var previous = result;
            // Exporting a TIFF is sent as "tiff-pages" with index -1; every other operation is
            // sent as named.
            var effective = operation == "animation-frames" && TiffPages.IsTiff(input.Text) ? "tiff-pages" : operation;
            result = await WorkerClient.ExecuteAsync(new RepairRequest
            {
                InputPath = input.Text,
                OutputDirectory = temporary ? previews : destination,
                Tools = tools,
                Operation = effective,
                ImageIndex = index
            }, cache, update => Dispatcher.Invoke(() => status.Text = update.Message), path =>
            {
                // Recording the path lets a later Cancel write to it. Writing at once here covers
                // a cancel that came before the path was known.
                cancellation = path;
                if (canceled) File.WriteAllText(path, "cancel");
            }, () => canceled);
            // A single-page preview returns paths only for that page. Any frame whose path is
            // empty takes the path of the previous frame with the same Index. So after previewing
            // page 1 and then page 3, page 1 still shows its image.
            if (temporary && previous is not null)
                foreach (var frame in result.Sequence!.Frames.Where(frame => frame.Path.Length == 0))
                {
                    var old = previous.Sequence!.Frames.FirstOrDefault(old => old.Index == frame.Index);
                    if (old is not null) frame.Path = old.Path;
                }
            rows.ItemsSource = result.Sequence!.Frames;
            // Setting SelectedIndex raises SelectionChanged, and ShowSelected then fills the
            // preview.
            rows.SelectedIndex = index >= 0 ? index : 0;
            status.Text = result.Message + "\n" + string.Join(" ", result.Warnings) + "\n" + (temporary ? "本次仅预览，临时页面关闭时清理。" : "结果目录：" + destination);
        }
        finally
        {
            // Runs even if the request throws, so the buttons are always re-enabled and a deferred
            // close still happens.
            busy = false; cancellation = "";
            choose.IsEnabled = folder.IsEnabled = inspect.IsEnabled = export.IsEnabled = true;
            previewPage.IsEnabled = selectedPage.IsEnabled = TiffPages.IsTiff(input.Text); cancel.IsEnabled = false;
            if (closeAfterDone) Close();
        }
    }

    private void ShowSelected()
    {
        // Clearing first means a row with no usable file, or a failed load, leaves the preview
        // blank rather than stale.
        image.Source = null;
        if (rows.SelectedItem is not ImageFrameInfo frame) return;
        // Index is zero-based, so it is shown plus one. When there is no path, the text depends on
        // whether the frame passed verification.
        detail.Text = "观察到的第" + (frame.Index + 1) + (TiffPages.IsTiff(input.Text) ? "页，" : "帧，") + frame.Width + "×" + frame.Height + "，位置 " + frame.X + "," + frame.Y + "；延时 " + frame.DelaySeconds + "秒，处置 " + frame.Dispose + " / 混合 " + frame.Blend + "。\n" + (frame.Path.Length > 0 ? frame.Path : frame.Verified ? "检查通过，点击导出可读帧后预览。" : "该帧没有取得可验证像素。范围未知。");
        // An empty path also fails File.Exists, which ends the method here.
        if (!File.Exists(frame.Path)) return;
        if (TiffPages.IsTiff(input.Text)) detail.Text = "第" + (frame.Index + 1) + "页，" + frame.Width + "×" + frame.Height + "，" + frame.BitDepth + "位；页面没有动画时序。\n" + frame.Path;
        try
        {
            var source = new System.Windows.Media.Imaging.BitmapImage();
            // OnLoad reads the whole image during EndInit, so the file is not held open. Freeze
            // then makes the bitmap immutable.
            source.BeginInit(); source.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; source.UriSource = new Uri(frame.Path); source.EndInit(); source.Freeze();
            image.Source = source;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or ArgumentException or OutOfMemoryException or InvalidOperationException or System.Runtime.InteropServices.ExternalException)
        {
            // A decoding failure only adds a note; the frame's verification result shown above
            // stays.
            detail.Text += "\n此帧预览失败，验证结果保留。";
        }
    }

    /// <summary>Runs a diagnostic and export smoke test on a frame sequence and writes evidence.</summary>
    public async Task RunSmokeAsync(string evidence, bool isPng = true)
    {
        Directory.CreateDirectory(evidence);
        await RunAsync("diagnose");
        // Diagnosis must find exactly two frames and produce no OutputPath.
        if (result.Sequence!.Frames.Count != 2 || result.OutputPath.Length > 0) throw new InvalidOperationException("图片序列诊断失败。");
        // Raising Click runs the handler up to its first await, and RunAsync sets busy before
        // awaiting, so the loop below can wait on busy.
        export.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        while (busy) await Task.Delay(25);
        if (result.Exports.Count != 2 || rows.Items.Count != 2) throw new InvalidOperationException("图片序列导出失败。");
        rows.SelectedIndex = 1;
        // Selecting row 1 calls ShowSelected right away. The frame must then have a preview,
        // 16-bit depth for PNG (otherwise 8), and an X offset of at least 1.
        if (image.Source is null || result.Sequence.Frames[1].BitDepth != (isPng ? 16 : 8) || result.Sequence.Frames[1].X < 1) throw new InvalidOperationException("独立帧预览失败。");
        rows.SelectedIndex = 0;
        // Layout is updated and given a short delay before the whole window is rendered at 96 DPI
        // into sequence.png.
        UpdateLayout();
        await Task.Delay(80);
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using (var pngOutput = File.Create(Path.Combine(evidence, "sequence.png"))) encoder.Save(pngOutput);
        AtomicJson.Save(Path.Combine(evidence, "sequence.json"), new { ok = true, result.Sequence.Format, frames = 2, depth = isPng ? 16 : 8, timing = true, preview = true, independent = true });
    }

    private void CleanupPreviews()
    {
        // A recursive delete; IO and permission errors are ignored, so closing never fails because
        // of it.
        try { if (Directory.Exists(previews)) Directory.Delete(previews, true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Runs a three-page TIFF smoke test and writes evidence.</summary>
    public async Task RunTiffSmokeAsync(string evidence)
    {
        Directory.CreateDirectory(evidence);
        await RunAsync("diagnose");
        // The TIFF must diagnose as exactly three pages, with no OutputPath.
        if (result.Sequence!.Frames.Count != 3 || result.OutputPath.Length > 0) throw new InvalidOperationException("TIFF页面诊断失败。");
        rows.SelectedIndex = 2;
        previewPage.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        while (busy) await Task.Delay(25);
        // The temporary preview of page index 2 must keep that row selected and give the page a
        // file path.
        if (image.Source is null || rows.SelectedIndex != 2 || result.Sequence.Frames[2].Path.Length == 0) throw new InvalidOperationException("TIFF独立页预览失败。");
        selectedPage.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        while (busy) await Task.Delay(25);
        // Exporting the selected page must report exactly one export, and the image must still be
        // showing.
        if (result.Exports.Count != 1 || image.Source is null) throw new InvalidOperationException("TIFF所选页导出失败。");
        export.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        while (busy) await Task.Delay(25);
        // The full export goes through the "tiff-pages" mapping and must report all three pages.
        if (result.Exports.Count != 3) throw new InvalidOperationException("TIFF全部页导出失败。");
        rows.SelectedIndex = 1;
        if (image.Source is null) throw new InvalidOperationException("TIFF切换页失败。");
        UpdateLayout();
        await Task.Delay(80);
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using (var pngOutput = File.Create(Path.Combine(evidence, "pages.png"))) encoder.Save(pngOutput);
        AtomicJson.Save(Path.Combine(evidence, "pages.json"), new { ok = true, pages = 3, preview = true, single = true, selected = true });
        // Deletes the preview folder here because the window is not closed by this test.
        CleanupPreviews();
    }
}
