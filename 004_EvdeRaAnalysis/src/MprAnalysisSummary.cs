/*
 * Reduces a report to counts computed once in the constructor: operation IDs per coverage state,
 * relation flags, outside-boundary findings and coverage records with no target.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvdeRa.Analysis;

/// <summary>Compact bounded counts derived from a report.</summary>
public sealed class MprAnalysisSummary
{
    private readonly IReadOnlyDictionary<MprAnalysisCoverageState, int> _operations;
    internal MprAnalysisSummary(MprAnalysisReport report, IEnumerable<MprSectionId> operationIds)
    {
        // Records without a target are left out here and counted separately as global coverage
        // issues.
        var bySection = report.Coverage.Where(item => item.Target is not null).ToLookup(item => item.Target!.SectionId);
        // Duplicate IDs collapse to one, and each ID takes the highest state among its records by
        // enum value, so records at underlying values 1 and 3 tally it under 3. An ID with no
        // targeted record makes Max throw.
        _operations = operationIds.Distinct()
            .Select(id => bySection[id].Max(item => item.State))
            .GroupBy(state => state)
            .ToDictionary(group => group.Key, group => group.Count());
        // Each distinct ID lands in exactly one state group, so this sum equals the number of
        // distinct IDs.
        OperationCount = _operations.Values.Sum();
        // A pair counts toward every flag it sets, so one relation can appear in several of these
        // totals.
        OverlapPairs = report.Relations.Count(item => item.HasOverlap);
        TouchingPairs = report.Relations.Count(item => item.HasTouching);
        ClearanceViolationPairs = report.Relations.Count(item => item.HasClearanceViolation);
        UnresolvedPairs = report.Relations.Count(item => !item.IsComplete);
        OutsideInstances = report.Boundaries.Count(item =>
            item.Facts.Relation is MprBoundaryRelation.PartiallyOutside or MprBoundaryRelation.FullyOutside);
        GlobalCoverageIssues = report.Coverage.Count(item => item.Target is null);
    }
    /// <summary>Gets the number of operation IDs; each is represented once by its strongest observed state.</summary>
    public int OperationCount { get; }
    /// <summary>Gets the distinct-operation count for state.</summary>
    public int Count(MprAnalysisCoverageState state) => _operations.GetValueOrDefault(state);
    /// <summary>Gets pairs with positive-area material overlap.</summary>
    public int OverlapPairs { get; }
    /// <summary>Gets pairs with boundary contact.</summary>
    public int TouchingPairs { get; }
    /// <summary>Gets pairs whose identified-component distance is below the configured clearance.</summary>
    public int ClearanceViolationPairs { get; }
    /// <summary>Gets pairs with overlap or distance that must not be attested as complete.</summary>
    public int UnresolvedPairs { get; }
    /// <summary>Gets decomposed instances outside board boundary.</summary>
    public int OutsideInstances { get; }
    /// <summary>Gets board/global records with no target.</summary>
    public int GlobalCoverageIssues { get; }
}
