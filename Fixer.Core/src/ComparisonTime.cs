/*
 * Maps elapsed playback time plus a signed offset to a position in media of known duration,
 * rejecting out-of-range settings.
 */
using System;

namespace Fixer.Core
{
    public static class ComparisonTime
    {
        public static double? Position(double elapsed, double offset, double duration)
        {
            if (double.IsNaN(elapsed) || double.IsInfinity(elapsed) || elapsed < 0 || elapsed > 24 * 60 * 60 ||
                double.IsNaN(offset) || double.IsInfinity(offset) || Math.Abs(offset) > 600 ||
                double.IsNaN(duration) || double.IsInfinity(duration) || duration < 0)
                throw new ArgumentException("比较时间设置无效。");
            var position = elapsed + offset;
            // Elapsed 10 with offset -12 gives null; a zero duration removes the upper bound.
            if (position < 0 || (duration > 0 && position >= duration)) return null;
            return position;
        }
    }
}
