/*
 * Plan maps a reported symptom and a diagnosis result to a RepairGuidePlan: flags for which
 * actions to enable, and an ordered list of Chinese guidance lines. A missing result or missing
 * tools return early with one line. Otherwise the result's state and Verified flag set the flags,
 * and the symptom only adds lines or unlocks audio adjustment for a verified video.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fixer.Core
{
    /// <summary>
    /// All flags start false and Steps starts empty, which is what an early return leaves apart
    /// from its one line.
    /// </summary>
    public sealed class RepairGuidePlan
    {
        public bool CanRepair { get; set; }
        public bool CanInspect { get; set; }
        public bool CanAdjustAudio { get; set; }
        public bool NeedsReference { get; set; }
        public List<string> Steps { get; set; } = new List<string>();
    }

    /// <summary>
    /// Turns the symptom a user reports and the result of an actual check into the actions worth
    /// offering. The check decides: a complaint never unlocks a repair the result does not allow.
    /// </summary>
    public static class RepairGuide
    {
        public static RepairGuidePlan Plan(RepairSymptom symptom, RepairResult result)
        {
            // An undefined enum value is rejected even when no result is given.
            if (!Enum.IsDefined(typeof(RepairSymptom), symptom)) throw new ArgumentException("未知的问题类型。", nameof(symptom));
            var plan = new RepairGuidePlan();
            if (result == null) { plan.Steps.Add("请先选择文件并完成诊断，再按诊断结果决定下一步。"); return plan; }
            plan.CanInspect = true;
            var codes = result.Diagnosis.Findings.Select(finding => finding.Code).ToList();
            if (codes.Contains("VIDEO_TOOLS_MISSING")) { plan.Steps.Add("处理组件缺失，本次结果不能据此判断文件是否损坏；请在工具设置中配置完整组件后重新诊断。"); return plan; }
            bool noAudio = codes.Contains("VIDEO_NO_AUDIO_TRACK");
            // The same states for which Diagnostics offers a repair, and only while no verified
            // result exists.
            plan.CanRepair = !result.Verified && (result.State == RecoveryState.Partial || result.State == RecoveryState.NeedsReference || result.State == RecoveryState.RecoveredReadable);
            plan.NeedsReference = result.State == RecoveryState.NeedsReference;
            // For example, a verified video with an audio track and the AudioProblem symptom gets
            // audio adjustment; the same file without an audio track gets the no-audio line
            // instead.
            plan.CanAdjustAudio = symptom == RepairSymptom.AudioProblem && result.MediaType == "video" && result.Verified && !noAudio;
            if (plan.NeedsReference) plan.Steps.Add(result.MediaType == "image" ? "选择同一设备、同一设置拍摄的正常 JPEG 作为参考（可用“寻找参考”筛选同尺寸照片），缺失编码表的原值仍无法证明。" : "选择同一设备、同一拍摄设置的正常 MP4/MOV 视频作为参考，再尝试重建索引。");
            // Only one of these status lines is added, checked in this order.
            if (result.State == RecoveryState.Healthy) plan.Steps.Add("本次读取检查通过，文件无需修复；请换用其他查看器或播放器打开，并保留备份。");
            else if (result.State == RecoveryState.Unsupported) plan.Steps.Add("当前格式暂不支持，不能据此判断文件已损坏。");
            else if (result.State == RecoveryState.Cancelled) plan.Steps.Add("上次操作已取消，请重新诊断后再决定。");
            else if (result.Verified) plan.Steps.Add("恢复结果已通过读取验证，请检查缺失区域、时长和声音。");
            else if (!plan.CanRepair) plan.Steps.Add("本次没有取得可验证结果，请保留原件并查看诊断报告。");
            if (plan.CanRepair && symptom == RepairSymptom.MissingContent) plan.Steps.Add("修复只保留可读取的内容；缺失部分的原始范围未知，不会补画。");
            if (plan.CanRepair) plan.Steps.Add("修复结果另存为新文件，原文件保持不变。");
            if (symptom == RepairSymptom.AudioProblem && noAudio) plan.Steps.Add("未发现音轨，不补造声音；如原本应有声音，请从原设备或备份重新取得文件。");
            if (plan.CanAdjustAudio) plan.Steps.Add("可设置声音偏移后另存，结果会重新核对音画起始时间。");
            return plan;
        }
    }
}
