/*
 * Builds a self-contained HTML recovery report from repair results, optionally embedding
 * thumbnails and short re-encoded video clips as data URIs. Save first refuses any path that
 * matches a media file the results refer to, then calls Render and writes the text. Render checks
 * the options, turns the results into report items, and writes one section per item from the
 * item's tables, its timeline and any chosen media. Thumbnail and Clip write temporary files under
 * a shared workspace. All media in one report share a single byte budget.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Fixer.Core {
    /// <summary>由恢复结果生成离线可视化HTML报告；不引用脚本、字体或外部资源。</summary>
    public static class HtmlRecoveryReport {
        /// <summary>
        /// Byte budget of 20 MiB (20,971,520). Render compares the running total of all embedded
        /// thumbnails and clips against it, and Clip also rejects any single encoded clip file
        /// larger than this.
        /// </summary>
        private const int MediaLimit = 20 * 1024 * 1024;

        /// <summary>
        /// Null becomes empty. Every cell text and title passes through here. Only the five markup
        /// characters are replaced: Mono's HtmlEncode also turns every non-ASCII letter into an
        /// entity, which .NET Framework leaves as UTF-8 text.
        /// </summary>
        private static string Escape(string value) { return (value ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;"); }
        /// <summary>
        /// Invariant culture with up to three decimals, so 1.23456 becomes "1.235" and 2.0 becomes
        /// "2", whatever the machine locale.
        /// </summary>
        private static string Number(double value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Maps a recovery state to its Chinese label. Any state not listed falls to the default
        /// "no verification result" text.
        /// </summary>
        private static string State(RecoveryState state) {
            switch (state) {
            case RecoveryState.Cancelled: return "已取消";
            case RecoveryState.Unsupported: return "范围暂不支持";
            case RecoveryState.NeedsReference: return "需要参考";
            case RecoveryState.Partial: return "部分结果，完整性未知";
            case RecoveryState.RecoveredReadable: return "恢复结果可读";
            case RecoveryState.Healthy: return "原件读取通过";
            default: return "未取得验证结果";
            }
        }
        /// <summary>
        /// Writes one body row. Every cell goes through Escape, so callers pass raw text.
        /// </summary>
        private static void Row(StringBuilder html, params string[] values) {
            html.Append("<tr>");
            foreach (var c in values) html.Append("<td>").Append(Escape(c)).Append("</td>");
            html.Append("</tr>");
        }
        /// <summary>
        /// Opens a table and its body. Each caller must append "&lt;/tbody&gt;&lt;/table&gt;"
        /// itself after its rows.
        /// </summary>
        private static void Header(StringBuilder html, params string[] values) {
            html.Append("<table><thead><tr>");
            foreach (var c in values) html.Append("<th>").Append(Escape(c)).Append("</th>");
            html.Append("</tr></thead><tbody>");
        }

        /// <summary>
        /// Returns the complete HTML as a string. Throws ArgumentException for a bad clip window,
        /// more than 100 non-null results or a title over 200 characters, and checks the token
        /// before each item and again before closing the page.
        /// </summary>
        public static string Render(IEnumerable<RepairResult> input, HtmlReportOptions options = null, ToolSettings tools = null, CancellationToken token = default(CancellationToken)) {
            options = options ?? new HtmlReportOptions(); tools = tools ?? ToolSettings.Bundled();
            // The clip start must be finite and within 0 to 86400 seconds, and the length finite
            // and greater than 0 up to 10. For example, start 5 with length 10 passes, while
            // length 0 or NaN throws, even when clips are not requested.
            if (double.IsNaN(options.ClipStartSeconds) || double.IsInfinity(options.ClipStartSeconds) || options.ClipStartSeconds < 0 || options.ClipStartSeconds > 24 * 60 * 60 || double.IsNaN(options.ClipDurationSeconds) || double.IsInfinity(options.ClipDurationSeconds) || options.ClipDurationSeconds <= 0 || options.ClipDurationSeconds > 10) throw new ArgumentException("片段需为0至86400秒起点和0至10秒长度。");
            // Takes at most 101 results so that an overlong sequence is detected without reading
            // all of it. A 101st non-null result throws.
            var results = (input ?? Enumerable.Empty<RepairResult>()).Where(result => result != null).Take(101).ToArray(); if (results.Length > 100) throw new ArgumentException("单份可视化报告最多100项。");
            // The report data is built once from the filtered array. The loop below pairs
            // data.Items[i] with results[i], so it relies on Create yielding one item per result
            // in the same order.
            var data = RecoveryReports.Create(results); var title = options.Title ?? "Fixer 恢复报告"; if (title.Length > 200) throw new ArgumentException("报告标题超过200字。");
            var html = new StringBuilder();
            // The Content-Security-Policy permits only data: images and media and inline styles.
            // No script, fetch, base URL or form target can load, which keeps the page usable
            // offline.
            html.Append("<!doctype html><html lang='zh-CN'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><meta http-equiv='Content-Security-Policy' content=\"default-src 'none'; img-src data:; media-src data:; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\"><title>").Append(Escape(title)).Append("</title><style>body{font:15px/1.6 'Microsoft YaHei',sans-serif;background:#f3f5fa;color:#25334c;margin:0}main{max-width:1080px;margin:32px auto;padding:28px;background:white}h1{font-size:28px}h2{font-size:21px}h3{font-size:17px;margin-top:24px}.scope,.unknown{padding:12px 16px;background:#eef2fb;border-left:4px solid #536de7}.unknown{background:#fff5e3;border-color:#c99131}section{border-top:1px solid #d8deea;padding-top:22px;margin-top:30px}table{width:100%;border-collapse:collapse;font-size:13px;margin:10px 0}th,td{border:1px solid #d8deea;padding:7px;text-align:left;word-break:break-word}th{background:#f3f5fa}.media{max-width:640px;max-height:360px}svg{max-width:100%;background:#eceff4}small{color:#69748a}@media print{body{background:white}main{margin:0;padding:0;max-width:none}section{break-inside:avoid}video{display:none}table{font-size:11px}.scope{background:white}}</style></head><body><main>")
                .Append("<h1>").Append(Escape(title)).Append("</h1><p>生成于 ").Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm' UTC'", CultureInfo.InvariantCulture)).Append(" · ").Append(data.Items.Count).Append(" 项实际结果</p><p class='scope'>").Append(Escape(options.Scope)).Append("</p><p class='unknown'>原始完整性始终未知。尺寸、时长、文件大小和候选数量不代表恢复比例；未读取的范围和丢失内容不补造。</p><p><small>浏览器中按 Ctrl+P 打印或保存PDF。视频片段在纸面中以说明记录，浏览器编码支持不同可另存后用本机播放器检查。</small></p>");
            // Thumbnail and Clip place their intermediate files under work.Root. The workspace
            // stays open across every item.
            using (var work = new JobWorkspace(Path.GetTempPath(), "")) {
                // Running total of raw media bytes for the whole report, not per item. Base64 text
                // in the page is about a third larger than this count.
                int mediaBytes = 0;
                for (int i = 0; i < data.Items.Count; i++) {
                    token.ThrowIfCancellationRequested();
                    var item = data.Items[i]; var original = results[i];
                    html.Append("<section><h2>").Append(Escape(item.Id));
                    // Only the file name is shown, never the directory, and only when the options
                    // ask for names.
                    if (options.IncludeFileNames) html.Append(" · ").Append(Escape(Path.GetFileName(original.InputPath)));
                    html.Append("</h2><p><strong>").Append(Escape(State(item.State))).Append("</strong> · 验证 ").Append(item.Verified ? "通过" : "未通过").Append("</p>");
                    // The fixed summary table appears for every item. The integrity row is always
                    // "unknown" no matter what the result says.
                    Header(html, "指标", "本次记录"); Row(html, "处理与方法", item.Operation + " · " + item.RecoveryMethod); Row(html, "读取验证范围", item.VerificationScope + " · " + item.VerificationTarget); Row(html, "尺寸 / 标称时长", item.Width + "×" + item.Height + " / " + Number(item.DurationSeconds) + "秒"); Row(html, "输出字节 / 实际耗时", item.OutputBytes + " / " + Number(item.Resources.ElapsedSeconds) + "秒"); Row(html, "建议", item.Advice); Row(html, "完整性", "unknown · 原始完整性未知"); html.Append("</tbody></table>");
                    // The optional tables follow the same pattern: a heading and table appear only
                    // when their list is non-empty, so empty data leaves no trace in the section.
                    if (item.Findings.Count > 0) { html.Append("<h3>诊断依据</h3>"); Header(html, "编号", "观察", "目标与确定程度"); foreach (var f in item.Findings) Row(html, f.Code, f.Title, f.Target + " · " + f.Certainty); html.Append("</tbody></table>"); }
                    if (item.Trials.Count > 0) { html.Append("<h3>试修候选比较</h3>"); Header(html, "方案", "状态", "验证 / 推荐", "尺寸与时长", "相同输出"); foreach (var t in item.Trials) Row(html, t.Title, State(t.State), t.Verified + " / " + t.Recommended, t.Width + "×" + t.Height + " · " + Number(t.DurationSeconds) + "秒", t.DuplicateOf); html.Append("</tbody></table>"); }
                    Timeline(html, item.Timeline);
                    if (item.Dng.Samples > 0) { var d = item.Dng; html.Append("<h3>DNG传感器重建</h3><p>源位深 ").Append(d.SourceBitDepth).Append("，输出16位存储；采样值未缩放。样本数 ").Append(d.Samples).Append("，白电平 ").Append(d.WhiteLevel).Append("；独立解码采样核对：").Append(d.IndependentSamplesMatched ? "通过" : "未通过").Append("。</p><p>16位小端采样SHA-256：").Append(Escape(d.SampleSha256)).Append("。检查图为灰度采样概览，未去马赛克。</p>"); }
                    if (item.Regions.Areas.Count > 0) {
                        var r = item.Regions; html.Append("<h3>像素区域与未知位置</h3><p>").Append(Escape(r.Format)).Append(" · 原始像素坐标 ").Append(r.Width).Append('×').Append(r.Height).Append("；读取通过 ").Append(r.RecoveredPixels).Append(" 像素，未知 ").Append(r.UnknownPixels).Append(" 像素；未知区域透明，完整性未获证明。</p>");
                        Header(html, "区间", "X / Y", "宽 / 高", "检查结果");
                        foreach (var a in r.Areas) Row(html, a.Index.ToString(), a.X + " / " + a.Y, a.Width + " / " + a.Height, a.Verified ? "独立区域读取通过" : "未知；没有补画");
                        html.Append("</tbody></table>");
                    }
                    if (item.CopyRecovery.Sources.Count > 0) {
                        var c = item.CopyRecovery; html.Append("<h3>副本互补依据</h3><p>规则：").Append(Escape(c.Method)).Append("；不同位置 ").Append(c.DifferentBytes).Append(" 字节，未决冲突 ").Append(c.ConflictingBytes).Append(" 字节。原始校验基线匹配：").Append(c.ExpectedHashMatched ? "是" : "未确认").Append("。同源由用户确认；共同错误无法互补。</p>");
                        Header(html, "来源编号", "SHA-256", "选用字节"); foreach (var s in c.Sources) Row(html, s.Index.ToString(), s.Sha256, s.SelectedBytes.ToString()); html.Append("</tbody></table>");
                        if (c.RangesLimited) html.Append("<p>来源区间超过4096条，区间明细截断；来源字节总数保留。</p>");
                    }
                    if (item.Sequence.Frames.Count > 0) {
                        // A declared frame count of zero or less is printed as "unknown" rather
                        // than as a number.
                        html.Append("<h3>图片帧或页面</h3><p>").Append(Escape(item.Sequence.Format)).Append(" · 声明数量 ").Append(item.Sequence.DeclaredFrames > 0 ? item.Sequence.DeclaredFrames.ToString() : "未知").Append(" · 容器末尾检查 ").Append(item.Sequence.ContainerComplete ? "通过" : "未知或未读到").Append("</p>");
                        Header(html, "帧/页", "尺寸与位置", "位深", "延时", "验证");
                        foreach (var f in item.Sequence.Frames) Row(html, f.Ordinal.ToString(), f.Width + "×" + f.Height + " @ " + f.X + "," + f.Y, f.BitDepth.ToString(), f.TimingKnown ? Number(f.DelaySeconds) + "秒" : "未知或不适用", f.Verified ? "独立内容读取通过" : "未通过 / " + f.Error);
                        html.Append("</tbody></table>");
                    }
                    if (item.Assessment.Features.Count > 0) {
                        html.Append("<h3>复杂格式评估</h3><p>").Append(Escape(item.Assessment.Summary)).Append("</p>"); Header(html, "范围", "目录中发现", "当前可尝试"); foreach (var f in item.Assessment.Features) Row(html, f.Title, f.Present.ToString(), f.CanTry.ToString()); html.Append("</tbody></table>");
                        // The closing sentence for each sensor depends on the item's DNG sample
                        // check, not on the sensor entry itself.
                        foreach (var s in item.Assessment.Sensors) html.Append("<p>传感器范围：").Append(s.Width).Append('×').Append(s.Height).Append("，").Append(s.BitDepth).Append("位，CFA ").Append(Escape(s.CfaPattern)).Append("；字节 ").Append(s.Bytes).Append("；SHA-256 ").Append(Escape(s.Sha256.Length > 0 ? s.Sha256 : "未计算 / 未导出")).Append(item.Dng.IndependentSamplesMatched ? "。受支持DNG已重建，原始完整性未知。</p>" : "。完整RAW未重建。</p>");
                    }
                    if (item.Steps.Count > 0) { html.Append("<h3>实际处理阶段</h3><ol>"); foreach (var s in item.Steps) html.Append("<li>").Append(Escape(s.Action)).Append(" · ").Append(Number(s.StartedSeconds)).Append("秒</li>"); html.Append("</ol>"); }
                    if (item.Tools.Count > 0) { html.Append("<h3>实际使用组件</h3>"); Header(html, "组件", "版本", "SHA-256"); foreach (var t in item.Tools) Row(html, t.Name, t.Version, t.Sha256); html.Append("</tbody></table>"); }
                    if (item.Exports.Count > 0) { html.Append("<h3>独立导出结果</h3>"); Header(html, "编号", "类型", "读取验证"); foreach (var e in item.Exports) Row(html, e.Id, e.Kind, e.Verified ? "通过；完整性未知" : "未通过"); html.Append("</tbody></table>"); }

                    // Media source choice: unverified results get none. A verified result uses its
                    // output if that file exists, otherwise its input if the state is Healthy,
                    // otherwise the empty string, which turns off media for this item.
                    string file = original.Verified ? (File.Exists(original.OutputPath) ? original.OutputPath : (original.State == RecoveryState.Healthy ? original.InputPath : "")) : "";
                    if (options.IncludeThumbnails || options.IncludeClips) {
                        html.Append("<h3>用户选择加入的媒体</h3>");
                        try {
                            // Thumbnails apply to both image and video results. Clips below are
                            // for video only.
                            if (options.IncludeThumbnails && file.Length > 0 && (original.MediaType == "image" || original.MediaType == "video")) {
                                // InvalidDataException is caught below, so going over the budget
                                // drops only this media. The total is never reduced, so once it
                                // passes 20 MiB, every later item's media is dropped too.
                                var thumb = Thumbnail(file, original.MediaType, tools, work, token); mediaBytes = checked(mediaBytes + thumb.Length); if (mediaBytes > MediaLimit) throw new InvalidDataException();
                                // The thumbnail is always embedded as PNG, whatever the source
                                // format.
                                html.Append("<img class='media' alt='选定可读内容的缩略图，非完整性证据' src='data:image/png;base64,").Append(Convert.ToBase64String(thumb)).Append("'><p>缩略图仅表示这一画面；动画可能只显示一帧，位深和色彩可能因预览而改变。</p>");
                            }
                            if (options.IncludeClips && file.Length > 0 && original.MediaType == "video") {
                                // The clip counts against the same running budget as the
                                // thumbnails. A thumbnail that was already added stays if the clip
                                // then fails.
                                var clip = Clip(file, tools, work, options, token); mediaBytes = checked(mediaBytes + clip.Length); if (mediaBytes > MediaLimit) throw new InvalidDataException();
                                var uri = "data:video/mp4;base64," + Convert.ToBase64String(clip);
                                // The same data URI goes into the video source and into the
                                // download link, so the clip's base64 text appears twice in the
                                // page, though the budget counts its bytes once.
                                html.Append("<video class='media' controls preload='none' src='").Append(uri).Append("'>此浏览器不支持片段编码。</video><p>请求 ").Append(Number(options.ClipStartSeconds)).Append("秒起点，最多 ").Append(Number(options.ClipDurationSeconds)).Append("秒片段，画面与可用声音已重新编码，实际内容范围见播放器；不代表整个原件。<a download='verified-clip.mp4' href='").Append(uri).Append("'>另存本段</a></p>");
                            }
                            // Printed when the item had no media source, even though the media
                            // heading was already written.
                            if (file.Length == 0) html.Append("<p>本项没有可选择的已验证媒体，未加入媒体。</p>");
                        } catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is ArgumentException || ex is InvalidOperationException || ex is System.Runtime.InteropServices.ExternalException) {
                            html.Append("<p>选定媒体未能加入；诊断及验证记录仍保留，不据此改变结果。</p>");
                        }
                    }
                    html.Append("</section>");
                }
            }
            // A final check so that cancelling after the last item still throws instead of
            // returning a finished report.
            token.ThrowIfCancellationRequested();
            html.Append("</main></body></html>"); return html.ToString();
        }

        /// <summary>
        /// Writes nothing when there are no ranges. Otherwise it writes the scan summary, an SVG
        /// bar when the duration is known, and a table that lists every range, including those with
        /// no times.
        /// </summary>
        private static void Timeline(StringBuilder html, TimelineData data) {
            if (data.Ranges.Count == 0) return;
            html.Append("<h3>检查时间线</h3><p>检查包数 ").Append(data.Packets).Append("；包扫描到尾 ").Append(data.PacketScanFinished ? "是" : "未知或未到尾").Append("；无法定位包 ").Append(data.UnlocatedCount).Append("。定位到请求窗口不等于错误帧精确位置。</p>");
            html.Append("<p>扫描模式 ").Append(data.Mode == "full" ? "全片" : data.Mode == "range" ? "指定范围" : "快速检查").Append("；相对视频起点 ").Append(Number(data.RequestedStart)).Append("–").Append(Number(data.RequestedEnd)).Append(" 秒；完成窗口 ").Append(data.CompletedWindows).Append('/').Append(data.PlannedWindows).Append("，已检查 ").Append(Number(data.ScannedSeconds)).Append(" 秒。所选窗口检查结束：").Append(data.WindowScanFinished ? "是" : "否").Append("；中断标记：").Append(Escape(data.StopReason.Length == 0 ? "无" : data.StopReason)).Append("。灰色范围未检查，绿色仅表示请求窗口取得可读帧。</p>");
            if (data.PacketLimitReached || data.AnomaliesTruncated) html.Append("<p>包数或异常详情达到记录上限，未记录部分不能算作检查通过。</p>");
            // The SVG maps times to a 0–1000 width. With Origin 10 and Duration 20, a range from
            // 15 to 20 gives x = 250 and right = 500, so the bar is 250 units wide.
            if (data.Duration > 0) {
                html.Append("<svg viewBox='0 0 1000 64' role='img' aria-label='读取窗口、异常和未知范围'>");
                // Ranges missing either end are left out of the drawing but still appear in the
                // table below.
                foreach (var range in data.Ranges.Where(range => range.Start.HasValue && range.End.HasValue)) {
                    // Both ends are clamped to 0–1000, and right is never less than x, so ranges
                    // outside the window collapse onto an edge.
                    var x = Math.Max(0, Math.Min(1000, (range.Start.Value - data.Origin) / data.Duration * 1000));
                    var right = Math.Max(x, Math.Min(1000, (range.End.Value - data.Origin) / data.Duration * 1000));
                    // Colors: green for readable windows, grey for unscanned, red for read errors
                    // and corrupt packets, amber for every other kind.
                    var color = range.Kind == "readable-window" ? "#329161" : range.Kind == "unscanned" ? "#818b9d" : (range.Kind == "read-error" || range.Kind == "corrupt-packet" ? "#c95e66" : "#db9226");
                    // Gap and reverse ranges go on the lower row at y = 34 and all others on the
                    // upper row. The minimum width of 2 keeps very short ranges visible.
                    html.Append("<rect x='").Append(Number(x)).Append("' y='").Append(range.Kind == "gap" || range.Kind == "reverse" ? "34" : "4").Append("' width='").Append(Number(Math.Max(2, right - x))).Append("' height='24' fill='").Append(color).Append("'><title>").Append(Escape(range.Note)).Append("</title></rect>");
                }
                html.Append("</svg>");
            } else html.Append("<p>时长未知，不绘制猜测时间轴。</p>");
            Header(html, "观察", "开始 / 结束（容器秒）", "轨道 / 字节位置");
            foreach (var range in data.Ranges) Row(html, range.Note, (range.Start.HasValue ? Number(range.Start.Value) : "未知") + " / " + (range.End.HasValue ? Number(range.End.Value) : "未知"), range.Stream + " / " + (range.ByteOffset.HasValue ? range.ByteOffset.GetValueOrDefault().ToString() : "未知"));
            html.Append("</tbody></table>");
        }

        /// <summary>
        /// Returns PNG bytes of at most 640×360. Video, WebP and HEIC/HEIF sources are first turned
        /// into a preview file in the workspace. Any other file is loaded directly by
        /// System.Drawing.
        /// </summary>
        private static byte[] Thumbnail(string file, string mediaType, ToolSettings tools, JobWorkspace work, CancellationToken token) {
            token.ThrowIfCancellationRequested(); string source = file;
            // An unreadable video frame throws InvalidDataException, which Render turns into a
            // "media not added" note.
            if (mediaType == "video") { var frame = MediaPreview.ReadVideoFrame(file, 0, work.Root, tools, token, 15); if (!frame.Readable) throw new InvalidDataException(); source = frame.File; }
            else if (Path.GetExtension(file).Equals(".webp", StringComparison.OrdinalIgnoreCase)) source = AdditionalImages.PreviewWebp(file, work.Root, tools, token);
            else if (new[] { ".heic", ".heif" }.Contains(Path.GetExtension(file).ToLowerInvariant())) source = HeifRepair.Preview(file, work.Root, tools, token);
            using (var full = Image.FromFile(source)) {
                // Fits the image inside 640×360 without enlarging it. 1920×1080 gives scale 1/3
                // and becomes 640×360, 4000×1000 gives 0.16 and becomes 640×160, and 300×200 keeps
                // scale 1.
                double scale = Math.Min(640d / full.Width, 360d / full.Height); if (scale > 1) scale = 1;
                // Math.Max(1, …) keeps each side at least one pixel for extreme aspect ratios,
                // where truncation would otherwise give zero.
                using (var thumb = new Bitmap(Math.Max(1, (int)(full.Width * scale)), Math.Max(1, (int)(full.Height * scale)))) using (var gfx = Graphics.FromImage(thumb)) using (var stream = new MemoryStream()) {
                    gfx.DrawImage(full, 0, 0, thumb.Width, thumb.Height); thumb.Save(stream, ImageFormat.Png); token.ThrowIfCancellationRequested(); return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Encodes a short H.264/AAC MP4 from the requested window with ffmpeg. It checks the
        /// output with the strict video check and, when the source has audio, the strict audio
        /// check, and returns the bytes. Any failed check throws InvalidDataException.
        /// </summary>
        private static byte[] Clip(string file, ToolSettings tools, JobWorkspace work, HtmlReportOptions options, CancellationToken token) {
            // The request is validated before the cancellation file path is set. That path is a
            // fresh GUID name inside the workspace.
            var request = new RepairRequest { InputPath = file, OutputDirectory = work.Root, Tools = tools, TimeoutSeconds = 60 }; SafeFiles.Validate(request); request.CancellationFile = work.FilePath(Guid.NewGuid().ToString("N") + ".cancel");
            // Cancelling the token writes the cancellation file, and an IOException while writing
            // it is ignored. The read handle opened with FileShare.Read stops other writers while
            // the clip is made.
            using (token.Register(() => { try { File.WriteAllText(request.CancellationFile, "cancel"); } catch (IOException) { } })) using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                string output = work.FilePath(Guid.NewGuid().ToString("N") + ".mp4");
                // The probe supplies the source's audio track count. The output audio is checked
                // only when the probe found audio.
                var probe = VideoRepair.Probe(request, file);
                if (probe == null) throw new InvalidDataException();
                // Captures the source identity before encoding. AssertUnchanged after encoding
                // makes the clip fail if the file changed meanwhile.
                var identity = new SourceIdentity(file);
                // -n never overwrites, and the output name is a fresh GUID. The protocol whitelist
                // limits ffmpeg to local files and pipes. -ss before -i seeks the input. "0:a?"
                // makes audio optional. Dimensions are kept even because yuv420p needs them. "h264"
                // takes the first H.264 encoder the build has (libopenh264 or libx264).
                var result = VideoRepair.Run(request, tools.FfmpegPath, new[] { "-v", "error", "-nostdin", "-n", "-protocol_whitelist", "file,pipe", "-ss", Number(options.ClipStartSeconds), "-i", file, "-t", Number(options.ClipDurationSeconds), "-map", "0:v:0", "-map", "0:a?", "-vf", "scale=640:360:force_original_aspect_ratio=decrease:force_divisible_by=2", "-c:v", "h264", "-pix_fmt", "yuv420p", "-b:v", "500k", "-c:a", "aac", "-b:a", "96k", "-movflags", "+faststart", output }, 0, "");
                // Any one of these fails the clip: a non-zero exit, any error text, no output
                // file, output over the media limit, or a failed strict check.
                if (result.ExitCode != 0 || result.Error.Length > 0 || !File.Exists(output) || new FileInfo(output).Length > MediaLimit || !MediaExtraction.StrictVideo(request, output) || (probe.AudioTracks > 0 && !MediaExtraction.StrictAudio(request, output))) throw new InvalidDataException();
                identity.AssertUnchanged(); token.ThrowIfCancellationRequested(); return File.ReadAllBytes(output);
            }
        }

        /// <summary>
        /// Writes the report to path. Before rendering it throws IOException if the full path
        /// equals, ignoring case, any path named by the results or their trial results.
        /// </summary>
        public static void Save(string path, IEnumerable<RepairResult> results, HtmlReportOptions options = null, ToolSettings tools = null, CancellationToken token = default(CancellationToken)) {
            // The protected paths are the input, output and preview, plus every export, segment
            // output and frame path of each result and of each trial's result. Null lists and null
            // entries are skipped.
            var full = Path.GetFullPath(path); var rows = (results ?? Enumerable.Empty<RepairResult>()).Where(result => result != null).ToArray(); if (rows.Concat(rows.SelectMany(result => result.Trials ?? new System.Collections.Generic.List<TrialCandidate>()).Where(trial => trial != null && trial.Result != null).Select(trial => trial.Result)).SelectMany(result => new[] { result.InputPath, result.OutputPath, result.PreviewPath }.Concat((result.Exports ?? new System.Collections.Generic.List<ContentExport>()).Where(export => export != null).Select(export => export.Path)).Concat((result.Segments ?? new System.Collections.Generic.List<RecoverySegment>()).Where(segment => segment != null).Select(segment => segment.OutputPath)).Concat((result.Sequence?.Frames ?? new System.Collections.Generic.List<ImageFrameInfo>()).Where(frame => frame != null).Select(frame => frame.Path))).Where(file => !string.IsNullOrEmpty(file)).Any(file => Path.GetFullPath(file).Equals(full, StringComparison.OrdinalIgnoreCase))) throw new IOException("报告不能覆盖媒体原件、恢复结果或其布局描述。");
            var html = Render(rows, options, tools, token);
            token.ThrowIfCancellationRequested();
            // The report text is written through the atomic writer only after rendering has
            // finished and the token has been checked again.
            AtomicJson.WriteText(full, html, null);
        }
    }
}
