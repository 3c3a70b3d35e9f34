/*
 * Holds a pocket's display geometry: its centres, axis directions and sizes, nominal and effective
 * corner radii, start and end outlines, and internally set depth and cutting direction.
 */
using System.Collections.Generic;
using EvdeRa.Collision;
namespace EvdeRa;
public sealed record MprPocketPresentationGeometry(Point3 StartCenter, Point3? EndCenter, Vector3 LengthDirection, Vector3 WidthDirection, bool HasResolvedStartZ, double? Length, double? Width, double? CornerRadius, double? EffectiveCornerRadius, IReadOnlyList<Point3> StartOutline, IReadOnlyList<Point3> EndOutline) : MprPresentationGeometry
{
    public Vector3 DepthDirection { get; internal init; }
    public MprCurve3? CuttingDirection { get; internal init; }
}
