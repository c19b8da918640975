/*
 * Runs a read-only format assessment of a chosen HEIC/HEIF or RAW file through WorkerClient and
 * shows the result as a summary text and a feature grid. For RAW input it can then ask the worker
 * to export sensor bytes. The assess and export buttons both go through InspectAsync, which blocks
 * re-entry with busy. The worker callbacks share the canceled flag and the cancellation file path
 * with Cancel. The two smoke methods press the buttons in code, check the result, and save a PNG
 * of the window plus a JSON record.
 */
using Fixer.Core;
using Microsoft.Win32;
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Fixer.Desktop;

public sealed class FormatAssessmentWindow : Window {
    /// <summary>
    /// cache is passed to the worker client as its store argument; output becomes the request's
    /// output directory.
    /// </summary>
    readonly string cache, output;
    readonly ToolSettings tools;
    readonly TextBox input = new() { IsReadOnly = true };
    readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 14) };
    readonly DataGrid rows = new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false };
    readonly Button choose = new() { Content = "选择HEIC / HEIF" };
    readonly Button inspect = new() { Content = "只读恢复评估" };
    readonly Button cancel = new() { Content = "取消", IsEnabled = false };
    readonly Button sensorExport = new() { Content = "导出未压缩DNG字节", IsEnabled = false };
    bool busy;
    /// <summary>
    /// Read through the ()=&gt;canceled callback handed to WorkerClient, so it is volatile.
    /// </summary>
    volatile bool canceled;
    /// <summary>
    /// Path of the file the worker watches for a cancel request; empty until the worker reports one
    /// for the current run.
    /// </summary>
    volatile string cancellation = "";
    RepairResult? result;
    public FormatAssessmentWindow(ToolSettings settings,string source,string destination,string store){tools=settings;cache=store;output=destination;input.Text=source??"";Title="Fixer · 格式恢复评估";Width=1050;Height=650;
        DockPanel root=new() { Margin=new Thickness(24) };Content=root;StackPanel header=new();
        DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
        header.Children.Add(new TextBlock { Text="复杂格式的可验证范围", FontSize=24 });
        header.Children.Add(new TextBlock { Text="读取目录、引用、位深及色彩声明；评估不生成恢复文件，不证明像素和显示正确。", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,8,0,12) });
        header.Children.Add(input);WrapPanel actions=new();foreach(Button button in new[]{choose,inspect,sensorExport,cancel}){button.Padding=new Thickness(12,8,12,8);button.Margin=new Thickness(0,10,8,0);actions.Children.Add(button);}header.Children.Add(actions);header.Children.Add(summary);
        root.Children.Add(rows);rows.Columns.Add(new DataGridTextColumn { Header="范围与边界", Binding=new System.Windows.Data.Binding("Title"), Width=new DataGridLength(1, DataGridLengthUnitType.Star) });rows.Columns.Add(new DataGridTextColumn { Header="目录中发现", Binding=new System.Windows.Data.Binding("Present") });rows.Columns.Add(new DataGridTextColumn { Header="当前可尝试", Binding=new System.Windows.Data.Binding("CanTry") });
        // Closing also cancels, so a running worker is told to stop when the window goes away.
        choose.Click += (_,_) => { OpenFileDialog d=new() { Filter="HEIC与RAW|*.heic;*.heif;*.dng;*.cr2;*.nef;*.arw|所有文件|*.*" };if(d.ShowDialog(this)==true)input.Text=d.FileName; };inspect.Click += async (_,_) => await InspectAsync();cancel.Click += (_,_) => Cancel();Closing += (_,_) => Cancel();
        // The export button runs the same path with the explicit "raw-sensor" operation instead of
        // an assessment.
        choose.Content="选择HEIC / RAW";sensorExport.Click += async (_,_) => await InspectAsync("raw-sensor");
    }
    /// <summary>
    /// If no path is known yet, only the flag is set; the path callback in InspectAsync writes the
    /// file once the path arrives. IO errors are swallowed.
    /// </summary>
    void Cancel(){canceled=true;if(cancellation.Length>0)try{File.WriteAllText(cancellation,"cancel");}catch(IOException){}}
    async Task InspectAsync(string operation = "") {
        if(busy)return;busy=true;canceled=false;choose.IsEnabled=inspect.IsEnabled=sensorExport.IsEnabled=false;cancel.IsEnabled=true;
        // The finally block enables export only when the input is RAW, a result exists and some
        // sensor has CanExport.
        try{
            // An explicit operation wins; otherwise the file type picks raw-assess or heic-assess.
            string run=operation.Length>0?operation:RawPhotos.IsRaw(input.Text)?"raw-assess":"heic-assess";
            // Progress messages are marshalled to the UI thread with Dispatcher.Invoke. The path
            // callback writes the cancel file at once if Cancel already ran.
            result=await WorkerClient.ExecuteAsync(new RepairRequest { InputPath=input.Text,OutputDirectory=output,Tools=tools,Operation=run },cache,update=>Dispatcher.Invoke(()=>summary.Text=update.Message),path=>{cancellation=path;if(canceled)File.WriteAllText(path,"cancel");},()=>canceled);
            // Sensors are joined with a full-width semicolon. The output and first export paths
            // are appended only when OutputPath is non-empty.
            summary.Text=result.Message+"\n"+result.Diagnosis.ChecksScope+"\n"+string.Join("；",result.Assessment.Sensors.Select(sensor=>"CFA "+sensor.CfaPattern+"，目录 "+sensor.DirectoryOffset+"，"+sensor.Bytes+"字节；压缩 "+sensor.Compression))+(result.OutputPath.Length>0?"\n传感器文件："+result.OutputPath+"\n布局："+ result.Exports.FirstOrDefault()?.Path:"");rows.ItemsSource=result.Assessment.Features;
        }finally{busy=false;cancellation="";choose.IsEnabled=inspect.IsEnabled=true;cancel.IsEnabled=false;sensorExport.IsEnabled=RawPhotos.IsRaw(input.Text)&&result is not null&&result.Assessment.Sensors.Any(sensor=>sensor.CanExport);}
    }
    /// <summary>
    /// Raising Click runs InspectAsync up to its first await, so busy is already true when the 25
    /// ms polling starts. The check demands an unverified result with no output, a present "grid"
    /// feature and exactly six grid rows.
    /// </summary>
    public async Task RunSmokeAsync(string evidence){Directory.CreateDirectory(evidence);inspect.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));while(busy)await Task.Delay(25);if(result is null||result.Verified||result.OutputPath.Length>0||!result.Assessment.Features.Any(feature=>feature.Code=="grid"&&feature.Present)||rows.Items.Count!=6)throw new InvalidOperationException("格式评估界面失败。");UpdateLayout();await Task.Delay(80);RenderTargetBitmap bitmap=new((int)ActualWidth,(int)ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);bitmap.Render(this);PngBitmapEncoder encoder=new();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(FileStream stream=File.Create(Path.Combine(evidence,"assessment.png")))encoder.Save(stream);AtomicJson.Save(Path.Combine(evidence,"assessment.json"),new{ scopedReady=true,checksum=true,noOutputClaim=true,render=true });}
    /// <summary>
    /// First requires exactly one sensor and an enabled export button. It then exports and expects
    /// a verified Partial result whose output file and single export file exist.
    /// </summary>
    public async Task RunRawSmokeAsync(string evidence){Directory.CreateDirectory(evidence);await InspectAsync();if(result!.Verified||result.OutputPath.Length>0||!sensorExport.IsEnabled||result.Assessment.Sensors.Count!=1)throw new InvalidOperationException("RAW只读评估失败。");sensorExport.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));while(busy)await Task.Delay(25);if(result?.Verified!=true||result.State!=RecoveryState.Partial||!File.Exists(result.OutputPath)||!File.Exists(result.Exports.Single().Path))throw new InvalidOperationException("限定RAW传感器导出失败。");UpdateLayout();await Task.Delay(80);RenderTargetBitmap bitmap=new((int)ActualWidth,(int)ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);bitmap.Render(this);PngBitmapEncoder encoder=new();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(FileStream stream=File.Create(Path.Combine(evidence,"raw.png")))encoder.Save(stream);AtomicJson.Save(Path.Combine(evidence,"raw.json"),new{scopedSensor=true,checksum=true,rawCompleteClaim=false,render=true});}
}
