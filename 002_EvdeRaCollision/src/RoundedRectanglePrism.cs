/*
 * Immutable data for a rounded rectangular prism: anchor point, three directions, three dimensions
 * and corner radius.
 */
namespace EvdeRa.Collision;

public sealed record RoundedRectanglePrism(Point3 StartCenter, Vector3 LengthDirection, Vector3 WidthDirection, Vector3 DepthDirection, double Length, double Width, double Depth, double CornerRadius) : Solid;
