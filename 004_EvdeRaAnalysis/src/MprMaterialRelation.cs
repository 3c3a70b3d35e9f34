using System.Collections.Generic;

namespace EvdeRa.Analysis;

/// <summary>Material relation between two analysis targets.</summary>
public sealed record MprMaterialRelation(
    MprAnalysisTarget First,
    MprAnalysisTarget Second,
    bool HasOverlap,
    bool HasTouching,
    bool IsComplete,
    double? ObservedMinimumDistance,
    double? MinimumDistance,
    bool HasClearanceViolation,
    MprOverlapShape Shape,
    IReadOnlyList<MprComponentRelation> Components);
