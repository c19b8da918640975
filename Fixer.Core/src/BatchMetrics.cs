using System;
using System.Collections.Generic;
using System.Linq;

namespace Fixer.Core
{
    public sealed class BatchEstimate
    {
        public double MegabytesPerSecond { get; set; }
        public double? RemainingSeconds { get; set; }
    }

    public static class BatchMetrics
    {
        public static IEnumerable<QueueEntry> Order(IEnumerable<QueueEntry> entries)
        {
            // LINQ ordering is stable, so entries with equal priority keep their input order.
            return entries.OrderByDescending(entry => entry.Priority);
        }

        public static BatchEstimate Estimate(int completed, long completedBytes,
                                             long remainingBytes, double elapsed)
        {
            var result = new BatchEstimate();
            // Invalid or empty input yields zero throughput and no remaining time.
            if (completed < 1 || completedBytes <= 0 || remainingBytes < 0 || elapsed <= 0 ||
                double.IsNaN(elapsed) || double.IsInfinity(elapsed))
                return result;
            result.MegabytesPerSecond = completedBytes / elapsed / (1024.0 * 1024.0);
            // One small, possibly cold sample is not a trustworthy wall-clock
            // estimate; keep the current work in infinite/pending display.
            if (completed >= 2 && elapsed >= 1 && remainingBytes > 0)
                result.RemainingSeconds = Math.Min(30.0 * 24 * 60 * 60,
                                                   remainingBytes * elapsed / completedBytes);
            return result;
        }

        /// <summary>
        /// Negative sizes count as zero and overflow throws. One 100 MB active input and one 50 MB
        /// reference reserve 1464 MB.
        /// </summary>
        public static long Reserve(IEnumerable<long> largestActiveInputs, IEnumerable<long> references)
        {
            // One active repair may create many clean retry candidates and
            // its recovery work. Reserve for every possible active job, a
            // decoded frame/temp buffer, and a full extra reference decode.
            return checked(largestActiveInputs.Sum(bytes => Math.Max(0, bytes) * 12L) +
                           references.Sum(bytes => Math.Max(0, bytes) * 4L) +
                           64L * 1024 * 1024);
        }
    }
}
