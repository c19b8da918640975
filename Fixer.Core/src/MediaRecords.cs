/*
 * Plain data records that the repair steps fill and report: photo EXIF facts, preview metadata and
 * frames, reference candidates, verified exports, sample runs and their comparisons, and internal
 * PNG and HEIF parse state.
 */
using System.Collections.Generic;

namespace Fixer.Core
{
    /// <summary>
    /// EXIF facts of a photo; Captured keeps the EXIF text form, such as "2024:05:06 12:13:14".
    /// </summary>
    public sealed class PhotoInformation
    {
        public bool HasGps { get; set; }
        /// <summary>
        /// PhotoMetadata.Read sets this to 1 when the tag is absent.
        /// </summary>
        public int Orientation { get; set; }
        public string Make { get; set; } = "";
        /// <summary>
        /// Left empty when neither DateTimeOriginal nor DateTime is found.
        /// </summary>
        public string Captured { get; set; } = "";
    }
    public sealed class PreviewMetadata
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public double DurationSeconds { get; set; }
        public string Message { get; set; } = "";
    }
    public sealed class PreviewFrame
    {
        public double RequestedSeconds { get; set; }
        public string File { get; set; } = "";
        public bool Readable { get; set; }
        public string Message { get; set; } = "";
    }
    public sealed class ReferenceCandidate
    {
        public string Path { get; set; } = "";
        public bool ParametersKnown { get; set; }
        public string Evidence { get; set; } = "";
    }
    public sealed class ContentExport
    {
        /// <summary>
        /// Extract stores the result's media type, "audio" or "image", here.
        /// </summary>
        public string Kind { get; set; } = "";
        public string Path { get; set; } = "";
        /// <summary>
        /// Extract sets this only after the file passes its strict re-read.
        /// </summary>
        public bool Verified { get; set; }
    }
    public sealed class SampleRun
    {
        public int SchemaVersion { get; set; } = 1;
        /// <summary>
        /// Each new record gets a fresh identifier of 32 hex digits with no hyphens.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
        /// <summary>
        /// Holds the creation time in UTC in the round-trip "o" format.
        /// </summary>
        public string StartedUtc { get; set; } = System.DateTime.UtcNow.ToString("o");
        public int RequestedCases { get; set; }
        public string LocalResultDirectory { get; set; } = "";
        public string EngineSha256 { get; set; } = "";
        public bool Cancelled { get; set; }
        /// <summary>
        /// Starts empty, never null.
        /// </summary>
        public List<CaseEvidence> Cases { get; set; } = new List<CaseEvidence>();
    }
    public sealed class SampleComparison
    {
        public string Id { get; set; } = "";
        public string Change { get; set; } = "";
        public string PreviousState { get; set; } = "";
        public string CurrentState { get; set; } = "";
        public bool EngineChanged { get; set; }
    }
    internal sealed class PngData
    {
        internal int Width, Height, Depth, Color, Interlace;
        /// <summary>
        /// These arrays start empty rather than null.
        /// </summary>
        internal byte[] Palette = new byte[0], Transparency = new byte[0], Compressed = new byte[0];
        internal bool BadCrc, HasEnd, Incomplete;
        internal readonly List<byte[]> Chunks = new List<byte[]>();
    }
    internal sealed class HeifImage
    {
        internal uint Id;
        internal int Width, Height, Rotation;
        internal bool Changed;
    }
}
