/*
 * Maps part-local points and directions into user coordinates through an origin and three axis
 * vectors, and checks machined geometry against the board. MprMaterialBoundary throws on
 * non-finite feature endpoints and downgrades a feature's material volume when it is unknown or
 * crosses the board box. MprPocketPreview validates pocket parameters and builds nested
 * rectangular loops per depth pass, spending the shared preview segment budget one segment at a
 * time. When it can't draw, it returns an empty path that carries the reason and the chosen
 * radius.
 */
using EvdeRa.Collision;

namespace EvdeRa;

/// <summary>
/// 表示 MPR 零件坐标系到用户 XYZ 坐标系的唯一有效变换。
/// </summary>
public readonly record struct MprTransform3(Point3 Origin, Vector3 XAxis, Vector3 YAxis, Vector3 ZAxis) {
    /// <summary>
    /// Its axes are the world unit axes at the origin, so both transforms return their input
    /// unchanged.
    /// </summary>
    public static MprTransform3 Identity { get; } = new(
        new Point3(0, 0, 0),
        new Vector3(1, 0, 0),
        new Vector3(0, 1, 0),
        new Vector3(0, 0, 1));

    /// <summary>
    /// The axes act as matrix columns: result = Origin + X·XAxis + Y·YAxis + Z·ZAxis. For example,
    /// with Origin (10,0,0) and XAxis (0,1,0), local (2,0,0) maps to (10,2,0).
    /// </summary>
    public Point3 TransformPoint(Point3 local) =>
        new(Origin.X + (local.X * XAxis.X) + (local.Y * YAxis.X) + (local.Z * ZAxis.X),
            Origin.Y + (local.X * XAxis.Y) + (local.Y * YAxis.Y) + (local.Z * ZAxis.Y),
            Origin.Z + (local.X * XAxis.Z) + (local.Y * YAxis.Z) + (local.Z * ZAxis.Z));

    /// <summary>
    /// Same column product as TransformPoint but without Origin, so offsets and directions keep
    /// their length under a pure rotation.
    /// </summary>
    public Vector3 TransformVector(Vector3 local) =>
        new((local.X * XAxis.X) + (local.Y * YAxis.X) + (local.Z * ZAxis.X),
            (local.X * XAxis.Y) + (local.Y * YAxis.Y) + (local.Z * ZAxis.Y),
            (local.X * XAxis.Z) + (local.Y * YAxis.Z) + (local.Z * ZAxis.Z));

    /// <summary>
    /// Subtracts Origin and takes the dot product with each axis. This inverts TransformPoint only
    /// when the axes are perpendicular unit vectors, which FromWoodWop's rotations and sign flip
    /// preserve.
    /// </summary>
    internal Point3 ToLocal(Point3 side) {
        var vector = side - Origin;
        return new Point3((vector.X * XAxis.X) + (vector.Y * XAxis.Y) + (vector.Z * XAxis.Z),
            (vector.X * YAxis.X) + (vector.Y * YAxis.Y) + (vector.Z * YAxis.Z),
            (vector.X * ZAxis.X) + (vector.Y * ZAxis.Y) + (vector.Z * ZAxis.Z));
    }

    /// <summary>
    /// The order matters because each rotation turns the current axes. First X and Y turn about Z
    /// by rotation1, then Y and Z turn about the new X by tilt, then X and Y turn about the new Z
    /// by rotation2. Mirroring negates X afterwards, giving a left-handed frame.
    /// </summary>
    internal static MprTransform3 FromWoodWop(Point3 origin, double rotation1, double tilt, double rotation2, bool mirrored) {
        var x = new Vector3(1, 0, 0);
        var y = new Vector3(0, 1, 0);
        var z = new Vector3(0, 0, 1);
        RotateAroundZ(ref x, ref y, rotation1);
        RotateAroundX(ref y, ref z, tilt);
        RotateAroundZ(ref x, ref y, rotation2);
        if (mirrored) x *= -1;
        return new MprTransform3(origin, x, y, z);
    }

    /// <summary>
    /// Both old axes are copied first because x is overwritten before y is computed. At 90°, x
    /// becomes the old y and y becomes the negated old x; a negative angle turns the other way.
    /// </summary>
    private static void RotateAroundZ(ref Vector3 x, ref Vector3 y, double degrees) {
        var radians = (degrees % 360) * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var oldX = x;
        var oldY = y;
        x = (oldX * cos) + (oldY * sin);
        y = (oldX * -sin) + (oldY * cos);
    }

    /// <summary>
    /// Same pattern for Y and Z about the current X: at 90°, y becomes the old z and z becomes the
    /// negated old y.
    /// </summary>
    private static void RotateAroundX(ref Vector3 y, ref Vector3 z, double degrees) {
        var radians = (degrees % 360) * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var oldY = y;
        var oldZ = z;
        y = (oldY * cos) + (oldZ * sin);
        z = (oldY * -sin) + (oldZ * cos);
    }
}

internal static class MprMaterialBoundary {
    public static void ValidateFeature(MprFeatureInstance feature) {
        // Picks the endpoints that describe each geometry kind; any other kind yields no points
        // and passes.
        var points = feature.PresentationGeometry switch {
            MprDrillingPresentationGeometry drilling => new[] { drilling.Axis.Entry, drilling.Axis.End },
            MprSawingPresentationGeometry saw => new[] { saw.StartOnReferencePlane, saw.EndOnReferencePlane },
            MprPocketPresentationGeometry pocket => pocket.StartOutline.Concat(pocket.EndOutline),
            MprContourMillingPresentationGeometry contour => contour.ProgrammedPathSegments.Concat(contour.ToolCenterPathSegments)
                .SelectMany(segment => new[] { segment.SideStart, segment.SideEnd }),
            _ => Array.Empty<Point3>()
        };
        if (points.Any(point => !IsFinite(point))) throw new ArithmeticException("几何端点必须是有限坐标。");
    }

    public static bool IsFinite(Point3 point) => double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);

    /// <summary>
    /// A null size overrides any existing state with Unavailable. Otherwise only the first
    /// component outside the board changes the state.
    /// </summary>
    public static void Constrain(MprFeatureInstance feature, MprSize3? size) {
        var volume = feature.MaterialVolume;
        if (size is null) {
            feature.MaterialVolume = MprMaterialVolume.Unavailable("缺少有效板件尺寸，不能确定材料区域。");
            return;
        }
        // An already unavailable volume keeps its own reason.
        if (volume.State == MprMaterialVolumeState.Unavailable) return;
        // Absorbs rounding, so a bound such as -1e-12 still counts as on the board face.
        var tolerance = 1e-08;
        foreach (var component in volume.Components) {
            // One solid without finite bounds makes the whole volume unavailable.
            if (!SolidBounds.TryGet(component.Solid, out var bounds)) {
                feature.MaterialVolume = MprMaterialVolume.Unavailable("实体不能形成有限有效的几何边界。");
                return;
            }
            if (bounds.Min.X >= -tolerance && bounds.Min.Y >= -tolerance && bounds.Min.Z >= -tolerance && bounds.Max.X <= size.Value.Length + tolerance
                && bounds.Max.Y <= size.Value.Width + tolerance && bounds.Max.Z <= size.Value.Thickness + tolerance) continue;
            // Keeps the coverage and components unchanged and only marks the result approximate,
            // because no clipping is done. If every component fits, the volume is left untouched.
            feature.MaterialVolume = new MprMaterialVolume(MprMaterialVolumeState.Approximate, volume.Coverage, volume.Components, "实体跨越板件边界，尚未执行实体与板件的精确裁剪。", "MPR_MATERIAL_BOUNDARY_APPROXIMATE");
            return;
        }
    }
}

internal static class MprPocketPreview {
    const double Tolerance = 1e-7;

    public static MprToolPath Create(MprPocketFeature pocket, MprTool? tool, MprGeometryExecution execution) {
        // Default radius is min(4, min(L, W)/4): a 40×20 pocket gives 4, an 8×12 pocket gives 2.
        // It is null when either side isn't positive.
        var radius = pocket.Length is > 0 and var length && pocket.Width is > 0 and var width
            ? Math.Min(4, Math.Min(length, width) / 4) as double? : null;
        // A tool radius always wins; otherwise a positive effective corner radius caps the
        // default, so 4 with a corner of 2.5 becomes 2.5.
        if (tool is not null) radius = tool.Radius;
        else if (radius is not null && pocket.EffectiveCornerRadius is > 0 and var configuredRadius) radius = Math.Min(radius.Value, configuredRadius);
        if (pocket.SpecialMotion is not null) return Special(pocket.SpecialMotion, radius);
        // A tool, or a programmed nonzero corner radius, needs an effective corner radius to match
        // against.
        if (pocket.EffectiveCornerRadius is null
            && (tool is not null || (pocket.Operation.CornerRadius.IsPresent && pocket.CornerRadius != 0))) return Special("圆角半径无法确定或与实际刀具不匹配。", radius);
        if (pocket.SideStartCenter is not { } start || pocket.Depth is not > 0 || radius is not > Tolerance) return Special("袋铣示意需要已确定的起始高度、正长宽和正深度。", radius);
        if (pocket.Operation.Source.Get(MprPocketDefinitions.Direction).EffectiveValue is not int direction || direction is < 0 or > 1)
            return Special("袋铣铣削方向 DS 无法确定或尚不支持。", radius);
        if (pocket.Operation.Source.Get(MprPocketDefinitions.Lateral).EffectiveValue is not double overlap || overlap is < 0 or > 100)
            return Special("袋铣横向进刀 XY 需要 0 至 100 的有效比例。", radius);
        // An absent ZT falls back to 0, which means one pass at full depth.
        if (!Number(pocket, "ZT", 0, out var depthStep) || depthStep < 0) return Special("袋铣分层深度 ZT 需要有效的非负数。", radius);

        var segments = new List<MprToolPathSegment>();
        // Points out of the pocket; it is stored on every segment and drives the rapid and retract
        // moves.
        var axis = pocket.DepthDirection * -1;
        EvdeRa.Collision.Point3? cursor = null;
        // Returns -1 only when the budget refuses the connecting line; with no cursor yet, nothing
        // is added.
        double Clip(EvdeRa.Collision.Point3 point, MprToolMotionKind motion) => cursor is { } previous && !Add(Line(previous, point), motion) ? -1 : 0;
        // Zero-length lines count as success without spending budget; every other curve reserves
        // one segment and moves the cursor to its end.
        bool Add(MprCurve3 curve, MprToolMotionKind motion = MprToolMotionKind.Cutting) {
            if (curve.Kind == MprContourSegmentKind.Line && (curve.End - curve.Start).Length <= Tolerance) return true;
            if (!execution.ReservePreviewSegments(1)) return false;
            segments.Add(new(curve, axis, null, motion));
            cursor = curve.End;
            return true;
        }

        var depth = pocket.Depth.Value;
        var step = depthStep > 0 ? depthStep : depth;
        // Depth 10 with step 4 gives 3 passes, cut at 4, 8 and 10 because the depth is clamped
        // below.
        var passes = Math.Ceiling(depth / step);
        var halfSpan = Math.Min(pocket.Length!.Value, pocket.Width!.Value) / 2;
        var overlapStep = 2 * radius.Value * overlap / 100;
        // L=40, W=20, radius 4, overlap 50: halfSpan 10, step 4, rings ceil(6/4)+1 = 3, at offsets
        // 10, 6 and 4.
        var rings = overlap == 0 ? 1 : Math.Ceiling((halfSpan - radius.Value) / overlapStep) + 1;
        // Compares passes times rings, not the full segment count, so Add can still run out and
        // return through Too.
        if (!double.IsFinite(passes * rings) || passes * rings > execution.RemainingPreviewSegments)
            return Special("袋铣示意的层数或内缩圈数超过路径预算。", radius);
        for (var pass = 1; pass <= passes; pass++) {
            execution.CancellationToken.ThrowIfCancellationRequested();
            var current = start + pocket.DepthDirection * Math.Min(depth, pass * step);
            for (var ring = 0; ring < rings; ring++) {
                // An offset of halfSpan collapses the shorter side, so ring 0 is the centre line;
                // later rings move outward until the tool centre sits one radius from the wall.
                var offset = overlap == 0 ? radius.Value : Math.Max(radius.Value, halfSpan - ring * overlapStep);
                var loop = Loop(pocket, current, offset, direction == 0);
                // A square pocket's first ring is empty, so its entry point falls back to the
                // centre.
                var scribe = loop.Count == 0 ? current : loop[0].Start;
                // The first ring of each pass links to a point 3 above the pass depth, then
                // plunges to the loop start. The second Add sees the cursor already moved to that
                // point.
                if (ring == 0) {
                    var rapid = scribe + axis * (Math.Min(depth, pass * step) + 3);
                    cursor ??= rapid;
                    if (!Add(Line(cursor.Value, rapid), MprToolMotionKind.Link) || !Add(Line(cursor.Value, scribe))) return Too(radius);
                } else {
                    // Later rings connect straight from the previous loop's end to this loop's
                    // start.
                    if (Clip(scribe, MprToolMotionKind.Cutting) < 0) return Too(radius);
                }
                foreach (var curve in loop) if (!Add(curve)) return Too(radius);
            }
            // Retracts from wherever the pass ended; ring 0 guarantees the cursor is set.
            if (!Add(Line(cursor!.Value, cursor.Value + axis * (Math.Min(depth, pass * step) + 3)), MprToolMotionKind.Link)) return Too(radius);
        }
        return new(segments, MprToolPositionBasis.PocketIllustration, null, radius);
    }

    /// <summary>
    /// Builds the loop on the pocket outline itself (offset 0) and prefers the first arc, since it
    /// shows the turning sense. It returns null when the pocket has special motion or its sides,
    /// start centre or direction aren't determined.
    /// </summary>
    public static MprCurve3? Direction(MprPocketFeature pocket) {
        if (pocket.Length is not > 0 || pocket.Width is not > 0 || pocket.SideStartCenter is not { } center || pocket.SpecialMotion is not null
            || pocket.Operation.Source.Get(MprPocketDefinitions.Direction).EffectiveValue is not int direction || direction is < 0 or > 1) return null;
        var curves = Loop(pocket, center, 0, direction == 0);
        return curves.FirstOrDefault(curve => curve.Kind == MprContourSegmentKind.Arc) ?? curves.FirstOrDefault();
    }

    /// <summary>
    /// An absent field yields the fallback and true; an int is widened, and any other value type
    /// becomes NaN and returns false.
    /// </summary>
    private static bool Number(MprPocketFeature pocket, string key, double fallback, out double value) {
        var field = pocket.Operation.Source.FindField(key);
        if (field is null || !field.IsPresent) {
            value = fallback;
            return true;
        }
        value = field.EffectiveValue switch { double d => d, int i => i, _ => double.NaN };
        return double.IsFinite(value);
    }
    private static MprToolPath Special(string reason, double? radius) => new([], MprToolPositionBasis.PocketIllustration, reason, radius);
    private static MprToolPath Too(double? radius) => Special("袋铣示意超过本次几何投影的路径段预算。", radius);

    /// <summary>
    /// Shrinks the half-extents by the offset and clamps them at zero. The corner radius loses the
    /// offset too, so a corner of 6 at offset 4 becomes 2, and 0 gives sharp corners with no arcs.
    /// Segments run from the -Width edge through each corner in turn.
    /// </summary>
    private static IReadOnlyList<MprCurve3> Loop(MprPocketFeature pocket, EvdeRa.Collision.Point3 center, double offset, bool clockwise) {
        var length = Math.Max(0, pocket.Length!.Value / 2 - offset);
        var width = Math.Max(0, pocket.Width!.Value / 2 - offset);
        var radius = Math.Clamp(pocket.EffectiveCornerRadius.GetValueOrDefault() - offset, 0, Math.Min(length, width));
        var curves = new List<MprCurve3>();
        EvdeRa.Collision.Point3 P(double a, double z) => center + pocket.LengthDirection * a + pocket.WidthDirection * z;
        void Edge(EvdeRa.Collision.Point3 a, EvdeRa.Collision.Point3 b) { if ((b - a).Length > Tolerance) curves.Add(Line(a, b)); }
        void Arc(double a, double z, double angle) {
            if (radius <= Tolerance) return;
            var tangent = pocket.LengthDirection * Math.Cos(angle) + pocket.WidthDirection * Math.Sin(angle);
            var normal = pocket.LengthDirection * -Math.Sin(angle) + pocket.WidthDirection * Math.Cos(angle);
            var arcCenter = P(a, z);
            // Each arc is a quarter turn from centre + tangent·r to centre + normal·r; at -π/2 it
            // starts on the -Width side and ends on the +Length side.
            curves.Add(new(MprContourSegmentKind.Arc, arcCenter + tangent * radius, arcCenter + normal * radius, arcCenter, tangent, normal, radius, Math.PI / 2));
        }
        Edge(P(-length + radius, -width), P(length - radius, -width));
        Arc(length - radius, -width + radius, -Math.PI / 2);
        Edge(P(length, -width + radius), P(length, width - radius));
        Arc(length - radius, width - radius, 0);
        Edge(P(length - radius, width), P(-length + radius, width));
        Arc(-length + radius, width - radius, Math.PI / 2);
        Edge(P(-length, width - radius), P(-length, -width + radius));
        Arc(-length + radius, -width + radius, Math.PI);
        // Reversing swaps every start and end. For arcs, the old end direction becomes AxisU,
        // AxisV is the negated old AxisU, and the sweep turns negative.
        return clockwise ? curves.AsEnumerable().Reverse().Select(curve => curve.Kind == MprContourSegmentKind.Line ? Line(curve.End, curve.Start)
            : curve with { Start = curve.End, End = curve.Start, AxisU = curve.AxisV, AxisV = -1 * curve.AxisU!.Value, SweepRadians = -Math.PI / 2 }).ToArray() : curves;
    }
    /// <summary>
    /// Only the kind and endpoints are set; the arc fields stay null.
    /// </summary>
    private static MprCurve3 Line(EvdeRa.Collision.Point3 start, EvdeRa.Collision.Point3 end) => new(MprContourSegmentKind.Line, start, end, null, null, null, null, null);
}

/// <summary>
/// Ties a solid to its component index and an optional source part index; Constrain reads only the
/// solid.
/// </summary>
public sealed record MprSolidComponent(int ComponentIndex, int? SourcePartIndex, Collision.Solid Solid);
