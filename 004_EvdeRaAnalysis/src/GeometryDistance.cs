/*
 * Distances between simple geometric primitives used when classifying analysis results.
 */
using EvdeRa.Collision;

namespace EvdeRa.Analysis;

internal static class GeometryDistance
{
    /// <summary>
    /// Distance from point to the infinite line through origin along direction; a zero direction
    /// leaves the distance to origin.
    /// </summary>
    public static double PointToLine(Point3 point, Point3 origin, Vector3 direction)
    {
        var offset = point - origin;
        var length = direction.Length;
        if (length == 0) return offset.Length;
        var cross = new Vector3(
            offset.Y * direction.Z - offset.Z * direction.Y,
            offset.Z * direction.X - offset.X * direction.Z,
            offset.X * direction.Y - offset.Y * direction.X);
        return cross.Length / length;
    }
}
