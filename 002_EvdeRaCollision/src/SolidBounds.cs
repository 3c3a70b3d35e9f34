/*
 * Axis-aligned bounds of the supported solids, grown by a margin. Bounds are conservative: a
 * prism's rounded corners and an arc sweep's unswept part of its circle stay inside them.
 */
namespace EvdeRa.Collision;

public static class SolidBounds
{
    /// <summary>Gets the bounds of a valid solid with finite extent.</summary>
    public static bool TryGet(Solid solid, out Aabb bounds) => GetStatus(solid, 0, out bounds) == BoundsStatus.Valid;

    /// <summary>
    /// Returns InvalidGeometry before any extent is computed when validation fails, and
    /// NumericalFailure when a bound is not finite. TryGet passes a margin of 0 and succeeds only
    /// on Valid. Bounds is reset first, so every return leaves it set.
    /// </summary>
    internal static BoundsStatus GetStatus(Solid solid, double margin, out Aabb bounds)
    {
        bounds = default;
        if (!SolidValidation.IsValid(solid))
        {
            return BoundsStatus.InvalidGeometry;
        }

        // A cylinder pads both end centres by the reach of its end disks. A prism takes its eight
        // corners with no padding. An arc sweep takes its centre and that centre moved Depth along
        // the normalized DepthDirection, padded by a disk of CenterlineRadius plus SweepRadius
        // across PlaneNormal. Any other solid gets a zero extent at the origin.
        var (min, max) = solid switch
        {
            Cylinder cylinder => Extent([cylinder.Start, cylinder.End], RadialReach(cylinder.End - cylinder.Start, cylinder.Radius)),
            RoundedRectanglePrism prism => Extent(PrismCorners(prism), default),
            PlanarArcSweep arc => Extent(
                [arc.Center, arc.Center + arc.DepthDirection.Normalize() * arc.Depth],
                RadialReach(arc.PlaneNormal, arc.CenterlineRadius + arc.SweepRadius)),
            _ => (default(Point3), default(Point3))
        };
        // Each axis is widened by the margin on both sides; for example, an x range of [0, 10]
        // with margin 0.5 becomes [-0.5, 10.5].
        bounds = new(
            new(min.X - margin, min.Y - margin, min.Z - margin),
            new(max.X + margin, max.Y + margin, max.Z + margin));
        // A zero axis or direction makes Normalize yield NaN, which ends up here as
        // NumericalFailure rather than as bounds.
        return Finite(bounds.Min) && Finite(bounds.Max) ? BoundsStatus.Valid : BoundsStatus.NumericalFailure;
    }

    /// <summary>How far a disk of the radius, lying across the axis, reaches along x, y and z.</summary>
    private static Vector3 RadialReach(Vector3 axis, double radius)
    {
        // For a unit axis u, a disk lying across it reaches radius times sqrt(1 - u.X²) along x,
        // and likewise for y and z. An axis along z gives (r, r, 0). Max(0, …) keeps rounding from
        // putting a negative value under the root.
        var unit = axis.Normalize();
        return new(
            radius * Math.Sqrt(Math.Max(0, 1 - unit.X * unit.X)),
            radius * Math.Sqrt(Math.Max(0, 1 - unit.Y * unit.Y)),
            radius * Math.Sqrt(Math.Max(0, 1 - unit.Z * unit.Z)));
    }

    private static IEnumerable<Point3> PrismCorners(RoundedRectanglePrism prism)
    {
        // Length and width are halved because the corners sit on both sides of StartCenter, while
        // depth runs its full amount from the start face.
        var length = prism.LengthDirection.Normalize() * (prism.Length / 2);
        var width = prism.WidthDirection.Normalize() * (prism.Width / 2);
        var depth = prism.DepthDirection.Normalize() * prism.Depth;
        // Four sign pairs each yield a start corner and its depth-shifted twin, eight points in
        // all.
        foreach (var l in new[] { -1, 1 })
        foreach (var w in new[] { -1, 1 })
        {
            var corner = prism.StartCenter + length * l + width * w;
            yield return corner;
            yield return corner + depth;
        }
    }

    private static (Point3 Min, Point3 Max) Extent(IEnumerable<Point3> points, Vector3 reach)
    {
        // Starting at opposite infinities lets the first point set both bounds; no points would
        // leave infinities, which fail the Finite check.
        var min = new Point3(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
        var max = new Point3(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
        foreach (var p in points)
        {
            // Each point is padded by the reach on both sides before it joins the running minimum
            // and maximum.
            min = new(Math.Min(min.X, p.X - reach.X), Math.Min(min.Y, p.Y - reach.Y), Math.Min(min.Z, p.Z - reach.Z));
            max = new(Math.Max(max.X, p.X + reach.X), Math.Max(max.Y, p.Y + reach.Y), Math.Max(max.Z, p.Z + reach.Z));
        }

        return (min, max);
    }

    private static bool Finite(Point3 p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
}
