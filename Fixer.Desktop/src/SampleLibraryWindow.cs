/*
 * A WPF window keeps a local library of sample media cases and lets the user edit each case's
 * origin, scenario, media type, expected outcomes and timeout. It runs the cases as a regression
 * batch through SampleLibraryStore.Execute and a worker executable. Most edits copy the manifest
 * through a JSON round trip, save the copy through the store, and only then swap it in and rebuild
 * the table, so a failed save leaves the in-memory manifest as it was. The selected history run
 * feeds the result column, comparison, opening its result folder and anonymous export. A non-null
 * cancellation source marks a run in progress; UpdateControls and ButtonFor gate the controls on
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Fixer.Core;
using Primitives = System.Windows.Controls.Primitives;
namespace Fixer.Desktop { public sealed class SampleLibraryWindow : Window { readonly SampleLibraryStore store; readonly string resultsRoot; SampleManifest manifest; List<SampleRun> history = new List<SampleRun>(); readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 8, 0, 0) };
/// <summary>
/// Summary line of case totals by origin, rewritten on every RefreshRows.
/// </summary>
readonly TextBlock counts = new TextBlock { Foreground = Brushes.SlateGray, Margin = new Thickness(0, 8, 0, 0) };
/// <summary>
/// Both boxes are read-only; the reference path changes only through the select and clear buttons
/// under it.
/// </summary>
readonly TextBox input = new TextBox { IsReadOnly = true }, reference = new TextBox { IsReadOnly = true };
/// <summary>
/// Each item shows a label and carries the stored value in its Tag, filled by Fill and read back by
/// Value and Choose.
/// </summary>
readonly ComboBox origin = new ComboBox(), scenario = new ComboBox(), type = new ComboBox();
/// <summary>
/// Each item's Tag is a state name that SaveSelection stores in ExpectedStates; leaving all items
/// unselected makes the case observation-only.
/// </summary>
readonly ListBox expected = new ListBox { SelectionMode = SelectionMode.Multiple, Height = 140, BorderThickness = new Thickness(0) };
readonly CheckBox verified = new CheckBox { Content = "预期结果通过读取验证", Margin = new Thickness(0, 8, 0, 5) };
/// <summary>
/// Timeout is free text; SaveSelection parses it as an integer and throws ArgumentException
/// otherwise, which ButtonFor shows in the status line.
/// </summary>
readonly TextBox timeout = new TextBox { Text = "120" }, notes = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 66, MaxLength = 1000 };
/// <summary>
/// Rows are SampleRow objects built by RefreshRows; single selection drives the editor through
/// LoadSelection.
/// </summary>
readonly DataGrid table = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single, RowHeight = 58, HeadersVisibility = DataGridHeadersVisibility.Column, BorderThickness = new Thickness(0), Background = Brushes.White, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, HorizontalGridLinesBrush = Ink("#EEF1F8"), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
/// <summary>
/// Items are SampleHistoryChoice wrappers shown by their Label; the selection is what SelectedRun
/// returns.
/// </summary>
readonly ComboBox historyBox = new ComboBox { MinWidth = 230, MaxWidth = 320, DisplayMemberPath = "Label", Margin = new Thickness(5), ToolTip = "最近100次运行，本机保存" };
readonly StackPanel editor = new StackPanel();
readonly WrapPanel actions = new WrapPanel();
/// <summary>
/// Assigned in the constructor; null! only satisfies nullable analysis until then.
/// </summary>
Button addButton = null!, importButton = null!, runButton = null!, cancelButton = null!, saveButton = null!, removeButton = null!, compareButton = null!, exportButton = null!, openButton = null!;
/// <summary>
/// cancellation is non-null exactly while RunCases is running; closing records a close request
/// deferred until that run ends; readOnly is set when the library failed to load and blocks every
/// write path.
/// </summary>
CancellationTokenSource? cancellation; bool closing, readOnly;
/// <summary>
/// The store works in localDirectory, while run results go into a dedicated subfolder of
/// resultDirectory.
/// </summary>
public SampleLibraryWindow(string localDirectory,string resultDirectory) { store=new SampleLibraryStore(localDirectory); resultsRoot=Path.Combine(resultDirectory,"样本回归"); Title="Fixer · 样本与回归"; Width=1240; Height=850; MinWidth=1000; MinHeight=720; WindowStartupLocation=WindowStartupLocation.CenterOwner; Style=Application.Current?.TryFindResource(typeof(Window)) as Style;
var grid=new Grid{Margin=new Thickness(26)}; Content=grid;
// Five rows: header, action buttons, the stretching table and editor split, the history bar, and
// the status line.
foreach(var h in new[]{GridLength.Auto,GridLength.Auto,new GridLength(1,GridUnitType.Star),GridLength.Auto,GridLength.Auto}) grid.RowDefinitions.Add(new RowDefinition{Height=h});
var header=new StackPanel(); header.Children.Add(new TextBlock{Text="让每一次修复都有据可查",FontSize=25,FontWeight=FontWeights.SemiBold}); header.Children.Add(new TextBlock{Text="登记样本 · 核对预期 · 重复验证     文件留在本机原位置",Foreground=Brushes.SlateGray,Margin=new Thickness(0,9,0,8)}); header.Children.Add(counts); Put(grid,header,0);
addButton=ButtonFor("＋ 添加样本",()=>{var d=new OpenFileDialog{Multiselect=true,Title="添加照片或视频样本"}; if(d.ShowDialog(this).GetValueOrDefault()) AddFiles(d.FileNames);},actions);
// The run button gets no action here, so ButtonFor's busy check does not wrap it; RunCases guards
// against re-entry itself. Cancel is the one button ButtonFor still lets through while a run is
// active.
importButton=ButtonFor("导入本机清单",()=>{var d=new OpenFileDialog{Filter="样本清单|*.json"}; if(d.ShowDialog(this).GetValueOrDefault())ImportManifest(d.FileName);},actions); runButton=ButtonFor("开始批量回归",null,actions); runButton.Click+=async(_,_)=>await RunCases(); cancelButton=ButtonFor("取消",()=>cancellation?.Cancel(),actions); cancelButton.IsEnabled=false;
actions.Margin=new Thickness(0,12,0,12); Put(grid,actions,1);
// The table takes all remaining width, and the editor column stays fixed at 326.
var split=new Grid(); split.ColumnDefinitions.Add(new ColumnDefinition()); split.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(326)});
var left=new Border{Background=Brushes.White,CornerRadius=new CornerRadius(12),Padding=new Thickness(14),Margin=new Thickness(0,0,16,0),Child=table}; split.Children.Add(left);
var right=new Border{Background=Brushes.White,CornerRadius=new CornerRadius(12),Padding=new Thickness(18),Child=new ScrollViewer{Content=editor,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}}; Grid.SetColumn(right,1); split.Children.Add(right); Put(grid,split,2);
// Each pair is a header and a SampleRow property. The cell style trims and wraps, and its tooltip
// binds the same property, except that the file column's tooltip shows the full Item.InputPath.
// The file column gets twice the star width of the others.
foreach(var c in new[]{new[]{"样本","FileLabel"},new[]{"来源","OriginLabel"},new[]{"预期","ExpectationLabel"},new[]{"本轮结果","ResultLabel"},new[]{"历史比较","Change"} })
{ var sty=new Style(typeof(TextBlock)); sty.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis)); sty.Setters.Add(new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap)); sty.Setters.Add(new Setter(MarginProperty,new Thickness(8,5,8,5))); sty.Setters.Add(new Setter(VerticalAlignmentProperty,VerticalAlignment.Center)); sty.Setters.Add(new Setter(ToolTipProperty,new System.Windows.Data.Binding(c[1]=="FileLabel"?"Item.InputPath":c[1]))); table.Columns.Add(new DataGridTextColumn{Header=c[0],Binding=new System.Windows.Data.Binding(c[1]),ElementStyle=sty,Width=new DataGridLength(c[1]=="FileLabel"?2:1,DataGridLengthUnitType.Star)}); }
var headerStyle=new Style(typeof(Primitives.DataGridColumnHeader)); headerStyle.Setters.Add(new Setter(PaddingProperty,new Thickness(8,10,8,10))); headerStyle.Setters.Add(new Setter(BackgroundProperty,Ink("#F4F6FC"))); headerStyle.Setters.Add(new Setter(ForegroundProperty,Brushes.SlateGray)); headerStyle.Setters.Add(new Setter(BorderThicknessProperty,new Thickness(0))); table.ColumnHeaderStyle=headerStyle;
// Only the reference box is filled from a dialog; the input path is set when files are added and
// is never edited here.
editor.Children.Add(new TextBlock{Text="样本详情",FontSize=18,FontWeight=FontWeights.SemiBold}); Field("原文件（只读）",input); Field("正常参考（可选）",reference); var refs=new WrapPanel(); ButtonFor("选择参考",()=>{var d=new OpenFileDialog(); if(d.ShowDialog(this).GetValueOrDefault())reference.Text=d.FileName;},refs); ButtonFor("清除参考",()=>reference.Clear(),refs); editor.Children.Add(refs);
// Entries are "label|tag"; tags such as real, synthetic or unknown are what RefreshRows counts in
// the summary line.
Fill(origin,"尚未确认|unknown","真实损坏|real","人为构造|synthetic"); Field("来源需人工核实",origin); Fill(scenario,"未知场景|unknown","下载后损坏|download","拷贝后损坏|copy","拍摄中断|capture"); Field("损坏场景",scenario); Fill(type,"照片|image","视频|video"); Field("媒体类型",type);
// Tags match the State names that ResultLabel maps and that run evidence reports, so expectations
// and results use the same vocabulary.
foreach(var state in "无需修复|Healthy,恢复可读|RecoveredReadable,部分恢复|Partial,需要参考|NeedsReference,无法恢复|Failed,暂不支持|Unsupported,已取消|Cancelled".Split(',')){var tag=state.Split('|');expected.Items.Add(new ListBoxItem{Content=tag[0],Tag=tag[1]});} Field("人工预期（可多选；不选为仅观察）",expected); editor.Children.Add(verified); Field("单个案例最长处理时间（5–1800秒）",timeout); Field("本机备注（设备、损坏现象等；不导出）",notes);
var editActions=new WrapPanel(); saveButton=ButtonFor("保存详情",SaveSelection,editActions); removeButton=ButtonFor("移出样本库",RemoveSelection,editActions); editor.Children.Add(editActions);
// Open checks the run's directory still exists, then starts explorer.exe from the Windows folder
// with the quoted path and no shell execution. Export does nothing without a selected run.
var historyActions=new WrapPanel{Margin=new Thickness(0,14,0,0),VerticalAlignment=VerticalAlignment.Center}; historyActions.Children.Add(new TextBlock{Text="运行记录",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,8,0)}); historyActions.Children.Add(historyBox); compareButton=ButtonFor("与上一轮比较",CompareHistory,historyActions); openButton=ButtonFor("打开本轮结果",()=>{var d=SelectedRun?.LocalResultDirectory; if(string.IsNullOrWhiteSpace(d)||!Directory.Exists(d)){status.Text="本轮结果目录已移动或不存在，请核对原保存位置。";return;} Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe"),ProcessRunner.Quote(d)){UseShellExecute=false});},historyActions); exportButton=ButtonFor("导出匿名报告",()=>{if(SelectedRun==null)return;var d=new SaveFileDialog{FileName="Fixer-样本回归.json",Filter="JSON报告|*.json"}; if(d.ShowDialog(this).GetValueOrDefault())ExportReport(d.FileName);},historyActions); Put(grid,historyActions,3);
// A history change calls RefreshRows(null), which keeps the current case selected by its Id while
// the result column switches to the chosen run.
Put(grid,status,4); table.SelectionChanged+=(_,_)=>LoadSelection(); historyBox.SelectionChanged+=(_,_)=>RefreshRows(null);
// If the library cannot be read, the window starts with an empty manifest and readOnly set, so
// nothing can overwrite the unreadable file. A history failure only changes the status. Closing
// during a run is cancelled and turned into a cancellation request; RunCases calls Close again in
// its finally block.
try{manifest=store.Load();status.Text="先核对文件来源和预期，再开始回归。通过预期不等于修复成功率。";}
catch(Exception ex) when(ExpectedError(ex)) {manifest=new SampleManifest();readOnly=true;status.Text="样本库暂时无法读取，已停用写入。原文件保留；请检查本机样本库及 .bak 备份后重新打开。";} try{ReloadHistory();}catch(Exception ex) when(ExpectedError(ex)){status.Text="运行记录暂时无法读取，请检查本机存储权限；已有记录未修改。";} RefreshRows(); UpdateControls(); Closing+=(_,e)=>{if(cancellation!=null){e.Cancel=true;closing=true;cancellation.Cancel();}}; }
/// <summary>
/// Exception types reported to the user as a status message; any other exception propagates.
/// </summary>
static bool ExpectedError(Exception ex)=>ex is IOException||ex is InvalidDataException||ex is UnauthorizedAccessException||ex is ArgumentException||ex is InvalidOperationException||ex is NotSupportedException||ex is System.ComponentModel.Win32Exception;
/// <summary>
/// While a run is active, every button built here ignores clicks except the cancel button.
/// Otherwise the action runs, and an expected exception becomes "操作未完成：" plus its message.
/// </summary>
Button ButtonFor(string label,Action? action,Panel parent) { var b=new Button{Content=label,Margin=new Thickness(0,3,8,3),Padding=new Thickness(13,9,13,9)}; if(action!=null)b.Click+=(_,_)=>{if(cancellation!=null){if(b==cancelButton)action();return;}try{action();}catch(Exception ex)when(ExpectedError(ex)){status.Text="操作未完成：" + ex.Message;}}; parent.Children.Add(b); return b; }
/// <summary>
/// Value casts the selected item and needs a selection; Fill sets index 0, so each filled box
/// starts with one.
/// </summary>
static void Put(Grid grid,UIElement element,int row){Grid.SetRow(element,row);grid.Children.Add(element);} void Field(string title,UIElement control){editor.Children.Add(new TextBlock{Text=title,Foreground=Brushes.SlateGray,Margin=new Thickness(0,13,0,7),FontSize=11});editor.Children.Add(control);} static void Fill(ComboBox box,params string[] entries){foreach(var e in entries){var p=e.Split('|');box.Items.Add(new ComboBoxItem{Content=p[0],Tag=p[1]});}box.SelectedIndex=0;} static string Value(ComboBox box)=>((ComboBoxItem)box.SelectedItem).Tag!.ToString()!;
/// <summary>
/// A tag with no matching item falls back to the first entry; for example, an origin of "foo" shows
/// 尚未确认.
/// </summary>
static void Choose(ComboBox box,string value){box.SelectedItem=box.Items.Cast<ComboBoxItem>().FirstOrDefault(i=>i.Tag!.ToString()==value)??box.Items[0];} SampleRun? SelectedRun=>(historyBox.SelectedItem as SampleHistoryChoice)?.Run; SampleCase? SelectedCase=>(table.SelectedItem as SampleRow)?.Item;
/// <summary>
/// idle needs both no running batch and a writable library. The editor also needs a selected case.
/// Compare, export and open need a selected run and no active batch.
/// </summary>
void UpdateControls(){bool idle=cancellation==null&&!readOnly;addButton.IsEnabled=importButton.IsEnabled=idle;runButton.IsEnabled=idle&&manifest.Cases.Count>0;cancelButton.IsEnabled=cancellation!=null;editor.IsEnabled=idle&&SelectedCase!=null;table.IsEnabled=cancellation==null;historyBox.IsEnabled=cancellation==null;compareButton.IsEnabled=exportButton.IsEnabled=openButton.IsEnabled=cancellation==null&&SelectedRun!=null;}
/// <summary>
/// Rows are rebuilt from the manifest, and each result is looked up by case Id in the selected run.
/// Change is reset to "—", so an earlier comparison is cleared. The selection is restored by Id,
/// falling back to the first row.
/// </summary>
void RefreshRows(string? selection=null){if(manifest==null)return;var id=selection??SelectedCase?.Id;var run=SelectedRun;var rows=manifest.Cases.Select(item=>new SampleRow{Item=item,ResultLabel=ResultLabel(run?.Cases.FirstOrDefault(c=>c.Id==item.Id)),Change="—"}).ToList();table.ItemsSource=rows;table.SelectedItem=rows.FirstOrDefault(r=>r.Item.Id==id)??rows.FirstOrDefault();counts.Text=manifest.Cases.Count+" 个样本   ·   真实 "+manifest.Cases.Count(c=>c.Origin=="real")+"   ·   人为 "+manifest.Cases.Count(c=>c.Origin=="synthetic")+"   ·   来源待确认 "+manifest.Cases.Count(c=>c.Origin=="unknown");UpdateControls();}
/// <summary>
/// "Failed" and any unrecognised state show 未恢复. For example, Passed false with ExpectationDefined
/// true and State "Partial" gives "未通过预期 · 部分恢复"; with ExpectationDefined false it gives "仅观察 ·
/// 部分恢复".
/// </summary>
static string ResultLabel(CaseEvidence? result){if(result==null)return "未执行";var state=result.State switch{"Healthy"=>"无需修复","RecoveredReadable"=>"恢复可读","Partial"=>"部分恢复","NeedsReference"=>"需要参考","Unsupported"=>"暂不支持","Cancelled"=>"已取消",_=>"未恢复"};return (result.Passed?"预期通过":result.ExpectationDefined?"未通过预期":"仅观察")+" · "+state;}
/// <summary>
/// With no selected case the editor shows defaults: empty paths, timeout 120, unknown origin and
/// scenario, image type, no expectations and unverified.
/// </summary>
void LoadSelection(){var c=SelectedCase;input.Text=c?.InputPath??"";reference.Text=c?.ReferencePath??"";notes.Text=c?.Notes??"";timeout.Text=(c?.TimeoutSeconds??120).ToString();Choose(origin,c?.Origin??"unknown");Choose(scenario,c?.Scenario??"unknown");Choose(type,c?.MediaType??"image");foreach(ListBoxItem i in expected.Items)i.IsSelected=c!=null&&c.ExpectedStates.Contains((string)i.Tag);verified.IsChecked=c?.ExpectedVerified??false;UpdateControls();}
/// <summary>
/// Saving before assigning means manifest is replaced only after store.Save returns without
/// throwing.
/// </summary>
void SaveManifest(SampleManifest next,string? selected=null){store.Save(next);manifest=next;RefreshRows(selected);}
/// <summary>
/// Each path becomes a case with Id "case-" plus a 32-digit hex GUID and its full path. The last
/// added case is selected for review.
/// </summary>
void AddFiles(IEnumerable<string> paths){var next=Json.Deserialize<SampleManifest>(Json.Serialize(manifest));foreach(var p in paths)next.Cases.Add(new SampleCase{Id="case-"+Guid.NewGuid().ToString("N"),InputPath=Path.GetFullPath(p)});SaveManifest(next,next.Cases.Last().Id);status.Text="已添加，仅记录本机位置；请在右侧核对来源、媒体类型和人工预期。";}
/// <summary>
/// The store's Merge combines the two manifests; the status reports the incoming case count.
/// </summary>
void ImportManifest(string file){var incoming=SampleLibraryStore.ReadManifest(file);SaveManifest(store.Merge(manifest,incoming));status.Text="已导入 "+incoming.Cases.Count+" 个案例并重新分配匿名编号；来源声明仍需人工核实。";}
/// <summary>
/// The timeout is parsed before any copy is made. Single requires the selected Id to appear exactly
/// once in the copy. Expected states are the Tags of the selected list items.
/// </summary>
void SaveSelection(){var item=SelectedCase;if(item==null)return;if(!int.TryParse(timeout.Text,out var seconds))throw new ArgumentException("处理时间必须为整数秒。");var next=Json.Deserialize<SampleManifest>(Json.Serialize(manifest));var current=next.Cases.Single(c=>c.Id==item.Id);current.ReferencePath=reference.Text;current.Origin=Value(origin);current.Scenario=Value(scenario);current.MediaType=Value(type);current.Notes=notes.Text;current.TimeoutSeconds=seconds;current.ExpectedStates=expected.SelectedItems.Cast<ListBoxItem>().Select(i=>i.Tag!.ToString()!).ToArray();current.ExpectedVerified=verified.IsChecked.GetValueOrDefault();SaveManifest(next,item.Id);status.Text="样本详情已保存。历史记录保留执行时的预期，后续比较会标明条件变化。";}
/// <summary>
/// No selection id is passed, so RefreshRows looks for the removed case, does not find it, and
/// selects the first remaining row.
/// </summary>
void RemoveSelection(){var item=SelectedCase;if(item==null)return;var next=Json.Deserialize<SampleManifest>(Json.Serialize(manifest));next.Cases.RemoveAll(c=>c.Id==item.Id);SaveManifest(next);status.Text="已移出样本库，媒体原文件与已有运行记录保留。";}
/// <summary>
/// Selects the run with the given Id, or the first entry when none matches or the list is empty.
/// </summary>
void ReloadHistory(string? selected=null){history=store.History(); historyBox.ItemsSource=history.Select(r=>new SampleHistoryChoice{Run=r}).ToList(); historyBox.SelectedItem=historyBox.Items.Cast<SampleHistoryChoice>().FirstOrDefault(c=>c.Run.Id==selected)??historyBox.Items.Cast<SampleHistoryChoice>().FirstOrDefault();}
/// <summary>
/// The JSON copy gives Execute its own manifest snapshot, and Execute runs on a thread pool thread.
/// The progress callback posts to the dispatcher, so completed is incremented only on the UI
/// thread. Afterwards history is reloaded with the new run selected. An OperationCanceledException
/// reaching here is reported as a cancel before processing began. The finally block always clears
/// the cancellation source and performs a close that was deferred.
/// </summary>
async Task RunCases(){if(cancellation!=null||readOnly||manifest.Cases.Count==0)return;cancellation=new CancellationTokenSource();UpdateControls();status.Text="正在校验组件并逐个运行，结果存放在新的回归目录…";try{var token=cancellation.Token;var snapshot=Json.Deserialize<SampleManifest>(Json.Serialize(manifest));int completed=0;var run=await Task.Run(()=>store.Execute(snapshot,resultsRoot,Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Fixer.Worker.exe"),token,item=>Dispatcher.BeginInvoke(new Action(()=>status.Text="已完成 "+(++completed)+" / "+snapshot.Cases.Count+"；"+ResultLabel(item)))));ReloadHistory(run.Id);RefreshRows();status.Text=(run.Cancelled?"已取消；未完成部分不计通过。":"本轮完成。")+"预期通过 "+run.Cases.Count(c=>c.Passed)+"，仅观察 "+run.Cases.Count(c=>!c.ExpectationDefined)+"，待检查 "+run.Cases.Count(c=>c.ExpectationDefined&&!c.Passed)+"。结果需人工核对。";}catch(OperationCanceledException){status.Text="已取消，本轮尚未开始处理样本。";}catch(Exception ex)when(ExpectedError(ex)){status.Text="回归未完成："+ex.Message;}finally{cancellation.Dispose();cancellation=null;UpdateControls();if(closing)Close();}}
/// <summary>
/// The next history entry after the selected run is treated as the earlier run; the last entry has
/// none. Table rows missing from the comparison show 未包含, and the status counts cases per change
/// label and compares engine hashes.
/// </summary>
void CompareHistory(){var run=SelectedRun;if(run==null)return;int index=history.FindIndex(r=>r.Id==run.Id);SampleRun? previous=index>=0&&index+1<history.Count?history[index+1]:null;var comparison=SampleLibraryStore.Compare(previous,run);foreach(SampleRow row in table.Items)row.Change=comparison.FirstOrDefault(c=>c.Id==row.Item.Id)?.Change??"未包含";table.Items.Refresh();status.Text=previous==null?"没有更早的记录，本轮案例标记为新增。":"与上一轮比较：" + string.Join("，",comparison.GroupBy(c=>c.Change).Select(g=>g.Key+" "+g.Count()))+(previous.EngineSha256==run.EngineSha256?"。修复组件一致。":"。修复组件版本或内容有变化。");}
/// <summary>
/// The destination must end in .json, lie outside the store root, and differ, ignoring case, from
/// every case's input or reference path. Otherwise an IOException is thrown before anything is
/// written.
/// </summary>
void ExportReport(string file){if(SelectedRun==null)return;var destination=Path.GetFullPath(file);if(!Path.GetExtension(destination).Equals(".json",StringComparison.OrdinalIgnoreCase)||FolderScan.Within(destination,store.Root)||manifest.Cases.Any(c=>string.Equals(destination,Path.GetFullPath(c.InputPath),StringComparison.OrdinalIgnoreCase)||!string.IsNullOrWhiteSpace(c.ReferencePath)&&string.Equals(destination,Path.GetFullPath(c.ReferencePath),StringComparison.OrdinalIgnoreCase)))throw new IOException("请将报告另存为 JSON，不能覆盖样本、参考或内部记录。");AtomicJson.Save(destination,SampleLibraryStore.AnonymousReport(SelectedRun));status.Text="匿名报告已导出，不含本机路径、备注、媒体或原始日志。";}
/// <summary>验收专用桌面烟测。</summary>
public async Task RunSmokeAsync(string evidence){Directory.CreateDirectory(evidence);var source=Path.Combine(evidence,"private-normal.png");var broken=Path.Combine(evidence,"private-broken.png");using(var b=new System.Drawing.Bitmap(24,16)){b.SetPixel(7,6,System.Drawing.Color.OrangeRed);b.Save(source,System.Drawing.Imaging.ImageFormat.Png);}var original=File.ReadAllBytes(source);File.WriteAllBytes(broken,original.Take(original.Length-12).ToArray());var before=SampleRegression.Hash(broken);var referenceBefore=SampleRegression.Hash(source);int ticks=0;var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(15)};timer.Tick+=(_,_)=>ticks++;timer.Start();try{AddFiles(new[]{broken});Require(SelectedCase.Origin=="unknown"&&SelectedCase.ExpectedStates.Length==0,"new cases must be observations");Choose(origin,"synthetic");Choose(scenario,"copy");reference.Text=source;notes.Text="private-note-must-not-export";saveButton.RaiseEvent(new RoutedEventArgs(Primitives.ButtonBase.ClickEvent));await ClickRun();Require(SelectedRun.Cases.Single().Completed&&!SelectedRun.Cases.Single().Passed&&!SelectedRun.Cases.Single().ExpectationDefined,"observation");foreach(ListBoxItem i in expected.Items)i.IsSelected=i.Tag.ToString()=="RecoveredReadable";verified.IsChecked=true;saveButton.RaiseEvent(new RoutedEventArgs(Primitives.ButtonBase.ClickEvent));await ClickRun();Require(SelectedRun.Cases.Single().Passed,"manual expected outcome");compareButton.RaiseEvent(new RoutedEventArgs(Primitives.ButtonBase.ClickEvent));Require(table.Items.Cast<SampleRow>().Single().Change=="条件变化","expectation changed");await ClickRun();compareButton.RaiseEvent(new RoutedEventArgs(Primitives.ButtonBase.ClickEvent));Require(table.Items.Cast<SampleRow>().Single().Change=="结果一致","repeat comparison");
// The smoke test continues by checking several outcomes: imported Ids are reassigned, a mixed run
// gives one pass and one observation, the export contains none of the private markers, and
// exporting over the library path throws. It also confirms a fresh store reloads two cases,
// cancelling mid-run is reported, removing a case keeps its file, and both file hashes are
// unchanged. A positive timer tick count shows the UI thread kept running. ClickRun raises the run
// click, waits, and requires a selected run.
var importedFile=Path.Combine(evidence,"private-import.json");AtomicJson.Save(importedFile,new SampleManifest{Cases={new SampleCase{Id="private-customer-id",Origin="unknown",InputPath=broken}}});ImportManifest(importedFile);Require(manifest.Cases.Count==2&&!manifest.Cases.Any(c=>c.Id.Contains("private-customer")),"import anonymous ids");await ClickRun();Require(SelectedRun.Cases.Count(c=>c.Passed)==1&&SelectedRun.Cases.Count(c=>!c.ExpectationDefined)==1,"mixed expectations");Require(openButton.IsEnabled&&Directory.Exists(SelectedRun.LocalResultDirectory)&&Directory.EnumerateFiles(SelectedRun.LocalResultDirectory,"*.png",SearchOption.AllDirectories).Any(),"saved result directory");var report=Path.Combine(evidence,"anonymous-report.json");ExportReport(report);var json=File.ReadAllText(report);Require(!json.Contains("private")&&!json.Contains(evidence)&&!json.Contains(broken),"private data export");bool overwrite=false;try{ExportReport(store.LibraryPath);}catch(IOException){overwrite=true;}Require(overwrite,"internal overwrite prevention");Require(new SampleLibraryStore(store.Root).Load().Cases.Count==2,"saved restart");compareButton.RaiseEvent(new RoutedEventArgs(Primitives.ButtonBase.ClickEvent));Capture(Path.Combine(evidence,"sample-workbench.png"));Width=1000;Height=720;UpdateLayout();await Task.Delay(60);Capture(Path.Combine(evidence,"sample-workbench-small.png"));runButton.RaiseEvent(new RoutedEventArgs(Primitives.ButtonBase.ClickEvent));Require(cancellation!=null,"run cancellation available");cancelButton.RaiseEvent(new RoutedEventArgs(Primitives.ButtonBase.ClickEvent));await WaitForRun();Require(status.Text.Contains("取消"),"cancel status");table.SelectedIndex=1;removeButton.RaiseEvent(new RoutedEventArgs(Primitives.ButtonBase.ClickEvent));Require(manifest.Cases.Count==1&&File.Exists(broken),"remove keeps original");Require(before==SampleRegression.Hash(broken)&&referenceBefore==SampleRegression.Hash(source),"hashes unchanged");Require(ticks>0,"responsive UI");AtomicJson.Save(Path.Combine(evidence,"samples-ui.json"),new{addWorks=true,unknownOriginCounted=true,manualExpectationUsed=true,expectedChanged=true,compareRerun=true,importAnonymous=true,mixedEvidence=true,librarySaved=true,anonymousExport=true,overwriteBlocked=true,selectedOpenWorks=true,cancelWorks=true,removeKeepsOriginal=true,sourceFilesUnchanged=true,motionTicks=ticks,sampleOrigin="synthetic",privateStored=false});}finally{timer.Stop();}}async Task ClickRun(){runButton.RaiseEvent(new RoutedEventArgs(Primitives.ButtonBase.ClickEvent));await WaitForRun();Require(SelectedRun!=null,"run history saved");}
/// <summary>
/// Polls every 25 ms until RunCases clears cancellation; after 45 seconds it requests cancellation
/// and throws.
/// </summary>
async Task WaitForRun(){var watch=System.Diagnostics.Stopwatch.StartNew(); while(cancellation!=null){if(watch.Elapsed.TotalSeconds>45){cancellation.Cancel();throw new TimeoutException("样本界面回归超时。");}await Task.Delay(25);}}
/// <summary>
/// Require turns a failed check into InvalidOperationException. Capture renders the window at its
/// actual size and 96 DPI into a PNG. Ink parses a colour string into a brush.
/// </summary>
static void Require(bool condition,string check){if(!condition)throw new InvalidOperationException("样本工作台验收失败："+check);}void Capture(string file){UpdateLayout();var bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(this);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using var stream=File.Create(file);encoder.Save(stream);}static SolidColorBrush Ink(string color)=>new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));}
}
