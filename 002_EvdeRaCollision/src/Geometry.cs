/*
 * The geometric values that every part shares: points and vectors in solver space, and the solids
 * that collision detection accepts.
 */
namespace EvdeRa.Collision;

public readonly record struct Point3(double X, double Y, double Z)
{
    public static Vector3 operator -(Point3 left, Point3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Point3 operator +(Point3 point, Vector3 offset) => new(point.X + offset.X, point.Y + offset.Y, point.Z + offset.Z);
    public static Point3 operator -(Point3 point, Vector3 offset) => new(point.X - offset.X, point.Y - offset.Y, point.Z - offset.Z);
}

public readonly record struct Vector3(double X, double Y, double Z)
{
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>Returns the unit vector of the same direction; a zero vector gives NaN components.</summary>
    public Vector3 Normalize() => this / Length;

    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator -(Vector3 vector) => new(-vector.X, -vector.Y, -vector.Z);
    public static Vector3 operator *(Vector3 vector, double factor) => new(vector.X * factor, vector.Y * factor, vector.Z * factor);
    public static Vector3 operator *(double factor, Vector3 vector) => vector * factor;
    public static Vector3 operator /(Vector3 vector, double divisor) => new(vector.X / divisor, vector.Y / divisor, vector.Z / divisor);
}

/// <summary>The base of every shape that collision detection accepts.</summary>
public abstract record Solid;

/// <summary>A solid cylinder around the segment from Start to End.</summary>
public sealed record Cylinder(Point3 Start, Point3 End, double Radius) : Solid;
