/*
 * Lets the user pick a file and a symptom, runs a "diagnose" request through WorkerClient, and has
 * RepairGuide.Plan turn the symptom and the latest result into the listed steps and into flags
 * that enable the reference, offset, repair and inspect controls. Replan is the single place where
 * the plan is rebuilt: it runs on a symptom change, on a new file and after every run, and it
 * always ends in Controls. RunAsync serves both diagnose and repair. It checks the audio offset
 * before marking itself busy and cancels through a polled flag plus a cancel file whose path the
 * worker reports. RunSmokeAsync builds a truncated JPEG and walks diagnose, then repair.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fixer.Core;
using Microsoft.Win32;

namespace Fixer.Desktop;

/// <summary>
/// Asks what is wrong with one file, diagnoses it in the worker, and offers only what
/// RepairGuide.Plan allows for that symptom and that result; the repair is the queue's repair
/// request.
/// </summary>
public sealed class RepairWizardWindow : Window
{
    private readonly TextBox input = new() { IsReadOnly = true, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBox reference = new() { IsReadOnly = true, VerticalContentAlignment = VerticalAlignment.Center, Width = 520 };
    /// <summary>
    /// Parsed only for a repair the plan allows audio adjustment for; otherwise 0 seconds is sent.
    /// </summary>
    private readonly TextBox offset = new() { Text = "0", Width = 70, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Each Tag holds the RepairSymptom. The first starts checked, and buttons in the same panel
    /// form one group, so one symptom is always selected.
    /// </summary>
    private readonly RadioButton[] symptoms =
    {
        new() { Content = "打不开或无法显示", Tag = RepairSymptom.CannotOpen, IsChecked = true, Margin = new(0, 0, 18, 0) },
        new() { Content = "内容不完整（缺画面、缺帧、变短）", Tag = RepairSymptom.MissingContent, Margin = new(0, 0, 18, 0) },
        new() { Content = "声音不同步或没有声音", Tag = RepairSymptom.AudioProblem }
    };
    private readonly ListBox steps = new() { Background = System.Windows.Media.Brushes.White };
    private readonly Button choose = new() { Content = "选择文件" }, chooseReference = new() { Content = "选择参考" },
        diagnose = new() { Content = "诊断" }, repair = new() { Content = "按建议修复" }, inspect = new() { Content = "查看结果" },
        cancel = new() { Content = "取消" };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) };
    private readonly ProgressBar progress = new() { Height = 7, Maximum = 100, Margin = new(0, 12, 0, 12) };
    private readonly ToolSettings tools;
    /// <summary>
    /// output is the result folder of every request and cache is passed to WorkerClient; busy and
    /// closeAfter work as in the window's run and close handling.
    /// </summary>
    private readonly String output, cache; private Boolean busy, closeAfter;
    /// <summary>
    /// Read and written from worker callbacks as well as from the UI thread.
    /// </summary>
    private volatile Boolean cancelled; private volatile String cancellation = "";
    /// <summary>
    /// The latest diagnosis or repair of the chosen file, and the plan made from it.
    /// </summary>
    public RepairResult? Result { get; private set; }
    public RepairGuidePlan? Plan { get; private set; }

    public RepairWizardWindow(ToolSettings settings, String destination, String store)
    {
        tools = settings; output = destination; cache = store;
        Style = (Style)FindResource(typeof(Window));
        Title = "Fixer · 修复向导"; Width = 900; Height = 700; MinWidth = 760; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new(24) }; Content = root;
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "先说明问题，再按实际诊断决定", FontSize = 25, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = "1. 选择文件　2. 选择问题　3. 诊断　4. 只执行诊断结果允许的操作。结果另存，原文件不变。",
            Foreground = System.Windows.Media.Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 14) });
        header.Children.Add(Row(input, choose));
        var problems = new WrapPanel { Margin = new(0, 12, 0, 0) };
        // Checked fires only on the newly selected button, so each symptom change replans once.
        foreach (var symptom in symptoms) { symptom.Checked += (_, _) => Replan(); problems.Children.Add(symptom); }
        header.Children.Add(problems);
        var extras = new WrapPanel { Margin = new(0, 12, 0, 0) };
        extras.Children.Add(new TextBlock { Text = "正常参考", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) });
        extras.Children.Add(reference); chooseReference.Margin = new(8, 0, 24, 0); extras.Children.Add(chooseReference);
        extras.Children.Add(new TextBlock { Text = "声音偏移（秒）", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) });
        extras.Children.Add(offset);
        header.Children.Add(extras); header.Children.Add(progress);
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var footer = new StackPanel();
        var commands = new WrapPanel(); repair.Style = (Style)FindResource("Primary");
        foreach (var button in new[] { diagnose, repair, inspect, cancel })
        {
            button.Margin = new(0, 12, 8, 0); commands.Children.Add(button);
        }
        footer.Children.Add(commands); footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        root.Children.Add(new Border { Style = (Style)FindResource("Card"), Padding = new(8), Child = steps });
        // A new file drops the earlier result, so no plan from another file is offered.
        choose.Click += (_, _) => { var dialog = new OpenFileDialog(); if (dialog.ShowDialog(this) == true) { input.Text = dialog.FileName; Result = null; Replan(); } };
        // The reference path is sent only when the plan says it is needed.
        chooseReference.Click += (_, _) => { var dialog = new OpenFileDialog(); if (dialog.ShowDialog(this) == true) reference.Text = dialog.FileName; };
        diagnose.Click += async (_, _) => await RunAsync("diagnose");
        repair.Click += async (_, _) => await RunAsync("repair");
        inspect.Click += (_, _) => { if (Result != null) new PreviewWindow(Result, tools) { Owner = this }.ShowDialog(); };
        cancel.Click += (_, _) => Cancel();
        // Closing during a run requests cancellation; RunAsync closes the window when the worker
        // returns.
        Closing += (_, e) => { if (busy) { e.Cancel = true; closeAfter = true; Cancel(); } };
        // The first plan is built with no result, so only diagnosis is offered.
        status.Text = "结果目录：" + output; Replan();
    }

    /// <summary>
    /// The button is docked right and added first; the box, added last, fills the rest of the row.
    /// </summary>
    private static UIElement Row(TextBox box, Button button)
    {
        var row = new DockPanel(); button.Margin = new(8, 0, 0, 0);
        DockPanel.SetDock(button, Dock.Right); row.Children.Add(button); row.Children.Add(box);
        return row;
    }

    /// <summary>
    /// First would throw if nothing were checked; the initial selection prevents that.
    /// </summary>
    private RepairSymptom Symptom => (RepairSymptom)symptoms.First(symptom => symptom.IsChecked == true).Tag;

    /// <summary>
    /// The plan always comes from the current symptom and the latest result; without a result it
    /// offers nothing but a diagnosis.
    /// </summary>
    private void Replan()
    {
        Plan = RepairGuide.Plan(Symptom, Result);
        steps.ItemsSource = Plan.Steps;
        Controls();
    }

    private void Controls()
    {
        choose.IsEnabled = !busy; diagnose.IsEnabled = !busy && File.Exists(input.Text);
        foreach (var symptom in symptoms) symptom.IsEnabled = !busy;
        chooseReference.IsEnabled = !busy && Plan?.NeedsReference == true;
        offset.IsEnabled = !busy && Plan?.CanAdjustAudio == true;
        // Repair is offered for either a plain repair or an audio offset adjustment.
        repair.IsEnabled = !busy && (Plan?.CanRepair == true || Plan?.CanAdjustAudio == true);
        inspect.IsEnabled = !busy && Plan?.CanInspect == true;
        // Cancel is disabled once pressed, so only one cancel request is made per run.
        cancel.IsEnabled = busy && !cancelled;
    }

    private void Cancel()
    {
        // The flag is set before the file is written so a later path callback still sees it; IO
        // and access errors are ignored because the worker also polls the flag.
        cancelled = true;
        // Before the worker has reported its path, the path callback writes the file instead.
        if (cancellation.Length > 0) { try { File.WriteAllText(cancellation, "cancel"); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        Controls();
    }

    private async Task RunAsync(String operation)
    {
        // Ignores a second run while one is active.
        if (busy) return;
        try
        {
            // The offset and the reference are sent only where the plan offers them.
            Double seconds = 0;
            // The check runs before busy is set, so a bad offset only shows its message. "0.5" and
            // "-0.25" parse; "0,5" fails under the invariant culture with Float style; NaN and
            // infinity are refused.
            if (operation == "repair" && Plan?.CanAdjustAudio == true && (!Double.TryParse(offset.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)
                || Double.IsNaN(seconds) || Double.IsInfinity(seconds)))
                throw new ArgumentException("声音偏移请输入秒数，例如 0.5 或 -0.25。");
            // Clearing cancelled here keeps a cancel from the previous run from stopping this one.
            busy = true; cancelled = false; progress.Value = 0; Controls();
            var request = new RepairRequest
            {
                InputPath = input.Text, OutputDirectory = output, Operation = operation, Tools = tools,
                ReferencePath = operation == "repair" && Plan?.NeedsReference == true ? reference.Text : "", AudioOffsetSeconds = seconds
            };
            // As in the DNG window: progress goes through Dispatcher.Invoke, the path callback
            // stores or writes the cancel file, and the last delegate is the polled flag.
            Result = await WorkerClient.ExecuteAsync(request, cache, update => Dispatcher.Invoke(() =>
            { status.Text = update.Message; progress.Value = update.Percent; }),
                path => { cancellation = path; if (cancelled) File.WriteAllText(path, "cancel"); },
                () => cancelled);
            // Progress is set to 100 only for a verified result; otherwise the last reported value
            // stays.
            if (Result.Verified) progress.Value = 100;
            // An empty OutputPath, as for a diagnosis, adds no save line.
            status.Text = QueueItem.Label(Result) + " · " + Result.Message + (Result.OutputPath.Length > 0 ? "\n保存到：" + Result.OutputPath : "");
        }
        catch (Exception error) when (error is IOException or ArgumentException or InvalidOperationException or NotSupportedException)
        { status.Text = error.Message; }
        finally { busy = false; cancellation = ""; Replan(); if (closeAfter) Close(); }
    }

    /// <summary>
    /// Cuts the end marker off a JPEG and walks the wizard for missing content: the diagnosis must
    /// write nothing and offer a repair, and the repair must be verified, leave the damaged file
    /// unchanged and offer no second repair.
    /// </summary>
    public async Task RunSmokeAsync(String evidence)
    {
        // The damaged file is made in the evidence folder, so that folder must exist first.
        Directory.CreateDirectory(evidence);
        var damaged = Path.Combine(evidence, "wizard-damaged.jpg");
        // An 80 by 50 bitmap filled with one colour is saved as a JPEG.
        using (var bitmap = new System.Drawing.Bitmap(80, 50))
        {
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) graphics.Clear(System.Drawing.Color.SteelBlue);
            bitmap.Save(damaged, System.Drawing.Imaging.ImageFormat.Jpeg);
        }
        // The last two bytes are dropped, leaving the rest of the image intact.
        var bytes = File.ReadAllBytes(damaged); File.WriteAllBytes(damaged, bytes.Take(bytes.Length - 2).ToArray());
        // Hashed after truncation so the final comparison checks that the repair did not modify
        // the damaged file.
        var original = FileIntegrity.Hash(damaged, System.Threading.CancellationToken.None).Sha256;
        // symptoms[1] is MissingContent; checking it fires Checked and so Replan.
        input.Text = damaged; symptoms[1].IsChecked = true; Controls();
        diagnose.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        while (busy) await Task.Delay(25);
        // An empty OutputPath shows the diagnosis wrote nothing; the plan must allow repair and
        // name the unknown original range in one of its steps.
        if (Result == null || Result.OutputPath.Length > 0 || Plan?.CanRepair != true || !repair.IsEnabled || !Plan.Steps.Any(text => text.Contains("原始范围未知")))
            throw new InvalidOperationException("向导诊断或修复建议失败。");
        repair.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        while (busy) await Task.Delay(25);
        // Plan is non-null here because RunAsync's finally always calls Replan.
        if (Result?.Verified != true || !File.Exists(Result.OutputPath) || Plan!.CanRepair || repair.IsEnabled)
            throw new InvalidOperationException("向导修复失败或仍提示重复修复。");
        if (original != FileIntegrity.Hash(damaged, System.Threading.CancellationToken.None).Sha256) throw new InvalidOperationException("原件发生变化。");
        // Result and Plan are saved together in one anonymous object.
        AtomicJson.Save(Path.Combine(evidence, "wizard.json"), new { Result, Plan });
        UpdateLayout(); await Task.Delay(80);
        MainWindow.Capture(this, Path.Combine(evidence, "wizard-ui.png"));
    }
}
