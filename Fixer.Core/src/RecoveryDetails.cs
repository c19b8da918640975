/*
 * Data types for the report of a recovery run. RecoveryDetails groups operation, strategy, ordered
 * steps, error code, advice, verification scope, completeness and tools used, with a default for
 * each field. ReportTrace is the internal collector of steps and tools, with its own stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Fixer.Core
{
    public sealed class RecoveryStep
    {
        public string Code { get; set; } = "";
        public string Action { get; set; } = "";
        public double StartedSeconds { get; set; }
    }
    public sealed class ReportedTool
    {
        public string Name { get; set; } = "";
        public string Version { get; set; } = "unknown";
        public string Sha256 { get; set; } = "";
    }
    public sealed class RecoveryDetails
    {
        public string Operation { get; set; } = "unknown";
        public string Strategy { get; set; } = "unknown";
        public List<RecoveryStep> Steps { get; set; } = new List<RecoveryStep>();
        public string ErrorCode { get; set; } = "";
        public string Advice { get; set; } = "";
        public string VerificationScope { get; set; } = "not-verified";
        public string VerificationTarget { get; set; } = "none";
        public string Completeness { get; set; } = "unknown";
        public List<ReportedTool> Tools { get; set; } = new List<ReportedTool>();
    }
    internal sealed class ReportTrace
    {
        /// <summary>
        /// The stopwatch starts when the trace is created, so elapsed time counts from that moment.
        /// </summary>
        internal readonly Stopwatch Watch = Stopwatch.StartNew();
        internal readonly List<RecoveryStep> Steps = new List<RecoveryStep>();
        internal readonly List<ReportedTool> Tools = new List<ReportedTool>();
    }
}
