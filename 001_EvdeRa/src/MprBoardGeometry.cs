/*
 * Builds one board-level snapshot from a board program by projecting the front and back sides
 * separately, collecting their diagnostics, and working out one shared workpiece size. When
 * aggregation is allowed, front features and contours are wrapped with the identity transform and
 * back ones with a flip transform, all into shared lists in front-then-back order. The snapshot id
 * is a fingerprint of the program snapshot and options, and `IsCurrentFor` recomputes it the same
 * way. The pocket and contour-milling wrapper types push their side-space points, directions,
 * paths and material solids through the feature's side-to-world transform.
 */
using EvdeRa.Collision;

namespace EvdeRa;

/// <summary>
/// Board-level generated view. It aggregates Front/Back Geometry and transforms every material
/// result into one explicit world coordinate system using the digital workpiece-flip convention.
/// It is a snapshot aggregate, not a new document model or a replacement for either side geometry.
/// </summary>
public sealed class MprBoardGeometry
{
    /// <summary>
    /// Lookup index over `Features`, keyed by feature instance id; `ToDictionary` throws
    /// `ArgumentException` if two features share an id, so ids must be unique across both sides.
    /// </summary>
    private readonly IReadOnlyDictionary<MprFeatureInstanceId, MprBoardFeatureInstance> _featuresById;

    /// <summary>
    /// Every list argument is copied with `ToArray` before wrapping, so later changes to the
    /// caller's lists do not reach the snapshot.
    /// </summary>
    private MprBoardGeometry(
        MprBoardProgram program,
        MprSize3? size,
        bool hasUnifiedCoordinates,
        MprGeometryDocument? frontGeometry,
        MprGeometryDocument? backGeometry,
        IReadOnlyList<MprBoardFeatureInstance> features,
        IReadOnlyList<MprBoardContourGeometry> contours,
        IReadOnlyList<MprDiagnostic> diagnostics,
        MprGeometrySnapshotId snapshotId)
    {
        Program = program;
        SnapshotId = snapshotId;
        Size = size;
        HasUnifiedCoordinates = hasUnifiedCoordinates;
        FrontGeometry = frontGeometry;
        BackGeometry = backGeometry;
        Features = Array.AsReadOnly(features.ToArray());
        // Built from the copied `Features` rather than the argument, so lookups and enumeration
        // see exactly the same instances.
        _featuresById = Features.ToDictionary(item => item.Id);
        Contours = Array.AsReadOnly(contours.ToArray());
        // Keep the semantic grouped view available without weakening the concrete
        // operation type at call sites.
        Drillings = Array.AsReadOnly(Features.OfType<MprBoardDrillingFeature>().ToArray());
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }

    public MprBoardProgram Program { get; }
    public MprGeometrySnapshotId SnapshotId { get; }
    public MprSize3? Size { get; }
    public bool HasUnifiedCoordinates { get; }
    public MprGeometryDocument? FrontGeometry { get; }
    public MprGeometryDocument? BackGeometry { get; }
    public IReadOnlyList<MprBoardFeatureInstance> Features { get; }
    /// <summary>
    /// Returns null for an id that is not in this snapshot, including every feature dropped as
    /// unsupported.
    /// </summary>
    public MprBoardFeatureInstance? FindFeature(MprFeatureInstanceId id) => _featuresById.GetValueOrDefault(id);
    public IReadOnlyList<MprBoardContourGeometry> Contours { get; }
    public IReadOnlyList<MprBoardDrillingFeature> Drillings { get; }
    public IReadOnlyList<MprDiagnostic> Diagnostics { get; }

    /// <summary>
    /// Indicates whether this exact generated board view still matches the immutable input and
    /// projection options. This avoids callers retaining an equivalent MPR object graph just to
    /// prove that a presentation snapshot is current.
    /// </summary>
    public bool IsCurrentFor(MprBoardProgram program, MprGeometryOptions? options = null)
    {
        // Null options must fall back to the same default that `Project` uses; otherwise a
        // snapshot built with null options would never compare as current.
        options ??= MprGeometryOptions.Default;
        // Must use exactly the same fingerprint arguments as the last argument of `Project`'s
        // constructor call; changing one side alone makes every snapshot look stale or always
        // current.
        return SnapshotId == MprGeometryFingerprint.Create(
            program.SnapshotId,
            options,
            default,
            null);
    }

    /// <summary>
    /// Projects both sides, resolves size, then fills features and contours only when
    /// `canAggregate` holds; the side geometries are kept on the result even when no world view is
    /// built.
    /// </summary>
    public static MprBoardGeometry Project(
        MprBoardProgram program,
        MprGeometryOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(program);
        options ??= MprGeometryOptions.Default;
        // Options are validated before any side is projected, so invalid options fail before any
        // geometry work or diagnostics.
        options.Validate();
        // One execution context, holding the options and the token, is shared by both side
        // projections.
        var execution = new MprGeometryExecution(options, cancellationToken);
        // A missing side yields null geometry; the label passed to the projection prefixes the
        // program snapshot id with the side name.
        var front = program.Front is null
            ? null
            : MprGeometry.ProjectCore(program.Front, options, execution, $"front:{program.SnapshotId}");
        var back = program.Back is null
            ? null
            : MprGeometry.ProjectCore(program.Back, options, execution, $"back:{program.SnapshotId}");
        // Diagnostic order is front side, back side, size resolution, then board-level warnings
        // added below.
        var diagnostics = new List<MprDiagnostic>();
        if (front is not null) diagnostics.AddRange(front.Diagnostics);
        if (back is not null) diagnostics.AddRange(back.Diagnostics);

        // May add a size-mismatch error or a size-unavailable warning, and returns null in those
        // cases.
        var size = ResolveSize(program, front, back, diagnostics);
        var features = new List<MprBoardFeatureInstance>();
        var contours = new List<MprBoardContourGeometry>();
        // Local function that appends into the shared `contours` list and checks cancellation for
        // every contour.
        void AddContours(MprGeometryDocument geometry, MprBoardSide side, MprTransform3 transform)
        {
            foreach (var contour in geometry.Contours)
            {
                cancellationToken.ThrowIfCancellationRequested();
                contours.Add(new MprBoardContourGeometry(contour, side, transform));
            }
        }
        // A program without a back side always aggregates, even with an unknown size, because
        // front geometry uses the identity transform. With a back side, both a resolved size and
        // the `LeftRight` arrangement are required. Example: back present, arrangement
        // `LeftRight`, size null → false.
        bool canAggregate =
            (program.Back is null || size is not null) &&
            (program.Back is null || program.Arrangement == MprBoardArrangement.LeftRight);
        // On failure, `Features`, `Contours` and `Drillings` stay empty and
        // `HasUnifiedCoordinates` is false, but `FrontGeometry` and `BackGeometry` are still
        // returned for per-side viewing.
        if (!canAggregate)
        {
            diagnostics.Add(BoardDiagnostic(
                "MPR_BOARD_GEOMETRY_UNAVAILABLE",
                MprDiagnosticSeverity.Warning,
                "缺少一致板件尺寸或明确翻板约定，不能建立统一板件几何；各面仍可独立查看。"));
        }
        else
        {
            if (front is not null)
            {
                // Front side space is taken as world space, so its contours and features pass
                // through unchanged.
                AddContours(front, MprBoardSide.Front, MprTransform3.Identity);
                AddFeatures(front.Features, MprBoardSide.Front, MprTransform3.Identity, features, diagnostics, cancellationToken);
            }
            if (back is not null)
            {
                // The pattern both tests for a known size and unwraps it for `BackToFrontWorld`,
                // which needs length and thickness.
                if (size is MprSize3 workpieceSize)
                {
                    // One transform instance is shared by all back contours and features, and each
                    // feature's trace records it as `SideToWorld`.
                    var transform = BackToFrontWorld(workpieceSize);
                    AddContours(back, MprBoardSide.Back, transform);
                    AddFeatures(back.Features, MprBoardSide.Back, transform, features, diagnostics, cancellationToken);
                }
                else
                {
                    diagnostics.Add(BoardDiagnostic(
                        "MPR_BOARD_BACK_TRANSFORM_UNAVAILABLE",
                        MprDiagnosticSeverity.Warning,
                        "反面 world Geometry 需要已解析的板件长、宽、厚。"));
                }
            }
        }
        // Final cancellation check, so a cancelled call never returns a partly built snapshot.
        cancellationToken.ThrowIfCancellationRequested();
        return new MprBoardGeometry(
            program,
            size,
            canAggregate,
            front,
            back,
            features,
            contours,
            diagnostics,
            MprGeometryFingerprint.Create(program.SnapshotId, options, default, null));
    }

    /// <summary>
    /// Returns a size only when it is unambiguous. If both sides report a size, they must match
    /// within tolerance or the result is null with an error. Otherwise the pair status decides:
    /// `FrontOnly` or `BackOnly` return that side's size, which may itself be null with no
    /// diagnostic. `Complete` adds a warning and returns null, and any other status returns null
    /// silently.
    /// </summary>
    private static MprSize3? ResolveSize(
        MprBoardProgram program,
        MprGeometryDocument? front,
        MprGeometryDocument? back,
        List<MprDiagnostic> diagnostics)
    {
        var frontSize = front?.Workpiece?.Size;
        var backSize = back?.Workpiece?.Size;
        // Example: front 600×400×18 and back 600.5×400×18 both exist, so `SameSize` fails on
        // length and the result is null with `MPR_BOARD_WORKPIECE_SIZE_MISMATCH`.
        if (frontSize is MprSize3 known1 && backSize is MprSize3 known2)
        {
            // On a match the front value is returned, which may differ from the back by up to the
            // tolerance per dimension.
            if (SameSize(known1, known2)) return known1;
            diagnostics.Add(BoardDiagnostic(
                "MPR_BOARD_WORKPIECE_SIZE_MISMATCH",
                MprDiagnosticSeverity.Error,
                "Front/Back 的板件长、宽、厚不一致，不能静默选择任意一面的尺寸。"));
            return null;
        }
        if (program.PairStatus == MprBoardPairStatus.FrontOnly) return frontSize;
        if (program.PairStatus == MprBoardPairStatus.BackOnly) return backSize;
        if (program.PairStatus == MprBoardPairStatus.Complete)
        {
            diagnostics.Add(BoardDiagnostic(
                "MPR_BOARD_WORKPIECE_SIZE_UNAVAILABLE",
                MprDiagnosticSeverity.Warning,
                "完整文件对的至少一面没有可用板件尺寸，不能猜测统一 world 尺寸。"));
        }
        return null;
    }

    private static bool SameSize(MprSize3 left, MprSize3 right)
    {
        // Each of the three dimensions is compared on its own; one out-of-tolerance dimension is
        // enough to fail.
        return NearlyEqual(left.Length, right.Length) && NearlyEqual(left.Width, right.Width) && NearlyEqual(left.Thickness, right.Thickness);
    }

    /// <summary>
    /// Absolute tolerance of 1e-6 in the program's length units. Example: 18.0000005 vs 18 →
    /// difference 5e-7 → equal; 18.00001 vs 18 → not equal.
    /// </summary>
    private static bool NearlyEqual(double left, double right) => Math.Abs(left - right) <= 1e-6;

    // The back side is the workpiece turned over about its Y axis: side X and Z reverse and the
    // origin moves to (length, 0, thickness). Never infer this from drilling.
    private static MprTransform3 BackToFrontWorld(MprSize3 size) => new(
        new EvdeRa.Collision.Point3(size.Length, 0, size.Thickness),
        new EvdeRa.Collision.Vector3(-1, 0, 0),
        new EvdeRa.Collision.Vector3(0, 1, 0),
        new EvdeRa.Collision.Vector3(0, 0, -1));

    /// <summary>
    /// Wraps each side feature in its board type and appends to `target` in source order.
    /// Unsupported feature types get a warning and are skipped, so they never appear in `Features`
    /// or `FindFeature`.
    /// </summary>
    private static void AddFeatures(
        IReadOnlyList<MprFeatureInstance> sourceFeatures,
        MprBoardSide side,
        MprTransform3 sideToWorld,
        List<MprBoardFeatureInstance> target,
        List<MprDiagnostic> diagnostics,
        CancellationToken cancellationToken)
    {
        foreach (var feature in sourceFeatures)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The source traces are gathered before the type switch, so an unsupported feature
            // still gets a trace object even though it is then dropped.
            var sourceTraces = SourceTraces(feature);
            var trace = new MprBoardTransformTrace(side, sourceTraces, sideToWorld);
            switch (feature)
            {
                case MprDrillingFeature source:
                    target.Add(new MprBoardDrillingFeature(source, side, trace));
                    break;
                case MprSawingFeature source:
                    target.Add(new MprBoardSawingFeature(source, side, trace));
                    break;
                case MprPocketFeature source:
                    target.Add(new MprBoardPocketFeature(source, side, trace));
                    break;
                case MprContourMillingFeature source:
                    target.Add(new MprBoardContourMillingFeature(source, side, trace));
                    break;
                default:
                    // The message names the runtime type, so each skipped feature produces its own
                    // warning, including repeats of the same type.
                    diagnostics.Add(BoardDiagnostic(
                        "MPR_BOARD_FEATURE_UNSUPPORTED",
                        MprDiagnosticSeverity.Warning,
                        $"Feature '{feature.GetType().Name}' 尚未定义 world 投影。"));
                    break;
            }
        }
    }

    /// <summary>
    /// Normalizes source traces to a list: single-trace features become one-element lists, contour
    /// milling passes its own list, and any other type yields an empty list.
    /// </summary>
    private static IReadOnlyList<MprTransformTrace> SourceTraces(MprFeatureInstance feature) => feature switch
    {
        MprDrillingFeature source => Array.AsReadOnly(new[] { source.TransformTrace }),
        MprSawingFeature source => Array.AsReadOnly(new[] { source.TransformTrace }),
        MprPocketFeature source => Array.AsReadOnly(new[] { source.TransformTrace }),
        MprContourMillingFeature source => source.TransformTraces,
        _ => Array.Empty<MprTransformTrace>(),
    };

    /// <summary>
    /// An `Unavailable` volume is returned as the same instance. Otherwise, state, coverage, reason
    /// and reason code are kept, and only each component's solid is replaced with a transformed
    /// copy.
    /// </summary>
    internal static MprMaterialVolume TransformMaterial(MprMaterialVolume material, MprTransform3 transform)
    {
        if (material.State == MprMaterialVolumeState.Unavailable) return material;
        var components = material.Components
            .Select(component => component with { Solid = TransformSolid(component.Solid, transform) })
            .ToArray();
        return new MprMaterialVolume(material.State, material.Coverage, components, material.Reason, material.ReasonCode);
    }

    /// <summary>
    /// Positions go through `TransformPoint`, while directions go through `TransformVector` and are
    /// renormalized. Scalar members such as radii are kept by the `with` copy. An unknown solid
    /// type throws `InvalidOperationException`, which escapes from the feature constructor and out
    /// of `Project`.
    /// </summary>
    private static EvdeRa.Collision.Solid TransformSolid(EvdeRa.Collision.Solid solid, MprTransform3 transform) => solid switch
    {
        EvdeRa.Collision.Cylinder source => source with
        {
            Start = transform.TransformPoint(source.Start),
            End = transform.TransformPoint(source.End),
        },
        EvdeRa.Collision.RoundedRectanglePrism source => source with
        {
            StartCenter = transform.TransformPoint(source.StartCenter),
            LengthDirection = transform.TransformVector(source.LengthDirection).Normalize(),
            WidthDirection = transform.TransformVector(source.WidthDirection).Normalize(),
            DepthDirection = transform.TransformVector(source.DepthDirection).Normalize(),
        },
        EvdeRa.Collision.PlanarArcSweep source => source with
        {
            Center = transform.TransformPoint(source.Center),
            Start = transform.TransformPoint(source.Start),
            End = transform.TransformPoint(source.End),
            PlaneNormal = transform.TransformVector(source.PlaneNormal).Normalize(),
            DepthDirection = transform.TransformVector(source.DepthDirection).Normalize(),
        },
        _ => throw new InvalidOperationException($"材料实体 '{solid.GetType().Name}' 尚未定义 world 变换。"),
    };

    /// <summary>
    /// Each output segment keeps its source segment alongside the transformed curve, in the same
    /// index order. An empty input returns a shared empty array instead of allocating.
    /// </summary>
    internal static IReadOnlyList<MprBoardContourSegment> TransformSegments(
        IReadOnlyList<MprContourSegment> segments,
        MprTransform3 transform)
    {
        if (segments.Count == 0) return Array.Empty<MprBoardContourSegment>();
        var transformed = new MprBoardContourSegment[segments.Count];
        for (int index = 0; index < transformed.Length; index++)
        {
            var segment = segments[index];
            transformed[index] = new MprBoardContourSegment(segment, segment.Curve.Transform(transform));
        }
        // The array is handed over as owned, so it must not be written after this point.
        return MprSnapshotList.FromOwnedArray(transformed);
    }

    /// <summary>
    /// Every board-level diagnostic is tagged with the `Geometry` stage, matching where the side
    /// projections run.
    /// </summary>
    private static MprDiagnostic BoardDiagnostic(string code, MprDiagnosticSeverity severity, string message) => new(
        code,
        severity,
        MprDiagnosticStage.Geometry,
        message);
}
/// <summary>
/// Board wrapper for a pocket. The base receives programming, material and presentation geometry
/// built by static helpers, because base constructor arguments must be computed before the body
/// runs. The body then fills the world centers, which are null when the side value is absent, and
/// normalized world directions from the same transform.
/// </summary>
public sealed class MprBoardPocketFeature : MprBoardFeatureInstance
{
    internal MprBoardPocketFeature(MprPocketFeature source, MprBoardSide side, MprBoardTransformTrace transformTrace)
        : base(
            source,
            side,
            transformTrace,
            CreateProgramming(source, transformTrace.SideToWorld),
            MprBoardGeometry.TransformMaterial(source.MaterialVolume, transformTrace.SideToWorld),
            CreatePresentation(source, transformTrace.SideToWorld))
    {
        var sideToWorld = transformTrace.SideToWorld;
        WorldStartCenter = source.SideStartCenter is { } start ? sideToWorld.TransformPoint(start) : null;
        WorldEndCenter = source.SideEndCenter is { } end ? sideToWorld.TransformPoint(end) : null;
        WorldLengthDirection = sideToWorld.TransformVector(source.LengthDirection).Normalize();
        WorldWidthDirection = sideToWorld.TransformVector(source.WidthDirection).Normalize();
        WorldDepthDirection = sideToWorld.TransformVector(source.DepthDirection).Normalize();
    }

    /// <summary>
    /// The cast holds because the only constructor passes an `MprPocketFeature` to the base.
    /// </summary>
    public override MprPocketFeature Source => (MprPocketFeature)base.Source;
    public override MprPocketOperation Operation => Source.Operation;
    public Point3? WorldStartCenter { get; }
    public Point3? WorldEndCenter { get; }
    public Vector3 WorldLengthDirection { get; }
    public Vector3 WorldWidthDirection { get; }
    public Vector3 WorldDepthDirection { get; }

    /// <summary>
    /// Only positions and directions pass through the transform; length, width, corner radius and
    /// depth are copied unchanged. Start and end centers stay null when the side feature lacks
    /// them.
    /// </summary>
    private static MprBoardPocketProgrammingGeometry CreateProgramming(MprPocketFeature source, MprTransform3 transform)
    {
        var start = source.SideStartCenter is { } sourceStart ? transform.TransformPoint(sourceStart) : (Point3?)null;
        var end = source.SideEndCenter is { } sourceEnd ? transform.TransformPoint(sourceEnd) : (Point3?)null;
        return new MprBoardPocketProgrammingGeometry(
            start,
            end,
            transform.TransformVector(source.LengthDirection).Normalize(),
            transform.TransformVector(source.WidthDirection).Normalize(),
            transform.TransformVector(source.DepthDirection).Normalize(),
            source.Length,
            source.Width,
            source.CornerRadius,
            source.Depth);
    }

    /// <summary>
    /// The presentation start center is always present, while the end center is optional. Outlines
    /// are mapped point by point in their original order. Flags and radii are copied, and the depth
    /// direction, cutting direction and tool path are set in the initializer. Cutting direction and
    /// tool path stay null when the source has none.
    /// </summary>
    private static MprPocketPresentationGeometry CreatePresentation(MprPocketFeature source, MprTransform3 transform)
    {
        var presentation = source.PresentationGeometry;
        var transformedStart = transform.TransformPoint(presentation.StartCenter);
        var transformedEnd = presentation.EndCenter is { } sourceEnd
            ? transform.TransformPoint(sourceEnd)
            : (Point3?)null;
        return new MprPocketPresentationGeometry(
            transformedStart,
            transformedEnd,
            transform.TransformVector(presentation.LengthDirection).Normalize(),
            transform.TransformVector(presentation.WidthDirection).Normalize(),
            presentation.HasResolvedStartZ,
            presentation.Length,
            presentation.Width,
            presentation.CornerRadius,
            presentation.EffectiveCornerRadius,
            Array.AsReadOnly(presentation.StartOutline.Select(transform.TransformPoint).ToArray()),
            Array.AsReadOnly(presentation.EndOutline.Select(transform.TransformPoint).ToArray()))
        {
            DepthDirection = transform.TransformVector(presentation.DepthDirection).Normalize(),
            CuttingDirection = presentation.CuttingDirection?.Transform(transform),
            ToolPath = presentation.ToolPath?.Transform(transform),
        };
    }
}
/// <summary>
/// Board wrapper for contour milling. The public constructor transforms the programmed and
/// tool-center paths once and chains to the private constructor, so the programming geometry,
/// presentation geometry and world properties all share the same two lists.
/// </summary>
public sealed class MprBoardContourMillingFeature : MprBoardFeatureInstance
{
    internal MprBoardContourMillingFeature(MprContourMillingFeature source, MprBoardSide side, MprBoardTransformTrace transformTrace)
        : this(
            source,
            side,
            transformTrace,
            MprBoardGeometry.TransformSegments(source.PathSegments, transformTrace.SideToWorld),
            MprBoardGeometry.TransformSegments(source.CompensatedPathSegments, transformTrace.SideToWorld))
    {
    }

    /// <summary>
    /// Receives already-transformed paths. Path state, traversal direction and compensation state
    /// come from the source unchanged, while the presentation tool path is transformed separately
    /// when present.
    /// </summary>
    private MprBoardContourMillingFeature(
        MprContourMillingFeature source,
        MprBoardSide side,
        MprBoardTransformTrace transformTrace,
        IReadOnlyList<MprBoardContourSegment> path,
        IReadOnlyList<MprBoardContourSegment> toolCenterPath)
        : base(
            source,
            side,
            transformTrace,
            new MprBoardContourMillingProgrammingGeometry(
                path,
                source.PathState,
                source.ProgrammedTraversalDirection,
                TransformToolTipZ(source, transformTrace.SideToWorld)),
            MprBoardGeometry.TransformMaterial(source.MaterialVolume, transformTrace.SideToWorld),
            new MprBoardContourMillingPresentationGeometry(path, toolCenterPath, source.Compensation.State)
            {
                ToolPath = source.PresentationGeometry.ToolPath?.Transform(transformTrace.SideToWorld),
            })
    {
        // The same list instance that was passed into the programming and presentation geometry,
        // not a copy.
        WorldPathSegments = path;
        WorldToolCenterPathSegments = toolCenterPath;
    }

    public override MprContourMillingFeature Source => (MprContourMillingFeature)base.Source;
    public override MprContourMillingOperation Operation => Source.Operation;
    public IReadOnlyList<MprBoardContourSegment> WorldPathSegments { get; }
    public IReadOnlyList<MprBoardContourSegment> WorldToolCenterPathSegments { get; }

    /// <summary>
    /// Maps only the tool-tip height: the Z value is placed in a point at X=0, Y=0, transformed,
    /// and the resulting Z is kept. Returns null when the axial profile has no tool-tip Z.
    /// </summary>
    private static double? TransformToolTipZ(MprContourMillingFeature source, MprTransform3 transform) =>
        source.AxialProfile.SideToolTipZ is { } toolZ
            ? transform.TransformPoint(new Point3(0, 0, toolZ)).Z
            : null;
}
/// <summary>
/// Pairs a loaded document with its path, an optional board side, and the diagnostics produced
/// while loading it.
/// </summary>
public sealed record MprLoadedFile(
    string Path,
    MprBoardSide? Side,
    MprDocument Document,
    IReadOnlyList<MprDiagnostic> Diagnostics);
