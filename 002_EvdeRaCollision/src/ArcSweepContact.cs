/*
 * Decides whether a cylinder or a rounded rectangular prism overlaps, touches or stands apart from
 * a planar arc sweep, but only when the solid's axis runs along the arc plane's normal.
 * TryEvaluate puts the pair in a fixed order and sends it to one of two evaluators. Each evaluator
 * rejects bad geometry and tilted axes as unsupported, then uses TryProjectDepth to get the
 * overlap along the normal and the in-plane offset between the two axes. That offset becomes a
 * distance to the arc's centerline, which is subtracted from the summed radii and passed with the
 * axial overlap to Classify.
 */
namespace EvdeRa.Collision;

/// <summary>汇解析圆柱段与平面圆弧扫掠之间的确定性距离关系。</summary>
internal static class ArcSweepContact
{
    /// <summary>尝试求解一组支持的圆柱/平面圆弧扫掠或带圆角矩形棱柱/平面圆弧扫掠候选对。</summary>
    /// <param name="first">复合实体中的第一个包围实体。</param>
    /// <param name="second">复合实体中的第二个包围实体。</param>
    /// <param name="tolerance">用于距离、切向接触与深度重叠判定的几何容差。</param>
    /// <param name="contact">生成的带符号契合距离证据；不属于支持候选对时为 <see langword="null" />。</param>
    /// <returns>当且仅当候选对属于支持的组合，返回 <see langword="true" />。</returns>
    public static bool TryEvaluate(Solid first, Solid second, CollisionTolerance tolerance, out CollisionContact contact)
    {
        // Either argument order is accepted, and the cylinder or prism is always passed first to
        // its evaluator. A supported pair returns true even when the contact says the geometry is
        // unsupported, so callers must inspect the contact itself.
        switch (first, second)
        {
            case (Cylinder cylinder, PlanarArcSweep arc): contact = EvaluateCylinder(cylinder, arc, tolerance); return true;
            case (PlanarArcSweep arc, Cylinder cylinder): contact = EvaluateCylinder(cylinder, arc, tolerance); return true;
            case (RoundedRectanglePrism prism, PlanarArcSweep arc): contact = EvaluatePrism(prism, arc, tolerance); return true;
            case (PlanarArcSweep arc, RoundedRectanglePrism prism): contact = EvaluatePrism(prism, arc, tolerance); return true;
            default: contact = null; return false;
        }
    }

    private static CollisionContact EvaluateCylinder(Cylinder cylinder, PlanarArcSweep arc, CollisionTolerance tolerance)
    {
        // Zero-length or non-finite axes, a failed arc basis, or a non-positive radius or depth
        // are reported as invalid geometry before any alignment test.
        if (!TryNormalize(cylinder.End - cylinder.Start, out var cylinderAxis) || !ArcBasis.TryCreate(arc, out var basis) || !TryNormalize(arc.DepthDirection, out var arcAxis) || cylinder.Radius <= 0 || arc.SweepRadius <= 0 || arc.Depth <= 0)
        {
            return CollisionContact.Unsupported(CollisionUnsupportedReason.InvalidGeometry);
        }

        // 圆柱轴必须与弧平面法线共线；偏差按圆柱直径折算后与距离容差比较。
        if (2 * cylinder.Radius * Cross(cylinderAxis, basis.Normal).Length > tolerance.Distance
            || !TryProjectDepth(basis.Normal, arcAxis, arc.Depth, cylinder.Start - arc.Center, cylinder.End - arc.Center, cylinderAxis, (cylinder.End - cylinder.Start).Length, tolerance, out var depthOffset, out var axialOverlap))
        {
            return CollisionContact.Unsupported(CollisionUnsupportedReason.AxesNotAligned);
        }

        // depthOffset runs from the arc's depth axis to the cylinder axis, and only its in-plane
        // part is measured against the arc centerline.
        var planarDistance = PointToArcDistance(depthOffset, arc, basis);
        // The cylinder is its axis grown by Radius and the sweep is its centerline grown by
        // SweepRadius. Summed radii minus the centerline distance is therefore the planar overlap:
        // radii 1 and 0.5 at distance 2 give -0.5, a gap of 0.5.
        return Classify(cylinder.Radius + arc.SweepRadius - planarDistance, axialOverlap, tolerance.Distance);
    }

    private static CollisionContact EvaluatePrism(RoundedRectanglePrism prism, PlanarArcSweep arc, CollisionTolerance tolerance)
    {
        if (!TryNormalize(prism.LengthDirection, out var lengthAxis)
            || !TryNormalize(prism.WidthDirection, out var widthAxis)
            || !TryNormalize(prism.DepthDirection, out var prismDepthAxis)
            || !TryNormalize(arc.DepthDirection, out var arcDepthAxis)
            || !ArcBasis.TryCreate(arc, out var basis)
            || prism.Length <= 0 || prism.Width <= 0 || prism.Depth <= 0 || arc.Depth <= 0 || arc.SweepRadius <= 0)
        {
            return CollisionContact.Unsupported(CollisionUnsupportedReason.InvalidGeometry);
        }

        // Each pair of prism axes must have a dot product within the direction tolerance of zero,
        // that is, be nearly perpendicular.
        var prismAxesAreOrthonormal = Math.Abs(Dot(lengthAxis, widthAxis)) <= tolerance.Direction
            && Math.Abs(Dot(lengthAxis, prismDepthAxis)) <= tolerance.Direction
            && Math.Abs(Dot(widthAxis, prismDepthAxis)) <= tolerance.Direction;
        // Positions are taken relative to the arc center, the origin TryProjectDepth expects. The
        // prism axis runs from StartCenter along its depth direction for Depth.
        var prismDelta = prism.StartCenter - arc.Center;
        var depthEnd = prismDelta + prismDepthAxis * prism.Depth;
        // 棱柱长、宽方向偏离弧平面的量按对应边长折算后，必须落在距离容差内。
        var planeDeviation = Math.Abs(Dot(lengthAxis, basis.Normal)) * prism.Length
            + Math.Abs(Dot(widthAxis, basis.Normal)) * prism.Width;
        if (!prismAxesAreOrthonormal || planeDeviation > tolerance.Distance || !TryProjectDepth(basis.Normal, arcDepthAxis, arc.Depth, prismDelta, depthEnd, prismDepthAxis, prism.Depth, tolerance, out var depthOffset, out var axialOverlap))
        {
            return CollisionContact.Unsupported(CollisionUnsupportedReason.AxesNotAligned);
        }

        // The rounded rectangle is handled as an inner rectangle grown by cornerRadius. The clamp
        // keeps the inner half-extents from going negative: length 4, width 2 and corner 1.5 clamp
        // to 1, giving half-extents 1 and 0.
        var cornerRadius = Math.Clamp(prism.CornerRadius, 0, Math.Min(prism.Length, prism.Width) / 2);
        var halfLength = Math.Max(0, prism.Length / 2 - cornerRadius);
        var halfWidth = Math.Max(0, prism.Width / 2 - cornerRadius);
        // sign is -1 when length cross width points against the arc normal, so the rebuilt frame
        // keeps the prism's handedness.
        var sign = Dot(Cross(lengthAxis, widthAxis), basis.Normal) < 0 ? -1 : 1;
        // 把长、宽方向投影到弧平面内并对称正交化；偏差按半边长折算后须落在距离容差内。
        var u = (Cross(basis.Normal, Cross(lengthAxis, basis.Normal)) + Cross(widthAxis, basis.Normal) * sign).Normalize();
        // v comes out as u turned a quarter turn about the normal, in the sense that sign picks,
        // so after normalizing the pair is orthonormal and lies in the arc plane.
        var v = (Cross(basis.Normal, Cross(widthAxis, basis.Normal)) + Cross(basis.Normal, lengthAxis) * sign).Normalize();
        // The axes may be replaced only if moving the rectangle's outer edges by this much stays
        // within the distance tolerance.
        if ((u - lengthAxis).Length * (prism.Length / 2) + (v - widthAxis).Length * (prism.Width / 2) > tolerance.Distance)
        {
            return CollisionContact.Unsupported(CollisionUnsupportedReason.AxesNotAligned);
        }

        // From here the length and width axes lie exactly in the arc plane, so the 2D projections
        // below lose no in-plane distance.
        lengthAxis = u;
        widthAxis = v;
        // The local frame has the prism axis at its origin, so the arc center sits at minus
        // depthOffset. The arc's U and V are re-expressed in that frame, and the centerline radius
        // is used because both thicknesses are added back afterwards.
        var localArc = new LocalArc(new Point2(-Dot(depthOffset, lengthAxis), -Dot(depthOffset, widthAxis)), new Point2(Dot(basis.U, lengthAxis), Dot(basis.U, widthAxis)), new Point2(Dot(basis.V, lengthAxis), Dot(basis.V, widthAxis)), arc.CenterlineRadius, arc.ArcDirection, basis.SweepAngle);
        var rectangularDistance = ArcToRectangleDistance(localArc, halfLength, halfWidth);
        return Classify(cornerRadius + arc.SweepRadius - rectangularDistance, axialOverlap, tolerance.Distance);
    }

    /// <summary>
    /// Coordinates along normal measure depth. Both axes must be nearly parallel to the normal, and
    /// their sideways drift over their full extents must stay within the distance tolerance, or
    /// false is returned.
    /// </summary>
    private static bool TryProjectDepth(Vector3 normal, Vector3 arcAxis, double depth, Vector3 start, Vector3 end, Vector3 axis, double length, CollisionTolerance tolerance, out Vector3 offset, out double overlap)
    {
        offset = default;
        overlap = 0;
        var depthAlignment = Dot(arcAxis, normal);
        var axialAlignment = Dot(axis, normal);
        // The absolute value lets either axis point against the normal. The sine of the
        // misalignment times the extent gives the sideways drift at the far end.
        if (Math.Abs(depthAlignment) < 1 - tolerance.Direction || Math.Abs(axialAlignment) < 1 - tolerance.Direction
            || Cross(arcAxis, normal).Length * depth > tolerance.Distance || Cross(axis, normal).Length * length > tolerance.Distance)
        {
            return false;
        }

        var x0 = Dot(start, normal);
        var x1 = Dot(end, normal);
        var offsetAtDepth = depthAlignment * depth;
        var overlapStart = Math.Max(Math.Min(x0, x1), Math.Min(0, offsetAtDepth));
        var overlapEnd = Math.Min(Math.Max(x0, x1), Math.Max(0, offsetAtDepth));
        // The solid spans x0..x1 and the arc spans 0..offsetAtDepth, either in any order. Overlap
        // is the length of their shared range and is negative for a gap: a solid at 1..5 against
        // an arc at -3..0 gives start 1, end 0 and overlap -1.
        overlap = overlapEnd - overlapStart;
        // Dividing by the alignment gives the displacement per unit of normal coordinate, so a
        // point on either axis is found from its normal coordinate alone.
        var axialSlope = axis / axialAlignment;
        var arcSlope = arcAxis / depthAlignment;
        // 两条轴在重叠区间内的横向漂移之差必须落在距离容差内。
        if (overlap > 0 && Cross(axialSlope - arcSlope, normal).Length * overlap > tolerance.Distance)
        {
            return false;
        }

        // Project the midpoint of the overlap onto each axis range and take
        // the in-plane offset between the two axes at those points.
        var target = (overlapStart + overlapEnd) / 2;
        // When the ranges overlap, both clamps return target and the offset has no normal part.
        // With a gap, each range clamps to its nearer end, and the leftover normal part is ignored
        // later because only in-plane dot products are taken.
        var axialProjection = Math.Clamp(target, Math.Min(x0, x1), Math.Max(x0, x1));
        var arcProjection = Math.Clamp(target, Math.Min(0, offsetAtDepth), Math.Max(0, offsetAtDepth));
        // The offset is the solid's axis point at axialProjection minus the arc's axis point at
        // arcProjection, with the arc center as origin.
        offset = (start + end) / 2 + axialSlope * (axialProjection - (x0 + x1) / 2) - arcSlope * arcProjection;
        return true;
    }

    private readonly record struct LocalArc(Point2 Center, Point2 U, Point2 V, double Radius, ArcDirection Direction, double SweepAngle);

    /// <summary>
    /// Gives the distance from the arc centerline to a rectangle centered on the origin. The result
    /// is 0 if any edge crosses the arc; otherwise it is the smallest rectangle distance among
    /// candidate angles that lie on the arc.
    /// </summary>
    private static double ArcToRectangleDistance(LocalArc arc, double halfLength, double halfWidth)
    {
        var candidates = new List<double>
        {
            // Arc endpoints.
            0,
            ArcBasis.SignedAngle(arc.SweepAngle, arc.Direction),
        };

        void AddDirection(Point2 direction)
        {
            // A near-zero direction, such as the arc center sitting on a corner, has no meaningful
            // angle, so it is skipped.
            if (direction.Length <= 1e-12)
            {
                return;
            }

            // The angle is measured in the arc's own U and V frame, the same frame PointAt uses.
            candidates.Add(Math.Atan2(Dot(direction, arc.V), Dot(direction, arc.U)));
        }

        bool ContainsAngle(double angle) => ArcBasis.ArcProgress(angle, arc.Direction) <= arc.SweepAngle;
        Point2 PointAt(double angle) => arc.Center + arc.U * (Math.Cos(angle) * arc.Radius) + arc.V * (Math.Sin(angle) * arc.Radius);

        // coordinate fixes the edge's line (X for vertical edges, Y otherwise), and halfSpan
        // bounds the other coordinate along the edge.
        bool IntersectsEdge(double coordinate, double halfSpan, bool vertical)
        {
            var offset = coordinate - (vertical ? arc.Center.X : arc.Center.Y);

            bool OnEdgeAndArc(double delta)
            {
                if (Math.Abs((vertical ? arc.Center.Y : arc.Center.X) + delta) > halfSpan)
                {
                    return false;
                }

                var point = vertical ? new Point2(offset, delta) : new Point2(delta, offset);
                return ContainsAngle(Math.Atan2(Dot(point, arc.V), Dot(point, arc.U)));
            }

            var edgeDistance = Math.Abs(offset);
            if (edgeDistance > arc.Radius)
            {
                return false;
            }

            // (R-h)(R+h) equals R²-h². For example, R 5 and h 3 give a root of 4, and both
            // crossings, at ±4, are tested.
            var root = Math.Sqrt((arc.Radius - edgeDistance) * (arc.Radius + edgeDistance));
            return OnEdgeAndArc(root) || OnEdgeAndArc(-root);
        }

        // The candidates are the radial directions through each corner, the four edge normals, and
        // the direction toward the rectangle point nearest the arc center.
        foreach (var corner in new[] { new Point2(-halfLength, -halfWidth), new Point2(-halfLength, halfWidth), new Point2(halfLength, -halfWidth), new Point2(halfLength, halfWidth) }) AddDirection(corner - arc.Center);
        AddDirection(new Point2(1, 0));
        AddDirection(new Point2(-1, 0));
        AddDirection(new Point2(0, 1));
        AddDirection(new Point2(0, -1));
        AddDirection(new Point2(Math.Clamp(arc.Center.X, -halfLength, halfLength), Math.Clamp(arc.Center.Y, -halfWidth, halfWidth)) - arc.Center);

        // If any edge crosses the centerline, the distance is 0 and no candidates are checked.
        if (IntersectsEdge(-halfLength, halfWidth, true)
            || IntersectsEdge(halfLength, halfWidth, true)
            || IntersectsEdge(-halfWidth, halfLength, false)
            || IntersectsEdge(halfWidth, halfLength, false))
        {
            return 0;
        }

        var result = double.PositiveInfinity;
        foreach (var angle in candidates)
        {
            // Angles outside the sweep are dropped, and the arc points at the remaining angles are
            // measured against the rectangle.
            if (ContainsAngle(angle))
            {
                result = Math.Min(result, PointToRectangleDistance(PointAt(angle), halfLength, halfWidth));
            }
        }

        return result;
    }

    /// <summary>
    /// If the point's angle falls within the sweep, the distance is radial to the centerline
    /// circle. Otherwise it is the distance to the nearer endpoint, the start endpoint being
    /// (CenterlineRadius, 0).
    /// </summary>
    private static double PointToArcDistance(Vector3 delta, PlanarArcSweep arc, ArcBasis basis)
    {
        var x = Dot(delta, basis.U);
        var y = Dot(delta, basis.V);
        var angle = Math.Atan2(y, x);
        var radius = Math.Sqrt(x * x + y * y);
        if (ArcBasis.ArcProgress(angle, arc.ArcDirection) <= basis.SweepAngle)
        {
            return Math.Abs(radius - arc.CenterlineRadius);
        }
        var endpointAngle = ArcBasis.SignedAngle(basis.SweepAngle, arc.ArcDirection);
        return Math.Min(double.Hypot(x - arc.CenterlineRadius, y), double.Hypot(x - Math.Cos(endpointAngle) * arc.CenterlineRadius, y - Math.Sin(endpointAngle) * arc.CenterlineRadius));
    }

    /// <summary>
    /// Overlapping requires both overlaps to exceed the tolerance. Otherwise the positive gaps are
    /// combined by Pythagoras: a planar overlap of 0.3 with an axial overlap of -0.4 gives
    /// Separated at 0.4, and a gap within tolerance gives Touching.
    /// </summary>
    private static CollisionContact Classify(double planarOverlap, double axialOverlap, double tolerance)
    {
        if (planarOverlap > tolerance && axialOverlap > tolerance)
        {
            return new CollisionContact(CollisionRelation.Overlapping, 0);
        }

        var planarGap = Math.Max(0, -planarOverlap);
        var axialGap = Math.Max(0, -axialOverlap);
        var distance = Math.Sqrt(planarGap * planarGap + axialGap * axialGap);
        return distance <= tolerance ? new CollisionContact(CollisionRelation.Touching, 0) : new CollisionContact(CollisionRelation.Separated, distance);
    }

    private static double PointToRectangleDistance(Point2 point, double halfLength, double halfWidth)
    {
        // Excess beyond each half-extent, floored at 0; point (3,1) against half-extents 2 and 2
        // gives 1, and any inside point gives 0.
        var dx = Math.Max(0, Math.Abs(point.X) - halfLength);
        var dy = Math.Max(0, Math.Abs(point.Y) - halfWidth);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static bool TryNormalize(Vector3 vector, out Vector3 normalized)
    {
        var length = vector.Length;
        // IsFinite also rejects NaN, and lengths up to 1e-12 are treated as zero because they have
        // no usable direction.
        if (!double.IsFinite(length) || length <= 1e-12)
        {
            normalized = default;
            return false;
        }

        normalized = vector / length;
        return true;
    }

    private static double Dot(Vector3 left, Vector3 right) => left.X * right.X + left.Y * right.Y + left.Z * right.Z;
    private static double Dot(Point2 left, Point2 right) => left.X * right.X + left.Y * right.Y;
    private static Vector3 Cross(Vector3 left, Vector3 right) => new((left.Y * right.Z) - (left.Z * right.Y), (left.Z * right.X) - (left.X * right.Z), (left.X * right.Y) - (left.Y * right.X));
    private readonly record struct Point2(double X, double Y)
    {
        public double Length => Math.Sqrt(X * X + Y * Y);
        public static Point2 operator +(Point2 left, Point2 right) => new(left.X + right.X, left.Y + right.Y);
        public static Point2 operator -(Point2 left, Point2 right) => new(left.X - right.X, left.Y - right.Y);
        public static Point2 operator *(Point2 point, double factor) => new(point.X * factor, point.Y * factor);
    }
}
