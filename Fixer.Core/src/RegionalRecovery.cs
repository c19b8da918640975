/*
 * Plain data holders for region-based recovery results: format, size, recovered and unknown pixel
 * counts, and rectangular areas each with a verified flag.
 */
using System.Collections.Generic;

namespace Fixer.Core;
public sealed class PixelRegion { public int Index { get; set; } public int X { get; set; } public int Y { get; set; } public int Width { get; set; } public int Height { get; set; } public bool Verified { get; set; } }
public sealed class RegionalRecoveryData { public string Format { get; set; } = ""; public int Width { get; set; } public int Height { get; set; } public long RecoveredPixels { get; set; } public long UnknownPixels { get; set; } public List<PixelRegion> Areas { get; set; } = new(); }
