/*
 * Builds an immutable snapshot of machining geometry for one program and works out each pocket's
 * placement, outlines and removed material. MprGeometryDocument copies the workpiece, contours,
 * features, operations, clamping and diagnostics into read-only arrays, indexes operations and
 * features by id, and splits the features by kind. IsCurrentFor rebuilds a fingerprint from a
 * document's snapshot id, the options, the stored budget and the scope, then compares it with the
 * stored snapshot id. MprPocketFeature does all its work in its constructor: side-space directions
 * and centers first, then outlines and material volume, and finally the presentation geometry with
 * its cutting direction and tool path.
 */
using EvdeRa.Collision;
using System.Collections.Frozen;

namespace EvdeRa;

public sealed class MprGeometryDocument
{
    private readonly IReadOnlyDictionary<MprOperationId, MprOperationProjection> _operationsById;
    private readonly IReadOnlyDictionary<MprFeatureInstanceId, MprFeatureInstance> _featuresById;
    /// <summary>
    /// Feature, path and segment counts used while building; in this class they are only passed
    /// back into the fingerprint by IsCurrentFor, together with the execution scope.
    /// </summary>
    private readonly (int Features, int Paths, int PathSegments) _usedBudget;
    private readonly string? _executionScope;

    internal MprGeometryDocument(MprDocument document, MprWorkpieceGeometry workpiece,
        IReadOnlyList<MprContourGeometry> contours, IReadOnlyList<MprFeatureInstance> features,
        IReadOnlyList<MprDiagnostic> diagnostics, IReadOnlyList<MprOperationProjection> operations,
        MprGeometrySnapshotId snapshotId,
        (int Features, int Paths, int PathSegments) usedBudget = default,
        string? executionScope = null,
        IReadOnlyList<MprClampingConsoleGeometry>? clamping = null)
    {
        Document = document;
        SnapshotId = snapshotId;
        _usedBudget = usedBudget;
        _executionScope = executionScope;
        // Every input list is copied into an array, so later changes to the caller's lists do not
        // reach the snapshot. A null clamping list becomes an empty one.
        Operations = Array.AsReadOnly(operations.ToArray());
        // ToDictionary throws on a repeated operation id, and the feature index below does the
        // same on a repeated feature id. Ids must therefore be unique within one snapshot.
        _operationsById = Operations.ToDictionary(static item => item.Operation.Id);
        Clamping = Array.AsReadOnly((clamping ?? Array.Empty<MprClampingConsoleGeometry>()).ToArray());
        Workpiece = workpiece;
        Contours = Array.AsReadOnly(contours.ToArray());
        Features = Array.AsReadOnly(features.ToArray());
        _featuresById = Features.ToDictionary(static item => item.Id);
        // The per-kind lists filter the caller's features and keep their original order. A feature
        // of any other kind appears only in Features.
        Drillings = Array.AsReadOnly(features.OfType<MprDrillingFeature>().ToArray());
        Sawings = Array.AsReadOnly(features.OfType<MprSawingFeature>().ToArray());
        Pockets = Array.AsReadOnly(features.OfType<MprPocketFeature>().ToArray());
        ContourMillings = Array.AsReadOnly(features.OfType<MprContourMillingFeature>().ToArray());
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }

    public MprDocument Document { get; }

    public MprGeometrySnapshotId SnapshotId { get; }

    /// <summary>
    /// Returns null when no operation has this id, rather than throwing.
    /// </summary>
    public MprOperationProjection? FindOperation(MprOperationId id) => _operationsById.GetValueOrDefault(id);

    public MprFeatureInstance? FindFeature(MprFeatureInstanceId id) => _featuresById.GetValueOrDefault(id);

    public IReadOnlyList<MprOperationProjection> Operations { get; }

    public IReadOnlyList<MprClampingConsoleGeometry> Clamping { get; }

    public MprWorkpieceGeometry Workpiece { get; }

    public IReadOnlyList<MprContourGeometry> Contours { get; }

    public IReadOnlyList<MprFeatureInstance> Features { get; }

    public IReadOnlyList<MprDrillingFeature> Drillings { get; }

    public IReadOnlyList<MprSawingFeature> Sawings { get; }

    public IReadOnlyList<MprPocketFeature> Pockets { get; }

    public IReadOnlyList<MprContourMillingFeature> ContourMillings { get; }

    public IReadOnlyList<MprDiagnostic> Diagnostics { get; }

    /// <summary>
    /// Returns true only when the fingerprint rebuilt from this document's snapshot id, the given
    /// options (Default when null), and the stored budget and scope equals SnapshotId.
    /// </summary>
    public bool IsCurrentFor(MprDocument document, MprGeometryOptions? options = null)
    {
        return SnapshotId == MprGeometryFingerprint.Create(
            document.SnapshotId.ToString(),
            options ?? MprGeometryOptions.Default,
            _usedBudget,
            _executionScope);
    }
}

public sealed class MprGeometryOptions
{
    public static MprGeometryOptions Default { get; } = new();

    public MprToolCatalog? ToolCatalog { get; init; }

    public bool BuildContourMillingMaterial { get; init; }

    public int MaxFeatureInstances { get; init; } = 10_000;

    public int MaxPathSegments { get; init; } = 50_000;

    /// <summary>
    /// Rejects zero or negative limits with ArgumentOutOfRangeException. The defaults of 10 000 and
    /// 50 000 pass.
    /// </summary>
    internal void Validate()
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaxFeatureInstances);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaxPathSegments);
    }
}

public readonly record struct MprPoint2(double X, double Y)
{
    public static MprPoint2 operator +(MprPoint2 point, MprVector2 vector)
    {
        return new(point.X + vector.X, point.Y + vector.Y);
    }
}

public readonly record struct MprVector2(double X, double Y)
{
    /// <summary>
    /// Euclidean length; for example, (3, 4) gives 5.
    /// </summary>
    public double Length => Math.Sqrt((X * X) + (Y * Y));

    public static MprVector2 operator *(MprVector2 value, double factor)
    {
        return new(value.X * factor, value.Y * factor);
    }
}

/// <summary>
/// A rectangular pocket with optionally rounded corners. It is placed by a local center and angle,
/// then mapped into side space through TransformTrace.
/// </summary>
public sealed class MprPocketFeature : MprFeatureInstance
{
    private readonly MprPocketOperation _operation;
    private readonly MprPocketProgrammingGeometry _programmingGeometry;
    private readonly MprPocketPresentationGeometry _presentationGeometry;

    internal MprPocketFeature(MprPocketOperation operation, MprPoint2 localCenter,
        MprPocketEffectiveStartZ? effectiveStartZ, double? length, double? width, double? cornerRadius,
        double? effectiveCornerRadius, MprTool? tool, bool hasCatalog,
        string? specialMotion, double angle, double? depth,
        MprTransformTrace transformTrace, MprSize3? workpieceSize, MprGeometryExecution execution)
        : base(operation, 0, 1)
    {
        _operation = operation;
        LocalCenter = localCenter; EffectiveStartZ = effectiveStartZ; Length = length; Width = width;
        CornerRadius = cornerRadius; Angle = angle; Depth = depth; TransformTrace = transformTrace;
        // The angle is reduced modulo 360 before conversion to radians, and C# keeps the sign, so
        // -90 stays -90. For example, 450 becomes 90, which gives local length direction (0, 1, 0)
        // and width direction (-1, 0, 0).
        var radians = angle % 360D * (Math.PI / 180D);
        var localLength = new Vector3(Math.Cos(radians), Math.Sin(radians), 0);
        var localWidth = new Vector3(-Math.Sin(radians), Math.Cos(radians), 0);
        LengthDirection = transformTrace.LocalToSide.TransformVector(localLength).Normalize();
        WidthDirection = transformTrace.LocalToSide.TransformVector(localWidth).Normalize();
        // Depth runs along local -Z, so the pocket goes down from its start Z. All three
        // directions are normalized after the transform, so scaling in LocalToSide does not change
        // their length.
        DepthDirection = transformTrace.LocalToSide.TransformVector(new(0, 0, -1)).Normalize();
        // When no start Z is known, this point is still built at local Z 0 and used for the start
        // outline and the presentation, but SideStartCenter stays null.
        var sideStart = transformTrace.LocalToSide.TransformPoint(
            new Point3(localCenter.X, localCenter.Y, LocalStartZ ?? 0));
        SideStartCenter = LocalStartZ.HasValue ? sideStart : null;
        SideEndCenter = LocalEndZ is { } localEndZ
            ? transformTrace.LocalToSide.TransformPoint(new Point3(localCenter.X, localCenter.Y, localEndZ)) : null;
        EffectiveCornerRadius = effectiveCornerRadius;
        SpecialMotion = specialMotion;
        // Both outlines need a positive length and width and are empty otherwise. A missing
        // effective corner radius becomes 0, which draws square corners.
        var startOutline = Length is > 0 && Width is > 0
            ? CreateRoundedRectangleOutline(sideStart, LengthDirection, WidthDirection,
                Length.Value, Width.Value, EffectiveCornerRadius.GetValueOrDefault())
            : Array.Empty<Point3>();
        var endOutline = SideEndCenter is { } endCenter && Length is > 0 && Width is > 0
            ? CreateRoundedRectangleOutline(endCenter, LengthDirection, WidthDirection,
                Length.Value, Width.Value, EffectiveCornerRadius.GetValueOrDefault())
            : Array.Empty<Point3>();
        _programmingGeometry = new(localCenter, effectiveStartZ, length, width, cornerRadius, angle, depth);
        // The material is computed only after every direction and center property is set, because
        // CreatePocketMaterial reads them.
        MaterialVolume = CreatePocketMaterial(workpieceSize, tool, hasCatalog);
        _presentationGeometry = new(
            sideStart,
            SideEndCenter,
            LengthDirection,
            WidthDirection,
            LocalStartZ != null,
            length,
            width,
            cornerRadius,
            EffectiveCornerRadius,
            Array.AsReadOnly(startOutline.ToArray()),
            Array.AsReadOnly(endOutline.ToArray()))
        {
            // Direction and Create receive this feature while it is still being constructed, so at
            // that point only the properties assigned above hold their values.
            DepthDirection = DepthDirection,
            CuttingDirection = MprPocketPreview.Direction(this),
            ToolPath = MprPocketPreview.Create(this, tool, execution)
        };
    }

    public override MprPocketOperation Operation => _operation;

    internal string? SpecialMotion { get; }

    public MprPoint2 LocalCenter { get; }

    public MprPocketEffectiveStartZ? EffectiveStartZ { get; }

    public double? LocalStartZ => EffectiveStartZ?.Value;

    /// <summary>
    /// The end Z is the start minus the depth; for example, start 19 and depth 8 give 11. It is
    /// null if either value is missing.
    /// </summary>
    public double? LocalEndZ => LocalStartZ is { } start && Depth is { } pocketDepth
        ? start - pocketDepth
        : null;

    public Point3? SideStartCenter { get; }

    public Point3? SideEndCenter { get; }

    public Vector3 LengthDirection { get; }

    public Vector3 WidthDirection { get; }

    public Vector3 DepthDirection { get; }

    public double? Length { get; }

    public double? Width { get; }

    public double? CornerRadius { get; }

    public double? EffectiveCornerRadius { get; }

    public double Angle { get; }

    public double? Depth { get; }

    public override MprPocketProgrammingGeometry ProgrammingGeometry => _programmingGeometry;

    public override MprMaterialVolume MaterialVolume { get; internal set; }

    public override MprPocketPresentationGeometry PresentationGeometry => _presentationGeometry;

    public MprTransformTrace TransformTrace { get; }

    /// <summary>
    /// Returns an unavailable volume for the first check that fails, in this order: special motion,
    /// unknown corner radius, unsuitable tool, lateral step out of range or zero, then missing
    /// start, size or depth. When every check passes, it returns one solid component with complete
    /// coverage.
    /// </summary>
    private MprMaterialVolume CreatePocketMaterial(MprSize3? workpieceSize, MprTool? tool, bool hasCatalog)
    {
        if (SpecialMotion is not null) return MprMaterialVolume.Unavailable(SpecialMotion);
        if (EffectiveCornerRadius is not { } radius) return MprMaterialVolume.Unavailable("袋铣圆角或刀具适配性无法确定。");
        // This check applies only when a catalog exists: the tool must be present and its
        // effective length must be at least the depth. With a null Depth the lifted comparison is
        // false, so any tool that has a length passes.
        if (hasCatalog && (tool?.EffectiveLength is not { } toolLength || toolLength < Depth))
            return MprMaterialVolume.Unavailable("刀具目录未提供适配的圆柱刀具或其有效刃长不足。");
        // The lateral step must be a double from 0 to 100. A missing value or a value of another
        // type also fails here.
        if (Operation.Source.Get(MprPocketDefinitions.Lateral).EffectiveValue is not double lateral
            || lateral is < 0 or > 100) return MprMaterialVolume.Unavailable("横向进刀 XY 需要 0 至 100 的有效比例。");
        if (lateral == 0) return MprMaterialVolume.Unavailable("XY=0 仅加工外轮廓，不能以整个袋腔作为去除材料。");
        if (SideStartCenter is not { } start
            || Length is not > 0 || Width is not > 0 || Depth is not > 0)
            return MprMaterialVolume.Unavailable("袋铣缺少已解析的起始 Z、长宽或深度，不能建立材料体积。");
        var actualStart = start;
        var depth = Depth!.Value;
        // A step above 50 is marked approximate; a step above 0 and up to 50 starts as verified.
        var state = lateral > 50 ? MprMaterialVolumeState.Approximate : MprMaterialVolumeState.Verified;
        // Depth is clipped to the board only when the depth direction lies along ±Z within 1e-8.
        // Otherwise, including when the workpiece size is unknown, the full depth is kept and the
        // state becomes approximate.
        if (workpieceSize is { } workpiece && Math.Abs(DepthDirection.X) <= 1e-8
            && Math.Abs(DepthDirection.Y) <= 1e-8 && Math.Abs(Math.Abs(DepthDirection.Z) - 1) <= 1e-8)
        {
            if (!TryClipVerticalDepth(start, DepthDirection, depth, workpiece.Thickness, out actualStart, out depth))
                return MprMaterialVolume.Unavailable("袋铣深度轴与板厚没有正长度材料交段。");
        }
        else state = MprMaterialVolumeState.Approximate;
        // A square pocket whose radius is half its side becomes a cylinder. For example, 20 by 20
        // with radius 10 gives a cylinder of radius 10 from the clipped start along the depth. Any
        // other shape becomes a rounded-rectangle prism.
        Solid solidMaterial = Math.Abs(Length.Value - Width.Value) <= 1e-8 && Math.Abs(radius - Length.Value / 2) <= 1e-8
            ? new Cylinder(actualStart, actualStart + (DepthDirection * depth), radius)
            : new RoundedRectanglePrism(actualStart, LengthDirection, WidthDirection, DepthDirection,
                Length.Value, Width.Value, depth, radius);
        return new MprMaterialVolume(state, MprMaterialCoverage.Complete,
            [new MprSolidComponent(0, null, solidMaterial)]);
    }

    /// <summary>
    /// Intersects the depth segment with the board slab from Z 0 to the thickness, measured as
    /// distances along the direction. For example, start Z 19, direction Z -1, depth 8 and
    /// thickness 18 give plane distances 19 and 1, entry 1 and exit 8, so the new start is at Z 18
    /// with depth 7. The direction's Z must be nonzero.
    /// </summary>
    private static bool TryClipVerticalDepth(Point3 start, Vector3 direction, double depth,
        double thickness, out Point3 clippedStart, out double clippedDepth)
    {
        var zero = (0 - start.Z) / direction.Z; var planeEnd = (thickness - start.Z) / direction.Z;
        // Entry is clamped to 0 and exit to the depth, so the clipped segment never extends beyond
        // the programmed one. A segment that lies outside the slab gives depth 0 and returns
        // false.
        var entry = Math.Max(0, Math.Min(zero, planeEnd));
        var exit = Math.Min(depth, Math.Max(zero, planeEnd));
        clippedStart = start + (direction * entry); clippedDepth = Math.Max(0, exit - entry);
        return clippedDepth > 1e-8;
    }

    /// <summary>
    /// The points run around the outline starting at the +length, +width corner. Square corners
    /// give four points; rounded corners give up to 36.
    /// </summary>
    private static IReadOnlyList<Point3> CreateRoundedRectangleOutline(
        Point3 center,
        Vector3 lengthDirection,
        Vector3 widthDirection,
        double length,
        double width,
        double radius)
    {
        var lengthHalf = length / 2;
        var widthHalf = width / 2;
        if (radius <= 1e-9)
        {
            var lengthVector = lengthDirection * lengthHalf;
            var widthVector = widthDirection * widthHalf;
            return new List<Point3>
            {
                center + lengthVector + widthVector,
                center + (lengthVector - widthVector),
                center + ((lengthVector * -1) - widthVector),
                center + (widthVector - lengthVector)
            };
        }

        // A capacity of 36 fits four arcs of nine points each.
        var points = new List<Point3>(36);
        void AddArc(double lengthOffset, double widthOffset, double startDegrees, double endDegrees)
        {
            const int Segments = 8;
            for (var index = 0; index <= Segments; index++)
            {
                var ratio = (double)index / Segments;
                var radians = (startDegrees + ((endDegrees - startDegrees) * ratio)) * Math.PI / 180;
                var point = center
                    + (lengthDirection * (lengthOffset + Math.Cos(radians) * radius))
                    + (widthDirection * (widthOffset + Math.Sin(radians) * radius));
                // Skips a point that matches the previous one. This happens when the radius equals
                // half the width, which leaves no straight edge between the first two arcs.
                if (points.Count == 0 || (point - points[^1]).Length > 1e-9)
                {
                    points.Add(point);
                }
            }
        }

        AddArc(lengthHalf - radius, widthHalf - radius, 90, 0);
        AddArc(lengthHalf - radius, -widthHalf + radius, 0, -90);
        AddArc(-lengthHalf + radius, -widthHalf + radius, -90, -180);
        AddArc(-lengthHalf + radius, widthHalf - radius, 180, 90);
        // When the radius equals half the length, the last arc ends where the first began. That
        // closing duplicate is dropped, so the start point is not repeated.
        if (points.Count > 1 && (points[^1] - points[0]).Length <= 1e-9)
        {
            points.RemoveAt(points.Count - 1);
        }

        return points;
    }
}

public readonly record struct MprSize3(double Length, double Width, double Thickness);
