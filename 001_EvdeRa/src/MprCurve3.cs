/*
 * Builds 3D curve records for straight and arc outline segments and maps them into another frame.
 * Before an arc's axes and sweep are computed, IsValidPlanarArc checks its geometry. FromArc
 * handles an arc in any plane. FromSegment works in the segment's local XY plane, then maps the
 * axes with the segment's local-to-side transform. Transform moves points and axes but keeps
 * radius and sweep as they are.
 */
namespace EvdeRa;

/// <summary>
/// The factories here fill Center, AxisU, AxisV, Radius and SweepRadians together for arcs and
/// leave them all null for lines.
/// </summary>
public sealed record MprCurve3(
    MprContourSegmentKind Kind,
    EvdeRa.Collision.Point3 Start,
    EvdeRa.Collision.Point3 End,
    EvdeRa.Collision.Point3? Center,
    EvdeRa.Collision.Vector3? AxisU,
    EvdeRa.Collision.Vector3? AxisV,
    double? Radius,
    double? SweepRadians)
{
    /// <summary>根据真实圆心、中心线半径、法线和方向构造机械圆弧曲线。</summary>
    public static MprCurve3 FromArc(EvdeRa.Collision.PlanarArcSweep arc)
    {
        ArgumentNullException.ThrowIfNull(arc);
        if (!IsValidPlanarArc(arc.Start, arc.End, arc.Center, arc.CenterlineRadius, arc.PlaneNormal))
            throw new ArgumentException("圆弧端点、中心、半径或平面不一致。", nameof(arc));
        // u runs from the centre to the start, so the start sits at angle zero.
        var u = (arc.Start - arc.Center).Normalize();
        var n = arc.PlaneNormal.Normalize();
        // v is the cross product n × u, a quarter turn from u about the normal, so u and v form a
        // right-handed basis in the arc plane.
        var v = new EvdeRa.Collision.Vector3(
            n.Y * u.Z - n.Z * u.Y, n.Z * u.X - n.X * u.Z, n.X * u.Y - n.Y * u.X).Normalize();
        var end = arc.End - arc.Center;
        // Projecting the end onto v and u gives its angle in (-π, π]; an end lying along v gives
        // π/2.
        var signed = Math.Atan2(
            end.X * v.X + end.Y * v.Y + end.Z * v.Z,
            end.X * u.X + end.Y * u.Y + end.Z * u.Z);
        // Counterclockwise needs a positive sweep, so a non-positive angle gains 2π. For example,
        // -π/2 becomes 3π/2, and matching endpoints give a full circle. The clockwise case mirrors
        // this.
        var sweep = arc.ArcDirection is EvdeRa.Collision.ArcDirection.CounterClockwise
            ? (signed <= 1e-12 ? signed + Math.Tau : signed)
            : (signed >= -1e-12 ? signed - Math.Tau : signed);
        return new MprCurve3(MprContourSegmentKind.Arc, arc.Start, arc.End,
            arc.Center, u, v, arc.CenterlineRadius, sweep);
    }

    /// <summary>按变换映射曲线锚点和中心线方向向量。</summary>
    public MprCurve3 Transform(MprTransform3 transform)
        => this with
        {
            Start = transform.TransformPoint(Start),
            End = transform.TransformPoint(End),
            Center = Center is { } c ? transform.TransformPoint(c) : null,
            AxisU = AxisU is { } u ? transform.TransformVector(u) : null,
            AxisV = AxisV is { } v ? transform.TransformVector(v) : null
        };

    internal static MprCurve3 FromSegment(MprContourSegment segment)
    {
        // Any kind other than Arc becomes a Line between the side-frame endpoints.
        if (segment.Kind != MprContourSegmentKind.Arc)
            return new MprCurve3(MprContourSegmentKind.Line, segment.SideStart, segment.SideEnd,
                null, null, null, null, null);
        if (segment.LocalArcCenter is not { } center || segment.Radius is not { } radius
            || !(radius > 0) || segment.ArcDirection is not { } direction)
            throw new ArithmeticException("圆弧缺少中心、正半径或方向，不能替换为直线。");
        // Local arcs are taken to lie in the XY plane, with +Z as the normal.
        if (!IsValidPlanarArc(segment.LocalStart, segment.LocalEnd, center, radius,
            new EvdeRa.Collision.Vector3(0, 0, 1)))
            throw new ArithmeticException("圆弧端点、中心、半径或平面不一致。");
        var u = (segment.LocalStart - center).Normalize();
        // This is u turned 90° about +Z, the same as +Z × u.
        var v = new EvdeRa.Collision.Vector3(-u.Y, u.X, 0).Normalize();
        var end = segment.LocalEnd - center;
        var signed = Math.Atan2(
            end.X * v.X + end.Y * v.Y,
            end.X * u.X + end.Y * u.Y);
        var sweep = direction == EvdeRa.Collision.ArcDirection.CounterClockwise
            ? (signed <= 1e-12 ? signed + Math.Tau : signed)
            : (signed >= -1e-12 ? signed - Math.Tau : signed);
        // Only the local axes are mapped here; the side-frame start, end and centre come from the
        // segment unchanged.
        var transform = segment.TransformTrace.LocalToSide;
        return new MprCurve3(
            segment.Kind, segment.SideStart, segment.SideEnd, segment.SideArcCenter,
            transform.TransformVector(u), transform.TransformVector(v),
            segment.Radius, sweep);
    }

    internal static bool IsValidPlanarArc(
        EvdeRa.Collision.Point3 start, EvdeRa.Collision.Point3 end,
        EvdeRa.Collision.Point3 center, double radius, EvdeRa.Collision.Vector3 normal)
    {
        if (!double.IsFinite(radius) || radius <= 0 || !double.IsFinite(normal.Length)
            || normal.Length <= 0 || !MprMaterialBoundary.IsFinite(start)
            || !MprMaterialBoundary.IsFinite(end) || !MprMaterialBoundary.IsFinite(center))
            return false;
        // Up to a radius of 1000 the tolerance is the absolute 1e-7; above that, radius × 1e-10 is
        // larger and applies.
        var tolerance = Math.Max(1e-7, radius * 1e-10);
        var startRadius = start - center;
        var endRadius = end - center;
        var unitNormal = normal.Normalize();
        // Both endpoints must lie at the radius from the centre and within tolerance of the plane
        // through the centre.
        return Math.Abs(startRadius.Length - radius) <= tolerance
            && Math.Abs(endRadius.Length - radius) <= tolerance
            && Math.Abs(startRadius.X * unitNormal.X + startRadius.Y * unitNormal.Y
                + startRadius.Z * unitNormal.Z) <= tolerance
            && Math.Abs(endRadius.X * unitNormal.X + endRadius.Y * unitNormal.Y
                + endRadius.Z * unitNormal.Z) <= tolerance;
    }
}
