/*
 * Starts the desktop app either interactively or in one of many headless smoke-test modes, chosen
 * by the first command-line argument, and defines ToolRow, a display row that turns a file path
 * and a recovery-state name into labels. Each smoke mode builds one window with bundled tool
 * settings, usually pointing its results and cache folders under an evidence directory. It shows
 * the window, awaits that window's smoke routine, then exits with code 0, or writes the exception
 * text to a mode-specific error file and exits with 1. The single-instance mutex is taken only
 * when no automation flag matched, and it is released in OnExit.
 */
using Fixer.Core;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Fixer.Desktop {
 /// <summary>
 /// One row of tool output for display, with raw properties that callers set freely and read-only
 /// labels derived from them on each read.
 /// </summary>
 public sealed class ToolRow {
  public string File { get; set; }
  public string State { get; set; }
  public string Detail { get; set; }
  public string Output { get; set; }
  /// <summary>
  /// A null or empty File gives an empty label; otherwise only the last path segment is shown, so
  /// "C:\in\clip.mp4" becomes "clip.mp4".
  /// </summary>
  public string FileLabel => !string.IsNullOrEmpty(File) ? Path.GetFileName(File) : "";
  /// <summary>
  /// State is parsed by enum member name. Enum.TryParse also accepts numeric text, and a number
  /// with no named member falls to the default label. Text that does not parse is returned
  /// unchanged, and a null State returns null.
  /// </summary>
  public string StateLabel { get { return Enum.TryParse(State, out RecoveryState s) ? s switch {
   RecoveryState.Healthy=>"无需修复", RecoveryState.RecoveredReadable=>"结果可读取", RecoveryState.Partial=>"部分可读 / 待核对", RecoveryState.NeedsReference=>"需要参考媒体", RecoveryState.Unsupported=>"暂不支持", RecoveryState.Cancelled=>"已取消", _=>"未完成 / 异常" } : State; } }
 }
 public partial class App:Application {
  /// <summary>
  /// The mutex lives in a field so it stays held for the whole process and OnExit can dispose it.
  /// Only one startup branch runs: each smoke-mode block ends in return, so argument checks are
  /// tried top to bottom and the first match wins.
  /// </summary>
  Mutex mutex; protected override async void OnStartup(StartupEventArgs e) {
   base.OnStartup(e);
   // OnExplicitShutdown keeps WPF from ending the app when the window closes, so the awaited smoke
   // run and the explicit Shutdown call decide the exit code. This matters where w.Close() runs
   // before Shutdown(0).
   if(e.Args.Length==3&&e.Args[0]=="--upgrade-smoke") { string evidence=Path.GetFullPath(e.Args[2]); ShutdownMode=ShutdownMode.OnExplicitShutdown;
    // The window is shown at far negative coordinates, away from the usual visible desktop, so it
    // still goes through a real Show while the run stays unattended. Every smoke branch below uses
    // the same placement.
    try { var w=new MainWindow(true,e.Args[1]) {Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual}; MainWindow=w; w.Show(); await w.RunUpgradeSmokeAsync(evidence); w.Close(); Shutdown(0); } catch(Exception ex) { Directory.CreateDirectory(evidence); File.WriteAllText(Path.Combine(evidence,"upgrade-error.txt"),ex.ToString()); Shutdown(1); } return; }
   if(e.Args.Length==3&&e.Args[0]=="--report-smoke") { string evidence=Path.GetFullPath(e.Args[2]); ShutdownMode=ShutdownMode.OnExplicitShutdown;
    // The second argument is a JSON file holding an array of RepairResult that is passed straight
    // to the report window.
    try { var results=Json.Deserialize<RepairResult[]>(File.ReadAllText(e.Args[1])); var w=new ReportWindow(results,ToolSettings.Bundled()) {Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual}; MainWindow=w; w.Show(); await w.RunSmokeAsync(evidence); Shutdown(0); } catch(Exception ex) { Directory.CreateDirectory(evidence); File.WriteAllText(Path.Combine(evidence,"report-error.txt"),ex.ToString()); Shutdown(1); } return; }
   if(e.Args.Length==3&&e.Args[0]=="--raw-smoke") { string evidence=Path.GetFullPath(e.Args[2]); ShutdownMode=ShutdownMode.OnExplicitShutdown;
    try { var w=new FormatAssessmentWindow(ToolSettings.Bundled(),e.Args[1],Path.Combine(evidence,"results"),Path.Combine(evidence,"cache")) {Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual}; MainWindow=w; w.Show(); await w.RunRawSmokeAsync(evidence); Shutdown(0); } catch(Exception ex) { Directory.CreateDirectory(evidence); File.WriteAllText(Path.Combine(evidence,"raw-error.txt"),ex.ToString()); Shutdown(1); } return; }
   if(e.Args.Length==3&&e.Args[0]=="--assessment-smoke") { string evidence=Path.GetFullPath(e.Args[2]); ShutdownMode=ShutdownMode.OnExplicitShutdown;
    try { var w=new FormatAssessmentWindow(ToolSettings.Bundled(),e.Args[1],Path.Combine(evidence,"results"),Path.Combine(evidence,"cache")) {Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual}; MainWindow=w; w.Show(); await w.RunSmokeAsync(evidence); Shutdown(0); } catch(Exception ex) { Directory.CreateDirectory(evidence); File.WriteAllText(Path.Combine(evidence,"assessment-error.txt"),ex.ToString()); Shutdown(1); } return; }
   if(e.Args.Length==3&&e.Args[0]=="--tiff-smoke") { string evidence=Path.GetFullPath(e.Args[2]); ShutdownMode=ShutdownMode.OnExplicitShutdown;
    // --tiff-smoke and the sequence/animated modes build the same FrameBrowserWindow and differ
    // only in the smoke routine they await.
    try { var w=new FrameBrowserWindow(ToolSettings.Bundled(),e.Args[1],Path.Combine(evidence,"results"),Path.Combine(evidence,"cache")) {Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual}; MainWindow=w; w.Show(); await w.RunTiffSmokeAsync(evidence); Shutdown(0); } catch(Exception ex) { Directory.CreateDirectory(evidence); File.WriteAllText(Path.Combine(evidence,"pages-error.txt"),ex.ToString()); Shutdown(1); } return; }
   if(e.Args.Length==3&&(e.Args[0]=="--sequence-smoke"||e.Args[0]=="--animated-smoke")) { string evidence=Path.GetFullPath(e.Args[2]); ShutdownMode=ShutdownMode.OnExplicitShutdown;
    // The boolean is true for --sequence-smoke and false for --animated-smoke; both write failures
    // to sequence-error.txt.
    try { var w=new FrameBrowserWindow(ToolSettings.Bundled(),e.Args[1],Path.Combine(evidence,"results"),Path.Combine(evidence,"cache")) {Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual}; MainWindow=w; w.Show(); await w.RunSmokeAsync(evidence,e.Args[0]=="--sequence-smoke"); Shutdown(0); } catch(Exception ex) { Directory.CreateDirectory(evidence); File.WriteAllText(Path.Combine(evidence,"sequence-error.txt"),ex.ToString()); Shutdown(1); } return; }
   if(e.Args.Length==2&&e.Args[0]=="--batch-smoke") { string evidence=Path.GetFullPath(e.Args[1]); ShutdownMode=ShutdownMode.OnExplicitShutdown;
    try { var w=new MainWindow(true,null) {Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual}; MainWindow=w; w.Show(); await w.RunBatchSmokeAsync(evidence); Shutdown(0); } catch(Exception ex) { Directory.CreateDirectory(evidence); File.WriteAllText(Path.Combine(evidence,"batch-error.txt"),ex.ToString()); Shutdown(1); } return; }
   // This is the only mode that takes four arguments: input path, output path, then the evidence
   // directory. A RepairResult typed as video is built from the first two.
   if(e.Args.Length==4&&e.Args[0]=="--compare-smoke") { string evidence=Path.GetFullPath(e.Args[3]); ShutdownMode=ShutdownMode.OnExplicitShutdown;
    try { var w=new CompareVideoWindow(new RepairResult { InputPath=e.Args[1],OutputPath=e.Args[2],MediaType="video" },ToolSettings.Bundled()) {Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual}; MainWindow=w; w.Show(); await w.RunSmokeAsync(evidence); w.Close(); Shutdown(0); } catch(Exception ex) { Directory.CreateDirectory(evidence); File.WriteAllText(Path.Combine(evidence,"comparison-error.txt"),ex.ToString()); Shutdown(1); } return; }
   if(e.Args.Length==3&&(e.Args[0]=="--timeline-smoke"||e.Args[0]=="--long-video-smoke"||e.Args[0]=="--resume-first-smoke"||e.Args[0]=="--resume-second-smoke" || e.Args[0]=="--timeline-batch-smoke")) { string evidence=Path.GetFullPath(e.Args[2]); ShutdownMode=ShutdownMode.OnExplicitShutdown;
    // The dispatch order is: batch first, then any --resume- prefix (the flag is true only for the
    // second resume run), then long video. Plain --timeline-smoke falls through to RunSmokeAsync.
    try { var w=new TimelineWindow(e.Args[1],ToolSettings.Bundled(),Path.Combine(evidence,"results"),Path.Combine(evidence,"cache")) {Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual}; MainWindow=w; w.Show(); if(e.Args[0]=="--timeline-batch-smoke") await w.RunBatchSmokeAsync(evidence); else if(e.Args[0].StartsWith("--resume-",StringComparison.Ordinal)) await w.RunResumeSmokeAsync(evidence,e.Args[0]=="--resume-second-smoke"); else if(e.Args[0]=="--long-video-smoke") await w.RunLongSmokeAsync(evidence) ; else await w.RunSmokeAsync(evidence); Shutdown(0); } catch(Exception ex) { Directory.CreateDirectory(evidence); File.WriteAllText(Path.Combine(evidence,"timeline-error.txt"),ex.ToString()); Shutdown(1); } return; }
   if(e.Args.Length==2&&e.Args[0]=="--dng-rebuild-smoke") { string evidence=Path.GetFullPath(e.Args[1]); ShutdownMode=ShutdownMode.OnExplicitShutdown;
    // The damaged sample and the cache and results folders are all expected under the evidence
    // directory given as the only argument.
    try { var w=new DngRecoveryWindow(ToolSettings.Bundled(),Path.Combine(evidence,"cache"),Path.Combine(evidence,"sensor-damaged.dng"),Path.Combine(evidence,"results")) { Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual }; MainWindow=w; w.Show(); await w.RunSmokeAsync(evidence); Shutdown(0); } catch(Exception ex) { File.WriteAllText(Path.Combine(evidence,"dng-error.txt"),ex.ToString()); Shutdown(1); } return; }
   if(e.Args.Length==2&&(e.Args[0]=="--jpeg-regions-smoke"||e.Args[0]=="--heic-grid-smoke")) { string evidence=Path.GetFullPath(e.Args[1]); ShutdownMode=ShutdownMode.OnExplicitShutdown;
    // One window type serves both region modes; the flag picks the damaged sample file name and
    // the mode string passed to the window.
    try { bool heif=e.Args[0]=="--heic-grid-smoke"; var w=new RegionRecoveryWindow(ToolSettings.Bundled(),Path.Combine(evidence,"cache"),Path.Combine(evidence,heif?"grid-damaged.heic":"jpeg-damaged.jpg"),Path.Combine(evidence,"results"),heif?"heic-grid":"jpeg-regions") { Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual}; MainWindow=w; w.Show(); await w.RunSmokeAsync(evidence); Shutdown(0); } catch(Exception ex) { File.WriteAllText(Path.Combine(evidence,"regions-error.txt"),ex.ToString()); Shutdown(1); } return; }
   if(e.Args.Length==2&&e.Args[0]=="--copy-recovery-smoke") { string evidence=Path.GetFullPath(e.Args[1]); ShutdownMode=ShutdownMode.OnExplicitShutdown;
    try { var w=new CopyRecoveryWindow(ToolSettings.Bundled(),Path.Combine(evidence,"cache"),"",Path.Combine(evidence,"results")) { Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual}; MainWindow=w; w.Show(); await w.RunSmokeAsync(evidence); Shutdown(0); } catch(Exception ex) { File.WriteAllText(Path.Combine(evidence,"copy-error.txt"),ex.ToString()); Shutdown(1); } return; }
   if(e.Args.Length==2&&e.Args[0]=="--wizard-smoke") { string evidence=Path.GetFullPath(e.Args[1]); ShutdownMode=ShutdownMode.OnExplicitShutdown;
    try { var w=new RepairWizardWindow(ToolSettings.Bundled(),Path.Combine(evidence,"results"),Path.Combine(evidence,"cache")) { Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual }; MainWindow=w; w.Show(); await w.RunSmokeAsync(evidence); Shutdown(0); } catch(Exception ex) { Directory.CreateDirectory(evidence); File.WriteAllText(Path.Combine(evidence,"wizard-error.txt"),ex.ToString()); Shutdown(1); } return; }
   if(e.Args.Length==2&&e.Args[0]=="--sample-smoke") { string evidence=Path.GetFullPath(e.Args[1]); ShutdownMode=ShutdownMode.OnExplicitShutdown;
    try { var w=new SampleLibraryWindow(Path.Combine(evidence,"local-store"),Path.Combine(evidence,"results")) {Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual}; MainWindow=w; w.Show(); await w.RunSmokeAsync(evidence); Shutdown(0); } catch(Exception ex) { Directory.CreateDirectory(evidence); File.WriteAllText(Path.Combine(evidence,"samples-error.txt"),ex.ToString()); Shutdown(1); } return; }
   // For --environment-check the argument is a report file path, and the output probe sits beside
   // it. For --environment-smoke it is a directory, and the probe sits inside it.
   if(e.Args.Length==2&&(e.Args[0]=="--environment-smoke"||e.Args[0]=="--environment-check")) { ShutdownMode=ShutdownMode.OnExplicitShutdown; string destination=Path.GetFullPath(e.Args[1]);
    try {
     if(e.Args[0]=="--environment-check") {
      // The diagnostics run on a thread-pool thread so the UI thread is not blocked, with no
      // cancellation possible.
      var report=await Task.Run(()=>EnvironmentDiagnostics.Run(AppDomain.CurrentDomain.BaseDirectory,ToolSettings.Bundled(),Path.Combine(Path.GetDirectoryName(destination),"output-probe"),CancellationToken.None));
      // The exit code reflects readiness: 0 when the report says Ready, 1 otherwise, so scripts
      // can branch on it without parsing the JSON.
      AtomicJson.Save(destination,report); Shutdown(report.Ready ? 0 : 1); return; }
     // Any failure in either environment mode exits with code 1 and writes no error file.
     var w=new EnvironmentWindow(ToolSettings.Bundled(),Path.Combine(destination,"output-probe")) {Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual}; MainWindow=w; w.Show(); await w.RunSmokeAsync(destination); Shutdown(0);
    } catch(Exception) { Shutdown(1); } return; }
   bool advancedSmoke = e.Args.Length==2 && e.Args[0]=="--advanced-smoke";
   // Both flags need exactly two arguments. Any other argument list, including an unknown flag,
   // falls through to a normal interactive start.
   bool automation=advancedSmoke || (e.Args.Length==2 && e.Args[0]=="--smoke-test");
   // The mutex is named in the per-session Local namespace, so a second interactive launch in the
   // same session sees first false, shows a message and exits. Automation runs skip this check, so
   // they can run while an interactive instance is open.
   if(!automation) { mutex=new Mutex(true,@"Local\FixerDesktop",out bool first); if(!first) { MessageBox.Show("Fixer 已在运行，请切换到已有窗口。","Fixer"); Shutdown(); return; } }
   // The optional HEIC sample path comes from an environment variable, which may be null when
   // unset.
   if(advancedSmoke) { string evidence=Path.GetFullPath(e.Args[1]); var advanced=new AdvancedToolsWindow(ToolSettings.Bundled(),Path.Combine(evidence,"cache"),"",Path.Combine(evidence,"results")) {Left=-14000,Top=-14000,WindowStartupLocation=WindowStartupLocation.Manual}; MainWindow=advanced; advanced.Show(); try { await advanced.RunExpansionSmokeAsync(evidence,Environment.GetEnvironmentVariable("FIXER_HEIC_TEST_SAMPLE")); Shutdown(0); } catch(Exception ex) { Directory.CreateDirectory(evidence); File.WriteAllText(Path.Combine(evidence,"advanced-error.txt"),ex.ToString()); Shutdown(1);} return; }
   var main=new MainWindow(automation,null); MainWindow=main;
   // For --smoke-test the evidence path is used as given, without GetFullPath, both for the run
   // and for ui-error.txt.
   if(automation){ main.WindowStartupLocation=WindowStartupLocation.Manual; main.Left=-14000; main.Top=-14000; main.Show(); try { await main.RunSmokeAsync(e.Args[1]); Shutdown(0);} catch(Exception ex){ Directory.CreateDirectory(e.Args[1]); File.WriteAllText(Path.Combine(e.Args[1],"ui-error.txt"),ex.ToString()); Shutdown(1);} } else main.Show(); }
  /// <summary>
  /// The mutex is null when startup took an automation or smoke path, hence the null-conditional
  /// dispose.
  /// </summary>
  protected override void OnExit(ExitEventArgs e) { mutex?.Dispose(); base.OnExit(e); }
 }
}
