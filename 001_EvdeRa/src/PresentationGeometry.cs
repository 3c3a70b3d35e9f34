/*
 * Records describe pocket programming geometry, with an optional resolved start height and its
 * source, and drilling and sawing display geometry. The display records share a tool path that
 * only library code can set, and their tool pose is read from that path.
 */
using EvdeRa.Collision;

namespace EvdeRa;

public readonly record struct MprPocketEffectiveStartZ(
    double Value,
    MprPocketStartZSource Source);

public sealed record MprPocketProgrammingGeometry(
    MprPoint2 Center,
    MprPocketEffectiveStartZ? EffectiveStartZ,
    double? Length,
    double? Width,
    double? CornerRadius,
    double Angle,
    double? Depth)
    : MprProgrammingGeometry;

public abstract record MprPresentationGeometry
{
    /// <summary>
    /// Null whenever ToolPath is null; otherwise it is the path's start pose.
    /// </summary>
    public MprToolPose? ToolPose => ToolPath?.StartPose;
    public MprToolPath? ToolPath { get; internal init; }
}

public sealed record MprDrillingPresentationGeometry(
    MprDrillingPath Axis,
    double? Diameter,
    bool HasResolvedMaterialAxis) : MprPresentationGeometry;

public sealed record MprSawingPresentationGeometry(
    Point3 StartOnReferencePlane,
    Point3 EndOnReferencePlane,
    bool HasResolvedZ,
    double? GrooveWidth) : MprPresentationGeometry;
