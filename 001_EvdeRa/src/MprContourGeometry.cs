/*
 * Holds per-element contour geometry, whose split, state and diagnostic properties only this
 * assembly can set, and resolved segments with required endpoints.
 */
/*
 * Holds the result of projecting one MPR contour: its source, per-element geometry, drawable
 * segments and diagnostics, each copied into a read-only array when the object is built and not
 * changed after. The overall projection state is worked out once in the constructor from the
 * element states and the segment count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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


/// <summary>
/// Projected geometry of one MPR contour, with its drawable segments and
/// projection diagnostics.
/// </summary>
public sealed class MprContourGeometry
{
    internal MprContourGeometry(
        MprContour source,
        IReadOnlyList<MprContourElementGeometry> elements,
        IReadOnlyList<MprContourSegment> segments,
        bool isClosed,
        IReadOnlyList<MprDiagnostic> diagnostics,
        bool hasClosedTraversal)
    {
        Source = source;
        // Copying each list into a new array keeps later changes to the caller's collections from
        // reaching this object.
        Elements = Array.AsReadOnly(elements.ToArray());
        Segments = Array.AsReadOnly(segments.ToArray());
        IsClosed = isClosed;
        HasClosedTraversal = hasClosedTraversal;
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
        // An empty element list gives Complete, since All is true on no items. Otherwise any
        // segment gives Partial (for example one incomplete element with three segments), and no
        // segments gives Failed.
        State = elements.All(item => item.State == MprProjectionState.Complete)
            ? MprProjectionState.Complete
            : segments.Count > 0
                ? MprProjectionState.Partial
                : MprProjectionState.Unavailable;
    }

    /// <summary>The source contour.</summary>
    public MprContour Source { get; }

    /// <summary>Projected geometry of each contour element.</summary>
    public IReadOnlyList<MprContourElementGeometry> Elements { get; }

    /// <summary>Drawable segments of the contour.</summary>
    public IReadOnlyList<MprContourSegment> Segments { get; }

    /// <summary>Overall projection state of the contour.</summary>
    public MprProjectionState State { get; }

    /// <summary>Diagnostics collected while projecting the contour.</summary>
    public IReadOnlyList<MprDiagnostic> Diagnostics { get; }

    /// <summary>Whether the contour is closed.</summary>
    public bool IsClosed { get; }

    /// <summary>Whether at least one segment can be drawn.</summary>
    public bool CanDraw => Segments.Count > 0;

    internal bool HasClosedTraversal { get; }
}
