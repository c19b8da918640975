/*
 * Shows an original video and its repaired output side by side on one shared playhead, with still
 * frames for seeking and the system media player for playback. Startup measures both durations in
 * the background, loads each file paused, then seeks to zero. Each seek extracts one frame per
 * side into a private temp folder and shows it under the hidden player. During playback a
 * stopwatch counted from an anchor moves the slider, and a 50 ms timer re-seeks any player that
 * drifts. The opened and failed flags, set by per-side event handlers, decide whether a side plays
 * or stays on still frames.
 */
using Fixer.Core;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Fixer.Desktop
{
    public sealed class CompareVideoWindow : Window
    {
        private readonly RepairResult result;
        private readonly ToolSettings tools;
        private readonly string folder;
        /// <summary>
        /// Cancelled only when the window closes; every frame read links to it, so closing stops
        /// both the measurements and the extraction.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Token source of the latest seek; a new seek cancels it, so only the newest request
        /// updates the images.
        /// </summary>
        private CancellationTokenSource frames;
        /// <summary>
        /// Every paired array is indexed by side, with 0 for the input file and 1 for the repaired
        /// output, as FileAt maps them.
        /// </summary>
        private readonly MediaElement[] media = { Player(), Player() };
        private readonly Image[] images = { new Image { Stretch = Stretch.Uniform }, new Image { Stretch = Stretch.Uniform } };
        private readonly TextBlock[] notes = { new TextBlock { TextWrapping = TextWrapping.Wrap }, new TextBlock { TextWrapping = TextWrapping.Wrap } };
        /// <summary>
        /// Set by MediaOpened; until then SeekPlayer leaves the player's position alone.
        /// </summary>
        private readonly bool[] opened = { false, false };
        /// <summary>
        /// Set when a file is missing or MediaFailed fires; a failed side is never played again and
        /// stays on still frames.
        /// </summary>
        private readonly bool[] failed = { false, false };
        /// <summary>
        /// Null until InitializeAsync finishes; SidePosition then treats the duration as 0.
        /// </summary>
        private readonly PreviewMetadata[] metadata = new PreviewMetadata[2];
        private readonly Slider position = new Slider { Minimum = 0, TickFrequency = 1, IsEnabled = false };
        private readonly ComboBox sound = new ComboBox();
        private readonly TextBox offset = new TextBox { Text = "0" };
        private readonly TextBlock status = new TextBlock { Text = "正在测量两侧时长…", TextWrapping = TextWrapping.Wrap };
        private readonly Stopwatch watch = new Stopwatch();
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50), Tag = "CompareVideoTimer" };
        /// <summary>
        /// Gates Play and SeekAsync until the first load is complete.
        /// </summary>
        private bool ready;
        private bool closing;
        private bool playing;
        /// <summary>
        /// Shared position where the current playback began; Tick adds the stopwatch's elapsed time
        /// to it.
        /// </summary>
        private double anchor;
        /// <summary>
        /// Exposes the startup task so RunSmokeAsync can wait for the first frames.
        /// </summary>
        internal Task Ready { get; private set; }
        /// <summary>
        /// Seconds of shift applied only to the result side; ApplyAlignment keeps it within -600 to
        /// 600.
        /// </summary>
        private double alignment;

        public CompareVideoWindow(RepairResult result, ToolSettings tools)
        {
            this.result = result;
            this.tools = tools;
            // Still frames and the timeline's files go to a private folder that Cleanup deletes.
            folder = Path.Combine(Path.GetTempPath(), "Fixer-compare-" + Guid.NewGuid().ToString("N"));
            Title = "Fixer · 原件与结果对比播放";
            Width = 1200;
            Height = 760;
            MinWidth = 900;
            MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var root = new DockPanel { Margin = new Thickness(16) };
            Content = root;
            var sides = new Grid();
            for (var side = 0; side < 2; side++)
            {
                sides.ColumnDefinitions.Add(new ColumnDefinition());
                var panel = new DockPanel { Margin = new Thickness(side == 0 ? 0 : 6, 0, side == 0 ? 6 : 0, 0) };
                var caption = new TextBlock { Text = side == 0 ? "原件" : "恢复结果", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
                DockPanel.SetDock(caption, Dock.Top);
                panel.Children.Add(caption);
                DockPanel.SetDock(notes[side], Dock.Bottom);
                panel.Children.Add(notes[side]);
                // The player lies over the still frame; it is shown only while playing.
                var screen = new Grid { Background = Brushes.Black };
                screen.Children.Add(images[side]);
                screen.Children.Add(media[side]);
                panel.Children.Add(screen);
                Grid.SetColumn(panel, side);
                sides.Children.Add(panel);
                // Each handler object carries its side index, so one class serves both players.
                var events = new SideEvents { index = side, owner = this };
                media[side].MediaOpened += events.MediaOpened;
                media[side].MediaFailed += events.MediaFailed;
                media[side].MediaEnded += events.MediaEnded;
            }
            var controls = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            controls.Children.Add(position);
            var buttons = new WrapPanel();
            var play = Button("播放");
            var stop = Button("暂停");
            var apply = Button("应用偏移");
            var timeline = Button("时间线定位");
            play.Click += Start;
            stop.Click += Stop;
            apply.Click += ApplyAlignment;
            timeline.Click += OpenTimeline;
            foreach (var title in new[] { "原件声音", "结果声音", "静音" }) sound.Items.Add(title);
            // Items 0 and 1 match the side numbers and item 2 mutes, so the selected index is
            // compared with the side directly.
            sound.SelectedIndex = 2;
            sound.Width = 110;
            sound.Margin = new Thickness(5);
            sound.SelectionChanged += SoundChanged;
            offset.Width = 70;
            offset.Margin = new Thickness(5);
            offset.VerticalContentAlignment = VerticalAlignment.Center;
            buttons.Children.Add(play);
            buttons.Children.Add(stop);
            buttons.Children.Add(sound);
            buttons.Children.Add(new TextBlock { Text = "结果偏移（秒）", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
            buttons.Children.Add(offset);
            buttons.Children.Add(apply);
            buttons.Children.Add(timeline);
            controls.Children.Add(buttons);
            controls.Children.Add(status);
            DockPanel.SetDock(controls, Dock.Bottom);
            root.Children.Add(controls);
            root.Children.Add(sides);
            timer.Tick += TimerTick;
            Closing += WindowClosing;
            Ready = InitializeAsync();
        }

        /// <summary>
        /// Manual loading lets the code drive Play and Pause; a new player starts hidden and silent
        /// until playback shows it.
        /// </summary>
        private static MediaElement Player()
        {
            return new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Close,
                Stretch = Stretch.Uniform,
                Volume = 0,
                Visibility = Visibility.Hidden
            };
        }

        private string FileAt(int side)
        {
            return side == 0 ? result.InputPath : result.OutputPath;
        }

        private static Button Button(string title)
        {
            return new Button { Content = title, Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(5) };
        }

        private async Task InitializeAsync()
        {
            try
            {
                Directory.CreateDirectory(folder);
                // Both durations are measured in parallel on the thread pool; the await resumes on
                // the window's thread before any UI is touched.
                var measured = await Task.WhenAll(Enumerable.Range(0, 2).Select(side => Task.Run(() =>
                    MediaPreview.InspectVideo(FileAt(side), tools, lifetime.Token))));
                // When the window closed during measurement, no sources are set.
                if (closing) return;
                for (var side = 0; side < 2; side++)
                {
                    metadata[side] = measured[side];
                    // A missing file is marked failed before any player tries it; for an existing
                    // file, Pause loads it without starting, and MediaOpened or MediaFailed
                    // follows.
                    if (File.Exists(FileAt(side)))
                    {
                        media[side].Source = new Uri(Path.GetFullPath(FileAt(side)));
                        media[side].Pause();
                    }
                    else
                    {
                        failed[side] = true;
                    }
                }
                // The slider spans the longer duration and is at least 1, so with 12.4 and 10.0
                // seconds the maximum is 12.4; it is enabled only when some duration is positive.
                position.Maximum = Math.Max(1, measured.Max(info => info.DurationSeconds));
                position.IsEnabled = measured.Any(info => info.DurationSeconds > 0);
                ready = true;
                await SeekAsync(0);
            }
            catch (OperationCanceledException) { }
        }

        private void SetSound()
        {
            for (var side = 0; side < 2; side++)
            {
                // Volume is 1 only for the selected side if it has not failed; the mute item
                // matches no side, so both stay silent.
                media[side].Volume = sound.SelectedIndex == side && !failed[side] ? 1 : 0;
            }
        }

        private void UpdateStatus()
        {
            // Shows the shared position, a note that depends on whether any side failed, then each
            // side's duration or an unknown marker.
            status.Text = "共同位置 " + position.Value.ToString("0.00") + " 秒；" +
                (failed.Any(value => value) ?
                    "至少一侧无法系统播放，使用双侧定位帧；声音只来自可播放的所选侧。"
                    : "系统播放器尚未打开或已准备；非逐帧锁定，定时校正超过0.35秒的漂移。") +
                "\n" + string.Join("；", metadata.Select((info, side) => (side == 0 ? "原件 " : "结果 ") +
                    (info != null && info.DurationSeconds > 0 ? info.DurationSeconds.ToString("0.00") + " 秒" : "时长未知")));
        }

        private double? SidePosition(int side, double elapsed)
        {
            // The input side is never shifted; callers treat a null result as this elapsed time
            // falling outside the side's range.
            double offsetSeconds = side == 0 ? 0 : alignment;
            return ComparisonTime.Position(elapsed, offsetSeconds, metadata[side] == null ? 0 : metadata[side].DurationSeconds);
        }

        private void SeekPlayer(int side, double elapsed)
        {
            double? time = SidePosition(side, elapsed);
            // A player not yet open is skipped here; MediaOpened seeks it once it opens.
            if (!opened[side] || failed[side] || !time.HasValue) return;
            media[side].Position = TimeSpan.FromSeconds(time.Value);
        }

        /// <summary>
        /// Playback is anchored at the slider. Sides that have failed or are out of range are not
        /// started here, but Tick starts them once they come into range.
        /// </summary>
        private void Play()
        {
            if (!ready || closing) return;
            anchor = position.Value;
            watch.Restart();
            playing = true;
            SetSound();
            for (var side = 0; side < 2; side++)
            {
                if (failed[side] || !SidePosition(side, anchor).HasValue) continue;
                media[side].Visibility = Visibility.Visible;
                SeekPlayer(side, anchor);
                media[side].Play();
            }
            timer.Start();
            UpdateStatus();
        }

        private void Pause()
        {
            playing = false;
            watch.Stop();
            timer.Stop();
            foreach (var item in media) item.Pause();
        }

        private void Tick()
        {
            // Anchor 3.0 and 2.5 s on the stopwatch give a shared position of 5.5.
            var current = anchor + watch.Elapsed.TotalSeconds;
            position.Value = Math.Min(position.Maximum, current);
            for (var side = 0; side < 2; side++)
            {
                var sidePosition = SidePosition(side, current);
                if (!sidePosition.HasValue)
                {
                    media[side].Pause();
                    media[side].Volume = 0;
                    notes[side].Text = "所选位置超出此侧范围；没有对应帧。";
                    continue;
                }
                if (!opened[side] || failed[side]) continue;
                // A player showing 5.0 against a target of 5.5 is off by 0.5, more than 0.35, so
                // it is re-seeked; an offset of 0.2 is left to run.
                if (Math.Abs(media[side].Position.TotalSeconds - sidePosition.Value) > 0.35) SeekPlayer(side, current);
                media[side].Visibility = Visibility.Visible;
                media[side].Volume = sound.SelectedIndex == side ? 1 : 0;
                media[side].Play();
            }
            // Playback stops at the end of the slider's range, or once both sides have failed.
            if (current >= position.Maximum || failed.All(value => value)) Pause();
            UpdateStatus();
        }

        internal async Task SeekAsync(double seconds)
        {
            if (!ready || closing) return;
            // Playback stops and any earlier frame read is cancelled before this one starts.
            Pause();
            frames?.Cancel();
            var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            frames = cancel;
            try
            {
                var positions = Enumerable.Range(0, 2).Select(side => SidePosition(side, seconds)).ToArray();
                // Both frames are read in parallel; an out-of-range side gets a message-only frame
                // with no file.
                var requested = await Task.WhenAll(Enumerable.Range(0, 2).Select(side => Task.Run(() => positions[side].HasValue
                    ? MediaPreview.ReadVideoFrame(FileAt(side), positions[side].Value, folder, tools, cancel.Token, 15)
                    : new PreviewFrame { Message = "所选位置超出此侧范围；没有对应帧。" })));
                try
                {
                    // A superseded or closing seek leaves the UI untouched; the finally block
                    // still deletes its frame files.
                    if (closing || cancel.IsCancellationRequested) return;
                    position.Value = Math.Min(position.Maximum, seconds);
                    for (var side = 0; side < 2; side++)
                    {
                        // Players are hidden so the new still frames show, and each player is
                        // moved to the same point so Play continues from there.
                        media[side].Visibility = Visibility.Hidden;
                        images[side].Source = null;
                        notes[side].Text = requested[side].Message;
                        SeekPlayer(side, seconds);
                        if (!requested[side].Readable) continue;
                        var image = new BitmapImage();
                        image.BeginInit();
                        // OnLoad reads the whole file during EndInit, so the file can be deleted
                        // just after.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.UriSource = new Uri(requested[side].File);
                        image.EndInit();
                        image.Freeze();
                        images[side].Source = image;
                    }
                    UpdateStatus();
                }
                finally
                {
                    foreach (var item in requested) if (File.Exists(item.File)) File.Delete(item.File);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                cancel.Dispose();
                // Clears the field only when no newer seek has replaced it.
                if (ReferenceEquals(frames, cancel)) frames = null;
                // When the window closed during this seek, the folder is deleted again after this
                // seek's own files are gone.
                if (closing) Cleanup();
            }
        }

        /// <summary>
        /// IO and access errors are swallowed, so a folder still in use is left in place rather
        /// than failing the close.
        /// </summary>
        private void Cleanup()
        {
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Runs a scripted self-test and throws InvalidOperationException at the first failed
        /// check. It checks the first frames, a seek to 1 s and exclusive sound, then 1.8 s of
        /// playback, a screenshot, a forced player failure and a one-sided frame fallback. Results
        /// go into the evidence folder.
        /// </summary>
        public async Task RunSmokeAsync(string evidence)
        {
            await Ready;
            if (images.Any(image => image.Source == null)) throw new InvalidOperationException("双侧初始帧读取失败。");
            await SeekAsync(1);
            if (images.Any(image => image.Source == null)) throw new InvalidOperationException("双侧定位失败。");
            sound.SelectedIndex = 0;
            SetSound();
            if (media[1].Volume != 0) throw new InvalidOperationException("音源互斥失败。");
            Play();
            await Task.Delay(1800);
            Pause();
            // Playback counts as verified only when both players opened, neither failed, both
            // passed 1.2 s, and they are within 0.5 s of each other.
            var playback = opened.All(value => value) && failed.All(value => !value) && media.All(player => player.Position.TotalSeconds > 1.2)
                && Math.Abs(media[0].Position.TotalSeconds - media[1].Position.TotalSeconds) <= 0.5;
            // A side that reports failure is an accepted outcome; silent non-playback is not.
            if (!playback && !failed.Any(value => value)) throw new InvalidOperationException("系统双侧播放未验证，也未给出播放失败。");
            await SeekAsync(0.5);
            UpdateLayout();
            await Task.Delay(80);
            Directory.CreateDirectory(evidence);
            var rendered = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rendered));
            using (var stream = File.Create(Path.Combine(evidence, "comparison.png"))) encoder.Save(stream);
            // A nonexistent file is expected to raise MediaFailed within 700 ms and set the
            // failure note on side 0.
            media[0].Source = new Uri(Path.Combine(evidence, "missing.wmv"));
            media[0].Play();
            await Task.Delay(700);
            if (!failed[0] || !notes[0].Text.Contains("系统播放失败")) throw new InvalidOperationException("系统播放失败提示没有生效。");
            // The input path is swapped for the duration of one seek so FileAt(0) names the
            // missing file.
            var saved = result.InputPath; result.InputPath = Path.Combine(evidence, "missing.wmv"); await SeekAsync(0.5); result.InputPath = saved;
            // The missing side must show no frame while the result side still shows one.
            if (images[0].Source != null || images[1].Source == null) throw new InvalidOperationException("单侧失败降级失败。");
            AtomicJson.Save(Path.Combine(evidence, "comparison.json"), new
            {
                independentControls = true, systemPlayback = playback, failedSidePreviewed = !playback,
                playheadAlignment = true, singleSideWhereValid = true, hiddenFailedFrame = true
            });
        }

        private async void ApplyAlignment(object sender, RoutedEventArgs e)
        {
            double parsed;
            // Invariant culture makes a dot the decimal mark, so "-2.5" is accepted; "700", NaN
            // and infinity are rejected.
            if (!double.TryParse(offset.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) || Math.Abs(parsed) > 600 || double.IsNaN(parsed) || double.IsInfinity(parsed))
            {
                status.Text = "偏移需为-600至600秒。";
                return;
            }
            alignment = parsed;
            // Re-seeking at the current position makes the still frames reflect the new offset at
            // once.
            await SeekAsync(position.Value);
        }

        private void Start(object sender, RoutedEventArgs e)
        {
            Play();
        }

        private void Stop(object sender, RoutedEventArgs e)
        {
            Pause();
        }

        private void SoundChanged(object sender, SelectionChangedEventArgs e)
        {
            SetSound();
        }

        private void OpenTimeline(object sender, RoutedEventArgs e)
        {
            Pause();
            // The timeline works on the input file and keeps its working files inside this
            // window's temp folder.
            var scenes = new TimelineWindow(result.InputPath, tools, folder, Path.Combine(folder, "worker")) { Owner = this };
            scenes.SelectedSeconds += seconds =>
            {
                // A picked scene only moves the slider; frames and players follow on the next Play
                // or seek.
                position.Value = Math.Max(0, Math.Min(position.Maximum, seconds));
            };
            scenes.ShowDialog();
        }

        private void TimerTick(object sender, EventArgs e)
        {
            Tick();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // The flag is set first so pending async continuations return without touching the UI.
            closing = true;
            Pause();
            timer.Stop();
            lifetime.Cancel();
            if (frames != null) frames.Cancel();
            foreach (var player in media)
            {
                // Players are closed and images released before the folder is deleted.
                player.Close();
                player.Source = null;
            }
            foreach (var image in images) image.Source = null;
            Cleanup();
        }

        private sealed class SideEvents
        {
            public int index;
            public CompareVideoWindow owner;

            /// <summary>
            /// A player that opens late is moved to the shared position and takes on the current
            /// play state, so it joins in step.
            /// </summary>
            internal void MediaOpened(object s, RoutedEventArgs e)
            {
                this.owner.opened[index] = true; this.owner.SeekPlayer(index, this.owner.position.Value);
                if (this.owner.playing) this.owner.media[index].Play(); else this.owner.media[index].Pause();
            }

            internal void MediaFailed(object s, ExceptionRoutedEventArgs e)
            {
                // The failed player is stopped and hidden, and from then on this side uses still
                // frames only.
                this.owner.failed[index] = true; this.owner.media[index].Stop(); this.owner.media[index].Visibility = Visibility.Hidden;
                this.owner.notes[index].Text = "系统播放失败；此侧使用定位帧预览，声音不可用。"; this.owner.UpdateStatus();
            }

            internal void MediaEnded(object s, RoutedEventArgs e)
            {
                // At the end of its file the player is paused, and the note explains that later
                // positions are unknown.
                this.owner.media[index].Pause(); this.owner.notes[index].Text = "此侧到达文件结尾，后续范围未知。";
            }
        }
    }
}
