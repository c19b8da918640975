using System.Security.Cryptography;

namespace Fixer.Core
{
    /// <summary>What may leave the private working folder in an html report.</summary>
    public sealed class HtmlReportOptions
    {
        public string Title { get; set; } = "Fixer 恢复报告";
        /// <summary>
        /// Every include flag defaults to false, so a report stays anonymous until each one is
        /// chosen. Scope describes exactly the flags that are set.
        /// </summary>
        public bool IncludeFileNames { get; set; }
        /// <summary>Includes only the still image or video frame displayed by this app.</summary>
        public bool IncludeThumbnails { get; set; }
        public bool IncludeClips { get; set; }
        public double ClipStartSeconds { get; set; }
        public double ClipDurationSeconds { get; set; } = 3;
        public string Scope
        {
            get
            {
                return "默认匿名编号，不含文件路径、命令及原始日志。"
                    + (IncludeFileNames ? " 已选择加入文件名。" : " 不含文件名。")
                    + (IncludeThumbnails ? " 已选择加入图片或视频画面缩略图，可能包含私人画面。" : "")
                    + (IncludeClips ? " 已选择加入视频片段及其中声音，可能包含私人内容。" : "")
                    + " 只保存到所选本机HTML；转发文件会同时转发所选内容。";
            }
        }
    }
}
