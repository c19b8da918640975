/*
 * Builds a WPF tool window for checking folders and copies, finding reference files, and pulling
 * usable content out of damaged media, and it includes a self-test that drives that window. The
 * constructor lays out three path boxes, four tabs, an action panel, a results table and a status
 * line, and registers every action button through ActionButton. Each button's integer Tag decides
 * which tab shows it. A click runs one operation at a time: the shared cancellation source doubles
 * as the busy flag, results go into the rows collection, and the table shows either all of them or
 * a filtered copy. Most work is sent to WorkerClient as a RepairRequest, and a cancel request is
 * passed back through a file path that the worker reports.
 */
using Fixer.Core;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Fixer.Desktop {
    public sealed class AdvancedToolsWindow : Window {
        /// <summary>
        /// Both values are parsed with the invariant culture, so a fraction must use a dot, as in
        /// "1.5".
        /// </summary>
        readonly TextBox extractStart = new TextBox { Text = "0", Width = 65, Margin = new Thickness(4) }, extractLength = new TextBox { Text = "10", Width = 65, Margin = new Thickness(4) };
        /// <summary>
        /// The panel's Tag of 3 means RefreshGroups shows these boxes only on the fourth tab, the
        /// same tab ActionButton picks for the three buttons below.
        /// </summary>
        void AddExtractionActions() {
            WrapPanel times = new WrapPanel { Tag = 3 };
            times.Children.Add(new TextBlock { Text = "画面/片段起点(秒)", VerticalAlignment = VerticalAlignment.Center });
            times.Children.Add(extractStart);
            times.Children.Add(new TextBlock { Text = "长度(秒)", VerticalAlignment = VerticalAlignment.Center });
            times.Children.Add(extractLength);
            actions.Children.Add(times);
            ActionButton("单独抢救声音", () => ExtractContent("extract-audio"));
            ActionButton("导出有效画面", () => ExtractContent("extract-frames"));
            ActionButton("抢救选定片段", () => ExtractContent("extract-clip"));
        }
        /// <summary>
        /// A failed parse throws inside the button's work, so the click handler shows the message
        /// in the status line and no request is sent. Each verified export gets its own row, and a
        /// final row summarises the state, message and warnings.
        /// </summary>
        async Task ExtractContent(string operation) {
            if (!double.TryParse(extractStart.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double start) || !double.TryParse(extractLength.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double length)) throw new ArgumentException("请输入有效秒数。");
            RepairResult result = await ExecuteRequest(new RepairRequest { InputPath = input.Text, OutputDirectory = output.Text, Operation = operation, ExtractStartSeconds = start, ExtractDurationSeconds = length, Tools = tools });
            foreach (var exported in result.Exports) Add(new ToolRow { File = input.Text, State = "部分内容", Detail = exported.Kind + " 已单独验证", Output = exported.Path });
            Add(new ToolRow { State = result.State.ToString(), Detail = result.Message + " " + string.Join(" ", result.Warnings) });
        }
        /// <summary>
        /// Each handler copies the text box values and the token into locals before Task.Run,
        /// because the background thread must not read WPF controls.
        /// </summary>
        void AddIntegrityActions() {
            ActionButton("比较拷贝", async () => { string left = input.Text, right = other.Text; var token = cancellation.Token; foreach (var item in await Task.Run(() => FileIntegrity.Compare(left, right, token), token)) Add(new ToolRow { File = item.RelativePath, State = item.State, Detail = item.Detail }); });
            // If either the save dialog or the confirmation is declined, the handler returns
            // normally and the status line still reports completion. The manifest is built and
            // written on a worker thread.
            ActionButton("创建校验清单", async () => { var save = new SaveFileDialog { Filter = "校验清单|*.json", FileName = "Fixer-SHA256.json" }; if (save.ShowDialog(this) != true) return; string source = input.Text, path = save.FileName; var token = cancellation.Token; if (MessageBox.Show(this, "清单记录相对文件名、长度及哈希，仅在本机保存。已有清单不会被覆盖。", "保存范围", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return; await Task.Run(() => FileIntegrity.SaveNew(FileIntegrity.Create(source, token), path), token); Add(new ToolRow { State = "已保存", Output = path, Detail = "保存后请将清单放在被检查目录之外。" }); });
            ActionButton("复查校验清单", async () => { string directory = input.Text, manifest = other.Text; var token = cancellation.Token; foreach (var item in await Task.Run(() => FileIntegrity.Verify(FileIntegrity.Load(manifest), directory, token), token)) Add(new ToolRow { File = item.RelativePath, State = item.State, Detail = item.Detail }); });
        }

        /// <summary>
        /// Every operation gets its own button title, and each lambda captures that iteration's
        /// operation string. None of these titles are in ActionButton's lists, so all three fall
        /// into group 2, the photo tab.
        /// </summary>
        void AddMetadataActions() { foreach (string operation in new[] { "metadata-info", "metadata-strip", "metadata-organize" }) { string title = operation == "metadata-info" ? "查看拍摄信息" : operation == "metadata-strip" ? "另存移除定位" : "按拍摄日期另存"; ActionButton(title, async () => { RepairResult result = await Execute(input.Text, operation); Add(new ToolRow { File = input.Text, State = result.State.ToString(), Detail = result.Message, Output = result.OutputPath }); }); } }
        void AddNalActions() {
            // Selecting index 1 sends "hevc"; any other selection sends "h264". The frame rate
            // defaults to 25 and is parsed with the invariant culture when the button is clicked.
            ComboBox codec = new ComboBox { Tag = 3, Width = 90, Margin = new Thickness(4), ItemsSource = new[] { "H.264", "H.265" }, SelectedIndex = 0 }; TextBox rate = new TextBox { Tag = 3, Width = 55, Text = "25", Margin = new Thickness(4) };
            actions.Children.Add(codec); actions.Children.Add(new TextBlock { Tag = 3, Text = "播放帧率", VerticalAlignment = VerticalAlignment.Center }); actions.Children.Add(rate);
            ActionButton("无参考视频抢救", async () => {
                if (!double.TryParse(rate.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) throw new ArgumentException("请输入有效帧率。");
                // SalvageWithoutReference is set together with the codec and frame rate, because
                // without a reference file there is no timing to take from elsewhere.
                RepairResult result = await ExecuteRequest(new RepairRequest { InputPath = input.Text, OutputDirectory = output.Text, Tools = tools, Operation = "nal-salvage", NoReferenceCodec = codec.SelectedIndex == 1 ? "hevc" : "h264", SalvageWithoutReference = true, NoReferenceFrameRate = value });
                // Each recovered segment becomes a row, and its detail says the original timing is
                // unknown and gives the playback frame rate that was used.
                foreach (RecoverySegment segment in result.Segments) Add(new ToolRow { File = input.Text, State = "部分视频", Detail = segment.Frames + "帧；原时间未知；播放帧率" + segment.PlaybackFrameRate, Output = segment.OutputPath });
                Add(new ToolRow { State = result.State.ToString(), Detail = result.Message + " " + string.Join(" ", result.Warnings) });
            });
        }

        /// <summary>
        /// searchedSource holds the input path as it was when the search ran. A later double-click
        /// therefore passes that path to the callback, even if the input box has changed since.
        /// </summary>
        Action<string, string> selectReference; string searchedSource = "";
        /// <summary>
        /// Without a callback, double-clicking a candidate does nothing.
        /// </summary>
        public void SetReferenceSelection(Action<string, string> selection) { selectReference = selection; }
        void AddReferenceActions() {
            ActionButton("寻找参考", async () => {
                searchedSource = input.Text;
                RepairResult result = await ExecuteRequest(new RepairRequest { InputPath = input.Text, OutputDirectory = output.Text, ReferencePath = other.Text, Operation = "references", Tools = tools });
                foreach (ReferenceCandidate candidate in result.ReferenceCandidates) Add(new ToolRow { File = candidate.Path, State = "参考候选", Detail = candidate.Evidence + " 双击选用。", Output = candidate.Path });
                // A status row is added only when there are no candidates, so an empty search
                // still gives feedback.
                if (result.ReferenceCandidates.Count == 0) Add(new ToolRow { State = result.State.ToString(), Detail = result.Message });
                foreach (string warning in result.Warnings) Add(new ToolRow { State = "说明", Detail = warning });
            });
            // The double-click is ignored while an operation is running, when the row is not a
            // reference candidate, or when no callback has been set. Otherwise the user confirms,
            // and the callback receives the searched file and the candidate's path.
            table.MouseDoubleClick += (s, e) => { if (cancellation != null || !(table.SelectedItem is ToolRow row) || row.State != "参考候选" || selectReference == null) return; if (MessageBox.Show(this, row.Detail + "\n\n将此文件设为被搜索原件的参考？", "选用参考", MessageBoxButton.OKCancel) == MessageBoxResult.OK) { selectReference(searchedSource, row.Output); status.Text = "已设置参考；修复时仍会验证实际兼容性。"; } };
        }
        /// <summary>
        /// Progress messages go through Dispatcher.Invoke so that status is set on the UI thread.
        /// The worker reports its cancel-file path through the second callback, and the third
        /// callback reads the current cancellation source, so it must only run while an operation
        /// is active.
        /// </summary>
        Task<RepairResult> ExecuteRequest(RepairRequest request) { return WorkerClient.ExecuteAsync(request, cache, p => Dispatcher.Invoke(() => status.Text = p.Message), p => cancelFile = p, () => cancellation.IsCancellationRequested); }
        static void Require(bool value, string name) { if (!value) throw new InvalidOperationException("扩展界面验证失败：" + name); }
        /// <summary>
        /// Single throws if the title matches no button or more than one. The tab is switched to
        /// the button's group before the click is raised. The async click handler sets cancellation
        /// before its first await, so polling until it returns to null waits for the handler's
        /// finally block. After 60 seconds the operation is cancelled and a TimeoutException names
        /// the button.
        /// </summary>
        async Task ClickAndWait(string title) { var button = actions.Children.OfType<Button>().Single(b => Equals(b.Content, title)); toolTabs.SelectedIndex = (int)button.Tag; button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); var started = DateTime.UtcNow; while (cancellation != null) { if ((DateTime.UtcNow - started).TotalSeconds > 60) { Cancel(); throw new TimeoutException(title); } await Task.Delay(25); } }
        /// <summary>
        /// The element is rendered at 96 DPI using its current actual size, and File.Create
        /// overwrites any existing PNG.
        /// </summary>
        static void Screenshot(FrameworkElement view, string path){view.UpdateLayout();var image=new RenderTargetBitmap((int)view.ActualWidth,(int)view.ActualHeight,96,96,PixelFormats.Pbgra32);image.Render(view);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(image));using(var stream=File.Create(path))encoder.Save(stream);}
        /// <summary>
        /// Builds a known fixture and then clicks through the window's actions in order. Each check
        /// throws through Require, so a failure stops the run before the summary JSON is written.
        /// </summary>
        public async Task RunExpansionSmokeAsync(string evidence,string heic) {
            evidence=Path.GetFullPath(evidence);Directory.CreateDirectory(evidence);
            string source=Path.Combine(evidence,"source"),copy=Path.Combine(evidence,"copy"),reference=Path.Combine(evidence,"references");Directory.CreateDirectory(source);Directory.CreateDirectory(copy);Directory.CreateDirectory(reference);
            // The source folder gets a valid JPEG, a valid PNG and a zero-byte JPEG, so a scan
            // should give three rows with both healthy and failed results.
            string photo=Path.Combine(source,"正常照片.jpg"),png=Path.Combine(source,"正常图片.png"),damaged=Path.Combine(source,"损坏文件.jpg");
            using(var bitmap=new System.Drawing.Bitmap(32,24)){using(var g=System.Drawing.Graphics.FromImage(bitmap))g.Clear(System.Drawing.Color.CornflowerBlue);bitmap.Save(photo,System.Drawing.Imaging.ImageFormat.Jpeg);bitmap.Save(png,System.Drawing.Imaging.ImageFormat.Png);}
            File.WriteAllBytes(damaged,new byte[0]);File.Copy(photo,Path.Combine(reference,"正常参考.jpg"));
            // The copy folder starts as an exact copy of source, and then its damaged file is
            // overwritten with one byte. Comparing the two folders should therefore report both
            // changed and identical files.
            foreach(string sourceFile in Directory.GetFiles(source)) File.Copy(sourceFile,Path.Combine(copy,Path.GetFileName(sourceFile)));File.WriteAllBytes(Path.Combine(copy,"损坏文件.jpg"),new byte[]{1});
            // The timer can only count ticks while the dispatcher is free, so the later check of
            // ticks > 5 shows that the UI stayed responsive during the run.
            output.Text=Path.Combine(evidence,"results");int ticks=0;var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(40)};timer.Tick+=(s,e)=>ticks++;timer.Start();
            try {
                input.Text=source;await ClickAndWait("扫描文件夹");Require(rows.Count==3&&rows.Any(r=>r.State=="Healthy")&&rows.Any(r=>r.State=="Failed"),"混合目录隔离扫描 "+status.Text);
                // With the filter on, exactly one row may remain after hiding rows that are
                // "Healthy" or "一致". That row is the failed empty file.
                abnormal.IsChecked=true;Require(table.ItemsSource.Cast<object>().Count()==1,"异常筛选");abnormal.IsChecked=false;
                other.Text=copy;await ClickAndWait("比较拷贝");Require(rows.Any(r=>r.State=="变化")&&rows.Any(r=>r.State=="一致"),"拷贝比较");
                input.Text=photo;other.Text=reference;await ClickAndWait("寻找参考");Require(rows.Count(r=>r.State=="参考候选")==1,"正常参考筛选");
                await ClickAndWait("查看拍摄信息");Require(rows.Count==1&&rows[0].Detail.Contains("拍摄时间"),"拍摄信息入口");
                await ClickAndWait("另存移除定位");Require(rows.Any(r=>File.Exists(r.Output)),"元数据副本");
                // ffmpeg generates one second of a 500 Hz sine tone as 16-bit PCM WAV. A non-zero
                // exit code stops the test.
                string audio=Path.Combine(evidence,"audio.wav");Require(ProcessRunner.Run(tools.FfmpegPath,new[]{"-v","error","-f","lavfi","-i","sine=frequency=500","-t","1","-c:a","pcm_s16le",audio},20).ExitCode==0,"音频生成");
                input.Text=audio;await ClickAndWait("诊断文件");Require(rows.Any(r=>r.State=="Healthy"),"音频隔离诊断");
                // Bytes 4 to 7 of a RIFF file hold its size field. Zeroing them damages the WAV,
                // which the RAW preview entry must then reject as Unsupported without adding any
                // file to the output folder.
                int audioOutputs=Directory.GetFiles(output.Text).Length;byte[] bytes=File.ReadAllBytes(audio);Array.Clear(bytes,4,4);File.WriteAllBytes(audio,bytes);await ClickAndWait("抢救RAW预览");Require(rows.Count==1&&rows[0].State=="Unsupported"&&Directory.GetFiles(output.Text).Length==audioOutputs,"RAW入口拒绝音频且不产生误操作输出");
                string bitmap=Path.Combine(evidence,"metadata.bmp");using(var image=new System.Drawing.Bitmap(8,8))image.Save(bitmap,System.Drawing.Imaging.ImageFormat.Bmp);input.Text=bitmap;await ClickAndWait("查看拍摄信息");Require(rows.Count==1&&rows[0].State=="Unsupported","不支持元数据格式的隔离反馈");
                // The HEIF step runs only when a path is given. The preview window is placed far
                // off-screen and is awaited until Ready before the screenshot is taken.
                if(!string.IsNullOrEmpty(heic)){input.Text=heic;await ClickAndWait("诊断文件");Require(rows.Any(r=>r.State=="Healthy"),"HEIF隔离主图诊断");var preview=new PreviewWindow(new RepairResult{InputPath=heic,MediaType="image",State=RecoveryState.Healthy,Verified=true,Message="HEIF主图"},tools){Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual};preview.Show();await Task.Delay(100);await preview.Ready;Screenshot(preview,Path.Combine(evidence,"heif-preview.png"));preview.Close();}
                // Monitoring runs until it is cancelled, so the button is clicked directly instead
                // of through ClickAndWait. The loop waits up to 20 seconds for three rows, and the
                // actions panel must still be disabled, which shows the monitor is still running.
                // The test then cancels and waits for the handler's finally block.
                input.Text=source;watchInterval.Text="1";watchStable.Text="1";toolTabs.SelectedIndex=0;int before=Directory.GetFiles(output.Text).Length;actions.Children.OfType<Button>().Single(b=>Equals(b.Content,"启动定时监控")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));var wait=DateTime.UtcNow;while(rows.Count<3&&(DateTime.UtcNow-wait).TotalSeconds<20)await Task.Delay(50);Require(rows.Count>=3&&!actions.IsEnabled,"稳定后隔离监控");Cancel();while(cancellation!=null)await Task.Delay(25);
                // An unchanged output file count shows that monitoring only diagnoses. The saved
                // settings must also point to the watched source folder.
                Require(Directory.GetFiles(output.Text).Length==before,"监控只诊断");Require(WatchSettingsStore.Load(Path.Combine(cache,"watch-settings.json")).Directory==source,"监控配置保存");Require(ticks>5,"界面响应");
                Screenshot(this,Path.Combine(evidence,"advanced.png"));
                // 850 by 600 equals MinWidth and MinHeight, so this checks that the table is still
                // usable at the smallest size allowed.
                Width=850;Height=600;await Task.Delay(100);
                Require(table.ActualHeight>40,"最小窗口表格可用");
                Screenshot(this,Path.Combine(evidence,"advanced-small.png"));
                toolTabs.SelectedIndex=2;await Task.Delay(50);Screenshot(this,Path.Combine(evidence,"photo-tools.png"));
                toolTabs.SelectedIndex=3;await Task.Delay(50);Screenshot(this,Path.Combine(evidence,"video-tools.png"));
                // Every flag is a literal true except HeifPreview. This line is reached only if
                // every Require before it passed.
                File.WriteAllText(Path.Combine(evidence,"advanced-smoke.json"),Json.Serialize(new{Scan=true,Audio=true,Raw=true,Integrity=true,References=true,Metadata=true,HeifPreview=!string.IsNullOrEmpty(heic),Watch=true,WatchDiagnoseOnly=true,WatchSettings=true,Responsive=true,MinWindow=true,Tabs=true,Ticks=ticks}));
            } finally {timer.Stop();if(cancellation!=null)Cancel();}
        }

        /// <summary>
        /// Which value the "other" box holds depends on the action: the copy folder, the reference
        /// folder, or the manifest path.
        /// </summary>
        readonly TextBox input = new TextBox(), other = new TextBox(), output = new TextBox();
        readonly TextBlock status = new TextBlock { Text = "选择目录或文件后执行。", TextWrapping = TextWrapping.Wrap };
        readonly WrapPanel actions = new WrapPanel();
        readonly TabControl toolTabs = new TabControl { Margin = new Thickness(0, 8, 0, 6) };
        /// <summary>
        /// Every result row lives here, and the table is bound either to this collection or to a
        /// filtered snapshot of it.
        /// </summary>
        readonly ObservableCollection<ToolRow> rows = new ObservableCollection<ToolRow>();
        readonly ToolSettings tools; readonly string cache;
        /// <summary>
        /// A non-null cancellation means an operation is running, and every entry point checks it.
        /// closing records a window close that was requested during an operation, so that
        /// ActionButton can finish the close later.
        /// </summary>
        CancellationTokenSource cancellation; bool closing; readonly CheckBox abnormal = new CheckBox { Content = "只看异常", Margin = new Thickness(8) };
        readonly DataGrid table = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, HorizontalGridLinesBrush=new SolidColorBrush(Color.FromRgb(232,236,245)), Background=System.Windows.Media.Brushes.White,RowHeight=32,HeadersVisibility=DataGridHeadersVisibility.Column, Margin = new Thickness(0, 12, 0, 12) };
        /// <summary>
        /// The defaults of 60 and 15 seconds are replaced by saved watch settings when those can be
        /// read.
        /// </summary>
        readonly TextBox watchInterval = new TextBox { Text = "60", Width = 55, Margin = new Thickness(4) }, watchStable = new TextBox { Text = "15", Width = 55, Margin = new Thickness(4) };
        readonly CheckBox watchSound = new CheckBox { Content = "异常提示音", Margin = new Thickness(8) };

        /// <summary>
        /// Set through the worker callback and read by Cancel. It is volatile because the two can
        /// run on different threads. It is reset to empty after each operation.
        /// </summary>
        volatile string cancelFile = "";
        public AdvancedToolsWindow(ToolSettings settings, string store, string selected, string resultDirectory) {
            tools = settings;cache=store;Title="Fixer · 检查与内容抢救";Width=1050;Height=740;MinWidth=850;MinHeight=600;
            WindowStartupLocation=WindowStartupLocation.CenterOwner;Style=Application.Current?.TryFindResource(typeof(Window)) as Style;Grid grid=new Grid{Margin=new Thickness(24)};Content=grid;
            // Rows 0 to 7 hold the title, subtitle, three path rows, tool panel, table and status
            // line. Only the table row is star-sized, and SetPathControls relies on the path rows
            // being 2 to 4.
            foreach(var row in new[]{GridLength.Auto,GridLength.Auto,GridLength.Auto,GridLength.Auto,GridLength.Auto,GridLength.Auto,new GridLength(1,GridUnitType.Star),GridLength.Auto})grid.RowDefinitions.Add(new RowDefinition{Height=row});
            Put(grid,new TextBlock{Text="检查与内容抢救",FontSize=24,FontWeight=FontWeights.Bold},0);Put(grid,new TextBlock{Text="检查拷贝、寻找参考、抢救可用内容。每次输出另存。",Margin=new Thickness(0,8,0,14)},1);
            Put(grid,PathRow("原文件 / 扫描目录",input,true),2);Put(grid,PathRow("副本 / 参考目录",other,true),3);Put(grid,PathRow("结果保存目录",output,false),4);
            input.Text=selected??"";output.Text=resultDirectory;
            StackPanel toolPanel=new StackPanel();
            // These tab indices, 0 to 3, are the group numbers that ActionButton stores in each
            // button's Tag.
            foreach(string title in new[]{"健康检查","拷贝与参考","照片抢救","视频与声音"})
                toolTabs.Items.Add(new TabItem{Header=title,Padding=new Thickness(16,8,16,8)});
            toolPanel.Children.Add(toolTabs);
            toolPanel.Children.Add(new ScrollViewer{Content=actions,MaxHeight=160,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
            WrapPanel controlRow=new WrapPanel();
            controlRow.Children.Add(abnormal);
            var cancel=new Button{Content="取消",Margin=new Thickness(4)};cancel.Click+=(s,e)=>Cancel();controlRow.Children.Add(cancel);
            var export=new Button{Content="导出本机清单",Margin=new Thickness(4)};export.Click+=Export;controlRow.Children.Add(export);
            toolPanel.Children.Add(controlRow);
            Put(grid,toolPanel,5);
            var open=new Button{Content="打开所选输出",Margin=new Thickness(4)};
            // Only an existing output that FolderScan accepts as media is opened through the
            // shell. A failure to launch only updates the status line.
            open.Click+=(s,e)=>{ if(table.SelectedItem is ToolRow row&&File.Exists(row.Output)&&FolderScan.IsMedia(row.Output))try{Process.Start(new ProcessStartInfo(row.Output){UseShellExecute=true});}catch(Exception exception)when(exception is System.IO.IOException||exception is System.ComponentModel.Win32Exception){status.Text="无法打开输出，请使用对应媒体软件。";} };
            controlRow.Children.Add(open);
            Put(grid,table,6);Put(grid,status,7);table.ItemsSource=rows;
            // The file and state columns show the FileLabel and StateLabel properties, but the
            // file tooltip binds the raw File path.
            foreach(var item in new[]{new[]{"文件","FileLabel"},new[]{"状态","StateLabel"},new[]{"说明","Detail"},new[]{"输出","Output"}}){
                // 为每张表格列设置 ToolTip 绑定：用户可查看单元格完整值而无需拖宽列
                var toolTipStyle=new Style(typeof(TextBlock));toolTipStyle.Setters.Add(new Setter(TextBlock.ToolTipProperty,new Binding(item[0]=="文件"?"File":item[1])));
                // The star weights are 2 for file, 1 for state, 3 for description and 2 for
                // output, so the description gets three eighths of the width.
                table.Columns.Add(new DataGridTextColumn{Header=item[0],Binding=new Binding(item[1]),ElementStyle=toolTipStyle,Width=new DataGridLength(item[0]=="说明"?3:item[0]=="状态"?1:2,DataGridLengthUnitType.Star)});
            }
            abnormal.Checked+=(s,e)=>Refresh();abnormal.Unchecked+=(s,e)=>Refresh();
            // Registration order sets the order of buttons inside each tab's wrap panel.
            ActionButton("扫描文件夹",Scan);
            AddIntegrityActions();
            // These dialogs are modal and return a completed task, so the window stays in its busy
            // state until the dialog closes.
            ActionButton("副本互补恢复", () => { new CopyRecoveryWindow(tools, cache, input.Text, output.Text) { Owner = this }.ShowDialog(); return Task.CompletedTask; });
            ActionButton("JPEG局部区域抢救", () => { new RegionRecoveryWindow(tools, cache, input.Text, output.Text, "jpeg-regions") { Owner = this }.ShowDialog(); return Task.CompletedTask; });
            ActionButton("DNG传感器重建", () => { new DngRecoveryWindow(tools, cache, input.Text, output.Text) { Owner = this }.ShowDialog(); return Task.CompletedTask; });
            ActionButton("HEIC网格区域恢复", () => { new RegionRecoveryWindow(tools, cache, input.Text, output.Text, "heic-grid") { Owner = this }.ShowDialog(); return Task.CompletedTask; });
            AddReferenceActions();
            AddExtractionActions();
            AddNalActions();
            AddMetadataActions();
            AddWatchActions();
            ActionButton("诊断文件",async()=>{RepairResult result=await Execute(input.Text,"diagnose");Add(new ToolRow{File=input.Text,State=result.State.ToString(),Detail=result.Message});});
            ActionButton("修复文件",async()=>{RepairResult result=await Execute(input.Text,"repair");Add(new ToolRow{File=input.Text,State=result.State.ToString(),Detail=result.Message+" "+string.Join(" ",result.Warnings),Output=result.OutputPath});});
            ActionButton("抢救RAW预览",async()=>{RepairResult result=await Execute(input.Text,"raw-preview");Add(new ToolRow{File=input.Text,State=result.State.ToString(),Detail=result.Message,Output=result.OutputPath});});
            ActionButton("抢救照片缩略图",async()=>{RepairResult result=await Execute(input.Text,"thumbnail");Add(new ToolRow{File=input.Text,State=result.State.ToString(),Detail=result.Message,Output=result.OutputPath});});
            // RefreshGroups is also called directly, so the first tab's buttons are visible even
            // if setting index 0 raises no SelectionChanged.
            toolTabs.SelectionChanged+=(s,e)=>RefreshGroups();toolTabs.SelectedIndex=0;RefreshGroups();Closing+=OnClosing;
        }
        static void Put(Grid grid,UIElement element,int row){Grid.SetRow(element,row);grid.Children.Add(element);}
        /// <summary>
        /// The output row passes false and so offers only a folder picker. The other rows can also
        /// pick a single file.
        /// </summary>
        UIElement PathRow(string title,TextBox box,bool fileChoice){Grid grid=new Grid{Margin=new Thickness(0,4,0,4)};grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(150)});grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});PutLabel(grid,title);box.MinHeight=30;box.VerticalContentAlignment=VerticalAlignment.Center;Grid.SetColumn(box,1);grid.Children.Add(box);StackPanel panel=new StackPanel{Orientation=Orientation.Horizontal};var folder=new Button{Content="目录",Margin=new Thickness(5,0,0,0)};folder.Click+=(s,e)=>{using(var dialog=new System.Windows.Forms.FolderBrowserDialog())if(dialog.ShowDialog()==System.Windows.Forms.DialogResult.OK)box.Text=dialog.SelectedPath;};panel.Children.Add(folder);if(fileChoice){var file=new Button{Content="文件",Margin=new Thickness(5,0,0,0)};file.Click+=(s,e)=>{var dialog=new OpenFileDialog();if(dialog.ShowDialog(this)==true)box.Text=dialog.FileName;};panel.Children.Add(file);}Grid.SetColumn(panel,2);grid.Children.Add(panel);return grid;}
        static void PutLabel(Grid grid,string text){grid.Children.Add(new TextBlock{Text=text,VerticalAlignment=VerticalAlignment.Center});}
        /// <summary>
        /// The tab is chosen by exact title: scan, diagnose, repair and monitoring go to 0,
        /// integrity, reference and copy tools go to 1, audio and video extraction go to 3, and any
        /// other title goes to 2. For example, "抢救RAW预览" lands on the photo tab.
        /// </summary>
        void ActionButton(string title,Func<Task> work){int group=new[]{"扫描文件夹","诊断文件","修复文件","启动定时监控"}.Contains(title)?0:new[]{"比较拷贝","创建校验清单","复查校验清单","寻找参考","副本互补恢复"}.Contains(title)?1:new[]{"单独抢救声音","导出有效画面","抢救选定片段","无参考视频抢救"}.Contains(title)?3:2;var button=new Button{Content=title,Tag=group,Margin=new Thickness(3),Padding=new Thickness(10,7,10,7)};
            // A click while busy is ignored. Otherwise the handler clears the previous results,
            // locks the actions and the path rows, and runs the work. Completion is reported only
            // if the work was not cancelled. The finally block always clears the busy state, and
            // if a close was deferred, calling Close again now succeeds because cancellation is
            // null.
            button.Click+=async(s,e)=>{if(cancellation!=null)return;cancellation=new CancellationTokenSource();actions.IsEnabled=false;rows.Clear();SetPathControls(false);try{await work();if(!cancellation.IsCancellationRequested)status.Text="处理完成。结果清单保留在本机，可显式导出。";}catch(OperationCanceledException){status.Text="已取消。";}catch(Exception ex){status.Text="未完成："+ex.Message;}finally{cancellation.Dispose();cancellation=null;cancelFile="";actions.IsEnabled=true;SetPathControls(true);if(closing)Close();}};actions.Children.Add(button);}
        /// <summary>
        /// A child is visible only when its boxed integer Tag equals the selected tab index.
        /// </summary>
        void RefreshGroups(){foreach(FrameworkElement child in actions.Children)child.Visibility=Equals(child.Tag,toolTabs.SelectedIndex)?Visibility.Visible:Visibility.Collapsed;}
        void SetPathControls(bool enabled){foreach(UIElement child in ((Grid)Content).Children)if(Grid.GetRow(child)>=2&&Grid.GetRow(child)<=4)child.IsEnabled=enabled;}
        /// <summary>
        /// The filtered view is an array snapshot, so rows added later do not show until Refresh
        /// runs again. This is why Add calls it every time.
        /// </summary>
        void Refresh(){table.ItemsSource=abnormal.IsChecked==true?rows.Where(r=>r.State!="Healthy"&&r.State!="一致").ToArray():(IEnumerable)rows;}
        void Add(ToolRow row){rows.Add(row);Refresh();}
        async Task<RepairResult> Execute(string path,string operation){return await WorkerClient.ExecuteAsync(new RepairRequest{InputPath=path,OutputDirectory=output.Text,Operation=operation,Tools=tools}, cache,p=>Dispatcher.Invoke(()=>status.Text=p.Message),p=>cancelFile=p,()=>cancellation.IsCancellationRequested);}
        /// <summary>
        /// Results and cache folders are excluded from the listing. Folders that cannot be accessed
        /// are listed first, with no diagnosis. Files are then diagnosed one at a time, and
        /// cancellation is checked before each one.
        /// </summary>
        async Task Scan(){
            string directory=input.Text,resultDirectory=output.Text;var token=cancellation.Token;
            var listing=await Task.Run(()=>FolderScan.List(directory,token,new[]{resultDirectory,cache},true,10000),token);foreach(string error in listing.Errors)Add(new ToolRow{File=error,State="无法访问",Detail="尚未诊断"});
            foreach(string path in listing.Files){token.ThrowIfCancellationRequested();RepairResult result=await Execute(path,"diagnose");Add(new ToolRow{File=path,State=result.State.ToString(),Detail=result.Message});}
            // Reaching the listing limit is shown as its own row, so that skipped files are not
            // taken to be healthy.
            if(listing.Limited)Add(new ToolRow{State="扫描上限",Detail="已达到文件或目录数量上限，未扫描部分不计为正常。"});
        }
        /// <summary>
        /// Besides cancelling the token, writes "cancel" to the file the worker reported. An
        /// IOException there is ignored.
        /// </summary>
        void Cancel(){cancellation?.Cancel();if(!string.IsNullOrEmpty(cancelFile))try{System.IO.File.WriteAllText(cancelFile,"cancel");}catch(IOException){}}
        /// <summary>
        /// Closing is vetoed while an operation runs. The close is retried by ActionButton's
        /// finally block once the operation has been cancelled.
        /// </summary>
        void OnClosing(object sender,CancelEventArgs e){if(cancellation!=null){e.Cancel=true;closing=true;Cancel();}}
        /// <summary>
        /// Export is ignored while busy. It writes all rows, not just the filtered view, as UTF-8
        /// without a byte-order mark. Write failures only update the status line.
        /// </summary>
        void Export(object sender,RoutedEventArgs e){if(cancellation!=null)return;var save=new SaveFileDialog{Filter="JSON清单|*.json",FileName="Fixer-检查清单.json"};if(save.ShowDialog(this)!=true)return;if(MessageBox.Show(this,"此清单包含本机文件路径及结果，只保存到你选定的位置。继续？","导出范围",MessageBoxButton.OKCancel)!=MessageBoxResult.OK)return;try{File.WriteAllText(save.FileName,Json.Serialize(rows.ToArray()),new UTF8Encoding(false));}catch(Exception exception)when(exception is IOException||exception is UnauthorizedAccessException){status.Text=exception.Message;}}
        /// <summary>
        /// The panel uses Tag 0, so it appears with the monitoring button on the health-check tab.
        /// </summary>
        void AddWatchActions() {
            WrapPanel panel = new WrapPanel { Tag = 0 };
            panel.Children.Add(new TextBlock { Text = "监控间隔(秒)", VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(watchInterval);
            panel.Children.Add(new TextBlock { Text = "稳定等待(秒)", VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(watchStable);
            panel.Children.Add(watchSound);
            actions.Children.Add(panel);
            ActionButton("启动定时监控", Watch);
            string settings = Path.Combine(cache, "watch-settings.json");
            if (File.Exists(settings)) {
                // A saved directory fills the input box only when it is empty. On a read error the
                // settings file is left as it is and only the status line changes.
                try { WatchConfiguration saved = WatchSettingsStore.Load(settings); watchInterval.Text = saved.IntervalSeconds.ToString(); watchStable.Text = saved.StableSeconds.ToString(); if (string.IsNullOrWhiteSpace(input.Text)) input.Text = saved.Directory; status.Text = "监控配置已恢复，选择监控目录后点击启动；取消或关闭窗口会停止。"; } catch (Exception exception) when (exception is IOException || exception is ArgumentException || exception is InvalidDataException) { status.Text = "监控配置无法读取，原配置保留；请重新选择参数。"; }
            }
        }
        /// <summary>
        /// The two values are parsed as integers with the current culture.
        /// </summary>
        async Task Watch() {
            if (!int.TryParse(watchInterval.Text, out int interval) || !int.TryParse(watchStable.Text, out int stable)) throw new ArgumentException("请输入整数秒数。");
            // Validate runs before Save, and the sound choice is read once here, so later changes
            // to the checkbox do not affect this run.
            WatchConfiguration configuration = new WatchConfiguration { Directory = input.Text, OutputDirectory = output.Text, IntervalSeconds = interval, StableSeconds = stable };configuration.Validate();WatchSettingsStore.Save(Path.Combine(cache, "watch-settings.json"), configuration);bool sound = watchSound.IsChecked == true;
            status.Text="正在监控；稳定后逐项诊断，点击取消停止。";
            // Each diagnosis adds a row. Once there are more than 500 rows the oldest are dropped,
            // and a non-healthy result can play a sound. The monitor runs until the window's token
            // is cancelled.
            await FolderHealthMonitor.Run(configuration,new[]{cache},path=>Execute(path,"diagnose"),(path,result)=>{Add(new ToolRow{File=path,State=result.State.ToString(),Detail=result.Message});while(rows.Count>500)rows.RemoveAt(0);Refresh();status.Text="监控中，最近检查："+result.Message;if(sound&&result.State!=RecoveryState.Healthy)System.Media.SystemSounds.Exclamation.Play();},cancellation.Token);
        }
    }
}
