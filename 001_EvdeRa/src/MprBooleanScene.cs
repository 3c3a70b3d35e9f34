/*
 * Builds a feature's programmed cutting solid and classifies it against the workpiece box.
 * CreateProgrammedVolume turns a drilling into a cylinder and a pocket into a rounded rectangle
 * prism, and marks the volume verified only when it has finite bounds. Evaluate accepts only such
 * a verified single-component volume together with a workpiece size. It tries a cheap bounding-box
 * containment test first and calls the collision detector only when that test fails. Every result
 * carries the through-drilling flag, and failures carry a reason code instead of a relation.
 */
using EvdeRa.Collision;
using System.Collections.Immutable;

namespace EvdeRa;

/// <summary>Closed deterministic boundary facts exposed to the MPR feature rule.</summary>
public sealed record MprBoundaryFacts(
    MprBoundaryRelation Relation,
    bool ThroughMode,
    MprMaterialCoverage Coverage,
    string? ReasonCode);

/// <summary>
/// Classifies a feature's single verified programmed volume against the
/// workpiece box: inside its bounds, partially outside or fully outside.
/// </summary>
internal static class MprBoundaryGeometry
{
    public static MprBoundaryFacts Evaluate(MprFeatureInstance feature, MprSize3? size)
    {
        // Computed before any early return so that even Unavailable results still report through
        // mode.
        var through = feature is MprDrillingFeature drilling && drilling.SidePath.LengthSource == MprDrillingPathLengthSource.ThroughWorkpiece;
        MprBoundaryFacts Unknown(string code) => new(MprBoundaryRelation.Unavailable, through, MprMaterialCoverage.Unavailable, code);
        if (size is not MprSize3 workpieceSize)
            return Unknown("MPR_BOUNDARY_SIZE_UNAVAILABLE");
        // Rejects any volume that is not verified, not complete, or not exactly one component.
        if (feature.ProgrammedVolume is not { State: MprMaterialVolumeState.Verified, Coverage: MprMaterialCoverage.Complete, Components.Count: 1 })
            return Unknown("MPR_BOUNDARY_SHAPE_UNSUPPORTED");
        var solid = feature.ProgrammedVolume.Components[0].Solid;
        if (!SolidBounds.TryGet(solid, out var aabb))
            return Unknown("MPR_BOUNDARY_GEOMETRY_INVALID");
        const double eps = 1e-8;
        // If the solid's box lies within [0,Length]×[0,Width]×[0,Thickness], the solid does too;
        // eps lets a face lying exactly on a boundary, such as Max.Z equal to Thickness, still
        // count as inside.
        if (aabb.Min.X >= -eps && aabb.Min.Y >= -eps && aabb.Min.Z >= -eps &&
            aabb.Max.X <= workpieceSize.Length + eps && aabb.Max.Y <= workpieceSize.Width + eps && aabb.Max.Z <= workpieceSize.Thickness + eps)
            return new(MprBoundaryRelation.Inside, through, MprMaterialCoverage.Complete, null);
        var workpiece = new RoundedRectanglePrism(new(workpieceSize.Length/2,workpieceSize.Width/2,0), new(1,0,0), new(0,1,0), new(0,0,1), workpieceSize.Length, workpieceSize.Width, workpieceSize.Thickness, 0);
        // The box test has already failed here, so contact or overlap means part of the solid lies
        // outside and disjoint means all of it does.
        return CollisionDetector.Evaluate(solid, workpiece).Relation switch
        {
            CollisionRelation.Separated => new(MprBoundaryRelation.FullyOutside, through, MprMaterialCoverage.Complete, null),
            CollisionRelation.Touching or CollisionRelation.Overlapping =>
                new(MprBoundaryRelation.PartiallyOutside, through, MprMaterialCoverage.Complete, null),
            _ => Unknown("MPR_BOUNDARY_RELATION_UNAVAILABLE")
        };
    }

    internal static MprMaterialVolume CreateProgrammedVolume(MprFeatureInstance feature)
    {
        // A drilling needs a positive diameter and path length, and its radius is half the
        // diameter, so 8 gives 4; a pocket needs no special motion, a known corner radius and
        // start, and positive sizes.
        Solid? solid = feature switch
        {
            MprDrillingFeature { Diameter: > 0, SidePath.Length: > 0 } drilling =>
                new Cylinder(drilling.SidePath.Entry, drilling.SidePath.End, drilling.Diameter!.Value / 2),
            MprPocketFeature { SpecialMotion: null, EffectiveCornerRadius: { } corner, SideStartCenter: { } start,
                               Length: > 0, Width: > 0, Depth: > 0 } pocket =>
                new RoundedRectanglePrism(
                    start,
                    pocket.LengthDirection,
                    pocket.WidthDirection,
                    pocket.DepthDirection,
                    pocket.Length!.Value,
                    pocket.Width!.Value,
                    pocket.Depth!.Value,
                    corner),
            _ => null
        };
        if (solid is null)
            return MprMaterialVolume.Unavailable("该加工没有已支持的完整编程体积。");
        if (!SolidBounds.TryGet(solid, out _))
            return MprMaterialVolume.Unavailable("编程体积无法形成有限有效的几何边界。");
        // The solid becomes the single component at index 0, which is the shape Evaluate requires.
        return new MprMaterialVolume(
            MprMaterialVolumeState.Verified,
            MprMaterialCoverage.Complete,
            [new MprSolidComponent(0, null, solid)],
            null,
            null);
    }
}
