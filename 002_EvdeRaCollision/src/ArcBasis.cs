/*
 * Builds a frame in an arc's plane and measures how far the arc turns from Start to End in its
 * chosen direction, as an angle between 0 and 2π.
 */
namespace EvdeRa.Collision;

internal readonly record struct ArcBasis(Vector3 U, Vector3 V, Vector3 Normal, double SweepAngle)
{
    internal static bool TryCreate(PlanarArcSweep arc, out ArcBasis basis)
    {
        var n = arc.PlaneNormal.Normalize();
        // U becomes the unit direction from Center to Start, and V lies 90° counterclockwise from
        // it about Normal.
        var v = Cross(n, (arc.Start - arc.Center).Normalize()).Normalize();
        var u = Cross(v, n).Normalize();
        var d = arc.End - arc.Center;
        var angle = Math.Atan2(Dot(d, v), Dot(d, u));
        var progress = arc.End - arc.Start;
        // If End coincides with Start, the arc is taken as a full circle.
        var sweep = progress.Length <= 1e-8 ? Math.PI * 2 : ArcProgress(angle, arc.ArcDirection);
        basis = new(u, v, n, sweep);
        // A sweep of NaN or at most 1e-12 reports failure.
        return sweep > 1e-12;
    }
    internal static double ArcProgress(double angle, ArcDirection direction)
    {
        var signed = direction == ArcDirection.CounterClockwise ? angle : -angle;
        // Example: End a quarter turn counterclockwise from Start gives angle π/2; Clockwise maps
        // this to −π/2, then to 3π/2.
        var p = signed % (Math.PI * 2);
        return p < 0 ? p + Math.PI * 2 : p;
    }
    internal static double SignedAngle(double progress, ArcDirection direction) => direction == ArcDirection.CounterClockwise ? progress : -progress;
    private static double Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    private static Vector3 Cross(Vector3 a, Vector3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}
