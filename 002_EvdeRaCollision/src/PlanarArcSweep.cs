/*
 * Immutable data for a solid swept along a circular arc in a plane, with the arc's turning
 * direction.
 */
namespace EvdeRa.Collision;

public enum ArcDirection
{
    Clockwise,
    CounterClockwise
}

public sealed record PlanarArcSweep(Point3 Center, Point3 Start, Point3 End, Vector3 PlaneNormal, ArcDirection ArcDirection, Vector3 DepthDirection, double Depth, double CenterlineRadius, double SweepRadius) : Solid;
