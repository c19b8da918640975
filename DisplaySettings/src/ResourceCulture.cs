/*
 * Maps fixed keys to the form's Chinese display strings in one static dictionary that is built
 * once and read through GetString.
 */
using System.Collections.Generic;

namespace DisplaySettings
{
    /// <summary>
    /// The form's words, looked up by key.
    /// </summary>
    internal static class ResourceCulture
    {
        private static readonly Dictionary<string, string> words = new Dictionary<string, string>
        {
            { "displaySetting", "显示设置" },
            { "currentDisplay", "当前屏幕" },
            { "sceneMode", "情景模式" },
            { "brightness", "亮度" },
            { "contrastRatio", "对比度" },
            { "colorTemperature", "色温" },
            { "eyeComfortMode", "滤蓝光" },
            { "defaultSetting", "默认配置" },
            { "standardMode", "标准模式" },
            { "motionMode", "运动模式" },
            { "gamingMode", "游戏模式" },
            { "movieMode", "电影模式" },
        };

        public static string GetString(string key)
        {
            // The indexer throws KeyNotFoundException for a key missing from the table, and keys
            // must match exactly, case included, under the default string comparer.
            return words[key];
        }
    }
}
