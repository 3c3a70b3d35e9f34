/*
 * Projects a semantically parsed MPR document into immutable machining geometry in workpiece
 * coordinates. The public entry validates options and builds an execution budget, then ProjectCore
 * either returns a fully blocked result when the workpiece or units are ambiguous, or walks the
 * operations in document order. Clamping consoles go to their own builder. Every other operation
 * must be active, has its drilling series resolved and its instance count reserved from the shared
 * budget, and is then dispatched by type to a projector that appends features and diagnostics to
 * lists owned by the loop. Each added feature then gets its programmed volume, boundary and
 * material constraint, and the operation's projection records its state, feature ids and its own
 * slice of the shared diagnostics.
 */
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

/// <summary>提供对已验证解析程序的纯几何投影。</summary>
public static class MprGeometry
{
    /// <summary>将文档投影为工件坐标系中的程序几何。</summary>
    /// <param name="document">已完成语义解析的文档。</param>
    /// <param name="options">几何选项；省略时使用默认值。</param>
    /// <param name="cancellationToken">取消操作的令牌。</param>
    /// <returns>不可变几何副本；输入文档、字节和诊断保持不变。</returns>
    /// <exception cref="OperationCanceledException">在开始前或开始后检测到取消。</exception>
    public static MprGeometryDocument Project(
        MprDocument document,
        MprGeometryOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Null options fall back to the shared default. Validate runs before the execution object
        // is constructed, so invalid options throw before any projection work starts.
        var resolved = options ?? MprGeometryOptions.Default;
        resolved.Validate();
        // The public path passes no execution scope. A scope, when given, is folded into the
        // snapshot fingerprint and carried into the result.
        return ProjectCore(
            document,
            resolved,
            new MprGeometryExecution(resolved, cancellationToken),
            null);
    }

    /// <summary>内部日志包装保留唯一投影路径、公共选项校验和预算所有权。</summary>
    internal static MprGeometryDocument ProjectCore(
        MprDocument document,
        MprGeometryOptions options,
        MprGeometryExecution execution,
        string? executionScope = null)
    {
        // A token that is already cancelled throws here, before any fingerprint or diagnostic is
        // produced.
        execution.CancellationToken.ThrowIfCancellationRequested();
        // The budget is read once, before this projection reserves any instances. The fingerprint
        // and the returned document both carry this earlier value.
        var usedBudget = execution.UsedBudget;
        // The snapshot id is derived from the source snapshot id, the options, the budget already
        // used and the scope.
        var snapshotId = MprGeometryFingerprint.Create(
            document.SnapshotId.ToString(),
            options,
            usedBudget,
            executionScope);
        // One list is shared by every projector below. Each operation's own diagnostics are later
        // sliced out by remembering the list's count before that operation runs.
        var diagnostics = new List<MprDiagnostic>();
        // 无法唯一确定板件或无法确认等于毫米的声明时停止整份投影。
        var blocker = ProjectionBlocker(document);
        // A blocked projection has no workpiece geometry, contours or features. Every operation
        // carries the same single blocker diagnostic.
        if (blocker is not null)
        {
            // Inactive operations are marked Inactive rather than Unavailable, so callers can
            // still tell operations that were switched off from those stopped by the blocker.
            return new MprGeometryDocument(
                document,
                null,
                [],
                [],
                [blocker],
                document.Operations.Select(operation => new MprOperationProjection(
                    operation,
                    operation.Activation == MprActivationState.Inactive
                        ? MprProjectionState.Inactive
                        : MprProjectionState.Unavailable,
                    [],
                    Array.AsReadOnly(new[] { blocker }))).ToArray(),
                snapshotId,
                usedBudget,
                executionScope);
        }

        // The result is null when the document has no workpiece. Its size is null when any
        // dimension is unusable. Every projector below accepts both cases.
        var workpiece = ProjectWorkpiece(document, diagnostics);
        // One resolver serves every operation, so coordinate systems are resolved against the same
        // document for all of them.
        var coordinateResolver = new MprCoordinateResolver(document);
        // The contour builder shares the diagnostics list and the execution, so its diagnostics
        // land in the same list and its work draws on the same budget and token.
        var contourBuilder = new MprContourGeometryBuilder(
            coordinateResolver, workpiece, options.ToolCatalog,
            options.BuildContourMillingMaterial, diagnostics, execution);
        // Contours are resolved once, before any operation. Contour milling operations are then
        // handed this resolved set instead of re-resolving their contour.
        var resolvedContours = contourBuilder.ProjectContours(document.Contours);
        var features = new List<MprFeatureInstance>();
        var projections = new List<MprOperationProjection>();
        var clampingConsoles = new List<MprClampingConsoleGeometry>();
        // Features, projections and diagnostics are appended in document order, one projection per
        // operation, including blocked and inactive ones.
        foreach (var operation in document.Operations)
        {
            execution.CancellationToken.ThrowIfCancellationRequested();
            // 夹紧台不是刀具加工，无需引用加工支持集合或其严格支持状态。
            if (operation is MprClampingConsole console)
            {
                // Consoles skip the activation check and the instance reservation. Their state and
                // diagnostics come straight from the clamping builder, and their clamp ids stand
                // in as the projection's feature ids.
                var geometry = MprClampingGeometryBuilder.Project(
                    console,
                    execution.CancellationToken);
                clampingConsoles.Add(geometry);
                diagnostics.AddRange(geometry.Diagnostics);
                projections.Add(new MprOperationProjection(
                    console,
                    geometry.State,
                    Array.AsReadOnly(geometry.Clamps.Select(item => item.Id).ToArray()),
                    geometry.Diagnostics));
                continue;
            }

            // This count marks where this operation's diagnostics begin in the shared list. Both
            // the state decision and the projection's diagnostic slice depend on it.
            var diagnosticStart = diagnostics.Count;
            var added = new List<MprFeatureInstance>();
            // The remaining budget is read before reserving, so ResolveDrillingSeries can reject
            // an oversized series with a diagnostic that points at the count or length field.
            var remainingInstances = execution.RemainingInstances;
            // Non-drilling operations reserve exactly one instance. Drilling replaces this with
            // the series count, which may be zero.
            var instanceCount = 1;
            var drillingSeries = default(DrillingSeries);
            // 预先报告数量违规，避免诊断顺序随坐标详情变化。
            var seriesReady = CanProject(operation, diagnostics);
            if (seriesReady && operation is MprDrillingOperation drillingWithSeries)
            {
                seriesReady = ResolveDrillingSeries(
                    drillingWithSeries, remainingInstances, diagnostics, out drillingSeries);
                if (seriesReady) instanceCount = drillingSeries.Count;
            }
            // The reservation is attempted only after every earlier check passed. When it is
            // refused, a limit diagnostic is recorded and the operation is not dispatched.
            if (seriesReady && !execution.ReserveInstances(instanceCount))
            {
                diagnostics.Add(Diagnostic(
                    operation,
                    "MPR_GEOMETRY_INSTANCE_LIMIT",
                    "本次投影的实例总数超过上限，未展开该加工。"));
                seriesReady = false;
            }
            if (seriesReady)
            {
            // Only arithmetic and out-of-range exceptions are converted into a diagnostic.
            // Cancellation and every other exception propagate to the caller.
            try
            {
                // Each case appends zero or more features to the operation's own list. The angled
                // sawing, angled pocket and default cases only record a diagnostic, which leaves
                // the operation Unavailable.
                switch (operation)
                {
                    case MprVerticalDrillingOperation vertical:
                        ProjectVertical(vertical, drillingSeries, workpiece, coordinateResolver, added, diagnostics, execution);
                        break;
                    case MprHorizontalDrillingOperation horizontal:
                        ProjectHorizontal(horizontal, drillingSeries, workpiece, coordinateResolver, added, diagnostics, execution);
                        break;
                    case MprAngledDrillingOperation angled:
                        ProjectAngled(angled, drillingSeries, workpiece, coordinateResolver, added, diagnostics, execution);
                        break;
                    case MprVerticalSawingOperation sawing:
                        ProjectSawing(sawing, workpiece, coordinateResolver, added, diagnostics);
                        break;
                    case MprPocketOperation pocket:
                        ProjectPocket(pocket, workpiece, coordinateResolver, added, diagnostics, options.ToolCatalog, execution);
                        break;
                    case MprContourMillingOperation contourMilling:
                        // Contour milling goes through the shared builder so that it reuses the
                        // resolved contours. Its diagnostics reach the shared list through the
                        // builder.
                        contourBuilder.ProjectMilling(contourMilling, resolvedContours, added);
                        break;
                    case MprAngledSawingOperation:
                        diagnostics.Add(Diagnostic(operation, "MPR_GEOMETRY_ANGLED_SAWING_UNSUPPORTED", "角度锯切的空间公式尚未验证，未生成普通平面几何。"));
                        break;
                    case MprAngledPocketOperation:
                        diagnostics.Add(Diagnostic(operation, "MPR_GEOMETRY_ANGLED_POCKET_UNSUPPORTED", "角度袋铣的空间公式尚未验证，未生成普通平面几何。"));
                        break;
                    default:
                        diagnostics.Add(Diagnostic(operation, "MPR_GEOMETRY_OPERATION_UNSUPPORTED", "该加工的空间几何尚未验证，保留参数但不生成替代图形。"));
                        break;
                }
                // Post-processing runs per feature in a fixed order: validate, build the
                // programmed volume, evaluate the boundary against the possibly null workpiece
                // size, then constrain to the material. Cancellation is checked once per feature.
                foreach (var feature in added)
                {
                    execution.CancellationToken.ThrowIfCancellationRequested();
                    MprMaterialBoundary.ValidateFeature(feature);
                    feature.ProgrammedVolume = MprBoundaryGeometry.CreateProgrammedVolume(feature);
                    feature.Boundary = MprBoundaryGeometry.Evaluate(feature, workpiece?.Size);
                    MprMaterialBoundary.Constrain(feature, workpiece?.Size);
                }
            }
            catch (Exception exception) when (
                exception is ArithmeticException or ArgumentOutOfRangeException)
            {
                // The operation is left with no features at all, but diagnostics it had already
                // added stay in the shared list and remain part of its slice.
                added.Clear();
                diagnostics.Add(Diagnostic(
                    operation,
                    "MPR_GEOMETRY_NUMERIC_INVALID",
                    "几何运算不能产生有限有效的结果，未返回该加工的部分实例。"));
            }
            }
            // Inactive operations become Inactive. An active operation becomes Complete only
            // when every reserved instance was produced, it is not contour milling, and no feature
            // is partial; otherwise it becomes Partial. For example, three through holes with one
            // missing its exit give 2 of 3 features, so the state is Partial. With no features,
            // the state is Unavailable unless the series was empty and nothing was reported: AN=0 with
            // valid coordinates gives 0 == 0, so the state is Complete.
            var state = operation.Activation != MprActivationState.Inactive &&
                (added.Count > 0 || (instanceCount == 0 && diagnostics.Count == diagnosticStart))
                    ? (added.Count == instanceCount &&
                        operation is not MprContourMillingOperation &&
                        !added.Any(IsPartial)
                        ? MprProjectionState.Complete
                        : MprProjectionState.Partial)
                    : (operation.Activation == MprActivationState.Inactive
                        ? MprProjectionState.Inactive
                        : MprProjectionState.Unavailable);
            // The feature ids and the diagnostic slice are copied into read-only arrays, so later
            // additions to the shared lists do not change this projection.
            projections.Add(new MprOperationProjection(
                operation,
                state,
                Array.AsReadOnly(added.Select(item => item.Id).ToArray()),
                Array.AsReadOnly(diagnostics.Skip(diagnosticStart).ToArray())));
            features.AddRange(added);
        }
        // One final check ensures a cancellation requested during the last operation is not
        // ignored.
        execution.CancellationToken.ThrowIfCancellationRequested();
        return new MprGeometryDocument(document, workpiece, resolvedContours, features, diagnostics, projections, snapshotId, usedBudget, executionScope, clampingConsoles);
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins: first a second workpiece macro,
    /// then any header INCH value that is not numerically 0, then the workpiece INCH field.
    /// </summary>
    static MprDiagnostic? ProjectionBlocker(MprDocument document)
    {
        // The first macro with code 100 is allowed. Only a second one blocks, and the diagnostic
        // points at that extra declaration's own source.
        var extraWorkpiece = document.Macros.Where(macro => macro.Code.Value == 100).Skip(1).FirstOrDefault();
        // A local factory builds the units diagnostic shared by the header check and the workpiece
        // check, each with its own source and section.
        static MprDiagnostic Issue(MprSourceSpan? source, MprSectionId section)
            => new(
                "MPR_GEOMETRY_UNITS_UNSUPPORTED",
                MprDiagnosticSeverity.Warning,
                MprDiagnosticStage.Geometry,
                "仅支持毫米投影，头部和工件的 INCH 须缺失或明确为 0。",
                source,
                section);
        if (extraWorkpiece is not null)
        {
            return new MprDiagnostic(
                "MPR_GEOMETRY_MULTIPLE_WORKPIECES",
                MprDiagnosticSeverity.Warning,
                MprDiagnosticStage.Geometry,
                "程序包含多个 <100> 工件声明，无法唯一确定加工所用的板件，已停止投影。",
                extraWorkpiece.Source,
                extraWorkpiece.Id);
        }
        foreach (var header in document.Sections.OfType<MprHeaderSection>())
        {
            foreach (var value in header.GetAll("INCH"))
            {
                // Every INCH occurrence in every header is checked. A value with no numeric
                // reading also fails the zero pattern and blocks.
                if (value.NumericValue is not 0) return Issue(value.Source.ValueSource, header.Id);
            }
        }
        var workpiece = document.Workpiece?.Source;
        if (workpiece is not null)
        {
            var inch = workpiece.FindField("INCH");
            var value = inch?.EffectiveValue;
            // An absent workpiece INCH field passes. A present one must be a single occurrence
            // whose effective value is the integer 0. A repeated field blocks even when each
            // occurrence is 0.
            if (inch is not null && inch.IsPresent &&
                (value is not int number || number != 0 || inch.Occurrences.Count != 1))
            {
                return Issue(inch.Source, workpiece.Id);
            }
        }
        return null;
    }

    /// <summary>
    /// Partial features are still emitted, but they lower the operation's state from Complete to
    /// Partial. A sawing feature is partial when it lacks a start Z or a positive depth, or has a
    /// groove width field that did not resolve. A pocket feature is partial when it lacks a start
    /// Z, a positive depth or an effective corner radius, or carries an unsupported motion.
    /// </summary>
    static bool IsPartial(MprFeatureInstance feature) => feature switch
    {
        MprSawingFeature sawing =>
            sawing.LocalZ is null ||
            sawing.Depth is null or <= 0 ||
            (sawing.Operation.GrooveWidth.IsPresent && sawing.GrooveWidth is null),
        MprPocketFeature pocket =>
            pocket.LocalStartZ is null ||
            pocket.Depth is null or <= 0 ||
            pocket.EffectiveCornerRadius is null ||
            pocket.SpecialMotion is not null,
        _ => false
    };

    /// <summary>
    /// All three dimensions are checked even after one fails, so every bad dimension gets its own
    /// diagnostic. The size exists only when all three are positive. For example, length 800, width
    /// 0 and thickness 19 give one width diagnostic, a null size, and still a non-null workpiece.
    /// </summary>
    static MprWorkpieceGeometry? ProjectWorkpiece(
        MprDocument document,
        List<MprDiagnostic> diagnostics)
    {
        var workpiece = document.Workpiece;
        if (workpiece is null) return null;
        var length = Positive(
            workpiece.Length, workpiece.Source, "MPR_GEOMETRY_WORKPIECE_LENGTH_INVALID", diagnostics);
        var width = Positive(
            workpiece.Width, workpiece.Source, "MPR_GEOMETRY_WORKPIECE_WIDTH_INVALID", diagnostics);
        var thickness = Positive(
            workpiece.Thickness,
            workpiece.Source,
            "MPR_GEOMETRY_WORKPIECE_THICKNESS_INVALID",
            diagnostics);
        var size = length is not null && width is not null && thickness is not null
            ? new MprSize3(length.Value, width.Value, thickness.Value)
            : (MprSize3?)null;
        return new MprWorkpieceGeometry(workpiece, size);
    }

    static void ProjectVertical(
        MprVerticalDrillingOperation operation,
        DrillingSeries series,
        MprWorkpieceGeometry? workpiece,
        MprCoordinateResolver coordinateResolver,
        List<MprFeatureInstance> features,
        List<MprDiagnostic> diagnostics,
        MprGeometryExecution execution)
    {
        // When BM is present but its direction or depth meaning could not be read, the operation
        // is rejected before its coordinates are examined.
        if (operation.DrillMode.IsPresent && (operation.IsFromBelow is null || operation.IsThrough is null))
        {
            diagnostics.Add(Diagnostic(
                operation,
                "MPR_GEOMETRY_VERTICAL_DRILLING_MODE_UNSUPPORTED",
                "垂直钻 BM 的方向和深度语义无法确定，未生成普通钻孔。"));
            return;
        }
        // The checks short-circuit, so only the first unreadable field among X, Y and Z is
        // reported. An empty series returns silently after the coordinates have been validated.
        if (!Required(operation.X, operation, diagnostics, out var value) ||
            !Required(operation.Y, operation, diagnostics, out var y) ||
            !ResolveVerticalZ(operation, workpiece, diagnostics, out var z) ||
            series.Count == 0)
        {
            return;
        }
        // From-below holes are rejected only after the coordinates have been validated, so missing
        // coordinates are reported first.
        if (operation.IsFromBelow is true)
        {
            diagnostics.Add(Diagnostic(operation, "MPR_GEOMETRY_VERTICAL_DRILLING_FROM_BELOW_UNSUPPORTED", "从下方垂直钻的入口和刀轴方向尚未通过真实 Golden 验证。"));
            return;
        }
        var isThrough = operation.IsThrough is true;
        var depth = 0d;
        // Through holes ignore TI. Their depth stays 0 until a path length is computed for each
        // hole.
        if (!isThrough && !RequiredDepth(operation.Depth, operation, diagnostics, out depth)) return;
        (var lineCount, var lineInterval) = series;
        // An absent series angle defaults to 0. When coordinate resolution fails, the resolver's
        // own diagnostic is added.
        if (!OptionalAngle(operation.SeriesAngle, operation, diagnostics, out var spacingAngle) ||
            !ResolveVerticalOriginShift(operation.PositionMode, lineCount, lineInterval, operation, diagnostics, out var lineOffset) ||
            !UseCoordinate(coordinateResolver.Resolve(operation, operation.CoordinateSystem), diagnostics, out var transform))
        {
            return;
        }
        // The angle is reduced modulo 360 and the tangent gives the series direction in the local
        // XY plane. Example: angle 90, interval 32, three holes, MI=1: the shift is -32, so the
        // offsets are -32, 0 and 32 along +Y, and X stays unchanged up to rounding.
        var angleRadians = (spacingAngle % 360d) * (System.Math.PI / 180d);
        var tangent = new Vector3(System.Math.Cos(angleRadians), System.Math.Sin(angleRadians), 0d);
        // An invalid diameter is reported, but the holes are still produced without one.
        var diameter = OptionalDiameter(operation.Diameter, operation, diagnostics);
        for (var slot = 0; slot < lineCount; slot++)
        {
            execution.CancellationToken.ThrowIfCancellationRequested();
            var offset = lineOffset + slot * lineInterval;
            var localEntry = new Point3(
                value + offset * tangent.X,
                y + offset * tangent.Y,
                z);
            // Vertical holes always point along local -Z, and the transform maps this direction
            // into the side frame.
            var localDirection = new Vector3(0, 0, -1);
            var pathLength = depth;
            var lengthSource = MprDrillingPathLengthSource.FileTi;
            // The through length has to be computed in the side frame, where the workpiece box is
            // axis-aligned.
            if (isThrough)
            {
                var sideEntry = transform.LocalToSide.TransformPoint(localEntry);
                var sideDirection = transform.LocalToSide.TransformVector(localDirection).Normalize();
                if (!ResolveThroughWorkpieceLength(
                        operation, workpiece, sideEntry, sideDirection,
                        diagnostics, out pathLength))
                {
                    // A hole with no valid exit is skipped while the remaining holes continue. The
                    // missing instance makes the state Partial.
                    continue;
                }
                lengthSource = MprDrillingPathLengthSource.ThroughWorkpiece;
            }
            AddDrilling(
                operation,
                slot,
                lineCount,
                localEntry,
                localDirection,
                pathLength,
                lengthSource,
                diameter,
                transform,
                features,
                workpiece);
        }
    }

    static void ProjectHorizontal(MprHorizontalDrillingOperation operation, DrillingSeries series, MprWorkpieceGeometry? workpiece, MprCoordinateResolver coordinateResolver, List<MprFeatureInstance> features, List<MprDiagnostic> diagnostics, MprGeometryExecution execution)
    {
        if (operation.HasCustomSubprogram)
        {
            diagnostics.Add(Diagnostic(operation, "MPR_GEOMETRY_HORIZONTAL_SUBPROGRAM_UNSUPPORTED", "水平钻指定 MD 自定义子程序，不能推断普通钻孔轴线。"));
            return;
        }
        // Unlike vertical drilling, Z has no fallback to the board thickness, and the depth must
        // be a readable, non-negative value.
        if (!Required(operation.X, operation, diagnostics, out var x) ||
            !Required(operation.Y, operation, diagnostics, out var y) ||
            !Required(operation.Z, operation, diagnostics, out var z) ||
            !RequiredDepth(operation.Depth, operation, diagnostics, out var depth) ||
            series.Count == 0 ||
            !ResolveHorizontalDirection(operation, diagnostics, out var axis) ||
            !UseCoordinate(coordinateResolver.Resolve(operation, operation.CoordinateSystem), diagnostics, out var transform))
        {
            return;
        }
        var lineCount = series.Count;
        var lineInterval = series.Spacing;
        // The tangent is the drilling axis rotated by -90 degrees in XY. XPositive (1,0,0) gives a
        // series along -Y; YPositive (0,1,0) gives one along +X.
        var tangent = new Vector3(axis.Y, -axis.X, 0d);
        // The same MI rule applies as for vertical drilling: mode 1 centres the series on the
        // given point.
        if (!ResolveVerticalOriginShift(operation.PositionMode, lineCount, lineInterval, operation, diagnostics, out var lineOffset))
        {
            return;
        }
        var diameter = OptionalDiameter(operation.Diameter, operation, diagnostics);
        for (var index = 0; index < lineCount; index++)
        {
            execution.CancellationToken.ThrowIfCancellationRequested();
            // Each entry moves from the given point along the tangent by the shift plus index
            // times interval.
            var entry = new Point3(x, y, z) + tangent * (lineOffset + index * lineInterval);
            AddDrilling(
                operation,
                index,
                lineCount,
                entry,
                axis,
                depth,
                MprDrillingPathLengthSource.FileTi,
                diameter,
                transform,
                features,
                workpiece);
        }
    }

    static void ProjectAngled(MprAngledDrillingOperation operation, DrillingSeries series, MprWorkpieceGeometry? workpiece, MprCoordinateResolver coordinateResolver, List<MprFeatureInstance> features, List<MprDiagnostic> diagnostics, MprGeometryExecution execution)
    {
        // The mere presence of WIU, ANU or ABU rejects the operation, whatever their values.
        var below = operation.Source.Fields.FirstOrDefault(field => field.Key is "WIU" or "ANU" or "ABU");
        if (below is not null)
        {
            diagnostics.Add(Diagnostic(operation, "MPR_GEOMETRY_ANGLED_DRILLING_BELOW_UNSUPPORTED", "角度钻包含下方加工字段 WIU、ANU 或 ABU，不能按上方钻孔投影。"));
            return;
        }
        var modeDefinition = MprAngledDrillingDefinitions.DrillMode;
        // Every BM occurrence must equal one of the definition's choices by exact ordinal text.
        // The first occurrence that does not match is reported at its own value source, with the
        // definition id.
        foreach (var occurrence in operation.DrillMode.Occurrences)
        {
            if (!modeDefinition.Choices.Contains(occurrence.Text, StringComparer.Ordinal))
            {
                diagnostics.Add(new MprDiagnostic(
                    "MPR_GEOMETRY_ANGLED_DRILLING_MODE_UNSUPPORTED",
                    MprDiagnosticSeverity.Warning,
                    MprDiagnosticStage.Geometry,
                    "角度钻 BM 不在已支持的钻孔模式中。",
                    occurrence.ValueSource,
                    operation.Source.Id,
                    modeDefinition.Id));
                return;
            }
        }
        // Centre mode is chosen when either centre field is present. Also giving X or Y is a
        // conflict, so the operation stops rather than choosing one of them.
        var fromMachiningCenter = operation.CenterX.IsPresent || operation.CenterY.IsPresent;
        if (fromMachiningCenter && (operation.X.IsPresent || operation.Y.IsPresent))
        {
            diagnostics.Add(Diagnostic(
                operation,
                "MPR_GEOMETRY_DRILLING_POSITION_CONFLICT",
                "首孔和中心坐标不能同时存在。"));
            return;
        }
        // X and Y come from the chosen pair, while Z and the depth are always required.
        if (!Required(fromMachiningCenter ? operation.CenterX : operation.X, operation, diagnostics, out var x) ||
            !Required(fromMachiningCenter ? operation.CenterY : operation.Y, operation, diagnostics, out var y) ||
            !Required(operation.Z, operation, diagnostics, out var z) ||
            !RequiredDepth(operation.Depth, operation, diagnostics, out var depth) ||
            series.Count == 0 ||
            !ResolveAngledDirection(operation, diagnostics, out var axis) ||
            !ResolveAngledSeriesStep(operation, series, out var step) ||
            !UseCoordinate(coordinateResolver.Resolve(operation, operation.CoordinateSystem), diagnostics, out var transform))
        {
            return;
        }
        // With a free tool axis, the side frame's Z axis must be +Z or -Z within 1e-9, which
        // limits the active plane to one parallel to the workpiece top.
        if (operation.ToolAxisMode == MprAngledDrillingToolAxisMode.FreeOrientation)
        {
            var sideAxis = transform.LocalToSide.ZAxis;
            if (Math.Abs(sideAxis.X) > 1e-9 || Math.Abs(sideAxis.Y) > 1e-9 || Math.Abs(Math.Abs(sideAxis.Z) - 1d) > 1e-9)
            {
                diagnostics.Add(Diagnostic(operation, "MPR_GEOMETRY_ANGLED_DRILLING_FREE_AXIS_PLANE_UNSUPPORTED", "自由刀轴 A 角度钻只能使用 000 或与工件上平面平行的活动平面。"));
                return;
            }
        }
        var diameter = OptionalDiameter(operation.Diameter, operation, diagnostics);
        var count = series.Count;
        // In centre mode the first hole is moved back by half the span. Example: five holes with
        // step (0,32,0) put the first at the centre minus 64 in Y, so the holes run from -64 to
        // +64.
        var first = new Point3(x, y, z) + step * (fromMachiningCenter ? -(count - 1) / 2d : 0d);
        for (var index = 0; index < count; index++)
        {
            execution.CancellationToken.ThrowIfCancellationRequested();
            var localEntry = first + step * index;
            AddDrilling(
                operation,
                index,
                count,
                localEntry,
                axis,
                depth,
                MprDrillingPathLengthSource.FileTi,
                diameter,
                transform,
                features,
                workpiece);
        }
    }

    /// <summary>
    /// Three paths are built per hole: a local path, a side path transformed by the trace, and a
    /// material path clipped to the workpiece. All three keep the same length source.
    /// </summary>
    static void AddDrilling(
        MprDrillingOperation operation,
        int index,
        int count,
        Point3 localEntry,
        Vector3 localDirection,
        double pathLength,
        MprDrillingPathLengthSource lengthSource,
        double? diameter,
        MprTransformTrace trace,
        List<MprFeatureInstance> features,
        MprWorkpieceGeometry? workpiece)
    {
        var localPath = new MprDrillingPath(
            localEntry,
            localDirection,
            pathLength,
            lengthSource);
        // TL 是板件侧和刀具侧之间的刚性变换；仅方向向量不携带孔位平移，也不改变长度。
        var sidePath = new MprDrillingPath(
            trace.LocalToSide.TransformPoint(localEntry),
            trace.LocalToSide.TransformVector(localDirection),
            pathLength,
            lengthSource);
        // The material path is null without a workpiece size, and zero-length when the axis misses
        // the board.
        var materialPath = ResolveFiniteMaterialPath(sidePath, workpiece);
        features.Add(new MprDrillingFeature(
            operation, index, count, localPath, sidePath, materialPath, diameter, trace));
    }

    static void ProjectSawing(MprVerticalSawingOperation operation, MprWorkpieceGeometry? workpiece, MprCoordinateResolver coordinateResolver, List<MprFeatureInstance> features, List<MprDiagnostic> diagnostics)
    {
        // The start and end X/Y values are required. The coordinate system is resolved only after
        // all four are readable.
        if (!Required(operation.StartX, operation, diagnostics, out var x) ||
            !Required(operation.StartY, operation, diagnostics, out var y) ||
            !Required(operation.EndX, operation, diagnostics, out var endX) ||
            !Required(operation.EndY, operation, diagnostics, out var endY) ||
            !UseCoordinate(coordinateResolver.Resolve(operation, operation.CoordinateSystem), diagnostics, out var transform))
        {
            return;
        }
        // ZA 将水平锯切的局部板顶移动到指定高度；缺失时使用整块板顶，不能让端点留在 z=0。
        var localZ = operation.StartZ.IsPresent
            ? OptionalFinite(operation.StartZ, operation, diagnostics)
            : workpiece?.Size?.Thickness;
        // Groove width and TI are optional, but when present they must be positive.
        var width = OptionalPositive(operation.GrooveWidth, operation, diagnostics);
        var tiDepth = OptionalPositive(operation.Depth, operation, diagnostics);
        // A missing start height is reported without returning, so a feature with a null Z is
        // still emitted and counts as partial.
        if (localZ is null && !operation.StartZ.IsPresent)
        {
            diagnostics.Add(Diagnostic(operation, "MPR_GEOMETRY_SAWING_START_Z_UNAVAILABLE", "缺少 ZA 和可用板厚。"));
        }
        // With neither TI nor Z_ present, the depth stays null. The feature is still produced and
        // counts as partial.
        if (!operation.Depth.IsPresent && !operation.AlternativeZ.IsPresent)
        {
            diagnostics.Add(Diagnostic(operation, "MPR_GEOMETRY_SAWING_DEPTH_MISSING", "锯切需要 TI 或 Z_。"));
        }
        // When both TI and Z_ are present, neither is chosen and no feature is produced.
        if (operation.Depth.IsPresent && operation.AlternativeZ.IsPresent)
        {
            diagnostics.Add(Diagnostic(operation, "MPR_GEOMETRY_SAWING_DEPTH_CONFLICT", "锯切 TI 与 Z_ 互斥。"));
            return;
        }
        // Z_ gives the end height, so the depth is the start Z minus the end Z. Example: ZA 19 and
        // Z_ 12 give a depth of 7. Z_ 20 gives -1, which is rejected.
        if (operation.AlternativeZ.IsPresent)
        {
            var endLocalZ = OptionalFinite(operation.AlternativeZ, operation, diagnostics);
            tiDepth = localZ is not null && endLocalZ is not null
                ? localZ.Value - endLocalZ.Value
                : null;
            // A null depth, when either height is unreadable, passes this check and yields a
            // partial feature. Only a non-positive or non-finite difference stops here.
            if (tiDepth is <= 0 || tiDepth is not null && !double.IsFinite(tiDepth.Value))
            {
                diagnostics.Add(Diagnostic(operation, "MPR_GEOMETRY_SAWING_DEPTH_INVALID", "加工终点 Z 必须低于起始 Z，深度须有限。"));
                return;
            }
        }
        features.Add(new MprSawingFeature(operation, new MprPoint2(x, y), new MprPoint2(endX, endY), localZ, width, tiDepth, transform));
    }

    static void ProjectPocket(MprPocketOperation operation, MprWorkpieceGeometry? workpiece, MprCoordinateResolver coordinateResolver, List<MprFeatureInstance> features, List<MprDiagnostic> diagnostics, MprToolCatalog? catalog, MprGeometryExecution execution)
    {
        if (!Required(operation.X, operation, diagnostics, out var x) ||
            !Required(operation.Y, operation, diagnostics, out var y) ||
            !OptionalAngle(operation.Angle, operation, diagnostics, out var angle))
        {
            return;
        }
        // LA/BR ECHO 的 0 是圆形袋穴的哨兵；其实际外形只由正圆角半径 RD 给出。
        var zeroSentinel = operation.Length.TryGetValue(out var length) && length == 0d &&
            operation.Width.TryGetValue(out var width) && width == 0d;
        // In the sentinel case, LA and BR are not checked for positivity, because their zeros mean
        // a circular pocket.
        var radiusX = zeroSentinel ? (double?)null : OptionalPositive(operation.Length, operation, diagnostics);
        var radiusY = zeroSentinel ? (double?)null : OptionalPositive(operation.Width, operation, diagnostics);
        var cornerRadius = OptionalFinite(operation.CornerRadius, operation, diagnostics);
        if (zeroSentinel && cornerRadius is > 0d)
        {
            // Example: RD 25 makes both values 50. Half the short side is then 25, equal to RD, so
            // ResolvePocketRadius accepts it.
            radiusX = 2d * cornerRadius;
            radiusY = 2d * cornerRadius;
        }
        // A missing TI is reported, but the pocket is still produced with a null depth and counts
        // as partial.
        var localDepth = OptionalPositive(operation.Depth, operation, diagnostics);
        if (!operation.Depth.IsPresent)
        {
            diagnostics.Add(FieldDiagnostic(operation, operation.Depth, "MPR_GEOMETRY_POCKET_DEPTH_MISSING", "袋铣缺少 TI。"));
        }
        // Both values must be positive here, whether they came from LA/BR or from the RD circle.
        // Otherwise no feature is produced.
        if (radiusX is not > 0d || radiusY is not > 0d)
        {
            diagnostics.Add(Diagnostic(operation, "MPR_GEOMETRY_POCKET_SHAPE_UNAVAILABLE", "袋铣需要正长宽，或 LA、BR 均为零且 RD 为正的圆形。"));
            return;
        }
        // A tool record is used only when there is a catalog, the tool field reads, the catalog
        // has the tool, and the tool is cylindrical. Any other case leaves it null.
        var tool = catalog is not null &&
            operation.Tool.TryGetValue(out var toolName) &&
            catalog.TryGet(toolName, out var record) &&
            record.GeometryKind == MprToolGeometryKind.Cylindrical
                ? record
                : null;
        // The limit passed in is half the shorter side. A null result makes the feature partial
        // rather than dropping it.
        var effectiveCornerRadius = ResolvePocketRadius(
            operation, cornerRadius, Math.Min(radiusX.Value, radiusY.Value) / 2d,
            tool, diagnostics);
        string? unsupportedMotion;
        if (operation.HasCustomSubprogram)
        {
            unsupportedMotion = "袋铣指定 MD 自定义子程序。";
        }
        else
        {
            var oscillation = operation.Source.FindField("OSZI");
            // OSZI blocks only when it is present and its effective value is not the integer 0. An
            // absent field allows normal pocketing.
            unsupportedMotion = oscillation is not null && oscillation.IsPresent &&
                (oscillation.EffectiveValue is not int mode || mode != 0)
                    ? "袋铣 OSZI 未明确停用摆动铣削。"
                    : null;
        }
        // An unsupported motion is reported and also stored on the feature, so the feature is
        // emitted but counts as partial.
        if (unsupportedMotion is not null)
        {
            diagnostics.Add(Diagnostic(
                operation,
                "MPR_GEOMETRY_POCKET_MOTION_UNSUPPORTED",
                unsupportedMotion));
        }
        // Coordinates are resolved last, so shape and motion diagnostics are still reported when
        // the coordinate system fails.
        if (!UseCoordinate(coordinateResolver.Resolve(operation, operation.CoordinateSystem), diagnostics, out var transform)) return;
        // The start Z is resolved here and may be null. The flag passed after the tool records
        // whether a catalog was available at all.
        features.Add(new MprPocketFeature(
            operation,
            new MprPoint2(x, y),
            ResolvePocketStartZ(operation, workpiece, diagnostics),
            radiusX,
            radiusY,
            cornerRadius,
            effectiveCornerRadius,
            tool,
            catalog is not null,
            unsupportedMotion,
            angle,
            localDepth,
            transform,
            workpiece?.Size,
            execution));
    }

    static double? ResolvePocketRadius(
        MprPocketOperation operation, double? radius, double half, MprTool? tool,
        List<MprDiagnostic> diagnostics)
    {
        // An RD that is present but unreadable already got a diagnostic from OptionalFinite, so it
        // returns null without another one.
        if (operation.CornerRadius.IsPresent && radius is null) return null;
        // RD must lie between 0 and half the short side. For LA 100 and BR 60 that limit is 30, so
        // RD 35 is rejected.
        if (radius is < 0 || radius > half)
        {
            diagnostics.Add(FieldDiagnostic(
                operation, operation.CornerRadius, "MPR_GEOMETRY_POCKET_RADIUS_INVALID",
                "袋铣圆角半径须在零到短边一半之间。"));
            return null;
        }
        if (tool is not null)
        {
            // With a tool, its radius must fit within half the short side, and a positive RD must
            // be at least the tool radius. Example: RD 5 with a tool radius of 8 is rejected.
            if (tool.Radius > half || (radius > 0 && radius < tool.Radius))
            {
                diagnostics.Add(FieldDiagnostic(
                    operation, operation.Tool, "MPR_GEOMETRY_POCKET_TOOL_TOO_LARGE",
                    "实际刀具半径超过短边一半或指定圆角半径。"));
                return null;
            }
        }
        else if (radius is not > 0)
        {
            diagnostics.Add(FieldDiagnostic(
                operation, operation.CornerRadius, "MPR_GEOMETRY_POCKET_RADIUS_UNAVAILABLE",
                "缺失或为零的 RD 需要匹配的圆柱刀具才能确定袋腔轮廓。"));
            return null;
        }
        // A positive RD wins; otherwise the tool radius is used. Example: RD 0 with a radius-8
        // tool gives 8. When RD is not positive, a tool is always present here, because the other
        // case returned above.
        return radius is > 0 ? radius : tool!.Radius;
    }

    static MprPocketEffectiveStartZ? ResolvePocketStartZ(
        MprPocketOperation operation,
        MprWorkpieceGeometry? workpiece,
        List<MprDiagnostic> diagnostics)
    {
        // A finite ZA is used as given, even when it lies above or below the board.
        if (operation.Z.TryGetValue(out var z) && double.IsFinite(z))
        {
            return new MprPocketEffectiveStartZ(z, MprPocketStartZSource.ExplicitZa);
        }
        // Only an absent ZA falls back to the board thickness, that is, the top surface. A ZA that
        // is present but unreadable never falls back.
        if (!operation.Z.IsPresent && workpiece?.Size is { } size)
        {
            return new MprPocketEffectiveStartZ(
                size.Thickness,
                MprPocketStartZSource.WorkpieceTopDefault);
        }
        diagnostics.Add(FieldDiagnostic(
            operation,
            operation.Z,
            "MPR_GEOMETRY_POCKET_START_Z_UNAVAILABLE",
            operation.Z.IsPresent
                ? "袋铣 ZA 已存在但无法求值，不使用板厚回退。"
                : "袋铣缺少 ZA，且没有可用板厚 DI 作为默认起始高度。"));
        return null;
    }

    static bool CanProject(MprOperation operation, List<MprDiagnostic> diagnostics)
    {
        // Only Active passes. Inactive returns false silently, because the state logic already
        // reports it as Inactive.
        if (operation.Activation == MprActivationState.Active) return true;
        if (operation.Activation != MprActivationState.Inactive)
        {
            diagnostics.Add(Diagnostic(
                operation,
                "MPR_GEOMETRY_OPERATION_NOT_ACTIVE",
                $"加工 section 的激活状态为 {operation.Activation}，未生成几何。"));
        }
        return false;
    }

    static bool ResolveVerticalZ(
        MprVerticalDrillingOperation operation, MprWorkpieceGeometry? workpiece,
        List<MprDiagnostic> diagnostics, out double value)
    {
        // A readable ZA is used as is.
        if (operation.Z.TryGetValue(out value)) return true;
        // ZA 缺省表示使用整块板厚作为钻孔入口，这是 MPR 的数值哨兵，不能均解释为 0。
        if (!operation.Z.IsPresent && workpiece?.Size is { } size)
        {
            value = size.Thickness;
            return true;
        }
        diagnostics.Add(FieldDiagnostic(
            operation, operation.Z, "MPR_GEOMETRY_VERTICAL_DRILLING_Z_UNAVAILABLE",
            operation.Z.IsPresent
                ? "垂直钻 ZA 已存在但无法求值，不使用板厚回退。"
                : "垂直钻缺少 ZA，且没有可用板厚 DI 作为入口高度。"));
        return false;
    }

    static bool ResolveThroughWorkpieceLength(
        MprVerticalDrillingOperation operation, MprWorkpieceGeometry? workpiece,
        Point3 sideEntry, Vector3 sideDirection, List<MprDiagnostic> diagnostics,
        out double pathLength)
    {
        pathLength = 0d;
        // A through length needs the full board size. Without it, this hole is skipped with a
        // diagnostic.
        if (workpiece?.Size is not { } size)
        {
            diagnostics.Add(Diagnostic(
                operation,
                "MPR_GEOMETRY_VERTICAL_DRILLING_THROUGH_WORKPIECE_UNAVAILABLE",
                "通孔模式不使用 TI；缺少有效板件尺寸，无法计算板材贯穿长度。"));
            return false;
        }
        const double epsilon = 1e-8;
        // 板侧正 Z 总是朝向上表面，不能把 MinusZ 孔误投影出下表面。
        if (Math.Abs(sideDirection.X) <= epsilon && Math.Abs(sideDirection.Y) <= epsilon)
        {
            var exit = sideDirection.Z < 0 ? 0d : size.Thickness;
            pathLength = (exit - sideEntry.Z) / sideDirection.Z;
            if (double.IsFinite(pathLength) && pathLength > epsilon) return true;
        }
        else if (TryIntersectWorkpiece(
                sideEntry, sideDirection, size, 0, double.PositiveInfinity,
                out var entryDistance, out var exitDistance) &&
            double.IsFinite(exitDistance) &&
            exitDistance > entryDistance + epsilon)
        {
            pathLength = exitDistance;
            return true;
        }

        pathLength = 0d;
        diagnostics.Add(Diagnostic(
            operation,
            "MPR_GEOMETRY_VERTICAL_DRILLING_THROUGH_NO_INTERSECTION",
            "通孔刀轴无法确定正长度贯穿出口。"));
        return false;
    }

    static MprDrillingPath? ResolveFiniteMaterialPath(
        MprDrillingPath sidePath, MprWorkpieceGeometry? workpiece)
    {
        // Without a board size there is no material path, and the feature keeps only its
        // programmed paths.
        if (workpiece?.Size is not { } size) return null;
        // A zero or near-zero path is returned unchanged, because clipping it has nothing to
        // shorten.
        if (sidePath.Length <= 1e-8) return sidePath;
        if (!TryIntersectWorkpiece(
                sidePath.Entry, sidePath.Direction, size,
                0, sidePath.Length, out var startDistance, out var endDistance))
        {
            // An axis that misses the board still yields a material path, with zero length at the
            // programmed entry.
            return new MprDrillingPath(
                sidePath.Entry,
                sidePath.Direction,
                0,
                sidePath.LengthSource);
        }
        // The entry moves to where the axis enters the material, and lengths of 1e-8 or less snap
        // to 0. Example: entry Z 25, downward, length 30, thickness 19: the clip range is 6 to 25,
        // so the material path starts at Z 19 with length 19.
        var clampedLength = Math.Max(0, endDistance - startDistance);
        return new MprDrillingPath(
            sidePath.Entry + sidePath.Direction * startDistance,
            sidePath.Direction,
            clampedLength <= 1e-8 ? 0 : clampedLength,
            sidePath.LengthSource);
    }

    static bool TryIntersectWorkpiece(
        Point3 entry,
        Vector3 direction,
        MprSize3 size,
        double minimumDistance,
        double maximumDistance,
        out double startDistance,
        out double endDistance)
    {
        // This is a slab test against the box from 0 to the size on each axis. The near and far
        // distances start at the requested range and narrow axis by axis.
        const double epsilon = 1e-8;
        var near = minimumDistance;
        var far = maximumDistance;
        bool ClipAxis(double value, double axisDirection, double minimum, double maximum)
        {
            // A direction that is nearly parallel to this slab cannot narrow the range. It only
            // requires the coordinate to lie within the slab, with a tolerance.
            if (Math.Abs(axisDirection) <= epsilon)
            {
                return value >= minimum - epsilon && value <= maximum + epsilon;
            }
            var first = (minimum - value) / axisDirection;
            var second = (maximum - value) / axisDirection;
            if (first > second) (first, second) = (second, first);
            near = Math.Max(near, first);
            far = Math.Min(far, second);
            return far >= near - epsilon;
        }
        // The axes are clipped in the order X, Y, Z and stop at the first miss. After a miss, the
        // returned distances reflect only the axes checked so far.
        var intersects =
            ClipAxis(entry.X, direction.X, 0, size.Length) &&
            ClipAxis(entry.Y, direction.Y, 0, size.Width) &&
            ClipAxis(entry.Z, direction.Z, 0, size.Thickness);
        startDistance = near;
        endDistance = far;
        return intersects;
    }

    static bool ResolveDrillingSeries(
        MprDrillingOperation operation,
        int remainingInstances,
        List<MprDiagnostic> diagnostics,
        out DrillingSeries series)
    {
        bool Fail(MprField field, string code, string message)
        {
            diagnostics.Add(FieldDiagnostic(operation, field, code, message));
            return false;
        }
        series = default;
        // Each supported drilling type has its own series length field. Any other subtype throws
        // here.
        var length = operation switch
        {
            MprVerticalDrillingOperation value => value.SeriesLength,
            MprHorizontalDrillingOperation value => value.SeriesLength,
            MprAngledDrillingOperation value => value.SeriesLength,
            _ => throw new InvalidOperationException("钻孔类型没有定义孔组长度字段。")
        };
        // In length mode the hole count is floor(LA / AB) + 1. For example, LA 96 and AB 32 give 4
        // holes, and LA 0 gives a single hole.
        if (length.IsPresent)
        {
            // 长度模式与 AN 孔数互斥；不能把两者同时折叠成一个猜测的排列。
            if (operation.Count.IsPresent)
            {
                return Fail(length, "MPR_GEOMETRY_DRILLING_PATTERN_CONFLICT",
                    "AN 与 LA 同时存在，无法确定孔组排列模式。");
            }
            if (!length.TryGetValue(out var lengthValue) ||
                !double.IsFinite(lengthValue) || lengthValue < 0)
            {
                return Fail(length, "MPR_GEOMETRY_DRILLING_LENGTH_INVALID",
                    "长度模式需要可求值的非负 LA。");
            }
            if (!operation.Spacing.TryGetValue(out var spacing) ||
                !double.IsFinite(spacing) || spacing <= 0)
            {
                return Fail(operation.Spacing, "MPR_GEOMETRY_DRILLING_LENGTH_SPACING_UNSUPPORTED",
                    "长度模式当前需要明确的正有限孔距 AB，零或负孔距未覆盖。");
            }
            // The count is checked against the int range before it is rounded or converted, so the
            // later cast cannot receive an unrepresentable value.
            var exactCount = lengthValue / spacing;
            if (!double.IsFinite(exactCount) || exactCount >= int.MaxValue)
            {
                return Fail(length, "MPR_GEOMETRY_INSTANCE_LIMIT",
                    "长度与孔距推导的孔数超过可表示范围，未展开该孔组。");
            }
            // 只消除典型十进制舍入造成的端点偏差；真实更长的孔距仍会增加或截断。
            var nearestInteger = Math.Round(exactCount);
            // The tolerance is four units in the last place of the quotient. Example: 0.3 / 0.1
            // gives 2.9999999999999996, which lies within it, so it snaps to 3 and gives 4 holes
            // rather than 3. A quotient rounding to 0 is never snapped.
            var tolerance = 4d * (Math.BitIncrement(exactCount) - exactCount);
            if (nearestInteger >= 1 && Math.Abs(exactCount - nearestInteger) <= tolerance)
            {
                exactCount = nearestInteger;
            }
            if (exactCount >= int.MaxValue)
            {
                return Fail(length, "MPR_GEOMETRY_INSTANCE_LIMIT",
                    "长度模式孔数超过可表示范围，未展开该孔组。");
            }
            // The checked conversion turns an overflow of the plus-one into an OverflowException
            // instead of a wrapped count.
            var value = checked((int)Math.Floor(exactCount) + 1);
            // The count is checked against the budget before reserving, so this diagnostic can
            // point at LA instead of the generic limit.
            if (value > remainingInstances)
            {
                return Fail(length, "MPR_GEOMETRY_INSTANCE_LIMIT",
                    "长度模式推导的孔数超过本次剩余实例预算，未展开该孔组。");
            }
            // The full span has to be finite, or the positions of later holes could not be
            // computed.
            if (!double.IsFinite((value - 1d) * spacing))
            {
                return Fail(operation.Spacing, "MPR_GEOMETRY_NUMERIC_INVALID",
                    "孔组跨度不是有限数值，未生成部分孔组。");
            }
            series = new DrillingSeries(value, spacing);
            return true;
        }
        // In count mode an absent AN means one hole. A present AN must read as a non-negative
        // integer.
        var count = 1;
        if (operation.Count.IsPresent)
        {
            if (!operation.Count.TryGetValue(out count) || count < 0)
            {
                return Fail(operation.Count, "MPR_GEOMETRY_DRILLING_COUNT_INVALID", "孔数量 AN 必须是非负整数。");
            }
        }
        if (count > remainingInstances)
        {
            return Fail(operation.Count, "MPR_GEOMETRY_INSTANCE_LIMIT",
                "孔数量超过本次剩余实例预算，未展开该孔组。");
        }
        // 零孔是 MPR 的有效无操作；不要再要求已被语法无用的 AB 求值。
        if (count <= 1)
        {
            series = new DrillingSeries(count, 0d);
            return true;
        }
        // In count mode AB only has to be finite, so zero or negative spacing is accepted here,
        // unlike in length mode.
        if (!operation.Spacing.TryGetValue(out var interval) || !double.IsFinite(interval))
        {
            return Fail(operation.Spacing,
                operation.Spacing.IsPresent
                    ? "MPR_GEOMETRY_DRILLING_SPACING_INVALID"
                    : "MPR_GEOMETRY_DRILLING_SPACING_MISSING",
                "按数量排列多个孔需要可求值的 AB。");
        }
        if (!double.IsFinite((count - 1d) * interval))
        {
            return Fail(operation.Spacing, "MPR_GEOMETRY_NUMERIC_INVALID",
                "孔组跨度不是有限数值，未生成部分孔组。");
        }
        series = new DrillingSeries(count, interval);
        return true;
    }

    // PositionMode/MI 是首孔的顺序起点选择；零保持首孔为入口，一将入口移到孔组中心。
    static bool ResolveVerticalOriginShift(MprField<int> field, int count,
        double spacing, MprOperation operation,
        List<MprDiagnostic> diagnostics, out double shift)
    {
        // An absent MI or MI 0 keeps the first hole at the given point.
        if (!field.IsPresent || field.TryGetValue(out var mode) && mode == 0)
        {
            shift = 0;
            return true;
        }
        // MI 1 shifts back by half the span. Example: four holes 32 apart give a shift of -48, so
        // the offsets are -48, -16, 16 and 48.
        if (field.TryGetValue(out mode) && mode == 1)
        {
            shift = -(count - 1) * spacing / 2d;
            return true;
        }
        diagnostics.Add(FieldDiagnostic(
            operation, field, "MPR_GEOMETRY_VERTICAL_DRILLING_POSITION_MODE_INVALID",
            "垂直钻孔组起点模式 MI 当前只支持 0 或 1。"));
        shift = 0;
        return false;
    }

    static bool OptionalAngle(MprField<double> field, MprOperation operation, List<MprDiagnostic> diagnostics, out double angle)
    {
        // An absent angle means 0. A present angle must be readable and finite.
        if (!field.IsPresent)
        {
            angle = 0d;
            return true;
        }
        if (field.TryGetValue(out angle) && double.IsFinite(angle)) return true;
        diagnostics.Add(FieldDiagnostic(operation, field, "MPR_GEOMETRY_ANGLE_INVALID", "角度字段已存在但无法求值。"));
        return false;
    }

    static bool ResolveHorizontalDirection(MprHorizontalDrillingOperation operation, List<MprDiagnostic> diagnostics, out Vector3 direction)
    {
        direction = default;
        if (!operation.Direction.TryGetValue(out var mode))
        {
            diagnostics.Add(FieldDiagnostic(operation, operation.Direction, "MPR_GEOMETRY_HORIZONTAL_DIRECTION_INVALID", "水平钻 BM 无法解析为受支持方向。"));
            return false;
        }
        // The four axis modes map to unit vectors. Any other mode leaves the zero vector, so only
        // FreeAngle continues past the next line.
        direction = mode switch
        {
            MprHorizontalDrillingDirection.XPositive => new Vector3(1, 0, 0),
            MprHorizontalDrillingDirection.XNegative => new Vector3(-1, 0, 0),
            MprHorizontalDrillingDirection.YPositive => new Vector3(0, 1, 0),
            MprHorizontalDrillingDirection.YNegative => new Vector3(0, -1, 0),
            _ => default,
        };
        if (mode != MprHorizontalDrillingDirection.FreeAngle) return direction.Length > 0;
        if (!operation.FreeAngle.TryGetValue(out var degrees) || !double.IsFinite(degrees))
        {
            diagnostics.Add(FieldDiagnostic(operation, operation.FreeAngle, "MPR_GEOMETRY_HORIZONTAL_FREE_ANGLE_INVALID", "BM=C 时必须提供可求值的 WI 自由方向角。"));
            return false;
        }
        // WI is reduced modulo 360 before conversion. For example, 90 gives a direction of roughly
        // (0,1,0).
        var radians = ((degrees % 360d) * Math.PI) / 180d;
        direction = new Vector3(Math.Cos(radians), Math.Sin(radians), 0);
        return true;
    }

    static bool ResolveAngledDirection(MprAngledDrillingOperation operation, List<MprDiagnostic> diagnostics, out Vector3 direction)
    {
        // A tool axis perpendicular to the active plane always points along local -Z.
        if (operation.ToolAxisMode == MprAngledDrillingToolAxisMode.PerpendicularToActivePlane)
        {
            direction = new Vector3(0, 0, -1);
            return true;
        }
        if (operation.ToolAxisMode == MprAngledDrillingToolAxisMode.FreeOrientation &&
            operation.AAngle.TryGetValue(out var a) &&
            operation.CAngle.TryGetValue(out var c))
        {
            // A tilts the axis away from -Z and C turns it about Z, with a negative Y sine.
            // Example: A 0 gives (0,0,-1); A 90 with C 0 gives (1,0,0); A 90 with C 90 gives
            // roughly (0,-1,0).
            var aRadians = (a % 360d) * (Math.PI / 180d);
            var cRadians = (c % 360d) * (Math.PI / 180d);
            direction = new Vector3(
                Math.Sin(aRadians) * Math.Cos(cRadians),
                -Math.Sin(aRadians) * Math.Sin(cRadians),
                -Math.Cos(aRadians));
            return true;
        }
        diagnostics.Add(Diagnostic(operation, "MPR_GEOMETRY_ANGLED_DRILLING_FREE_AXIS_INCOMPLETE", "自由刀轴 A 角度钻必须同时提供可求值的 WI 与 CA。"));
        direction = default;
        return false;
    }

    static bool ResolveAngledSeriesStep(MprAngledDrillingOperation operation, DrillingSeries series, out Vector3 step)
    {
        step = default;
        // A single hole or an empty series needs no step, so the step stays zero.
        if (series.Count <= 1) return true;
        var interval = series.Spacing;
        if (operation.ToolAxisMode == MprAngledDrillingToolAxisMode.PerpendicularToActivePlane)
        {
            // Perpendicular-axis series step along local +Y.
            step = new Vector3(0, interval, 0);
            return true;
        }
        if (!operation.CAngle.TryGetValue(out var c)) return false;
        var radians = (c % 360d) * (Math.PI / 180d);
        // In free mode the step lies in XY, the horizontal part of the tool axis rotated by -90
        // degrees, as for horizontal drilling. C 0 gives (0,-interval,0); C 90 gives roughly
        // (-interval,0,0).
        step = new Vector3(-Math.Sin(radians) * interval, -Math.Cos(radians) * interval, 0);
        return true;
    }

    static bool RequiredDepth(MprField<double> field, MprOperation operation, List<MprDiagnostic> diagnostics, out double value)
    {
        // A depth of 0 is accepted. A finite negative depth gets an extra diagnostic on top of any
        // from Required.
        if (Required(field, operation, diagnostics, out value) && value >= 0) return true;
        if (value < 0)
        {
            diagnostics.Add(FieldDiagnostic(operation, field, "MPR_GEOMETRY_DRILLING_DEPTH_INVALID", "钻孔 TI 必须是非负路径长度。"));
        }
        return false;
    }

    static bool Required(MprField<double> field, MprOperation operation, List<MprDiagnostic> diagnostics, out double value)
    {
        // The field must be present, readable and finite. The diagnostic names the field's display
        // name, or its key when there is no definition.
        if (field.TryGetValue(out value) && double.IsFinite(value)) return true;
        diagnostics.Add(FieldDiagnostic(operation, field, "MPR_GEOMETRY_REQUIRED_FIELD_UNAVAILABLE", "几何所需字段 '" + (field.Definition?.DisplayName ?? field.Key) + "' 无法求值。"));
        return false;
    }

    static double? OptionalDiameter(MprField<double> field, MprOperation operation, List<MprDiagnostic> diagnostics)
    {
        // An absent diameter is not an error. A present diameter must be positive and finite.
        if (!field.IsPresent) return null;
        if (field.TryGetValue(out var value) && double.IsFinite(value) && value > 0) return value;
        diagnostics.Add(FieldDiagnostic(operation, field, "MPR_GEOMETRY_DRILLING_DIAMETER_INVALID", "孔径 DU 没有可用正值；编程轴线仍保留，但材料体积为 Unavailable。"));
        return null;
    }

    static double? OptionalFinite(MprField<double> field, MprOperation operation, List<MprDiagnostic> diagnostics)
    {
        // An absent field gives null with no diagnostic. A present field that cannot be read is
        // reported and also gives null.
        if (!field.IsPresent) return null;
        if (field.TryGetValue(out var value) && double.IsFinite(value)) return value;
        diagnostics.Add(FieldDiagnostic(operation, field, "MPR_GEOMETRY_OPTIONAL_FIELD_INVALID", "可选字段 '" + (field.Definition?.DisplayName ?? field.Key) + "' 已存在但无法求值。"));
        return null;
    }

    static double? OptionalPositive(MprField<double> field, MprOperation operation, List<MprDiagnostic> diagnostics)
    {
        // An unreadable value is reported only once, by OptionalFinite. Only a readable zero or
        // negative value gets the size diagnostic.
        var value = OptionalFinite(field, operation, diagnostics);
        if (value is null or > 0) return value;
        diagnostics.Add(FieldDiagnostic(operation, field, "MPR_GEOMETRY_OPTIONAL_SIZE_INVALID", "字段 '" + (field.Definition?.DisplayName ?? field.Key) + "' 必须大于 0。"));
        return null;
    }

    static double? Positive(MprField<double> field, MprSection source, string code, List<MprDiagnostic> diagnostics)
    {
        // Unlike the optional helpers, an absent workpiece dimension is reported too, using the
        // caller's specific code.
        if (field.TryGetValue(out var value) && double.IsFinite(value) && value > 0) return value;
        diagnostics.Add(new MprDiagnostic(
            code,
            MprDiagnosticSeverity.Warning,
            MprDiagnosticStage.Geometry,
            "板件字段 '" + (field.Definition?.DisplayName ?? field.Key) + "' 没有可用正值。",
            field.Source,
            source.Id,
            field.Definition?.Id));
        return null;
    }

    static bool UseCoordinate(
        MprCoordinateResolution resolution,
        List<MprDiagnostic> diagnostics,
        out MprTransformTrace trace)
    {
        // A resolution yields either a trace or an optional diagnostic. On failure the out value
        // is null, and every caller returns as soon as this reports false.
        if (resolution.Trace is { } resolved)
        {
            trace = resolved;
            return true;
        }
        if (resolution.Diagnostic is { } diagnostic) diagnostics.Add(diagnostic);
        trace = null!;
        return false;
    }

    /// <summary>
    /// This diagnostic points at the field's source and definition, so the location shown is the
    /// offending value.
    /// </summary>
    static MprDiagnostic FieldDiagnostic(
        MprOperation operation, MprField field, string code, string message)
        => new(code, MprDiagnosticSeverity.Warning, MprDiagnosticStage.Geometry, message,
            field.Source, operation.Source.Id, field.Definition?.Id);

    /// <summary>
    /// This diagnostic has no source location and identifies only the operation's section.
    /// </summary>
    static MprDiagnostic Diagnostic(MprOperation operation, string code, string message)
        => new(code, MprDiagnosticSeverity.Warning, MprDiagnosticStage.Geometry, message, null, operation.Source.Id);

    /// <summary>
    /// The default value, a count and spacing of 0, is what non-drilling operations pass along; no
    /// non-drilling projector reads it.
    /// </summary>
    readonly record struct DrillingSeries(int Count, double Spacing);
}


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
        if (pocket.SpecialMotion is not null) return NoPath(pocket.SpecialMotion, radius);
        // A tool, or a programmed nonzero corner radius, needs an effective corner radius to match
        // against.
        if (pocket.EffectiveCornerRadius is null
            && (tool is not null || (pocket.Operation.CornerRadius.IsPresent && pocket.CornerRadius != 0))) return NoPath("圆角半径无法确定或与实际刀具不匹配。", radius);
        if (pocket.SideStartCenter is not { } start || pocket.Length is not > 0 || pocket.Width is not > 0 || pocket.Depth is not > 0 || radius is not > Tolerance) return NoPath("袋铣示意需要已确定的起始高度、正长宽和正深度。", radius);
        if (pocket.Operation.Source.Get(MprPocketDefinitions.Direction).EffectiveValue is not int direction || direction is < 0 or > 1)
            return NoPath("袋铣铣削方向 DS 无法确定或尚不支持。", radius);
        if (pocket.Operation.Source.Get(MprPocketDefinitions.Lateral).EffectiveValue is not double overlap || overlap is < 0 or > 100)
            return NoPath("袋铣横向进刀 XY 需要 0 至 100 的有效比例。", radius);
        // An absent ZT falls back to 0, which means one pass at full depth.
        if (!Number(pocket, "ZT", 0, out var depthStep) || depthStep < 0) return NoPath("袋铣分层深度 ZT 需要有效的非负数。", radius);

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
        // 10, 6 and 4. A radius past the half span still gets the one ring that overlap 0 gets.
        var rings = overlap == 0 ? 1 : Math.Max(1, Math.Ceiling((halfSpan - radius.Value) / overlapStep) + 1);
        // Compares passes times rings, not the full segment count, so Add can still run out and
        // return through OverBudget.
        if (!double.IsFinite(passes * rings) || passes * rings > execution.RemainingPreviewSegments)
            return NoPath("袋铣示意的层数或内缩圈数超过路径预算。", radius);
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
                var entry = loop.Count == 0 ? current : loop[0].Start;
                // The first ring of each pass links to a point 3 above the pass depth, then
                // plunges to the loop start. The second Add sees the cursor already moved to that
                // point.
                if (ring == 0) {
                    var rapid = entry + axis * (Math.Min(depth, pass * step) + 3);
                    cursor ??= rapid;
                    if (!Add(Line(cursor.Value, rapid), MprToolMotionKind.Link) || !Add(Line(cursor.Value, entry))) return OverBudget(radius);
                } else {
                    // Later rings connect straight from the previous loop's end to this loop's
                    // start.
                    if (Clip(entry, MprToolMotionKind.Cutting) < 0) return OverBudget(radius);
                }
                foreach (var curve in loop) if (!Add(curve)) return OverBudget(radius);
            }
            // Retracts from wherever the pass ended; ring 0 guarantees the cursor is set.
            if (!Add(Line(cursor!.Value, cursor.Value + axis * (Math.Min(depth, pass * step) + 3)), MprToolMotionKind.Link)) return OverBudget(radius);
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
    private static MprToolPath NoPath(string reason, double? radius) => new([], MprToolPositionBasis.PocketIllustration, reason, radius);
    private static MprToolPath OverBudget(double? radius) => NoPath("袋铣示意超过本次几何投影的路径段预算。", radius);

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
