/*
 * Runs EnvironmentDiagnostics.Run on a background task, binds its checks to a three-column grid
 * and lets the user save the report as JSON. The CancellationTokenSource in running serves both as
 * the "check in progress" flag and as the cancel handle: CheckAsync creates it and disposes and
 * clears it in its finally block. Controls derives every button state from running and Report. A
 * check starts on its own when the window loads, and a close requested during a check is carried
 * out once the check ends.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fixer.Core;
using Microsoft.Win32;

namespace Fixer.Desktop;

/// <summary>
/// Runs EnvironmentDiagnostics on this installation (system, package hashes, the worker's self
/// test, the media tools and the result folder) and lists every check.
/// </summary>
public sealed class EnvironmentWindow : Window
{
    private readonly DataGrid rows = new()
    {
        AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, RowHeight = 32,
        Background = System.Windows.Media.Brushes.White, GridLinesVisibility = DataGridGridLinesVisibility.None
    };
    private readonly Button check = new() { Content = "重新检查" }, save = new() { Content = "保存检查结果" }, cancel = new() { Content = "取消" };
    private readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) };
    private readonly ToolSettings tools;
    /// <summary>
    /// Passed to the diagnostics as the folder in which a check file is written and then deleted.
    /// </summary>
    private readonly String probe;
    /// <summary>
    /// Non-null only while a check runs; closeAfter records a refused close during a check.
    /// </summary>
    private CancellationTokenSource? running; private Boolean closeAfter;
    public EnvironmentReport? Report { get; private set; }

    public EnvironmentWindow(ToolSettings settings, String outputDirectory)
    {
        tools = settings; probe = outputDirectory;
        Style = (Style)FindResource(typeof(Window));
        Title = "Fixer · 运行环境"; Width = 900; Height = 600; MinWidth = 760; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new(24) }; Content = root;
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "本机运行环境检查", FontSize = 25, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = "实际启动工作程序和媒体组件，并在结果目录写入后删除一个检查文件；不处理任何媒体。",
            Foreground = System.Windows.Media.Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 14) });
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var footer = new StackPanel();
        var commands = new WrapPanel(); check.Style = (Style)FindResource("Primary");
        foreach (var button in new[] { check, save, cancel })
        {
            button.Margin = new(0, 12, 8, 0); commands.Children.Add(button);
        }
        footer.Children.Add(summary); footer.Children.Add(commands);
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        root.Children.Add(new Border { Style = (Style)FindResource("Card"), Padding = new(8), Child = rows });
        // Each tuple is header, bound property name and star weight; weights 2, 1 and 5 give the
        // detail column five eighths of the width.
        foreach (var column in new[] { ("检查项", "Title", 2), ("结果", "StateLabel", 1), ("说明", "Detail", 5) })
            rows.Columns.Add(new DataGridTextColumn { Header = column.Item1, Binding = new System.Windows.Data.Binding(column.Item2),
                Width = new(column.Item3, DataGridLengthUnitType.Star) });
        check.Click += async (_, _) => await CheckAsync();
        // Only signals the token; CheckAsync turns the resulting OperationCanceledException into
        // the cancelled message.
        cancel.Click += (_, _) => running?.Cancel();
        save.Click += (_, _) =>
        {
            var dialog = new SaveFileDialog { Filter = "检查结果|*.json", FileName = "Fixer-环境检查.json" };
            // Nothing is written while no report exists or when the dialog is dismissed.
            if (Report != null && dialog.ShowDialog(this) == true) AtomicJson.Save(dialog.FileName, Report);
        };
        // Closing during a check cancels it; CheckAsync closes the window afterwards.
        Closing += (_, e) => { if (running != null) { e.Cancel = true; closeAfter = true; running.Cancel(); } };
        // The first check runs as soon as the window is shown, without a click.
        Loaded += async (_, _) => await CheckAsync();
        Controls();
    }

    private void Controls()
    {
        check.IsEnabled = running == null; cancel.IsEnabled = running != null;
        save.IsEnabled = running == null && Report != null;
    }

    private async Task CheckAsync()
    {
        // Ignores a new check while one is running.
        if (running != null) return;
        running = new CancellationTokenSource(); Controls();
        summary.Text = "正在检查…";
        var token = running.Token;
        try
        {
            // The checks start processes and wait for them, so they run off the UI thread.
            Report = await Task.Run(() => EnvironmentDiagnostics.Run(AppDomain.CurrentDomain.BaseDirectory, tools, probe, token), token);
            rows.ItemsSource = Report.Checks;
            summary.Text = (Report.Ready ? "可以使用：" : "有未通过的检查，请按说明处理：") + "版本 " + Report.ProductVersion + " · 检查于 " + Report.CheckedUtc;
        }
        catch (OperationCanceledException) { summary.Text = "检查已取消。"; }
        finally { running.Dispose(); running = null; Controls(); if (closeAfter) Close(); }
    }

    /// <summary>
    /// Waits for the check started on Loaded, requires every check to be listed and saves the
    /// report and a screenshot to the destination folder. Readiness itself is not required, since
    /// the report states it.
    /// </summary>
    public async Task RunSmokeAsync(String destination)
    {
        Directory.CreateDirectory(destination);
        while (Report == null || running != null) await Task.Delay(25);
        // Comparing the grid's item count with the report shows that the binding was applied.
        if (Report.Checks.Count == 0 || rows.Items.Count != Report.Checks.Count || !save.IsEnabled)
            throw new InvalidOperationException("环境检查界面失败。");
        AtomicJson.Save(Path.Combine(destination, "environment.json"), Report);
        UpdateLayout(); await Task.Delay(80);
        MainWindow.Capture(this, Path.Combine(destination, "environment-ui.png"));
    }
}
