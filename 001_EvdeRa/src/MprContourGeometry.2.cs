/*
 * Holds the result of projecting one MPR contour: its source, per-element geometry, drawable
 * segments and diagnostics, each copied into a read-only array when the object is built and not
 * changed after. The overall projection state is worked out once in the constructor from the
 * element states and the segment count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvdeRa;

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
