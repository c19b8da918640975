/*
 * Holds measured media properties as mutable fields with no logic; both string fields start empty
 * rather than null.
 */
namespace Fixer.Core
{
    /// <summary>Duration, dimensions, and independent stream timing.</summary>
    internal sealed class VideoInfo
    {
        internal int Width;
        internal int Height;
        internal int VideoTracks;
        internal int AudioTracks;
        internal long ExpectedFrames;
        internal double Duration;
        internal double FrameRate;
        /// <summary>
        /// Nullable, so an unknown start stays distinct from zero.
        /// </summary>
        internal double? VideoStart;
        internal double? AudioStart;
        internal string Format = ""; internal string Codec = "";
    }
}
