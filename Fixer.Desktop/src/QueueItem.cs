/*
 * Wraps one persisted QueueEntry as a WPF list row: input path, reference path, priority and
 * result are read from and written to the entry, and everything else is display text or colour
 * derived from them. Progress, SetResult, SetReference and Restore each set the status text,
 * detail and brush pair, then call Notify so bindings refresh together. Restore is the path used
 * to rebuild a row from a stored entry: it replays a saved result without losing the stage.
 * HistoryRecord reuses the same Label mapping to describe past results.
 */
using System;
using System.IO;
using System.Windows.Media;
using Fixer.Core;

namespace Fixer.Desktop;

public sealed class QueueItem : System.ComponentModel.INotifyPropertyChanged
{
    public System.String InputPath
    {
        get => Entry.InputPath;
        set => Entry.InputPath = value;
    }
    public System.String ReferencePath
    {
        get => Entry.ReferencePath;
        set => Entry.ReferencePath = value;
    }
    /// <summary>
    /// InputPath, ReferencePath, Result, priority and stage all live here, so assigning a different
    /// Entry changes every derived property but raises no change notification.
    /// </summary>
    public QueueEntry Entry { get; set; } = new();
    public System.String FileName => System.IO.Path.GetFileName(InputPath);
    /// <summary>
    /// Gives the uppercase extension without the dot, e.g. "photo.jpeg" gives "JPEG"; a path with
    /// no extension gives "".
    /// </summary>
    public System.String TypeName => System.IO.Path.GetExtension(InputPath)
        .TrimStart('.').ToUpperInvariant();
    public System.String SizeText { get; set; } = "";
    public System.String PriorityLabel => Entry.Priority switch { 2 => "紧急", 1 => "优先", _ => "普通" };
    public System.String MediaSymbol
    {
        get
        {
            // Audio is checked first, then raw photos or an image extension from the list
            // (compared against the uppercase TypeName); everything else gets the third symbol.
            if (Fixer.Core.AudioRepair.IsAudio(InputPath)) return "♫";
            if (Fixer.Core.RawPhotos.IsRaw(InputPath)
                || Array.IndexOf(new[] { "JPG","JPEG","PNG","APNG","GIF","BMP","TIF","TIFF","BTF","TF8","WEBP","HEIC","HEIF" },
                    TypeName) >= 0)
                return "▧";
            return "▷";
        }
    }
    public System.String Status { get; private set; } = "等待处理";
    public System.String Detail { get; private set; } = "准备就绪";
    public RepairResult? Result => Entry.Result;
    public System.Windows.Media.Brush StatusBrush { get; private set; } = Brush("#E9EDFB");
    public System.Windows.Media.Brush StatusInk { get; private set; } = Brush("#68738D");
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, input existence only counts when the result state
    /// is Healthy; otherwise the output or preview file must exist.
    /// </summary>
    public System.Boolean CanPreview => Result is not null && (File.Exists(Result.OutputPath)
        || File.Exists(Result.PreviewPath)
        || Result.State == RecoveryState.Healthy && File.Exists(InputPath));
    public System.Boolean CanInspect => Result is not null;
    public System.String ActionLabel => !CanPreview ? "诊断" : Result?.MediaType == "audio" ? "打开音频" : "预览";
    /// <summary>
    /// A paused entry can be retried even though it has no result yet.
    /// </summary>
    public System.Boolean CanRetry => Entry.Result is not null
        || Entry.Stage == Fixer.Core.QueueStage.Paused;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public void Progress(System.String message)
    {
        Status = "正在处理";
        Detail = message;
        StatusBrush = Brush("#E9EFFE");
        StatusInk = Brush("#4166F5");
        Notify();
    }

    /// <summary>
    /// Stores the result in the entry before deriving the label and colours. Readable or Healthy
    /// uses the first colour pair, Partial or NeedsReference the second, and any other state the
    /// third.
    /// </summary>
    public void SetResult(RepairResult result)
    {
        ReportDetails.Complete(null, result, result.Details?.ErrorCode ?? "");
        Entry.Finish(result);
        Status = Label(result);
        Detail = (String.IsNullOrEmpty(result.Details.ErrorCode) ? "" : result.Details.ErrorCode + " · ") + result.Message;
        var success = result.State is RecoveryState.RecoveredReadable or RecoveryState.Healthy;
        var partial = result.State is RecoveryState.Partial or RecoveryState.NeedsReference;
        StatusBrush = Brush(success ? "#E4F4ED" : partial ? "#FFF1DC" : "#FAEAEA");
        StatusInk = Brush(success ? "#23855C" : partial ? "#B77B29" : "#B05B60");
        Notify();
    }

    public void SetReference(System.String path)
    {
        ReferencePath = path;
        // Setting a reference path also calls Retry on the entry, so the item is treated as
        // needing another run.
        Entry.Retry();
        Detail = "参考媒体：" + Path.GetFileName(path);
        Notify();
    }

    public void ChangePriority()
    {
        // Cycles 0 → 1 → 2 → 0. Only PriorityLabel is notified because Notify's list does not
        // include it.
        Entry.Priority = (Entry.Priority + 1) % 3;
        PropertyChanged?.Invoke(this, new(nameof(PriorityLabel)));
    }

    public void Restore()
    {
        // SetResult calls Entry.Finish, which can move the stage, so the stage read beforehand is
        // written back afterwards.
        if (Result != null) { var s = Entry.Stage; SetResult(Result); Entry.Stage = s; }
        // For stages that are not finished, this overrides the label and colours set by SetResult.
        // In the detail text, a missing input file wins first, then the paused hint, then the
        // stored message.
        if (Entry.Stage is Fixer.Core.QueueStage.Pending or Fixer.Core.QueueStage.Paused
            or Fixer.Core.QueueStage.Diagnosed)
        {
            Status = Entry.Stage == Fixer.Core.QueueStage.Paused ? "等待继续"
                : Entry.Stage == Fixer.Core.QueueStage.Diagnosed ? "已诊断" : "等待处理";
            Detail = !File.Exists(InputPath) ? "原文件已移走或不存在，处理时将报告失败。"
                : Entry.Stage == Fixer.Core.QueueStage.Paused ? "上次未完成，点击开始修复继续。"
                : Result?.Message ?? "准备就绪";
            StatusBrush = Brush("#E9EDFB"); StatusInk = Brush("#68738D");
        }
        Notify();
    }

    /// <summary>
    /// Partial is split by Verified, so an unverified partial result is labelled as a detected
    /// anomaly rather than partial recovery.
    /// </summary>
    public static System.String Label(RepairResult result) => result.State switch
    {
        RecoveryState.Healthy => "无需修复",
        RecoveryState.NeedsReference => "需要参考媒体",
        RecoveryState.Cancelled => "已取消",
        RecoveryState.Unsupported => "暂不支持",
        RecoveryState.Partial => result.Verified ? "部分恢复" : "检测到异常",
        RecoveryState.RecoveredReadable => "已修复 · 可读",
        _ => "无法恢复"
    };

    /// <summary>
    /// Parses the colour string through BrushConverter, so every call creates a new brush.
    /// </summary>
    private static System.Windows.Media.Brush Brush(System.String color) =>
        (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;

    /// <summary>
    /// Raises one change event per dependent property; FileName, TypeName, MediaSymbol and
    /// PriorityLabel are not in this list.
    /// </summary>
    private void Notify()
    {
        foreach (var property in new[] {
            nameof(Status), nameof(Detail), nameof(Result), nameof(StatusBrush), nameof(StatusInk),
            nameof(CanPreview), nameof(CanInspect), nameof(ActionLabel), nameof(CanRetry) })
            PropertyChanged?.Invoke(this, new(property));
    }
}
/// <summary>
/// Result starts as null!, so it must be assigned before Display is read.
/// </summary>
public sealed class HistoryRecord
{
    public System.String Time { get; set; } = "";
    public RepairResult Result { get; set; } = null!;
    public System.String Display => Time + "  ·  " + Path.GetFileName(Result.InputPath) + "  ·  " + QueueItem.Label(Result);
}
