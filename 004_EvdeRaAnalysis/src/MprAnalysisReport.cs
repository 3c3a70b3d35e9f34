/*
 * Captures one analysis run as a read-only report keyed by a fingerprint that the options compute
 * from the geometry snapshot ID. The constructor copies every input sequence, removes duplicate
 * diagnostics, then builds the summary from the finished report. Coverage completeness combines
 * execution state, cross-face availability and per-target states. The IsCurrentFor overloads
 * recompute the fingerprint for a given geometry to decide whether the report still applies.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvdeRa.Analysis;

/// <summary>Immutable snapshot-bound analysis result.</summary>
public sealed class MprAnalysisReport
{
    /// <summary>
    /// Each sequence argument is enumerated once, during construction.
    /// </summary>
    internal MprAnalysisReport(
        MprGeometrySnapshotId geometry,
        MprAnalysisOptions options,
        MprAnalysisExecution execution,
        MprCrossFaceAnalysis crossFace,
        IEnumerable<MprAnalysisCoverage> coverage,
        IEnumerable<MprBoundaryFinding> boundaries,
        IEnumerable<MprMaterialRelation> relations,
        IEnumerable<MprDiagnostic> diagnostics,
        IEnumerable<MprSectionId> operationIds)
    {
        GeometrySnapshotId = geometry;
        // IsCurrentFor repeats this same call with the caller's geometry and options and compares
        // the resulting strings, so both the geometry and the options must match for a report to
        // count as current.
        SnapshotId = options.Fingerprint(geometry);
        Options = options;
        Execution = execution;
        CrossFace = crossFace;
        // Copying into new lists fixes the contents, so later changes to the caller's sequences
        // cannot alter the report or its summary.
        Coverage = [.. coverage];
        Boundaries = [.. boundaries];
        Relations = [.. relations];
        // Distinct keeps the first occurrence of each equal diagnostic in input order, so the
        // order stays deterministic when the inputs are.
        Diagnostics = [.. diagnostics.Distinct()];
        // Must run last, because the summary reads Coverage, Relations and Boundaries through this
        // reference, and they would still be null if assigned earlier.
        Summary = new MprAnalysisSummary(this, operationIds);
    }
    /// <summary>Gets the deterministic summary calculated immediately after construction.</summary>
    public MprAnalysisSummary Summary { get; }
    /// <summary>Gets the complete snapshot address; <see cref="GeometrySnapshotId"/> is its geometry portion.</summary>
    public string SnapshotId { get; }
    /// <summary>Gets the input geometry component of <see cref="SnapshotId"/>.</summary>
    public MprGeometrySnapshotId GeometrySnapshotId { get; }
    /// <summary>Gets the exact analysis policy used for <see cref="SnapshotId"/>.</summary>
    public MprAnalysisOptions Options { get; }
    /// <summary>Gets Completed or LimitReached execution coverage.</summary>
    public MprAnalysisExecution Execution { get; }
    /// <summary>Gets the 3D contour cross-face assessment.</summary>
    public MprCrossFaceAnalysis CrossFace { get; }
    /// <summary>Gets one record for each evaluated analysis target, including attested or incomplete zero-result operations.</summary>
    public IReadOnlyList<MprAnalysisCoverage> Coverage { get; }
    /// <summary>Gets boundary findings ordered by analysis target order.</summary>
    public IReadOnlyList<MprBoundaryFinding> Boundaries { get; }
    /// <summary>Gets material-pair relations ordered by stable analysis input indexes.</summary>
    public IReadOnlyList<MprMaterialRelation> Relations { get; }
    /// <summary>Gets distinct diagnostics from geometry and analysis stages in deterministic order.</summary>
    public IReadOnlyList<MprDiagnostic> Diagnostics { get; }
    /// <summary>Gets whether Complete execution has available cross-face analysis and every coverage record is checked or inactive.</summary>
    public bool IsCoverageComplete =>
        Execution == MprAnalysisExecution.Completed
        && CrossFace != MprCrossFaceAnalysis.Unavailable
        && Coverage.All(item => item.State is MprAnalysisCoverageState.Checked or MprAnalysisCoverageState.Inactive);
    /// <summary>Determines whether this report is for the exact supplied geometry and, when omitted, default analysis options.</summary>
    public bool IsCurrentFor(MprGeometryDocument geometry, MprAnalysisOptions? options = null)
        => (options ?? new MprAnalysisOptions()).Fingerprint(geometry.SnapshotId) == SnapshotId;
    /// <summary>Determines whether this report is for the exact supplied geometry and, when omitted, default analysis options.</summary>
    public bool IsCurrentFor(MprBoardGeometry geometry, MprAnalysisOptions? options = null)
        => (options ?? new MprAnalysisOptions()).Fingerprint(geometry.SnapshotId) == SnapshotId;
}
