using System;

namespace Fixer.Core
{
    /// <summary>
    /// Strict reading checks for one kind of track: every packet is decoded and the first decode
    /// error, or any message, fails the check.
    /// </summary>
    public static class MediaExtraction
    {
        public static bool StrictVideo(RepairRequest request, string file) { return Strict(request, file, "0:v:0"); }
        public static bool StrictAudio(RepairRequest request, string file) { return Strict(request, file, "0:a:0"); }
        static bool Strict(RepairRequest request, string file, string stream)
        {
            var decoded = VideoRepair.Run(request, request.Tools.FfmpegPath, new[] { "-v", "error", "-nostdin", "-protocol_whitelist", "file,pipe", "-xerror", "-err_detect", "explode", "-i", file, "-map", stream, "-f", "null", "-" });
            return decoded.ExitCode == 0 && string.IsNullOrWhiteSpace(decoded.Error);
        }
    }
}
