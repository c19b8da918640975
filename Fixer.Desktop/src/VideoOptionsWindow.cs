/*
 * A modal dialog for editing one queue entry's audio offset, continuous-timing rebuild,
 * no-reference MJPEG salvage and salvage frame rate. The constructor pre-fills the controls from
 * the entry, and the Save handler checks both numbers before copying the values into the public
 * fields and setting DialogResult. The entry itself is never written here, so the caller must read
 * the fields after the dialog returns true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fixer.Core;

namespace Fixer.Desktop
{
    internal sealed class VideoOptionsWindow : Window
    {
        /// <summary>
        /// These four hold the accepted values. They are set only after Save passes every check, so
        /// they keep their defaults (0 or false) if the dialog is closed another way.
        /// </summary>
        internal double Offset;
        internal bool Continuous;
        internal bool NoReference;
        internal double FrameRate;
        internal readonly TextBox OffsetBox = new TextBox();
        internal readonly CheckBox ContinuousBox = new CheckBox { Content = "按可解码内容重建连续时间轴" };
        internal readonly CheckBox NoReferenceBox = new CheckBox { Content = "索引不可读时尝试无参考 MJPEG 片段抢救" };
        internal readonly TextBox FrameRateBox = new TextBox();
        internal VideoOptionsWindow(QueueEntry entry)
        {
            Title = "视频时间与片段设置";
            Width = 450;
            Height = 515;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var panel = new StackPanel { Margin = new Thickness(24), Background = Brushes.White };
            Content = panel;
            panel.Children.Add(new TextBlock { Text = "声音调整秒数（−600 至 600）", Margin = new Thickness(0, 0, 0, 8) });
            // The "0.###" format keeps up to three decimals, so 1.25 shows as "1.25" and 2.0 as
            // "2". It uses the current culture, so a comma decimal separator round-trips through
            // the parse in the Save handler.
            OffsetBox.Text = entry.AudioOffsetSeconds.ToString("0.###", CultureInfo.CurrentCulture);
            panel.Children.Add(OffsetBox);
            panel.Children.Add(new TextBlock { Text = "正值延后声音，负值提前声音，0 保持原关系。起始差不能判断口型是否同步，请预览核对。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 18) });
            ContinuousBox.IsChecked = entry.RebuildContinuousTiming;
            panel.Children.Add(ContinuousBox);
            panel.Children.Add(new TextBlock { Text = "连续重建会重新编码并合并原始时间间隔。坏帧和声音可能丢失；不会补造丢失内容。仅结构修复不执行连续重建。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 18) });
            NoReferenceBox.IsChecked = entry.SalvageWithoutReference;
            panel.Children.Add(NoReferenceBox);
            panel.Children.Add(new TextBlock { Text = "只提取自带完整编码表的 MJPEG 画面，不恢复声音。播放帧率仅用于导出，不代表原始时间；分段字节范围与缺口会显示。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
            panel.Children.Add(new TextBlock { Text = "片段播放帧率（1 至 120）" });
            FrameRateBox.Text = entry.NoReferenceFrameRate.ToString("0.###", CultureInfo.CurrentCulture);
            panel.Children.Add(FrameRateBox);
            var save = new Button { Content = "保存到选中文件", Padding = new Thickness(12, 6, 12, 6) };
            panel.Children.Add(save);
            save.Click += (s, e) =>
            {
                double value;
                // NumberStyles.Float lets a text such as "NaN" parse, so NaN and Infinity are
                // rejected separately. The limit is inclusive: 600 is accepted and 600.001 is not.
                if (!double.TryParse(OffsetBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
                    double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 600)
                {
                    MessageBox.Show(this, "请输入 −600 至 600 的秒数。", "视频时间设置");
                    return;
                }
                double rate;
                // The frame rate is checked even when salvage is off. With salvage on, the offset
                // must be exactly 0 and continuous rebuild must be off, so an offset of 0.5
                // together with salvage is refused.
                if (!double.TryParse(FrameRateBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out rate) ||
                    double.IsNaN(rate) || double.IsInfinity(rate) || rate < 1 || rate > 120 ||
                    (NoReferenceBox.IsChecked == true && (value != 0 || ContinuousBox.IsChecked == true)))
                {
                    MessageBox.Show(this, "请输入1至120的播放帧率；无参考抢救需单独执行，请将声音调整设为0并关闭连续重建。", "视频片段设置");
                    return;
                }
                // Setting DialogResult to true closes the modal window and makes ShowDialog return
                // true.
                NoReference = NoReferenceBox.IsChecked == true; FrameRate = rate;
                Offset = value; Continuous = ContinuousBox.IsChecked == true; DialogResult = true;
            };
        }
    }
}
