using System;
using System.Collections.Generic;
using System.Linq;
using Fixer.Core;

namespace Fixer.Desktop;

/// <summary>
/// The side-panel texts of PreviewWindow for one result. Unlike RecoveryReports' anonymous items,
/// these keep the result's own message, findings and evidence, because they are shown only on this
/// machine.
/// </summary>
internal sealed class ReportPresentation
{
    internal ReportPresentation(RepairResult result)
    {
        // Null when the result has no error code, so the window shows only the fixed line.
        Error = String.IsNullOrEmpty(result.Details.ErrorCode) ? null
            : result.Details.ErrorCode + " · " + ReportCatalog.Title(result.Details.ErrorCode);
        Summary = result.Message + (result.Details.Advice.Length > 0 ? "\n" + result.Details.Advice : "");
        Diagnosis = String.Join("\n", new[] { result.Diagnosis.Format, result.Diagnosis.ChecksScope }.Where(text => !String.IsNullOrEmpty(text))
            .Concat(result.Diagnosis.Findings.Select(finding => finding.Title)));
        RepairMethod = result.Diagnosis.RecommendedStrategy;
        // Every result says that the original completeness stays unknown, as the reports do.
        Warnings = String.Join("\n", result.Warnings.Concat(new[] { "原始完整性未知；可读取不证明全部原始内容完整。" }));
        ValidationFindings = result.Diagnosis.Findings;
    }

    internal String? Error { get; }
    internal String Summary { get; }
    internal String Diagnosis { get; }
    internal String RepairMethod { get; }
    internal String Warnings { get; }
    internal List<DiagnosticFinding> ValidationFindings { get; }
}
