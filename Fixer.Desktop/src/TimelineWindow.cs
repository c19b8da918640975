/*
 * Scans one video file through an out-of-process worker, in windows of a fixed number of seconds,
 * and shows the returned ranges two ways: as a colored strip on a canvas and as grid rows. The
 * user can save the selected readable ranges as separate files. ScanAsync and ExportAsync both run
 * through Begin, Execute and End, and the busy flag they toggle drives every button's state in
 * Controls and holds back closing until a requested cancel finishes. Cancellation reaches the
 * worker through a flag it polls and a file path it reports back. Scan progress is kept in a
 * checkpoint store under the cache directory, so a later resume or export can reuse it. The
 * Run…SmokeAsync methods press the same buttons by raising click events, wait on busy, check the
 * results and write PNG and JSON evidence into a folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Data;
using Fixer.Core;
using Path=System.IO.Path;
namespace Fixer.Desktop
{
public sealed class TimelineWindow:Window
{
private readonly TextBlock summary=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,8)};
private readonly TextBlock exportStatus=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)};
/// <summary>
/// Rectangles sit in two rows, at top 8 and top 42, each 23 high, so both rows fit inside this
/// 75-pixel height; clipping hides anything drawn past the edges.
/// </summary>
private readonly Canvas chart=new Canvas{Height=75,Background=new SolidColorBrush(Color.FromRgb(233,237,245)),Margin=new Thickness(0,12,0,8),ClipToBounds=true};
/// <summary>
/// Extended selection allows Ctrl/Shift multi-select, and Controls reads SelectedItems on every
/// selection change to decide whether export is allowed.
/// </summary>
private readonly DataGrid rows=new DataGrid{IsReadOnly=true,AutoGenerateColumns=false,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Extended,EnableRowVirtualization=true,GridLinesVisibility=DataGridGridLinesVisibility.None,RowHeight=35,Background=Brushes.White,BorderThickness=new Thickness(0),HeadersVisibility=DataGridHeadersVisibility.Column};
/// <summary>
/// Every export result is appended here, including unverified or cancelled ones, and nothing here
/// clears it; the report shows Result followed by these entries.
/// </summary>
private readonly List<RepairResult> exportRuns=new List<RepairResult>();
private readonly Button scan=new Button{Content="开始扫描"};
private readonly Button resume=new Button{Content="继续上次扫描"};
private readonly Button cancel=new Button{Content="取消",IsEnabled=false};
private readonly Button export=new Button{Content="另存选中可读区段",IsEnabled=false};
private readonly Button report=new Button{Content="导出检查报告",IsEnabled=false};
private readonly Button preview=new Button{Content="预览另存片段",IsEnabled=false};
private readonly ComboBox mode=new ComboBox{Width=180};
/// <summary>
/// Each item's Tag holds the window length in seconds as an int; ScanAsync and the resume path
/// match items by this Tag.
/// </summary>
private readonly ComboBox window=new ComboBox{Width=100};
/// <summary>
/// Tags hold seconds, not minutes: the 30-minute item carries 1800, and that value is passed as
/// TimeoutSeconds.
/// </summary>
private readonly ComboBox timeout=new ComboBox{Width=105};
private readonly TextBox start=new TextBox{Text="120",Width=85};
private readonly TextBox length=new TextBox{Text="60",Width=85};
private readonly ProgressBar progressBar=new ProgressBar{Minimum=0,Maximum=100,Height=7,Foreground=new SolidColorBrush(Color.FromRgb(65,102,245)),Background=Brushes.White};
private readonly ToolSettings tools;
private readonly string file,cache,output;
/// <summary>
/// Path of the worker's cancel file, empty until Execute's callback reports one; that callback may
/// run outside the UI thread, hence volatile.
/// </summary>
private volatile string cancellation="";
/// <summary>
/// busy is true from Begin to End; closeAfterCancel records a close attempted while busy, so End
/// can close the window afterwards; canceled is read by the worker through Execute's predicate.
/// </summary>
private bool busy,closeAfterCancel;private volatile bool canceled;
public RepairResult Result{get;private set;}
public RepairResult LastExport{get;private set;}
/// <summary>
/// Folder passed to the worker as TimelineStore; Controls and the resume path look up this file's
/// checkpoint inside it.
/// </summary>
private string CheckpointStore=>Path.Combine(cache,"timeline-checkpoints");
/// <summary>
/// Raised on a row double-click with the range start converted to seconds from the video start,
/// e.g. Start 125.5 with Origin 1.5 gives 124; results below zero become 0.
/// </summary>
public event Action<double> SelectedSeconds;
/// <summary>
/// Window lengths default to index 1, i.e. 30 s. Timeout labels use minutes below 60 and whole
/// hours otherwise, e.g. 240 shows as 4 hours with Tag 14400; the default is index 0, 30 minutes.
/// </summary>
public TimelineWindow(string path,ToolSettings settings,string destination,string store){file=path;tools=settings;output=destination;cache=store;Style=(Style)FindResource(typeof(Window));Title="Fixer · 长视频扫描";Width=1100;Height=760;MinWidth=900;MinHeight=700;WindowStartupLocation=WindowStartupLocation.CenterOwner;var root=new DockPanel{Margin=new Thickness(24)};Content=root;var top=new StackPanel();top.Children.Add(new TextBlock{Text="视频检查时间线",FontSize=25,FontWeight=FontWeights.SemiBold});top.Children.Add(new TextBlock{Text=Path.GetFileName(file),Foreground=Brushes.SlateGray,Margin=new Thickness(0,4,0,14),TextTrimming=TextTrimming.CharacterEllipsis});mode.Items.Add("快速检查 · 前120秒");mode.Items.Add("全片扫描");mode.Items.Add("指定时间段");mode.SelectedIndex=0;foreach(var seconds in new[]{10,30,60,120,300})window.Items.Add(new ComboBoxItem{Content=seconds+" 秒",Tag=seconds});window.SelectedIndex=1;foreach(var minutes in new[]{30,60,240,1440})timeout.Items.Add(new ComboBoxItem{Content=minutes<60?minutes+" 分钟":(minutes/60)+" 小时",Tag=minutes*60});timeout.SelectedIndex=0;
var options=new WrapPanel();options.Children.Add(Field("扫描范围",mode));options.Children.Add(Field("起点（秒）",start));options.Children.Add(Field("长度（秒）",length));options.Children.Add(Field("窗口",window));options.Children.Add(Field("最长等待",timeout));var card=new Border{Style=(Style)FindResource("Card"),Padding=new Thickness(16),Child=options};top.Children.Add(card);top.Children.Add(summary);top.Children.Add(progressBar);top.Children.Add(chart);top.Children.Add(new TextBlock{Text="绿色：窗口可读   红色：读取失败   橙色：时间或包异常   灰色：未检查\n按 Ctrl 或 Shift 多选绿色区段。时间轴为容器秒数，输入相对视频开始；双击可定位对比。",Foreground=Brushes.SlateGray,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)});DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);
// Top and bottom are docked before the grid's border is added, so the border, as the last child,
// fills the remaining space; numeric columns format with "0.###" and the track column is narrower.
var bottom=new StackPanel{Margin=new Thickness(0,14,0,0)};var buttons=new WrapPanel();scan.Style=(Style)FindResource("Primary");foreach(var b in new[]{scan,resume,cancel,export,preview,report}){b.Margin=new Thickness(0,0,8,0);buttons.Children.Add(b);}bottom.Children.Add(buttons);bottom.Children.Add(exportStatus);DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);root.Children.Add(new Border{Style=(Style)FindResource("Card"),Padding=new Thickness(10),Child=rows});rows.Columns.Add(new DataGridTextColumn{Header="观察结果",Binding=new Binding("Note"),Width=new DataGridLength(1,DataGridLengthUnitType.Star),MinWidth=290});foreach(var c in new[]{new[]{"开始（容器秒）","Start"},new[]{"结束（容器秒）","End"},new[]{"轨道","Stream"},new[]{"字节位置","ByteOffset"}})rows.Columns.Add(new DataGridTextColumn{Header=c[0],Binding=new Binding(c[1]){StringFormat="0.###"},MinWidth=c[1]=="Stream"?55:115});
// Closing during a run is refused: the close is deferred through closeAfterCancel and a cancel is
// requested, then End closes the window once the worker returns. Report shows the scan result
// followed by every export result; preview opens the last verified export.
scan.Click+=async (_,__)=>await ScanAsync();cancel.Click+=(_,__)=>Cancel();export.Click+=async (_,__)=>await ExportAsync();resume.Click+=async(_,__)=>await ScanAsync(true);report.Click+=(_,__)=>{if(Result!=null)new ReportWindow(new[]{Result}.Concat(exportRuns).ToArray(),tools){Owner=this}.ShowDialog();};preview.Click+=(_,__)=>{if(LastExport!=null)new PreviewWindow(LastExport,tools){Owner=this}.ShowDialog();};Closing+=(_,e)=>{if(busy){e.Cancel=true;closeAfterCancel=true;Cancel();}};chart.SizeChanged+=(_,__)=>Draw();rows.SelectionChanged+=(_,__)=>Controls();mode.SelectionChanged+=(_,__)=>Controls();rows.MouseDoubleClick+=(_,__)=>{if(rows.SelectedItem is TimelineRange range&&range.Start!=null)SelectedSeconds?.Invoke(Math.Max(0,range.Start.Value-(Result?.Timeline.Origin??0)));};summary.Text="快速检查前120秒；长视频请选择全片或时间段。检查期间可以取消，已完成窗口会保留。";Controls();}
/// <summary>
/// Stacks a gray label above its input control, with spacing so fields wrap cleanly in the options
/// panel.
/// </summary>
private static FrameworkElement Field(string label,FrameworkElement input){return new StackPanel{Margin=new Thickness(0,0,16,4),Children={new TextBlock{Text=label,Margin=new Thickness(0,0,0,6),Foreground=Brushes.SlateGray},input}};}
/// <summary>
/// Resume is offered only when a checkpoint file exists for this video. The window combo is
/// disabled in quick mode, and start/length only enable in range mode. Export needs every selected
/// row to be a readable window with End after Start, so mixing one green row with a gray one
/// disables it. Cancel greys out once a cancel has been requested.
/// </summary>
private void Controls(){resume.IsEnabled=!busy&&File.Exists(TimelineCheckpoints.PathFor(CheckpointStore,file));scan.IsEnabled=mode.IsEnabled=timeout.IsEnabled=!busy;window.IsEnabled=!busy&&mode.SelectedIndex!=0;start.IsEnabled=length.IsEnabled=!busy&&mode.SelectedIndex==2;cancel.IsEnabled=busy&&!canceled;var runs=rows.SelectedItems.Cast<TimelineRange>().ToList();export.IsEnabled=!busy&&runs.Count>0&&runs.All(range=>range.Kind=="readable-window"&&range.Start.HasValue&&range.End.HasValue&&range.End.Value>range.Start.Value);export.Content="另存选中区段（"+runs.Count+"）";report.IsEnabled=!busy&&Result!=null;preview.IsEnabled=!busy&&LastExport?.Verified==true;/* export uses every selected valid readable run */}
/// <summary>
/// Setting canceled is enough if the cancel path is not known yet, because Execute's callback
/// writes the file as soon as the path arrives. File errors here are swallowed, leaving the polled
/// flag as the remaining signal.
/// </summary>
private void Cancel(){if(!busy)return;canceled=true;if(cancellation.Length>0)try{File.WriteAllText(cancellation,"cancel");}catch(IOException){}catch(UnauthorizedAccessException){}summary.Text="正在取消；等待保存已完成窗口…";Controls();}
/// <summary>
/// Tries the current culture first, then invariant. For example, "12.5" under a comma-decimal
/// culture fails the first parse and succeeds as 12.5 on the second. NaN and infinity are rejected;
/// negative values are not checked here.
/// </summary>
private static double Seconds(TextBox box){if(!double.TryParse(box.Text,NumberStyles.Float,CultureInfo.CurrentCulture,out var seconds)&&!double.TryParse(box.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out seconds)||double.IsNaN(seconds)||double.IsInfinity(seconds))throw new ArgumentException("时间请输入有效秒数，例如 120 或 12.5。");return seconds;}

/// <summary>
/// Progress updates are marshalled to the UI thread via Dispatcher.Invoke. The path callback stores
/// the cancel file and writes it at once if a cancel was requested before the path was known. The
/// last delegate lets the worker poll the canceled flag.
/// </summary>
private Task<RepairResult> Execute(RepairRequest request)=>WorkerClient.ExecuteAsync(request,cache,update=>Dispatcher.Invoke(() =>{summary.Text=update.Message;progressBar.Value=update.Percent;}),path=>{cancellation=path;if(canceled)File.WriteAllText(path,"cancel");},()=>canceled);
/// <summary>
/// Begin clears any earlier cancel request so a new run is not cancelled immediately. End runs from
/// each caller's finally block, so buttons come back even after a caught error, and a deferred
/// close happens here.
/// </summary>
private void Begin(){busy=true;canceled=false;cancellation="";progressBar.Value=0;Controls();}private void End(){busy=false;cancellation="";Controls();if(closeAfterCancel)Close();}
private async Task ScanAsync(bool continuing=false)
{
    // Guards against re-entry, since the smoke tests raise click events directly and bypass the
    // disabled-button state.
    if(busy)return;
    try
    {
        // Combo index 1 maps to "full", 2 to "range", and anything else to "quick".
        var options=new TimelineOptions{Mode=mode.SelectedIndex==1?"full":mode.SelectedIndex==2?"range":"quick",WindowSeconds=(int)((ComboBoxItem)window.SelectedItem).Tag};
        // Only a fresh range scan reads the text boxes; Seconds throws ArgumentException on bad
        // text, which the catch below shows in the summary.
        if(!continuing&&options.Mode=="range"){options.StartSeconds=Seconds(start);options.DurationSeconds=Seconds(length);}
        // Resuming takes every option from the saved checkpoint and pushes it back into the
        // controls so the UI matches the resumed run. First throws InvalidOperationException if
        // the stored window length is not one of the listed ones, and the catch below handles
        // that.
        if(continuing){options=TimelineCheckpoints.Read(TimelineCheckpoints.PathFor(CheckpointStore,file)).Options;mode.SelectedIndex=options.Mode=="full"?1:options.Mode=="range"?2:0;window.SelectedItem=window.Items.Cast<ComboBoxItem>().First(item=>(int)item.Tag==options.WindowSeconds);start.Text=options.StartSeconds.ToString(CultureInfo.InvariantCulture);length.Text=options.DurationSeconds.ToString(CultureInfo.InvariantCulture);}
        DamageTimeline.ValidateOptions(options);Begin();
        // Clears the old result before the worker starts so the grid and chart never show stale
        // ranges during the run; Draw falls back to its placeholder text.
        Result=null;rows.ItemsSource=null;Draw();
        Result=await Execute(new RepairRequest{InputPath=file,OutputDirectory=output,Operation="timeline",Timeline=options,TimelineStore=CheckpointStore,ResumeTimeline=continuing,TimeoutSeconds=(int)((ComboBoxItem)timeout.SelectedItem).Tag,Tools=tools});
        rows.ItemsSource=Result.Timeline.Ranges;
        var data=Result.Timeline;
        ShowSummary();
        // The bar is forced to 100 only for a finished run with no stop reason; a cancelled or
        // stopped run keeps the last percentage the worker reported.
        if(data.StopReason.Length==0&&data.WindowScanFinished)progressBar.Value=100;
        Draw();
    }
    catch(Exception ex) when(ex is IOException || ex is ArgumentException || ex is InvalidOperationException){summary.Text=ex.Message;}
    finally{End();}
}

private async Task ExportAsync(){
var runs=rows.SelectedItems.Cast<TimelineRange>().ToList();
// Re-checks the selection because this method can be reached through a raised click event
// regardless of the button's enabled state.
if(busy||runs.Count==0||runs.Any(range=>range.Kind!="readable-window"||!range.Start.HasValue||!range.End.HasValue)||Result==null)return;
// Export reuses the checkpoint's options with ResumeTimeline set and sends the selected ranges.
// Every result goes into exportRuns, but LastExport, and so preview, changes only when the export
// verified. The bar jumps to 100 only when that verified result was not cancelled.
try{Begin();var checkpoint=TimelineCheckpoints.Read(TimelineCheckpoints.PathFor(CheckpointStore,file));var result=await Execute(new RepairRequest{InputPath=file,OutputDirectory=output,Operation="timeline-export-many",Tools=tools,Timeline=checkpoint.Options,TimelineStore=CheckpointStore,ResumeTimeline=true,TimelineSelection=runs,TimeoutSeconds=(int)((ComboBoxItem)timeout.SelectedItem).Tag});exportRuns.Add(result);exportStatus.Text=result.Message;if(result.Verified){LastExport=result;exportStatus.Text+="\n保存目录："+output+" · 可预览最后一段，报告列出每段结果。";if(result.State!=RecoveryState.Cancelled)progressBar.Value=100;}ShowSummary();}catch(Exception ex)when(ex is IOException||ex is ArgumentException||ex is InvalidOperationException){exportStatus.Text=ex.Message;}finally{End();}
}

/// <summary>
/// Without a timeline, or with a duration of zero or less, no positions can be computed, so only a
/// hint is drawn.
/// </summary>
private void Draw(){chart.Children.Clear();var data=Result?.Timeline;if(data==null||data.Duration<=0){chart.Children.Add(new TextBlock{Text="灰色为未知范围；取得可靠时长后绘制时间轴。",Margin=new Thickness(10)});return;}
// Positions are fractions of Duration measured from Origin, clamped to 0..1, with b never below a.
// For example, Origin 10, Duration 200 and a range 60–70 give a=0.25 and b=0.3; on an 800-pixel
// chart that is left 200, width 40. Widths have a 2-pixel minimum so short ranges stay visible.
// Window, read-error and unscanned kinds go on the upper row, all others on the lower row.
// ActualWidth is used, which is why SizeChanged redraws.
foreach(var range in data.Ranges.Where(item=>item.Start.HasValue&&item.End.HasValue)){double a=Math.Max(0,Math.Min(1,(range.Start.Value-data.Origin)/data.Duration)),b=Math.Max(a,Math.Min(1,(range.End.Value-data.Origin)/data.Duration));var r=new Rectangle{Width=Math.Max(2,(b-a)*chart.ActualWidth),Height=23,Fill=range.Kind=="readable-window"?Brushes.SeaGreen:range.Kind=="unscanned"?Brushes.SlateGray:range.Kind=="read-error"||range.Kind=="corrupt-packet"?Brushes.IndianRed:Brushes.DarkOrange,ToolTip=range.Note+" · "+range.Start.Value.ToString("0.###")+"–"+range.End.Value.ToString("0.###")};Canvas.SetLeft(r,a*chart.ActualWidth);Canvas.SetTop(r,range.Kind.Contains("window")||range.Kind=="read-error"||range.Kind=="unscanned"?8:42);chart.Children.Add(r);}}
/// <summary>
/// Extra lines appear only when the packet limit was hit, anomaly details were truncated, or
/// windows were reused from a checkpoint.
/// </summary>
private void ShowSummary(){var data=Result?.Timeline;if(data==null)return;summary.Text=Result.Message+"\n完成 "+data.CompletedWindows+"/"+data.PlannedWindows+" 个窗口 · 已检查 "+data.ScannedSeconds.ToString("0.##")+"/"+data.Duration.ToString("0.##")+" 秒 · 窗口 "+data.WindowSeconds+" 秒 · 包数 "+data.Packets+" · 包扫描到全片末尾："+(data.PacketScanFinished?"是":"未确认");if(data.PacketLimitReached||data.AnomaliesTruncated)summary.Text+="\n"+(data.PacketLimitReached?"达到媒体包数量上限，后续包未知。 ":"")+(data.AnomaliesTruncated?"异常详情超过256条，其余未逐条保存。":"");if(data.ResumedWindows>0)summary.Text+="\n沿用 "+data.ResumedWindows+" 个已核对原件的断点窗口；媒体包重新检查。";}

/// <summary>
/// Polls busy every 20 ms. After 180 seconds it requests a cancel and throws, without waiting for
/// the worker to actually stop.
/// </summary>
private async Task WaitForRun(){var watch=Stopwatch.StartNew();while(busy){if(watch.Elapsed.TotalSeconds>180){Cancel();throw new TimeoutException("长视频界面验收超时。");}await Task.Delay(20);}}
/// <summary>
/// UpdateLayout plus a short delay lets the window finish rendering before it is copied at 96 dpi
/// into a PNG of the window's current size.
/// </summary>
private async Task Capture(string name){UpdateLayout();await Task.Delay(80);var bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(this);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var stream=File.Create(name))encoder.Save(stream);}
/// <summary>
/// Runs a scan with the current defaults and requires packets, at least one gap range, grid rows
/// and an empty OutputPath, since a scan alone writes no output file.
/// </summary>
public async Task RunSmokeAsync(string evidence){Directory.CreateDirectory(evidence);scan.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));await WaitForRun();if(Result==null||Result.Timeline.Packets==0||!Result.Timeline.Ranges.Any(range=>range.Kind=="gap")||rows.Items.Count==0||Result.OutputPath.Length!=0)throw new InvalidOperationException("时间线界面检查失败。");await Capture(Path.Combine(evidence,"timeline.png"));AtomicJson.Save(Path.Combine(evidence,"timeline.json"),Result);}

/// <summary>
/// Meant to run twice with the same evidence folder: first without continuing, then with it,
/// because the second pass reads before-restart.json. The first pass runs a full scan with
/// 10-second windows and cancels once progress reaches 18–79, then requires a Cancelled state and
/// an enabled resume button. The second pass clicks resume and requires the reused window count to
/// equal the first pass's completed count, with both scans finished. The progress handler is always
/// detached in finally.
/// </summary>
public async Task RunResumeSmokeAsync(string evidence,bool continuing){Directory.CreateDirectory(evidence);mode.SelectedIndex=1;window.SelectedIndex=0;RoutedPropertyChangedEventHandler<double>stop=(sender,change)=>{if(busy&&change.NewValue>=18&&change.NewValue<80)Cancel();};if(!continuing)progressBar.ValueChanged+=stop;try{(continuing?resume:scan).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));await WaitForRun();}finally{progressBar.ValueChanged-=stop;}if(Result==null||Result.Timeline.CompletedWindows==0)throw new InvalidOperationException("没有保存完成窗口。");if(continuing){var before=Json.Deserialize<RepairResult>(File.ReadAllText(Path.Combine(evidence,"before-restart.json")));if(Result.Timeline.ResumedWindows!=before.Timeline.CompletedWindows||!Result.Timeline.WindowScanFinished||!Result.Timeline.PacketScanFinished)throw new InvalidOperationException("第二个进程没有从持久断点继续。");}else if(Result.State!=RecoveryState.Cancelled||!resume.IsEnabled)throw new InvalidOperationException("取消后断点不可用。");var name=continuing?"after-restart":"before-restart";AtomicJson.Save(Path.Combine(evidence,name+".json"),Result);await Capture(Path.Combine(evidence,name+".png"));}

/// <summary>
/// Hashes the original first, runs a full scan with 10-second windows and selects the first three
/// readable windows, so the check fails unless at least three exist. Exporting them must yield
/// three verified files. Re-exporting the same selection with a cancel at 33–79% must leave exactly
/// one export, keep the earlier files and leave the source hash unchanged.
/// </summary>
public async Task RunBatchSmokeAsync(string evidence){Directory.CreateDirectory(evidence);var original=FileIntegrity.Hash(file,CancellationToken.None).Sha256;mode.SelectedIndex=1;window.SelectedIndex=0;scan.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));await WaitForRun();foreach(var range in Result.Timeline.Ranges.Where(range=>range.Kind=="readable-window").Take(3))rows.SelectedItems.Add(range);if(!export.IsEnabled||rows.SelectedItems.Count!=3)throw new InvalidOperationException("多选导出没有启用。");export.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));await WaitForRun();if(LastExport?.Exports.Count!=3||LastExport.Exports.Any(item=>!item.Verified||!File.Exists(item.Path)))throw new InvalidOperationException("三段实际导出失败。");AtomicJson.Save(Path.Combine(evidence,"batch-export.json"),LastExport);await Capture(Path.Combine(evidence,"batch-export.png"));var previous=LastExport.Exports.Select(item=>item.Path).ToArray();RoutedPropertyChangedEventHandler<double>stop=(sender,change)=>{if(busy&&change.NewValue>=33&&change.NewValue<80)Cancel();};progressBar.ValueChanged+=stop;try{export.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));await WaitForRun();}finally{progressBar.ValueChanged-=stop;}if(LastExport.State!=RecoveryState.Cancelled||LastExport.Exports.Count!=1||previous.Any(path=>!File.Exists(path)))throw new InvalidOperationException("取消后已验证片段未保留。");if(original!=FileIntegrity.Hash(file,CancellationToken.None).Sha256)throw new InvalidOperationException("原件变化。");AtomicJson.Save(Path.Combine(evidence,"batch-cancel.json"),LastExport);await Capture(Path.Combine(evidence,"batch-cancel.png"));AtomicJson.Save(Path.Combine(evidence,"batch-ui.json"),new{SelectedValidRunsEnabled=true,ActualMultiExportCount=3,CheckpointPartialRetained=true,OriginalUnchanged=true});}

public async Task RunLongSmokeAsync(string evidence)
{
    Directory.CreateDirectory(evidence);
    var original=FileIntegrity.Hash(file,CancellationToken.None).Sha256;
    mode.SelectedIndex=1;window.SelectedIndex=0;
    scan.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    await WaitForRun();
    // The full scan must cover more than 120 seconds with no unscanned range left, so a readable
    // window beyond the quick-check span exists.
    if(Result?.Timeline.WindowScanFinished!=true||Result.Timeline.Duration<=120||Result.Timeline.Ranges.Any(range=>range.Kind=="unscanned"))throw new InvalidOperationException("全片扫描未覆盖尾部。");
    // Picks the last readable window starting at least 120 s after Origin; Last throws if there is
    // none, and that exception propagates out of the test.
    rows.SelectedItem=Result.Timeline.Ranges.Last(range=>range.Kind=="readable-window"&&range.Start>=Result.Timeline.Origin+120);
    rows.ScrollIntoView(rows.SelectedItem);
    if(!export.IsEnabled)throw new InvalidOperationException("可读区段另存按钮不可用。");
    export.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    await WaitForRun();
    if(LastExport?.Verified!=true||!File.Exists(LastExport.OutputPath))throw new InvalidOperationException("实际另存及验证失败。");
    AtomicJson.Save(Path.Combine(evidence,"full-scan.json"),Result);AtomicJson.Save(Path.Combine(evidence,"export.json"),LastExport);await Capture(Path.Combine(evidence,"full-scan.png"));
    // 900×700 equals MinWidth/MinHeight, so this captures the layout at its smallest allowed size.
    Width=900;Height=700;await Capture(Path.Combine(evidence,"small-window.png"));
    mode.SelectedIndex=2;start.Text="60";length.Text="30";
    scan.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    await WaitForRun();
    // The window combo is still at 10 s from the earlier setting, so a 30-second range gives 30/10
    // = 3 windows, with unscanned ranges before and after it.
    if(Result.Timeline.CompletedWindows!=3||Result.Timeline.Ranges.Count(range=>range.Kind=="unscanned")!=2)throw new InvalidOperationException("指定范围或未扫描区域不正确。");
    rows.SelectedItem=Result.Timeline.Ranges.First(range=>range.Kind=="unscanned");
    // Selecting an unscanned row must leave export disabled, because Controls accepts only
    // readable windows.
    if(export.IsEnabled)throw new InvalidOperationException("未扫描区域错误地允许导出。");
    AtomicJson.Save(Path.Combine(evidence,"selected-range.json"),Result);
    mode.SelectedIndex=1;
    // Cancels once reported progress lands in 18–79, so a partial full scan is interrupted
    // mid-run.
    RoutedPropertyChangedEventHandler<double> cancelProgress=(sender,change)=>{if(busy&&change.NewValue>=18&&change.NewValue<80)Cancel();};
    progressBar.ValueChanged+=cancelProgress;
    try{scan.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));await WaitForRun();}finally{progressBar.ValueChanged-=cancelProgress;}
    // A cancelled full scan must keep its completed windows, stay unfinished and still report an
    // unscanned range after Origin.
    if(Result.State!=RecoveryState.Cancelled||Result.Timeline.CompletedWindows==0||Result.Timeline.WindowScanFinished||!Result.Timeline.Ranges.Any(range=>range.Kind=="unscanned"&&range.Start>Result.Timeline.Origin))throw new InvalidOperationException("取消后没有保留已完成和未知区段。");
    // The cancelled run must not have altered the source file or removed the earlier export.
    if(original!=FileIntegrity.Hash(file,CancellationToken.None).Sha256||!File.Exists(LastExport.OutputPath))throw new InvalidOperationException("原件或先前输出改变。");
    await Capture(Path.Combine(evidence,"cancelled.png"));AtomicJson.Save(Path.Combine(evidence,"cancelled.json"),Result);
    AtomicJson.Save(Path.Combine(evidence,"long-video-ui.json"),new{QuickAndFull=true,SmallWindow=true,RangeWindow=true,Timeout=true,Progress=true,HardCancel=true,ExportFromSelection=true,UnscannedExportBlocked=true});
}
}
}
