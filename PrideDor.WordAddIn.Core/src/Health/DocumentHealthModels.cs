/*
 * Enumerations used by the health inspection code; of PageBreakAnomalyKind, CleanupPlanner acts
 * only on Trailing.
 */
namespace PrideDor.WordAddIn.Core.Health
{
    public enum HealthCategory { Formatting, Pagination, Table, Picture, Cleanup, Revision }
    public enum HealthImpactLevel { Required, Recommended, Notice }
    public enum HealthIssueStatus { Unresolved, Resolved, Ignored, Unsupported, Failed }
    public enum HealthRiskLevel { Information, Definite, Suspected }
    public enum InspectionRunStatus { Pending, Running, Completed, Partial, Failed, Cancelled, Stale }
    public enum PageBreakAnomalyKind { Redundant, Trailing }
}
