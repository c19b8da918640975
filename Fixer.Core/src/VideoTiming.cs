/*
 * Parses invariant-culture numbers and frame-rate fractions, and records audio and timing
 * diagnostics on a repair result. Observe first flags a missing audio track and a start offset
 * over a tenth of a second between audio and video. It then scans packet JSON, keeping the last
 * decode time per stream, and stores the inspected, reversed and long-gap counts in result.Timing
 * before adding one combined warning.
 */
using System; using System.Collections.Generic; using System.Globalization;
namespace Fixer.Core {
    public sealed class TimingCorrection { public double RequestedAudioShiftSeconds { get; set; } public bool Applied { get; set; } public bool ContinuousRebuild { get; set; } public double? BeforeStartDifferenceSeconds { get; set; } public double? AfterStartDifferenceSeconds { get; set; } public int PacketsInspected { get; set; } public int ReversedDts { get; set; } public int LongGaps { get; set; } }
    internal static class VideoTiming {
        /// <summary>
        /// Yields null for unparseable, NaN or infinite text, so callers can fall back with ??.
        /// </summary>
        internal static double? Numeric(string text) { double value; return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value) ? (double?)value : null; }
        /// <summary>
        /// "30000/1001" gives about 29.97 and "25" gives 25; a zero or unparseable denominator
        /// gives 0, and text with more than one slash uses denominator 1.
        /// </summary>
        internal static double Rate(string text) { var parts = text.Split('/'); double numerator = Numeric(parts[0]) ?? 0, denominator = parts.Length == 2 ? Numeric(parts[1]) ?? 0 : 1; return denominator > 0 ? numerator / denominator : 0; }
        internal static void Observe(RepairResult result, VideoInfo info, string packetJson) {
            if (info.AudioTracks == 0) Diagnostics.Add(result, "VIDEO_NO_AUDIO_TRACK", "未发现音轨", "探测未发现音轨；不能区分原本无声与声音数据丢失。", "缺失声音不能补造；有音轨但静音也需人工检查。", "observed", "info", "original");
            // Positive means audio starts after video.
            result.Timing.BeforeStartDifferenceSeconds = info.AudioStart - info.VideoStart;
            // A difference of -0.25 is flagged; 0.08 is not.
            if (result.Timing.BeforeStartDifferenceSeconds != null && Math.Abs(result.Timing.BeforeStartDifferenceSeconds.Value) > .1) Diagnostics.Add(result, "VIDEO_TRACK_START_OFFSET", "音视频起始时间不同", "第一音轨与主视频起始差 " + result.Timing.BeforeStartDifferenceSeconds.Value.ToString("F3", CultureInfo.InvariantCulture) + " 秒；不证明口型或内容不同步。", "预览核对后手动调整音轨时间。", "observed", "warning", "original");
            try {
                var document = Json.Deserialize<Dictionary<string, object>>(packetJson);
                if (document == null || !document.TryGetValue("packets", out object packets)) return; var seen = new Dictionary<string, double>();
                foreach (object item in (System.Collections.IEnumerable)packets) {
                    // Every item counts toward the 512 cap, including packets skipped below.
                    if (result.Timing.PacketsInspected >= 512) break; result.Timing.PacketsInspected++;
                    var packet = (Dictionary<string, object>)item;
                    if (!packet.TryGetValue("stream_index", out object stream) || !packet.TryGetValue("dts_time", out object value)) continue;
                    var time = Numeric(Convert.ToString(value, CultureInfo.InvariantCulture)); if (time == null) continue; string key = Convert.ToString(stream, CultureInfo.InvariantCulture);
                    if (seen.TryGetValue(key, out double previous)) {
                        // Comparisons are per stream: after 10.0, a time of 9.8 counts as reversed
                        // and 12.5 as a long gap.
                        if (time < previous) result.Timing.ReversedDts++; if (time - previous > 2) result.Timing.LongGaps++;
                    }
                    seen[key] = time.Value;
                }
                if (result.Timing.ReversedDts > 0 || result.Timing.LongGaps > 0) Diagnostics.Add(result, "VIDEO_PACKET_TIMING_ANOMALY", "已扫描包存在倒退或长间隔", "最多前 512 个包：倒退 " + result.Timing.ReversedDts + "，超过两秒间隔 " + result.Timing.LongGaps + "；低帧率或合法间隔也可能触发。", "核对播放后可选择按已解码内容重建连续时间轴，不能补回缺失画面。", "observed", "warning", "original");
            }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException || error is InvalidCastException) { }
        }
    }
}
