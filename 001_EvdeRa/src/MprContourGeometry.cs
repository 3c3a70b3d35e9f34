/*
 * Holds per-element contour geometry, whose split, state and diagnostic properties only this
 * assembly can set, and resolved segments with required endpoints.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EvdeRa.Collision;

namespace EvdeRa;

public sealed record MprContourElementGeometry(
    MprContourElement Source,
    MprContourCommand Command,
    Point3? LocalEnd,
    Point3? SideEnd,
    MprContourEndpointSource EndpointSource,
    Point3? LocalCommandPoint,
    Point3? SideCommandPoint,
    Point3? LocalProjectedPoint,
    Point3? SideProjectedPoint,
    Point3? LocalArcCenter,
    Point3? SideArcCenter,
    double? Radius,
    ArcDirection? ArcDirection,
    int? ParentElementNumber,
    MprTransformTrace TransformTrace)
{
    public Point3? LocalSplitPoint { get; internal init; }

    public Point3? SideSplitPoint { get; internal init; }

    /// <summary>
    /// Defaults to Complete; assembly code sets other states through an initializer or
    /// with-expression.
    /// </summary>
    public MprProjectionState State { get; internal init; } = MprProjectionState.Complete;

    /// <summary>
    /// Starts empty; record equality compares this list by reference, not by contents.
    /// </summary>
    public IReadOnlyList<MprDiagnostic> Diagnostics { get; internal init; } = [];
}

public sealed record MprContourSegment(
    MprContourSegmentKind Kind,
    Point3 LocalStart,
    Point3 LocalEnd,
    Point3 SideStart,
    Point3 SideEnd,
    Point3? LocalArcCenter,
    Point3? SideArcCenter,
    double? Radius,
    ArcDirection? ArcDirection,
    MprTransformTrace TransformTrace,
    MprContourElement Source)
{
    /// <summary>
    /// Not cached: each read calls FromSegment again.
    /// </summary>
    public MprCurve3 Curve => MprCurve3.FromSegment(this);
}
