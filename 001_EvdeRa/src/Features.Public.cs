/*
 * Re-expresses features defined in one board side's local frame in board world coordinates, while
 * the side-local feature stays the source of truth. The abstract base stores the source, side,
 * transform trace and world geometry, and transforms the source's programmed volume itself with
 * the trace's SideToWorld. The drilling and sawing subclasses build their world geometry with
 * static helpers inside the base-constructor call. Their constructor bodies then fill extra world
 * fields using the same transform.
 */
using EvdeRa.Collision;

namespace EvdeRa;

/// <summary>
/// Public parameters for the validated board-level pocket operation.
/// </summary>
public sealed record MprBoardPocketProgrammingGeometry(
    Point3? StartCenter,
    Point3? EndCenter,
    Vector3 LengthDirection,
    Vector3 WidthDirection,
    Vector3 DepthDirection,
    double? Length,
    double? Width,
    double? CornerRadius,
    double? Depth) : MprProgrammingGeometry;

/// <summary>
/// Records how one board-side feature reached world space: its side, the coordinate systems that
/// placed it on that side, and the side-to-world transform.
/// </summary>
public sealed record MprBoardTransformTrace(
    MprBoardSide Side,
    IReadOnlyList<MprTransformTrace> SourceTraces,
    MprTransform3 SideToWorld);

/// <summary>
/// Public parameters for board-level sawing; start and end are in world space.
/// </summary>
public sealed record MprBoardSawingProgrammingGeometry(
    Point3? Start,
    Point3? End,
    double? GrooveWidth,
    double? Depth) : MprProgrammingGeometry;

/// <summary>
/// A side's projected contour with its segments transformed into board world coordinates.
/// </summary>
public sealed class MprBoardContourGeometry
{
    internal MprBoardContourGeometry(MprContourGeometry source, MprBoardSide side, MprTransform3 sideToWorld)
    {
        Source = source;
        Side = side;
        SideToWorld = sideToWorld;
        WorldSegments = MprBoardGeometry.TransformSegments(source.Segments, sideToWorld);
    }

    public MprContourGeometry Source { get; }
    public MprBoardSide Side { get; }
    public MprTransform3 SideToWorld { get; }
    public IReadOnlyList<MprBoardContourSegment> WorldSegments { get; }
}

/// <summary>
/// Contour segment transformed from side coordinates into board coordinates.
/// </summary>
public sealed record MprBoardContourSegment(MprContourSegment Source, MprCurve3 Curve);

/// <summary>
/// Public parameters for board-level contour milling.
/// </summary>
public sealed record MprBoardContourMillingProgrammingGeometry(
    IReadOnlyList<MprBoardContourSegment> PathSegments,
    MprContourMillingPathState PathState,
    MprContourTraversalDirection TraversalDirection,
    double? WorldToolTipZ) : MprProgrammingGeometry;

/// <summary>
/// Board-projected contour geometry holding both the programmed path and the
/// tool-center path, together with the compensation state.
/// </summary>
public sealed record MprBoardContourMillingPresentationGeometry(
    IReadOnlyList<MprBoardContourSegment> ProgrammedPathSegments,
    IReadOnlyList<MprBoardContourSegment> ToolCenterPathSegments,
    MprContourMillingCompensationState CompensationState) : MprPresentationGeometry;

/// <summary>
/// Board-level runtime feature whose public geometry is controlled by the
/// explicit side-to-world trace; side-local features remain the source of truth.
/// </summary>
public abstract class MprBoardFeatureInstance
{
    /// <summary>
    /// Being private protected, this constructor can only be called by derived classes in this
    /// assembly. Callers pass programming, material and presentation geometry that are already in
    /// world space.
    /// </summary>
    private protected MprBoardFeatureInstance(
        MprFeatureInstance source,
        MprBoardSide side,
        MprBoardTransformTrace transformTrace,
        MprProgrammingGeometry worldProgrammingGeometry,
        MprMaterialVolume worldMaterialVolume,
        MprPresentationGeometry worldPresentationGeometry)
    {
        Source = source;
        Side = side;
        TransformTrace = transformTrace;
        WorldProgrammingGeometry = worldProgrammingGeometry;
        // The programmed volume is not a parameter. It is always derived from
        // source.ProgrammedVolume through SideToWorld, unlike WorldMaterialVolume, which each
        // subclass passes in.
        WorldProgrammedVolume = MprBoardGeometry.TransformMaterial(
            source.ProgrammedVolume, transformTrace.SideToWorld);
        WorldMaterialVolume = worldMaterialVolume;
        WorldPresentationGeometry = worldPresentationGeometry;
    }

    /// <summary>
    /// This is virtual so subclasses can narrow the type. Their overrides cast base.Source back to
    /// the feature type their constructor accepted.
    /// </summary>
    public virtual MprFeatureInstance Source { get; }

    public MprFeatureInstanceId Id => Source.Id;

    public virtual MprOperation Operation => Source.Operation;

    public MprBoardSide Side { get; }

    public MprBoardTransformTrace TransformTrace { get; }

    public MprProgrammingGeometry WorldProgrammingGeometry { get; }

    public MprMaterialVolume WorldProgrammedVolume { get; }

    public MprMaterialVolume WorldMaterialVolume { get; }

    public MprPresentationGeometry WorldPresentationGeometry { get; }
}

/// <summary>
/// World-aligned drilling projection.
/// </summary>
public sealed class MprBoardDrillingFeature : MprBoardFeatureInstance
{
    /// <summary>
    /// Static helpers run in the base arguments because instance members are not usable there yet.
    /// The side path is transformed once here and again for WorldPath with the same transform, so
    /// the two paths are equal. Diameter and the resolved-axis flag pass through unchanged, and a
    /// null tool path stays null through the ?. call.
    /// </summary>
    internal MprBoardDrillingFeature(
        MprDrillingFeature source,
        MprBoardSide side,
        MprBoardTransformTrace transformTrace)
        : base(
            source,
            side,
            transformTrace,
            new MprDrillingProgrammingGeometry(
                TransformPath(source.SidePath, transformTrace.SideToWorld)),
            MprBoardGeometry.TransformMaterial(source.MaterialVolume, transformTrace.SideToWorld),
            new MprDrillingPresentationGeometry(
                TransformPath(source.PresentationGeometry.Axis, transformTrace.SideToWorld),
                source.Diameter,
                source.PresentationGeometry.HasResolvedMaterialAxis)
            {
                ToolPath = source.PresentationGeometry.ToolPath?.Transform(
                    transformTrace.SideToWorld)
            })
    {
        WorldPath = TransformPath(source.SidePath, transformTrace.SideToWorld);
        // When MaterialPath is null, the pattern does not match and WorldMaterialPath stays null.
        WorldMaterialPath = source.MaterialPath is MprDrillingPath path
            ? TransformPath(path, transformTrace.SideToWorld)
            : null;
    }

    /// <summary>
    /// The cast holds because this class's only constructor takes an MprDrillingFeature and hands
    /// it to the base.
    /// </summary>
    public override MprDrillingFeature Source => (MprDrillingFeature)base.Source;

    public override MprDrillingOperation Operation => Source.Operation;

    public MprDrillingPath WorldPath { get; }

    public MprDrillingPath? WorldMaterialPath { get; }

    /// <summary>
    /// This returns a new path rather than changing the input. Entry goes through TransformPoint
    /// and Direction through TransformVector, while Length and LengthSource are copied unchanged,
    /// so the length is not rescaled.
    /// </summary>
    private static MprDrillingPath TransformPath(
        MprDrillingPath path,
        MprTransform3 transform)
    {
        return new MprDrillingPath(
            transform.TransformPoint(path.Entry),
            transform.TransformVector(path.Direction),
            path.Length,
            path.LengthSource);
    }
}

/// <summary>
/// World-aligned sawing projection.
/// </summary>
public sealed class MprBoardSawingFeature : MprBoardFeatureInstance
{
    internal MprBoardSawingFeature(
        MprSawingFeature source,
        MprBoardSide side,
        MprBoardTransformTrace transformTrace)
        : base(
            source,
            side,
            transformTrace,
            CreateProgramming(source, transformTrace.SideToWorld),
            MprBoardGeometry.TransformMaterial(source.MaterialVolume, transformTrace.SideToWorld),
            CreatePresentation(source, transformTrace.SideToWorld))
    {
        // A null side start or end stays null in world space; only present points are transformed.
        WorldStart = source.SideStart is Point3 startPoint
            ? transformTrace.SideToWorld.TransformPoint(startPoint)
            : null;
        WorldEnd = source.SideEnd is Point3 endPoint
            ? transformTrace.SideToWorld.TransformPoint(endPoint)
            : null;
    }

    public override MprSawingFeature Source => (MprSawingFeature)base.Source;

    public override MprVerticalSawingOperation Operation => Source.Operation;

    public Point3? WorldStart { get; }

    public Point3? WorldEnd { get; }

    /// <summary>
    /// The null handling here matches the constructor body, so WorldStart and WorldEnd equal the
    /// programming start and end.
    /// </summary>
    private static MprBoardSawingProgrammingGeometry CreateProgramming(
        MprSawingFeature source,
        MprTransform3 transform)
    {
        Point3? start = source.SideStart is Point3 startPoint
            ? transform.TransformPoint(startPoint)
            : null;
        Point3? end = source.SideEnd is Point3 endPoint
            ? transform.TransformPoint(endPoint)
            : null;
        // Groove width and depth are copied from the source unchanged.
        return new MprBoardSawingProgrammingGeometry(
            start,
            end,
            source.GrooveWidth,
            source.Depth);
    }

    private static MprSawingPresentationGeometry CreatePresentation(
        MprSawingFeature source,
        MprTransform3 transform)
    {
        // Only the two reference-plane points are transformed. HasResolvedZ and GrooveWidth pass
        // through, so a presentation without a resolved Z keeps that flag after projection.
        MprSawingPresentationGeometry presentation = source.PresentationGeometry;
        return new MprSawingPresentationGeometry(
            transform.TransformPoint(presentation.StartOnReferencePlane),
            transform.TransformPoint(presentation.EndOnReferencePlane),
            presentation.HasResolvedZ,
            presentation.GrooveWidth);
    }
}
