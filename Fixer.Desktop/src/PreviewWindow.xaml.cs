/*
 * Shows one repair result in a window: report text in the side panels, and either a side-by-side
 * still-image comparison or a frame-by-frame video preview. The constructor fills the report
 * fields and hooks Loaded to InitializePreview, which decodes images or inspects videos off the UI
 * thread and then sets `ready`. Every handler is gated on `ready`, and async work rechecks
 * `closing` after each await. Extracted frames and converted images go into a per-window temp
 * folder. That folder is deleted on close, and again by any task that finishes after close began.
 */
using Fixer.Core;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Fixer.Desktop
{
    public partial class PreviewWindow : Window
    {
        /// <summary>
        /// The report whose input, output, state, steps and tools the window shows.
        /// </summary>
        private readonly RepairResult result;
        private readonly ToolSettings tools;
        /// <summary>
        /// The file treated as "current": the output when it exists on disk, otherwise the input.
        /// </summary>
        private readonly string file;
        private readonly bool isVideo;
        /// <summary>
        /// A fresh GUID folder per window, so concurrent previews never share or delete each
        /// other's temp files.
        /// </summary>
        private readonly string previewRoot = Path.Combine(Path.GetTempPath(), "Fixer-preview-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Cancelled once when the window closes; every background read is tied to it.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Token source of the frame read in flight; a new read cancels it so only the latest
        /// request updates the UI.
        /// </summary>
        private CancellationTokenSource frameCancellation;
        private PreviewMetadata originalMeta, outputMeta;
        /// <summary>
        /// `ready` becomes true only after metadata and pictures are loaded; `closing` is set by
        /// PreviewClosing and checked after every await.
        /// </summary>
        private bool ready, closing;
        /// <summary>
        /// Guards scroll synchronization against reacting to its own programmatic scrolls.
        /// </summary>
        private bool synchronizing;
        /// <summary>
        /// Size of both comparison canvases: the larger of the two images in each dimension, at
        /// least 1.
        /// </summary>
        private double canvasWidth, canvasHeight;
        /// <summary>
        /// Builds all report text up front; the media work waits for Loaded so layout sizes are
        /// known when FitClick runs.
        /// </summary>
        internal PreviewWindow(RepairResult result, ToolSettings settings)
        {
            this.result = result; tools = settings; file = File.Exists(result.OutputPath) ? result.OutputPath : result.InputPath;
            // The queue's own row gives the media kind of `file` and the status label and colour.
            var status = new QueueItem { InputPath = file }; status.SetResult(result);
            isVideo = status.MediaSymbol == "▷";
            ReportPresentation presentation = new ReportPresentation(result);
            InitializeComponent(); FileTitle.Text = Path.GetFileName(result.InputPath); StatusBadge.Background = status.StatusInk;
            StatusLabel.Text = status.Status;
            ErrorText.Text = presentation.Error == null
                ? "原件未修改。"
                : "原件未修改。 · " + presentation.Error;
            SummaryText.Text = presentation.Summary;
            DiagnosisText.Text = presentation.Diagnosis;
            StrategyText.Text = presentation.RepairMethod;
            // Each step line is its start time to two decimals plus its title, e.g. "1.50 秒 ·
            // <title>"; with no steps a placeholder is shown.
            StepsText.Text = result.Details.Steps.Any()
                ? string.Join(Environment.NewLine,
                    result.Details.Steps.Select(step => step.StartedSeconds.ToString("0.00") +
                        " 秒 · " + ReportDetails.StepTitle(step.Code)))
                : "暂无修复步骤。";
            ToolsText.Text = result.Details.Tools.Any()
                ? string.Join(" · ", result.Details.Tools.Select(
                    tool => tool.Name + " " + tool.Version))
                : "内建修复";
            WarningsText.Text = presentation.Warnings + Environment.NewLine + "此预览不生成新的视频、图片、截图或转换文件。";
            // Findings are separated by blank lines; a target other than "output" is labelled as
            // the original, and any certainty other than suspected or observed is labelled
            // confirmed.
            WarningsText.Text += Environment.NewLine + string.Join(Environment.NewLine + Environment.NewLine,
                presentation.ValidationFindings.Select(finding =>
                    (finding.Target == "output" ? "输出 · " : "原件 · ") +
                    (finding.Certainty == "suspected" ? "疑似" : finding.Certainty == "observed" ? "本次观察" : "已确认") +
                    "\n" + finding.Title + "\n" + finding.Evidence + "\n建议：" + finding.SuggestedAction));
            OpenButton.Content = isVideo ? "打开当前预览" : "打开当前图片";
            // Ready exposes the initialization task so callers can await the first preview.
            Loaded += (sender, args) => Ready = InitializePreview();
        }
        /// <summary>
        /// Result of one decode attempt. Width and Height are the source pixel size even when the
        /// bitmap was decoded smaller, and Message carries a note for the user.
        /// </summary>
        private sealed class ImageView
        {
            internal BitmapSource Bitmap;
            internal int Width;
            internal int Height;
            internal string Message;
        }
        /// <summary>
        /// Tries the built-in decoder first. WebP is converted through a tool only when that fails,
        /// while HEIC/HEIF is always converted, even when native decoding works.
        /// </summary>
        private ImageView ReadImage(string path)
        {
            ImageView ordinary = ReadImageNative(path);
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (ordinary.Bitmap != null && extension != ".heic" && extension != ".heif")
            {
                return ordinary;
            }
            // Reached only when native decoding failed for a non-HEIF file; formats with no
            // converter keep the failure message.
            if ((extension != ".webp" && extension != ".heic" && extension != ".heif") || !File.Exists(path))
            {
                return ordinary;
            }
            try
            {
                // The converter writes a decodable file under previewRoot and returns its path,
                // which is decoded natively; its cancellation follows the window lifetime.
                var converted = ReadImageNative(extension == ".webp"
                    ? AdditionalImages.PreviewWebp(path, previewRoot, tools, lifetime.Token)
                    : HeifRepair.Preview(path, previewRoot, tools, lifetime.Token));
                converted.Message = converted.Message + "主图的解码预览，不代表恢复完整性。";
                return converted;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is NotSupportedException ||
                                          ex is ArgumentException || ex is TimeoutException || ex is OperationCanceledException || ex is UnauthorizedAccessException)
            {
                // Any conversion failure, including a window close cancelling it, falls back to
                // the native attempt and its message.
                return ordinary;
            }
        }
        /// <summary>
        /// A header-only probe with DelayCreation reads the size before anything is decoded in
        /// full.
        /// </summary>
        private static ImageView ReadImageNative(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    var probe = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
                    int width = probe.Frames[0].PixelWidth, height = probe.Frames[0].PixelHeight;
                    // Rejects zero sizes and anything above 100 million pixels; the long cast
                    // keeps the product from overflowing int, e.g. 20000 × 20000 = 400,000,000.
                    if (width <= 0 || height <= 0 || (long)width * height > 100000000L)
                    {
                        return new ImageView { Message = "此图片尺寸超出预览范围，请用外部图片查看器打开。" };
                    }
                    // The probe has already read from the stream, so it is rewound before the real
                    // decode reuses it.
                    stream.Position = 0;
                    var image = new BitmapImage();
                    // OnLoad decodes everything during EndInit, so the bitmap does not depend on
                    // the stream after `using` closes it; Freeze lets it cross from the worker
                    // thread to the UI.
                    image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream;
                    // Only the width is set, so the height scales to match and the long side ends
                    // at about 4096: 8000 × 6000 decodes at width 4096, and 3000 × 6000 at width
                    // 2048.
                    if (Math.Max(width, height) > 4096) image.DecodePixelWidth = Math.Max(1, (int)(width * 4096d / Math.Max(width, height)));
                    image.EndInit(); image.Freeze();
                    return new ImageView
                    {
                        Bitmap = image, Width = width, Height = height,
                        Message = Math.Max(width, height) > 4096 ? "预览已缩小；高倍细节请打开原图核对。" : ""
                    };
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException ||
                                        ex is ArgumentException || ex is InvalidOperationException || ex is OutOfMemoryException || ex is System.Runtime.InteropServices.ExternalException)
            {
                return new ImageView { Message = "此图片无法预览；显示失败不改变已有诊断和验证结果。" };
            }
        }
        internal Task Ready { get; private set; }
        private async Task InitializePreview()
        {
            try
            {
                // Images: both are decoded in one background task, one after the other, and then
                // applied on the UI thread.
                if (!isVideo)
                {
                    var images = await Task.Run(() => new[]
                    {
                        ReadImage(result.InputPath),
                        ReadImage(File.Exists(result.OutputPath) ? result.OutputPath
                            : result.State == RecoveryState.Healthy ? result.InputPath : "")
                    });
                    // The window may have closed during decoding; touching its controls is
                    // skipped, and the finally block removes temp files.
                    if (closing) return;
                    originalMeta = new PreviewMetadata { Width = images[0].Width, Height = images[0].Height };
                    outputMeta = new PreviewMetadata { Width = images[1].Width, Height = images[1].Height };
                    OriginalPicture.Source = images[0].Bitmap; Picture.Source = images[1].Bitmap;
                    // Images are sized to source pixels, not decoded pixels, so a shrunk bitmap
                    // stretches back and both sides share one coordinate system.
                    OriginalPicture.Width = images[0].Width; OriginalPicture.Height = images[0].Height;
                    Picture.Width = images[1].Width; Picture.Height = images[1].Height;
                    OriginalEmptyLabel.Text = images[0].Message; OriginalEmptyLabel.Visibility = images[0].Bitmap == null ? Visibility.Visible : Visibility.Collapsed;
                    EmptyLabel.Text = images[1].Message; EmptyLabel.Visibility = images[1].Bitmap == null ? Visibility.Visible : Visibility.Collapsed;
                    canvasWidth = Math.Max(1, Math.Max(images[0].Width, images[1].Width));
                    canvasHeight = Math.Max(1, Math.Max(images[0].Height, images[1].Height));
                    OriginalCanvas.Width = ResultCanvas.Width = canvasWidth;
                    OriginalCanvas.Height = ResultCanvas.Height = canvasHeight;
                    if (result.State == RecoveryState.Healthy)
                    {
                        ResultCaption.Text = "当前原文件 · 无需修复";
                    }
                    PreviewHint.Text = "两侧按相同像素坐标缩放和滚动，左上角对齐。画面可显示不代表完整恢复。"
                        + images[0].Message + images[1].Message;
                    ready = true;
                    // Forces measurement so FitClick reads real viewport sizes.
                    UpdateLayout();
                    FitClick(null, null);
                }
                else
                {
                    // Video: the image panes are hidden, and both files are inspected in parallel
                    // for size and duration.
                    ImageCompare.Visibility = ImageControls.Visibility = Visibility.Collapsed;
                    VideoPreview.Visibility = VideoControls.Visibility = Visibility.Visible;
                    var sourceInspection = Task.Run(() => MediaPreview.InspectVideo(result.InputPath, tools, lifetime.Token));
                    // When the current file is the input, the same inspection task serves both
                    // sides instead of running twice.
                    var outputInspection = file == result.InputPath ? sourceInspection
                        : Task.Run(() => MediaPreview.InspectVideo(file, tools, lifetime.Token));
                    await Task.WhenAll(sourceInspection, outputInspection);
                    if (closing) return;
                    originalMeta = sourceInspection.Result; outputMeta = outputInspection.Result;
                    // Without an output, the output entry is disabled and the original (index 1)
                    // is selected; this happens before `ready`, so VideoSourceChanged ignores it.
                    if (!File.Exists(result.OutputPath))
                    {
                        ((ComboBoxItem)SourceBox.Items[0]).IsEnabled = false; SourceBox.SelectedIndex = 1;
                    }
                    ready = true;
                    ConfigureTimeline();
                    await PreviewVideoAsync(0);
                }
                // Runs after either branch; for video it waits until the first frame preview has
                // finished.
                MetaText.Text = "原件：" + Describe(originalMeta, isVideo) + "    " +
                    (File.Exists(result.OutputPath) ? "恢复结果：" : "当前文件：") +
                    Describe(outputMeta, isVideo) + "\n原文件保留 · 尺寸和标称时长不证明原始内容完整";
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                if (closing) CleanupPreview();
            }
        }
        private static string Describe(PreviewMetadata info, bool video)
        {
            // A width of 0 or missing metadata means nothing could be read; for video, a duration
            // of 0 or less is shown as unknown.
            if (info != null && info.Width > 0)
                return info.Width + " × " + info.Height + (video ? info.DurationSeconds > 0 ? " · 标称 " + info.DurationSeconds.ToString("0.00") + " 秒" : " · 时长未知" : " 像素");
            return "无法读取，范围未知";
        }
        /// <summary>
        /// Picks the zoom that fits the whole canvas in the left viewport, with 4 pixels of margin:
        /// viewport 804 × 604 and canvas 4000 × 3000 give min(0.2, 0.2) → 20%. The result is
        /// clamped to 5–100%, so small images are never enlarged.
        /// </summary>
        private void FitClick(object sender, RoutedEventArgs e)
        {
            if (!ready || isVideo) return;
            double fit = 100 * Math.Min(
                Math.Max(1, OriginalScroll.ViewportWidth - 4) / canvasWidth,
                Math.Max(1, OriginalScroll.ViewportHeight - 4) / canvasHeight);
            ZoomSlider.Value = Math.Max(5, Math.Min(100, fit));
        }
        private void ZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can raise this while the XAML is still loading, before these named
            // elements are assigned.
            if (OriginalScale == null || ResultScale == null || ZoomLabel == null) return;
            OriginalScale.ScaleX = OriginalScale.ScaleY = ResultScale.ScaleX = ResultScale.ScaleY = e.NewValue / 100;
            ZoomLabel.Text = e.NewValue.ToString("0") + "%";
        }
        /// <summary>
        /// Mirrors one pane's scroll offsets onto the other, so both show the same pixel region.
        /// </summary>
        private void CompareScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (synchronizing || !ready || isVideo || OriginalScroll == null || ResultScroll == null) return;
            var source = (ScrollViewer)sender;
            var target = ReferenceEquals(source, OriginalScroll) ? ResultScroll : OriginalScroll;
            // The target's own scroll event finds the offsets already equal within half a pixel
            // and stops, which ends the back-and-forth.
            if (Math.Abs(source.HorizontalOffset - target.HorizontalOffset) < .5 &&
                Math.Abs(source.VerticalOffset - target.VerticalOffset) < .5)
            {
                return;
            }
            synchronizing = true;
            target.ScrollToHorizontalOffset(source.HorizontalOffset);
            target.ScrollToVerticalOffset(source.VerticalOffset);
            synchronizing = false;
        }
        /// <summary>
        /// Index 1 of SourceBox means the original input; any other selection means `file`.
        /// </summary>
        private string SelectedVideo => SourceBox.SelectedIndex == 1 ? result.InputPath : file;
        private PreviewMetadata SelectedMetadata => SourceBox.SelectedIndex == 1 ? originalMeta : outputMeta;
        /// <summary>
        /// Resets the slider for the selected video. Its maximum is 99% of the duration (120 s →
        /// 118.8), or 1 when the duration is unknown, and seeking controls are disabled then.
        /// </summary>
        private void ConfigureTimeline()
        {
            OpenButton.Content = SelectedVideo == result.OutputPath ? "打开恢复结果" : "打开原文件";
            OpenButton.IsEnabled = File.Exists(SelectedVideo);
            var meta = SelectedMetadata; double duration = meta?.DurationSeconds ?? 0;
            TimeSlider.Maximum = Math.Max(1, duration * .99); TimeSlider.Value = 0;
            MiddleButton.IsEnabled = EndButton.IsEnabled = TimeSlider.IsEnabled = duration > 0;
        }
        /// <summary>
        /// Reads one frame at `seconds` from the selected video and shows it. It cancels the
        /// previous read first; the linked token also ends the read when the window closes.
        /// </summary>
        internal async Task PreviewVideoAsync(double seconds)
        {
            if (!ready || !isVideo || closing) return;
            frameCancellation?.Cancel();
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            frameCancellation = cancellation;
            string selected = SelectedVideo;
            PreviewFrame frame = null;
            // Stops any playback and clears the old frame, so a stale picture is never shown while
            // the new one loads.
            Video.Stop(); Video.Source = null; Video.Visibility = Visibility.Collapsed;
            VideoPicture.Source = null;
            VideoEmptyLabel.Text = "正在读取此位置的视频帧…"; VideoEmptyLabel.Visibility = Visibility.Visible;
            try
            {
                frame = await Task.Run(() => MediaPreview.ReadVideoFrame(
                    selected, seconds, previewRoot, tools, cancellation.Token, 15));
                // A newer request or a close may have superseded this one; it then leaves the UI
                // untouched.
                if (closing || cancellation.IsCancellationRequested)
                {
                    return;
                }
                VideoEmptyLabel.Text = frame.Message; PreviewHint.Text = frame.Message;
                if (frame.Readable)
                {
                    var image = await Task.Run(() => ReadImage(frame.File));
                    if (closing || cancellation.IsCancellationRequested)
                    {
                        return;
                    }
                    VideoPicture.Source = image.Bitmap;
                    VideoEmptyLabel.Visibility = image.Bitmap != null ? Visibility.Collapsed : Visibility.Visible;
                    if (image.Bitmap == null)
                    {
                        VideoEmptyLabel.Text = image.Message;
                    }
                }
                // Keeps the slider within its 99% maximum when a position near the end was
                // requested.
                TimeSlider.Value = Math.Min(TimeSlider.Maximum, seconds);
            }
            catch (OperationCanceledException) { return; }
            finally
            {
                // The extracted frame is already decoded with OnLoad, so the file is deleted
                // whether or not display succeeded.
                if (frame != null && File.Exists(frame.File))
                {
                    try { File.Delete(frame.File); }
                    catch (IOException) { }
                }
                cancellation.Dispose();
                // Clears the field only if no newer read has replaced this source in the meantime.
                if (ReferenceEquals(frameCancellation, cancellation)) frameCancellation = null;
                // A read that finished after close began may have written into the temp folder
                // after PreviewClosing deleted it, so cleanup runs again.
                if (closing) CleanupPreview();
            }
        }
        /// <summary>
        /// The button's Tag is an index into the positions computed from the selected video's
        /// duration; an index past the returned array does nothing.
        /// </summary>
        private async void PositionClick(object sender, RoutedEventArgs e)
        {
            int index = int.Parse((string)((Button)sender).Tag);
            double[] positions = Fixer.Core.MediaPreview.Positions(SelectedMetadata?.DurationSeconds ?? 0);
            if (index < positions.Length) await PreviewVideoAsync(positions[index]);
        }
        private async void SeekClick(object sender, RoutedEventArgs e) { await PreviewVideoAsync(TimeSlider.Value); }
        private async void VideoSourceChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ready && isVideo)
            {
                ConfigureTimeline();
                await PreviewVideoAsync(0);
            }
        }
        private void TimeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        { if (ready && isVideo) SeekButton.Content = "预览 " + e.NewValue.ToString("0.00") + " 秒"; }
        private void PlayClick(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(SelectedVideo)) return;
            // The system player opens the file directly; playback starts at the slider position
            // once VideoOpened fires.
            Video.Source = new Uri(SelectedVideo); Video.Visibility = Visibility.Visible; Video.Play();
        }
        private void VideoOpened(object sender, RoutedEventArgs e)
        { Video.Position = TimeSpan.FromSeconds(TimeSlider.Value); }
        private void PauseClick(object sender, RoutedEventArgs e) { Video.Pause(); }
        /// <summary>
        /// Pauses local playback before opening the modal comparison window.
        /// </summary>
        private void CompareVideoClick(object sender, RoutedEventArgs e) { Video.Pause(); new CompareVideoWindow(result, tools) { Owner = this }.ShowDialog(); }
        private void VideoFailed(object sender, ExceptionRoutedEventArgs e)
        {
            Video.Stop(); Video.Visibility = Visibility.Collapsed;
            VideoEmptyLabel.Text = "当前系统播放器不支持此编码，可使用多位置帧预览或外部播放器。";
            // A frame preview already on screen stays visible; the message appears only when there
            // is no picture.
            if (VideoPicture.Source == null) VideoEmptyLabel.Visibility = Visibility.Visible;
            PreviewHint.Text = "系统播放失败不会改变已完成的修复验证";
        }
        private void OpenClick(object sender, RoutedEventArgs e)
        {
            // Before `ready`, and for images, the file opened is `file`; afterwards, for video, it
            // is the selected source.
            try { string path = isVideo && ready ? SelectedVideo : file;
                if (File.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Win32Exception) { MessageBox.Show(this, "没有可用的默认打开程序，请选择支持该格式的程序。", "打开文件"); }
        }
        private void FolderClick(object sender, RoutedEventArgs e)
        { string directory = Path.GetDirectoryName(isVideo && ready ? SelectedVideo : file); if (Directory.Exists(directory)) Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true }); }
        /// <summary>
        /// Best effort: files still locked or denied are left in place, and the window still
        /// closes.
        /// </summary>
        private void CleanupPreview()
        {
            try { if (Directory.Exists(previewRoot)) Directory.Delete(previewRoot, true); }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }
        private void PreviewClosing(object sender, CancelEventArgs e)
        {
            // The flag is set before cancelling, so tasks resuming after their await see it and
            // skip UI updates. The player and image sources are released before the temp folder is
            // deleted.
            closing = true; lifetime.Cancel(); frameCancellation?.Cancel(); Video.Stop(); Video.Source = null;
            Picture.Source = OriginalPicture.Source = VideoPicture.Source = null;
            CleanupPreview();
        }
    }
}
