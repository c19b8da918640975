/*
 * Holds a timeline job's saved state: a version that defaults to 1, source and tools hashes,
 * options, duration, origin, and a window list that starts empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace Fixer.Core
{
    public sealed class TimelineCheckpoint
    {
        public int Version { get; set; } = 1;
        public string SourceHash { get; set; }
        public string ToolsHash { get; set; }
        public TimelineOptions Options { get; set; }
        public double Duration { get; set; }
        public double Origin { get; set; }
        public List<TimelineRange> Windows { get; set; } = new List<TimelineRange>();
    }
}
