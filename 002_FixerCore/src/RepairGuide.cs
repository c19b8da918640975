using System;
using System.Collections.Generic;

namespace Fixer.Core
{
    // TEMPORARY: replaced by the repair guide of its own issue.
    public sealed class RepairGuidePlan { public bool CanRepair { get; set; } public bool CanInspect { get; set; } public bool CanAdjustAudio { get; set; } public bool NeedsReference { get; set; } public List<string> Steps { get; set; } = new List<string>(); }
    public static class RepairGuide { public static RepairGuidePlan Plan(RepairSymptom symptom, RepairResult result) { throw new NotImplementedException(); } }
}
