/*
 * Decides whether a solid's numbers describe usable geometry, with separate checks for each known
 * shape; any other solid type is rejected. Shared helpers set the rules: lengths must be finite
 * and above 1e-12, and two directions count as perpendicular when the cosine between them is at
 * most 1e-8.
 */
namespace EvdeRa.Collision;

internal static class SolidValidation
{
    /// <summary>
    /// A cylinder needs distinct endpoints. A prism's corner radius may be zero but not more than
    /// half the smaller of Length and Width, so Length 4 and Width 2 allow at most 1. Prism
    /// directions need not be unit length, only pairwise perpendicular.
    /// </summary>
    public static bool IsValid(Solid solid) => solid switch
    {
        Cylinder cylinder => Finite(cylinder.Start) && Finite(cylinder.End) && Positive(cylinder.Radius) && Positive((cylinder.End - cylinder.Start).Length),
        RoundedRectanglePrism prism => Finite(prism.StartCenter) && Positive(prism.Length) && Positive(prism.Width) && Positive(prism.Depth) &&
            double.IsFinite(prism.CornerRadius) && prism.CornerRadius >= 0 && prism.CornerRadius <= Math.Min(prism.Length, prism.Width) / 2.0 &&
            Orthogonal(prism.LengthDirection, prism.WidthDirection) && Orthogonal(prism.LengthDirection, prism.DepthDirection) && Orthogonal(prism.WidthDirection, prism.DepthDirection),
        PlanarArcSweep arc => ValidArc(arc),
        _ => false
    };

    private static bool ValidArc(PlanarArcSweep a)
    {
        if (!Finite(a.Center) || !Finite(a.Start) || !Finite(a.End) || !Positive(a.CenterlineRadius) || !Positive(a.Depth) || !Positive(a.SweepRadius) || !Enum.IsDefined(a.ArcDirection) || !Positive(a.DepthDirection.Length) || !Positive(a.PlaneNormal.Length)) return false;
        var s = a.Start - a.Center;
        var e = a.End - a.Center;
        // The tolerance grows with the radius but never drops below 1e-7: radius 1000 gives 1e-5,
        // radius 1 gives 1e-7.
        var radialTolerance = Math.Max(1e-7, a.CenterlineRadius * 1e-8);
        var normal = a.PlaneNormal.Normalize();
        // Start and End must lie on the centerline circle and in the arc plane, tested both by
        // angle to the normal and by absolute offset along it.
        return Math.Abs(s.Length - a.CenterlineRadius) <= radialTolerance && Math.Abs(e.Length - a.CenterlineRadius) <= radialTolerance && Orthogonal(s, normal) && Orthogonal(e, normal) && Math.Abs(Dot(s, normal)) <= CollisionTolerance.Default.Distance && Math.Abs(Dot(e, normal)) <= CollisionTolerance.Default.Distance;
    }
    private static bool Positive(double value) => double.IsFinite(value) && value > 1e-12;
    private static bool Finite(Point3 p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
    private static bool Orthogonal(Vector3 a, Vector3 b) => Positive(a.Length) && Positive(b.Length) && Math.Abs(Dot(a / a.Length, b / b.Length)) <= 1e-8;
    private static double Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
}
