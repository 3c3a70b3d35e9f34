/*
 * Turns parsed contours into local and side-space path segments, then turns contour-milling
 * operations into oriented paths that are placed at ZA, extended and attached as features.
 * ProjectContours calls ProjectContour for each contour. ProjectContour first resolves points,
 * lines and arcs in one modal pass, then applies line splits and corner roundings in later passes
 * that rewrite neighbouring segments; elements it cannot resolve are marked unavailable and get
 * warnings. ProjectMilling finds the referenced contour through a number-keyed cache tied to the
 * contour list it last saw, and builds one ContourIndex of prefix sums per contour. It uses that
 * index to pick, count, check and copy the segments between two element references. Both entry
 * points use the segment budget and cancellation token of the shared execution object, and write
 * to the shared diagnostic list.
 */
using System.Diagnostics.CodeAnalysis;
using EvdeRa.Collision;

namespace EvdeRa;

internal sealed class MprContourGeometryBuilder
{
    /// <summary>
    /// Tolerance for every point match, length, Z and angle comparison in this class, taken per
    /// axis in coordinate units or in radians; its square is the threshold for half-circle arcs.
    /// </summary>
    private const double PointTolerance = 0.0000001;

    private readonly MprCoordinateResolver _coordinateResolver;
    private readonly MprWorkpieceGeometry? _workpiece;
    private readonly MprToolCatalog? _toolCatalog;
    private readonly bool _buildContourMillingMaterial;
    /// <summary>
    /// The list is shared with the caller: ProjectContour's Fail helper and AddCoordinateDiagnostic
    /// append to it directly, while AddDiagnostic also checks what is already in it to avoid
    /// repeats.
    /// </summary>
    private readonly List<MprDiagnostic> _diagnostics;
    private readonly MprGeometryExecution _execution;
    /// <summary>
    /// Created lazily. It holds the (section, code) pairs already present in _diagnostics, so
    /// AddDiagnostic can refuse a repeat; diagnostics without a SectionId never enter it.
    /// </summary>
    private HashSet<(MprSectionId Id, string Code)>? _seenDiagnostics;
    /// <summary>
    /// Number of leading entries of _diagnostics that have already been folded into
    /// _seenDiagnostics.
    /// </summary>
    private int _indexedDiagnosticCount;
    /// <summary>
    /// The contour list the cached slot dictionary was built for. It is compared by reference, so a
    /// different list instance with equal contents causes a rebuild.
    /// </summary>
    private IReadOnlyList<MprContourGeometry>? _indexedContours;
    /// <summary>
    /// Maps a contour number to its slot; a slot with a null Contour marks a duplicated number.
    /// ProjectMilling writes each lazily built ContourIndex back into this map, so a contour is
    /// indexed at most once while the same list is passed.
    /// </summary>
    private Dictionary<int, ContourSlot>? _contoursByNumber;

    /// <summary>初始化轮廓投影所需的坐标、材料和诊断上下文。</summary>
    public MprContourGeometryBuilder(
        MprCoordinateResolver coordinateResolver,
        MprWorkpieceGeometry? workpiece,
        MprToolCatalog? toolCatalog,
        bool buildContourMillingMaterial,
        List<MprDiagnostic> diagnostics,
        MprGeometryExecution execution)
    {
        _coordinateResolver = coordinateResolver;
        _workpiece = workpiece;
        _toolCatalog = toolCatalog;
        // Only handed on to each MprContourMillingFeature; nothing else in this class reads it.
        _buildContourMillingMaterial = buildContourMillingMaterial;
        _diagnostics = diagnostics;
        _execution = execution;
    }

    /// <summary>把源轮廓按坐标系投影为 side 局部线段。</summary>
    public IReadOnlyList<MprContourGeometry> ProjectContours(IReadOnlyList<MprContour> sources)
    {
        // Contours that fail the budget or the numeric checks are left out entirely, so the result
        // can be shorter than sources and its positions need not match them.
        List<MprContourGeometry> result = [];
        foreach (var source in sources)
        {
            _execution.CancellationToken.ThrowIfCancellationRequested();
            // Reserves one budget unit per source element before projecting. A refused reservation
            // skips only this contour, and the loop goes on with the next one.
            if (!_execution.ReserveSegments(source.Elements.Count))
            {
                AddDiagnostic(source.Source, "MPR_GEOMETRY_SEGMENT_LIMIT", "源轮廓超过本次路径段预算，未展开。");
                continue;
            }

            try
            {
                var contour = ProjectContour(source);
                // A single non-finite side start, end or arc center throws into the catch below,
                // so the whole contour is dropped rather than kept in part.
                if (contour.Segments.Any(segment => !MprMaterialBoundary.IsFinite(segment.SideStart) ||
                                                    !MprMaterialBoundary.IsFinite(segment.SideEnd) ||
                                                    segment.SideArcCenter is { } arcCenter && !MprMaterialBoundary.IsFinite(arcCenter)))
                    throw new ArithmeticException();

                // Reading Curve for every segment happens inside the try. Any caught exception
                // type raised while Curve is obtained therefore drops this contour here, not in
                // later code.
                foreach (var segment in contour.Segments)
                    _ = segment.Curve;

                result.Add(contour);
            }
            catch (Exception exception) when (exception is ArithmeticException
                                                   or ArgumentOutOfRangeException
                                                   or InvalidOperationException)
            {
                // Warnings that ProjectContour appended before the exception stay in the shared
                // list; this one is added once per section.
                AddDiagnostic(source.Source, "MPR_GEOMETRY_NUMERIC_INVALID", "轮廓没有有限有效的空间路径，未生成部分曲线。");
            }
        }

        return result.AsReadOnly();
    }

    /// <summary>把轮廓铣命令转换为绝对 side 编程路径，并写入一个原始命令事实。</summary>
    public void ProjectMilling(
        MprContourMillingOperation operation,
        IReadOnlyList<MprContourGeometry> contours,
        List<MprFeatureInstance> features)
    {
        // EA and EE must both resolve to contour and element references before anything else is
        // checked.
        if (!operation.StartPoint.TryGetValue(out var start) || !operation.EndPoint.TryGetValue(out var end))
        {
            AddDiagnostic(operation.Source, "MPR_GEOMETRY_CONTOUR_MILLING_REFERENCE_UNRESOLVED", "轮廓铣 EA/EE 为空或无法解析，未生成编程路径。");
            return;
        }
        // ZA must be finite, because every path point later takes its Z from it, either as an
        // absolute value or as an offset.
        if (!operation.Z.TryGetValue(out var localZ) || !double.IsFinite(localZ))
        {
            AddDiagnostic(operation.Source, "MPR_GEOMETRY_CONTOUR_MILLING_Z_UNRESOLVED", "轮廓铣 ZA 为空或无法求值，不能生成具有物理高度的编程路径。");
            return;
        }

        // Both references must name the same contour number; the contour itself is looked up only
        // after this check passes.
        if (start.ContourNumber != end.ContourNumber)
        {
            AddDiagnostic(operation.Source, "MPR_GEOMETRY_CONTOUR_MILLING_CONTOUR_MISMATCH", $"轮廓铣 EA={start} 与 EE={end} 指向不同轮廓。");
            return;
        }

        // A missing number and a duplicated number both give a default slot with a null Contour;
        // targetFound is used only to pick the message.
        var contourSlots = GetContourSlots(contours);
        var targetFound = contourSlots.TryGetValue(start.ContourNumber, out var slot);
        var contour = slot.Contour;
        if (contour is null)
        {
            AddDiagnostic(
                operation.Source,
                "MPR_GEOMETRY_CONTOUR_MILLING_REFERENCE_UNRESOLVED",
                targetFound
                    ? $"轮廓 ]{start.ContourNumber} 存在重复定义，无法确定加工目标。"
                    : $"轮廓铣引用的轮廓 ]{start.ContourNumber} 不存在。");
            return;
        }
        var index = slot.Index;
        // The index is built on first use and stored back into the cached dictionary, so later
        // operations on the same contour reuse it.
        if (index is null)
        {
            index = new ContourIndex(contour, _execution.CancellationToken);
            contourSlots[start.ContourNumber] = new ContourSlot(contour, index);
        }
        _execution.CancellationToken.ThrowIfCancellationRequested();
        // An element number that occurs twice is stored as -1 in the index and fails here, just
        // like a number that does not exist.
        if (!index.TryGetElementIndex(start.ElementNumber, out var startIndex) || !index.TryGetElementIndex(end.ElementNumber, out var endIndex))
        {
            AddDiagnostic(operation.Source, "MPR_GEOMETRY_CONTOUR_MILLING_REFERENCE_UNRESOLVED", $"轮廓铣引用 {start} -> {end} 无法唯一定位到源 $E 元素。");
            return;
        }
        var startElement = contour.Elements[startIndex];
        var endElement = contour.Elements[endIndex];
        // Only the side end point is required, even for an element marked unavailable, because the
        // milling path starts and ends at these end points.
        if (!IsSupportedBoundary(startElement) || !IsSupportedBoundary(endElement))
        {
            AddDiagnostic(operation.Source, "MPR_GEOMETRY_CONTOUR_MILLING_BOUNDARY_UNSUPPORTED", $"轮廓铣边界命令 {startElement.Command} -> {endElement.Command} 没有可追溯路径段。");
            return;
        }
        // On an open contour the same element cannot be both start and end; on a closed one that
        // case becomes a full loop below.
        if (!contour.HasClosedTraversal && startIndex == endIndex)
        {
            AddDiagnostic(operation.Source, "MPR_GEOMETRY_CONTOUR_MILLING_OPEN_LOOP_UNSUPPORTED", $"轮廓铣引用 {start} -> {end} 要求返回同一点，但源轮廓未闭合。");
            return;
        }

        // RI only has meaning for a closed contour.  An open path takes the one
        // direction that forms a continuous branch between the two references.
        _execution.CancellationToken.ThrowIfCancellationRequested();
        ContourSelection selection;
        MprContourTraversalDirection direction;
        if (contour.HasClosedTraversal)
        {
            if (!operation.Forward.TryGetValue(out var forwardTraversal))
            {
                AddDiagnostic(operation.Source, "MPR_GEOMETRY_CONTOUR_MILLING_DIRECTION_UNRESOLVED", "封闭轮廓需要可求值的 RI 才能确定编程遍历方向。");
                return;
            }

            direction = forwardTraversal
                ? MprContourTraversalDirection.Forward
                : MprContourTraversalDirection.Reverse;
            // A full loop is chosen either for the same element twice, or for two different
            // elements whose side end points and local command points both coincide within
            // tolerance.
            var fullLoop = startIndex == endIndex ||
                           PointsNear(startElement.SideEnd, endElement.SideEnd) &&
                           PointsNear(startElement.LocalCommandPoint, endElement.LocalCommandPoint);
            // When RI is false the walk goes backward. SelectRange stores that range in forward
            // element order, and Materialize copies it back to front.
            selection = SelectRange(contour.Elements.Count, startIndex, endIndex, reverse: !forwardTraversal, fullLoop);
        }
        else
        {
            // Both directions are tried without a full loop. Exactly one of them must join the two
            // reference end points continuously; if both do or neither does, the operation stops.
            var forwardSelection = SelectRange(contour.Elements.Count, startIndex, endIndex, false, false);
            var reverseSelection = SelectRange(contour.Elements.Count, startIndex, endIndex, true, false);
            var forwardPath = index.IsContinuousPath(forwardSelection, startElement.SideEnd, endElement.SideEnd);
            var reversePath = index.IsContinuousPath(reverseSelection, startElement.SideEnd, endElement.SideEnd);
            if (forwardPath == reversePath)
            {
                AddDiagnostic(operation.Source,
                    forwardPath ? "MPR_GEOMETRY_CONTOUR_MILLING_DIRECTION_AMBIGUOUS" : "MPR_GEOMETRY_CONTOUR_MILLING_PATH_DISCONNECTED",
                    forwardPath
                        ? $"开放轮廓 {start} -> {end} 同时形成正反两条连续路径。"
                        : $"开放轮廓 {start} -> {end} 无法形成连续路径。");
                return;
            }

            direction = forwardPath
                ? MprContourTraversalDirection.Forward
                : MprContourTraversalDirection.Reverse;
            selection = forwardPath ? forwardSelection : reverseSelection;
        }
        // The count covers the main range plus any elements wrapped past the contour seam, taken
        // from the index's prefix offsets.
        var segmentCount = index.GetSegmentCount(selection);
        // Three budget units are reserved per selected segment. The checked product throws
        // OverflowException instead of wrapping to a small or negative reservation.
        if (!_execution.ReserveSegments(checked(segmentCount * 3)))
        {
            AddDiagnostic(operation.Source, "MPR_GEOMETRY_SEGMENT_LIMIT", "加工路径超过本次路径段预算，未展开。");
            return;
        }
        _execution.CancellationToken.ThrowIfCancellationRequested();

        // An incomplete range is reported once, the message is kept on the
        // feature and the supported geometry is still processed.
        string? incompleteRangeMessage = index.HasIncompleteElements(selection)
            ? "所选加工范围包含未确定的轮廓命令或受其影响的线段。"
            : null;
        if (incompleteRangeMessage is not null)
        {
            AddDiagnostic(
                operation.Source,
                "MPR_GEOMETRY_CONTOUR_MILLING_RANGE_INCOMPLETE",
                incompleteRangeMessage);
        }
        // This check comes after the incomplete-range warning, so an empty selection still reports
        // that warning but creates no feature.
        if (segmentCount == 0)
            return;

        // A selection may cross the contour seam; its raw segments must still
        // join into one path.
        if (incompleteRangeMessage is null && !index.AreRawSegmentsContinuous(selection))
        {
            // This check is skipped for an incomplete range, because invalidated elements leave
            // gaps that have already been reported.
            AddDiagnostic(operation.Source, "MPR_GEOMETRY_CONTOUR_MILLING_PATH_DISCONNECTED", $"轮廓铣引用 {start} -> {end} 选出的 side 路径不连续。");
            return;
        }

        // Forward segments are taken as stored. For a reverse walk each segment is rebuilt with
        // its endpoints swapped and its arc direction flipped.
        IReadOnlyList<MprContourSegment> path = index.Materialize(selection, segmentCount, _execution.CancellationToken);
        // A relative ZA is added to each point's own local Z; an absolute ZA replaces the Z of
        // every start, end and arc center. Side points are then recomputed from the new local
        // points.
        path = SetLocalZ(
            path,
            localZ,
            operation.Z.Expression?.IsRelative == true);
        // On failure the operation ends here; TryExtendPath has already added any warning it
        // raises.
        if (!TryExtendPath(operation, path, out path))
            return;
        // After ZA and the extensions are applied the side path must still join.
        if (incompleteRangeMessage is null && !AreContinuous(path))
        {
            AddDiagnostic(operation.Source, "MPR_GEOMETRY_CONTOUR_MILLING_PATH_DISCONNECTED", "轮廓铣路径放置到 ZA 后未形成连续 side 路径。");
            return;
        }

        // An incomplete range is always Unresolved, even if its remaining segments happen to
        // close.
        var pathState = incompleteRangeMessage is not null
            ? MprContourMillingPathState.Unresolved
            : IsClosed(path) ? MprContourMillingPathState.ClosedLoop : MprContourMillingPathState.Range;
        // pathZ is the shared local Z when every segment start and end lies within tolerance of
        // the first start's Z. Otherwise it is null, for example when a relative ZA is applied
        // over a contour whose Z varies.
        var pathZ = path.All(segment =>
            Math.Abs(segment.LocalStart.Z - path[0].LocalStart.Z) <= PointTolerance &&
            Math.Abs(segment.LocalEnd.Z - path[0].LocalStart.Z) <= PointTolerance)
            ? path[0].LocalStart.Z
            : (double?)null;
        // The axial profile is computed from side Z, separately from the local pathZ handed to the
        // feature.
        var axialProfile = CreateAxialProfile(pathZ, path);
        // The compensator receives the final extended path and its state. A message about
        // unsupported motion is reported, but the feature is still added.
        var compensation = MprContourPathCompensator.Create(operation, path, pathState, _toolCatalog,
            _execution.CancellationToken, out var motionUnsupportedMessage);
        if (motionUnsupportedMessage is not null)
        {
            AddDiagnostic(
                operation.Source,
                "MPR_GEOMETRY_CONTOUR_MOTION_UNSUPPORTED",
                motionUnsupportedMessage);
        }

        features.Add(new MprContourMillingFeature(
            operation,
            start,
            end,
            startElement,
            endElement,
            contour,
            path,
            pathState,
            direction,
            pathZ,
            axialProfile,
            compensation,
            _buildContourMillingMaterial,
            incompleteRangeMessage,
            motionUnsupportedMessage));
    }

    private MprContourGeometry ProjectContour(MprContour source)
    {
        // Start mark in the shared list. Coordinate warnings and Fail warnings added after it are
        // copied into the returned geometry.
        var diagnosticStart = _diagnostics.Count;
        // Resolved with no coordinate field, to get the contour's own system before any element
        // names one.
        var coordinateResolution = _coordinateResolver.Resolve(source.Source, null);
        AddCoordinateDiagnostic(coordinateResolution);
        // The coordinate system is modal: it stays active for the following
        // commands until an element names another one.
        var currentTrace = coordinateResolution.Trace;
        var elements = new List<MprContourElementGeometry>(source.Elements.Count);
        // For each element, the previous tool position expressed in that element's local system;
        // null when no position is carried.
        var localStarts = new Point3?[source.Elements.Count];
        // Holds at most one segment per element index. Later passes overwrite or clear entries,
        // and the non-null ones become the contour's segments in element order.
        var curves = new MprContourSegment?[source.Elements.Count];
        // Holds the last end point in side coordinates (it is assigned SideEnd), so it can be
        // re-expressed in whatever local system the next element uses.
        Point3? currentLocal = null;
        // Number of the most recent line or arc. It is passed to split elements as their parent,
        // and cleared by anything that is not a split.
        int? currentArcElementNumber = null;

        for (var index = 0; index < source.Elements.Count; index++)
        {
            _execution.CancellationToken.ThrowIfCancellationRequested();
            var element = source.Elements[index];
            if (element.CoordinateSystem.IsPresent)
            {
                coordinateResolution = _coordinateResolver.Resolve(element.Source, element.CoordinateSystem);
                AddCoordinateDiagnostic(coordinateResolution);
                currentTrace = coordinateResolution.Trace;
            }

            // The carried side point is mapped into the current element's local frame, so a change
            // of coordinate system between elements keeps the same physical position.
            var localStart = currentTrace is not null && currentLocal is { } sidePoint
                ? currentTrace.LocalToSide.ToLocal(sidePoint)
                : (Point3?)null;
            // elements.Count equals index at this point, because exactly one geometry is added per
            // iteration.
            localStarts[elements.Count] = localStart;
            var geometry = ProjectElement(element, localStart, currentArcElementNumber, currentTrace);
            elements.Add(geometry);
            // Corners and chamfers keep the tool position for the next element. Splits keep both
            // the position and the parent number, so a run of KSL still refers to the line before
            // it.
            switch (geometry.Command)
            {
                case MprContourCommand.StartPoint:
                    currentLocal = geometry.SideEnd;
                    currentArcElementNumber = null;
                    break;
                case MprContourCommand.Line:
                    currentLocal = geometry.SideEnd;
                    currentArcElementNumber = element.Number;
                    break;
                case MprContourCommand.Arc:
                    currentLocal = geometry.SideEnd;
                    currentArcElementNumber = element.Number;
                    break;
                case MprContourCommand.CornerRounding:
                case MprContourCommand.CorrectedCornerRounding:
                case MprContourCommand.Chamfer:
                    currentArcElementNumber = null;
                    break;
                case MprContourCommand.SplitLine:
                case MprContourCommand.SplitArc:
                    break;
                default:
                    currentLocal = null;
                    currentArcElementNumber = null;
                    break;
            }

            // Grammar recovery can group two commands.  There is then no single
            // tool path state that can be safely carried forward.
            if (element.Commands.Count != 1)
                currentLocal = null;
        }

        // True when the first element's side end meets the final carried position, meaning the
        // last command returns to where the contour began. This later lets a corner on the last
        // element wrap forward.
        var wrapContinuous = elements.Count > 0 && PointsNear(
            elements[0].SideEnd,
            currentLocal);
        // Second pass: lines and arcs are built from the stored starts. Corners and splits wait
        // for later passes, because they rewrite neighbouring segments that must already exist.
        for (var index = 0; index < elements.Count; index++)
        {
            _execution.CancellationToken.ThrowIfCancellationRequested();
            var element = elements[index];
            if (element.Source.Commands.Count != 1)
            {
                Fail(index, "MPR_GEOMETRY_CONTOUR_COMMAND_UNSUPPORTED", "元素没有唯一可解释的轮廓命令。");
                continue;
            }

            switch (element.Command)
            {
                case MprContourCommand.CornerRounding:
                case MprContourCommand.CorrectedCornerRounding:
                case MprContourCommand.Chamfer:
                case MprContourCommand.SplitLine:
                case MprContourCommand.SplitArc:
                    break;
                case MprContourCommand.StartPoint:
                    // A point element needs only a resolved side end and produces no segment.
                    if (element.SideEnd is not null) break;
                    Fail(index, "MPR_GEOMETRY_CONTOUR_POINT_UNRESOLVED", "KP 缺少可用坐标或坐标变换。");
                    break;
                case MprContourCommand.Line:
                    // A line runs from the carried start to its own target, in the system active
                    // for that element.
                    if (TryCreateLine(element, localStarts[index], out var line))
                        curves[index] = line;
                    else
                        Fail(index, "MPR_GEOMETRY_CONTOUR_LINE_UNRESOLVED", "KL 缺少可用起点、终点或坐标变换。");
                    break;
                case MprContourCommand.Arc:
                    string? arcFailure = null;
                    // An arc with no carried start fails with the default message; otherwise
                    // TryCreateArc's own reason is used.
                    if (localStarts[index] is { } previousLocal &&
                        TryCreateCommandArc(element, previousLocal, out var arc, out arcFailure))
                    {
                        curves[index] = arc;
                        // The element takes over the arc's end, center, radius and direction, so a
                        // derived center also appears on the element.
                        SetDerivedArcElement(elements, index, arc);
                    }
                    else
                    {
                        Fail(index, "MPR_GEOMETRY_CONTOUR_ARC_UNRESOLVED", arcFailure ?? "KA 缺少可用起点。");
                    }
                    break;
                default:
                    Fail(index, "MPR_GEOMETRY_CONTOUR_COMMAND_UNSUPPORTED", "轮廓命令未知，后续位置需重新建立依据。");
                    break;
            }
        }

        // Third pass: line splits. The element just before a run of KSL/KSA is the base; on
        // success the base and each split element receive consecutive pieces of the base line.
        for (var index = 0; index < elements.Count; index++)
        {
            if (elements[index].Command is not (MprContourCommand.SplitLine or MprContourCommand.SplitArc))
                continue;

            // Preserve the original grouped command count for diagnostics while
            // interpreting a contiguous KSL/KSA cluster as one split operation.
            var splitStart = index;
            while (index + 1 < elements.Count && elements[index + 1].Command is
                   MprContourCommand.SplitLine or MprContourCommand.SplitArc)
            {
                index++;
            }

            // sourceIndex is -1 when the run opens the contour; baseCurve is then null and the
            // whole run fails.
            var sourceIndex = splitStart - 1;
            var baseCurve = sourceIndex >= 0 ? curves[sourceIndex] : null;
            var points = new List<Point3>();
            // Only a resolved straight base can be split. An arc base, a missing base or a base
            // cleared earlier all fail here.
            var failure = baseCurve?.Kind == MprContourSegmentKind.Line
                ? null
                : "分割命令没有已确定的基础直线；圆弧分割规则尚未验证。";
            // The base length is measured in local 3D, and AV distances are taken along it.
            var sourceLength = baseCurve is null ? 0 : (baseCurve.LocalEnd - baseCurve.LocalStart).Length;
            // AV/KSL positions are cumulative measurements along the source
            // command.  A signed AV means "relative to the endpoint", while
            // KSA segmentation is outside these command semantics.
            var previousDistance = 0.0;
            for (var splitIndex = splitStart; splitIndex <= index && failure is null; splitIndex++)
            {
                _execution.CancellationToken.ThrowIfCancellationRequested();
                var split = elements[splitIndex];
                var distance = Finite(split.Source.SplitDistance);
                // Each split needs KSL (KSA always fails), a single command, exactly the base's
                // transform, a construction distance that is absent or zero, and a finite AV.
                if (split.Command != MprContourCommand.SplitLine ||
                    split.Source.Commands.Count != 1 ||
                    split.TransformTrace?.LocalToSide != baseCurve!.TransformTrace.LocalToSide ||
                    split.Source.ConstructionDistance.IsPresent && Finite(split.Source.ConstructionDistance) != 0 ||
                    distance is null)
                {
                    failure = "KSL 需要已求值的 AV、相同坐标系和已支持的构造方式。";
                    break;
                }

                // Example: a base of length 100 with AV 20 and then AV -30 resolves to 20 and 70,
                // giving pieces 0-20, 20-70 and 70-100.
                var resolvedDistance = distance.Value < 0
                    ? sourceLength + distance.Value
                    : distance.Value;
                // Positions must rise strictly and stay inside the line by more than the
                // tolerance, so a repeated position or a split at either end is rejected.
                if (!double.IsFinite(sourceLength) ||
                    resolvedDistance <= previousDistance + PointTolerance ||
                    resolvedDistance >= sourceLength - PointTolerance)
                {
                    failure = "KSL 分割位置必须按源顺序位于基础直线内部，不能重复或越界。";
                    break;
                }

                // Each split point ends one piece; the last piece ends at the
                // end of the base line.
                points.Add(baseCurve.LocalStart + (baseCurve.LocalEnd - baseCurve.LocalStart) *
                           (resolvedDistance / sourceLength));
                previousDistance = resolvedDistance;
            }

            if (failure is not null)
            {
                // The warning is attached to the first split. The base and every element of the
                // run are then cleared, including their end points, so no later step uses the
                // unsplit base.
                var issue = Fail(splitStart, "MPR_GEOMETRY_CONTOUR_SPLIT_UNRESOLVED", failure);
                // A split suffix belongs to its source command.  Until that
                // command and the suffix are valid together, the source output
                // must not be treated as authoritative.
                for (var invalidIndex = Math.Max(0, sourceIndex); invalidIndex <= index; invalidIndex++)
                    Invalidate(invalidIndex, issue);
                continue;
            }

            // Pieces are rebuilt in local coordinates with the base's trace. points[k] ends piece
            // k and the last piece ends at the base end, so k splits yield k + 1 line segments.
            var previousEnd = baseCurve!.LocalStart;
            for (var splitIndex = sourceIndex; splitIndex <= index; splitIndex++)
            {
                var terminal = splitIndex == index ? baseCurve.LocalEnd : points[splitIndex - sourceIndex];
                var split = CreateSegment(MprContourSegmentKind.Line, previousEnd, terminal, null, null, null, baseCurve.TransformTrace, elements[splitIndex].Source);
                curves[splitIndex] = split;
                // Each split element records the start of its piece as its split point; the base
                // element has none.
                elements[splitIndex] = elements[splitIndex] with
                {
                    LocalEnd = terminal,
                    SideEnd = split.SideEnd,
                    EndpointSource = MprContourEndpointSource.Derived,
                    LocalSplitPoint = splitIndex == sourceIndex ? null : previousEnd,
                    SideSplitPoint = splitIndex == sourceIndex ? null : split.SideStart
                };
                previousEnd = terminal;
            }
        }

        // Fourth pass: corner commands. It runs after the splits, so a KR next to a split run
        // trims the adjacent piece rather than the whole base line.
        for (var index = 0; index < elements.Count; index++)
        {
            _execution.CancellationToken.ThrowIfCancellationRequested();
            var command = elements[index];
            if (command.Command is not (MprContourCommand.CornerRounding or MprContourCommand.CorrectedCornerRounding or MprContourCommand.Chamfer))
                continue;

            var previousIndex = index - 1;
            // On the last element, the following neighbour wraps to element 1 when the contour
            // returns to its start, skipping element 0, whose end is the shared point. Otherwise a
            // trailing corner has no next line.
            var nextIndex = index + 1 < elements.Count ? index + 1 : wrapContinuous ? 1 : -1;
            string? arcFailure = null;
            // Only CornerRounding is built. CorrectedCornerRounding and Chamfer always fall
            // through to the unsupported warning, and a KR must also share the previous line's
            // transform.
            if (command.Command == MprContourCommand.CornerRounding &&
                command.Source.Commands.Count == 1 &&
                command.Radius is > 0 &&
                previousIndex >= 0 && nextIndex >= 0 && nextIndex < elements.Count &&
                curves[previousIndex] is { } first && curves[nextIndex] is { } second &&
                command.TransformTrace?.LocalToSide == first.TransformTrace.LocalToSide &&
                TryCreateCornerRounding(first, second, command.Radius.Value, command,
                    out var adjustedFirst, out var arc, out var adjustedSecond, out arcFailure))
            {
                // The next element's record is left as it is, because only the start of its
                // segment moved; its end point is still the commanded one.
                curves[previousIndex] = adjustedFirst;
                curves[index] = arc;
                curves[nextIndex] = adjustedSecond;
                elements[previousIndex] = elements[previousIndex] with
                {
                    LocalEnd = adjustedFirst.LocalEnd,
                    SideEnd = adjustedFirst.SideEnd,
                    EndpointSource = MprContourEndpointSource.Derived
                };
                SetDerivedArcElement(elements, index, arc);
                continue;
            }

            // On failure the corner keeps its end, the previous element loses its end, and the
            // next element keeps its end; all three lose their segments.
            var issue = Fail(index,
                command.Command == MprContourCommand.CornerRounding
                    ? "MPR_GEOMETRY_CONTOUR_CORNER_UNRESOLVED"
                    : "MPR_GEOMETRY_CONTOUR_COMMAND_UNSUPPORTED",
                arcFailure ?? "该角点无法从已支持的命令和相邻直线确定，受影响线段未输出。");
            if (previousIndex >= 0) Invalidate(previousIndex, issue);
            if (nextIndex >= 0 && nextIndex < elements.Count) Invalidate(nextIndex, issue, false);
        }

        // Collected after every pass, so segments removed by Invalidate are excluded and the order
        // follows the element index.
        var usable = curves.OfType<MprContourSegment>().ToArray();
        var allElementsComplete = elements.All(element => element.State == MprProjectionState.Complete);

        // Records a warning at the element's source position and marks the element unavailable
        // without clearing its end points. ProjectMilling can therefore still use such an element
        // as a boundary.
        MprDiagnostic Fail(int index, string code, string message)
        {
            var element = elements[index];
            var issue = new MprDiagnostic(
                code,
                MprDiagnosticSeverity.Warning,
                MprDiagnosticStage.Geometry,
                message,
                element.Source.Source.Source,
                element.Source.Source.Id);
            _diagnostics.Add(issue);
            Invalidate(index, issue, false);
            return issue;
        }

        // Marks the element unavailable, appends the issue to its diagnostics without repeating
        // it, removes its segment and, by default, clears its end points and endpoint source.
        void Invalidate(int index, MprDiagnostic issue, bool clearEnd = true)
        {
            var element = elements[index];
            elements[index] = element with
            {
                State = MprProjectionState.Unavailable,
                Diagnostics = Array.AsReadOnly(element.Diagnostics.Append(issue).Distinct().ToArray()),
                LocalEnd = clearEnd ? null : element.LocalEnd,
                SideEnd = clearEnd ? null : element.SideEnd,
                EndpointSource = clearEnd ? MprContourEndpointSource.None : element.EndpointSource
            };
            curves[index] = null;
        }

        // Diagnostics may already exist for this object before projection.
        // Only new diagnostics belong to this projection result.
        return new MprContourGeometry(source, elements, usable,
            allElementsComplete && IsClosed(usable),
            _diagnostics.Skip(diagnosticStart).ToArray(),
            wrapContinuous || allElementsComplete && IsClosed(usable));
    }

    private MprContourElementGeometry ProjectElement(
        MprContourElement source,
        Point3? current,
        int? parentElementNumber,
        MprTransformTrace? trace)
    {
        // X and Y are absolute unless their expression is relative; a relative value is added to
        // the carried position, and with no carried position it stays unknown.
        var x = CommandCoordinate(source.X, current?.X);
        var y = CommandCoordinate(source.Y, current?.Y);
        // A missing Z inherits the carried Z. Only a start point with nothing carried defaults to
        // 0; other commands stay unresolved.
        var z = source.Z.IsPresent
            ? CommandCoordinate(source.Z, current?.Z)
            : current?.Z ?? (source.PrimaryCommand == MprContourCommand.StartPoint ? 0d : null);
        var local = x is null || y is null || z is null
            ? (Point3?)null
            : new Point3(x.Value, y.Value, z.Value);
        // A local point that is not finite is treated as unresolved.
        if (local is { } validatedLocal && !MprMaterialBoundary.IsFinite(validatedLocal))
            local = null;
        var projectedX = Finite(source.ProjectedX);
        var projectedY = Finite(source.ProjectedY);
        // The projected point needs both X and Y; its Z defaults to 0.
        var projected = projectedX is null || projectedY is null
            ? (Point3?)null
            : new Point3(projectedX.Value, projectedY.Value, Finite(source.ProjectedZ) ?? 0);
        // Only KP, KL and KA get a commanded end. Corners and splits receive theirs later from
        // derived geometry.
        var localTarget = source.PrimaryCommand is MprContourCommand.StartPoint or MprContourCommand.Line or MprContourCommand.Arc ? local : null;
        var localCenterI = Finite(source.CenterI);
        var localCenterJ = Finite(source.CenterJ);
        // The center's Z comes from the target, then from the carried Z, then 0.
        var center = localCenterI is null || localCenterJ is null
            ? (Point3?)null
            : new Point3(
                localCenterI.Value,
                localCenterJ.Value,
                localTarget?.Z ?? current?.Z ?? 0);
        // Every point is also transformed into side coordinates when a trace exists; without a
        // trace the side values are null.
        return new MprContourElementGeometry(
            source,
            source.PrimaryCommand,
            localTarget,
            Transform(trace, localTarget),
            localTarget is null ? MprContourEndpointSource.None : MprContourEndpointSource.Command,
            local,
            Transform(trace, local),
            projected,
            Transform(trace, projected),
            center,
            Transform(trace, center),
            PositiveFinite(source.Radius),
            ResolveArcDirection(source.Direction),
            source.PrimaryCommand is MprContourCommand.SplitLine or MprContourCommand.SplitArc
                ? parentElementNumber
                : null,
            trace);
    }

    private bool TryCreateLine(
        MprContourElementGeometry element,
        Point3? current,
        [NotNullWhen(true)] out MprContourSegment? line)
    {
        // A carried start, a commanded end and a trace are all required and must be finite. The
        // line is rejected again if the transform produces non-finite side points.
        if (current is not null &&
            element.LocalEnd is { } end &&
            element.TransformTrace is { } trace &&
            MprMaterialBoundary.IsFinite(current.Value) &&
            MprMaterialBoundary.IsFinite(end))
        {
            line = CreateSegment(
                MprContourSegmentKind.Line,
                current.Value,
                end,
                null,
                null,
                null,
                trace,
                element.Source);
            if (MprMaterialBoundary.IsFinite(line.SideStart) &&
                MprMaterialBoundary.IsFinite(line.SideEnd))
            {
                return true;
            }
        }

        line = null;
        return false;
    }

    private bool TryCreateCommandArc(
        MprContourElementGeometry element,
        Point3 localStart,
        [NotNullWhen(true)] out MprContourSegment? segment,
        out string? failure)
    {
        segment = null;
        failure = null;
        // A commanded end, a positive radius, a DS of exactly 0 or 1 and a trace are all required.
        if (element.LocalEnd is not { } localEnd ||
            element.Radius is not > 0 ||
            element.ArcDirection is not { } direction ||
            element.TransformTrace is not { } trace)
        {
            failure = $"{element.Command} 需要终点、正半径 R、二值 DS 和可用坐标变换。";
            return false;
        }

        /*
         * KA 的 I/J 是这条圆弧自己的圆心。显式给出却无法求值时，
         * 不能改用由端点、R 和 DS 推导出的圆心。
         */
        var localCenter = element.LocalArcCenter;
        if ((element.Source.CenterI.IsPresent || element.Source.CenterJ.IsPresent) &&
            localCenter is null)
        {
            failure = "显式圆心 I/J 无法求值，不能用另一组圆心替代。";
            return false;
        }
        // Without I/J the center is derived from the endpoints, R and DS; that derivation only
        // yields the arc shorter than a half circle.
        if (localCenter is null &&
            !TryResolveArcCenter(localStart, localEnd, element.Radius.Value, direction, out localCenter))
        {
            failure = $"{element.Command} 不能从端点、R 和 DS 唯一构建圆弧中心。";
            return false;
        }
        // Whether explicit or derived, the center must agree with both endpoints and the radius,
        // in a plane whose normal is local Z.
        if (localCenter is not { } center ||
            !MprCurve3.IsValidPlanarArc(localStart, localEnd, center, element.Radius.Value,
                new Vector3(0, 0, 1)))
        {
            failure = "KA 的起终点、圆心、半径或平面不一致。";
            return false;
        }

        segment = CreateSegment(
            MprContourSegmentKind.Arc,
            localStart,
            localEnd,
            center,
            element.Radius,
            direction,
            trace,
            element.Source);
        // The arc is checked again after transforming, since a finite local arc can still give
        // non-finite side points.
        if (!MprMaterialBoundary.IsFinite(segment.SideStart) ||
            !MprMaterialBoundary.IsFinite(segment.SideEnd) ||
            segment.SideArcCenter is not { } sideCenter ||
            !MprMaterialBoundary.IsFinite(sideCenter))
        {
            failure = "圆弧变换不能产生有限空间坐标。";
            return false;
        }

        return true;
    }

    /// <summary> 在平面上按半径和 DS 求圆弧中心。不可处理返回 false。</summary>
    private bool TryResolveArcCenter(
        Point3 start,
        Point3 end,
        double radius,
        ArcDirection direction,
        out Point3? center)
    {
        center = null;
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        // Only X and Y enter the chord; any Z difference between the endpoints is ignored.
        var chord = Math.Sqrt(dx * dx + dy * dy);
        // Coincident endpoints, or a chord longer than the diameter plus tolerance, give no
        // center.
        if (chord <= PointTolerance || chord > 2 * radius + PointTolerance)
            return false;

        var midpoint = new Point3((start.X + end.X) / 2, (start.Y + end.Y) / 2, (start.Z + end.Z) / 2);
        var halfChord = chord / 2;
        var offset = radius * radius - halfChord * halfChord;
        // A chord equal to the diameter within tolerance gives a half circle centered on the
        // midpoint, e.g. (0,0) to (10,0) with R 5 gives center (5,0).
        if (offset <= PointTolerance * PointTolerance)
        {
            center = midpoint;
            return true;
        }

        var distance = Math.Sqrt(offset);
        // (normalX, normalY) is the unit normal to the left of the start-to-end direction.
        var normalX = -dy / chord;
        var normalY = dx / chord;
        var left = new Point3(midpoint.X + normalX * distance, midpoint.Y + normalY * distance, midpoint.Z);
        var right = new Point3(midpoint.X - normalX * distance, midpoint.Y - normalY * distance, midpoint.Z);
        // Example: (0,0) to (10,0) with R 13 gives offset 144, distance 12 and candidates (5,12)
        // and (5,-12); DS 1 (Ccw) matches (5,12). MatchesDirection uses a signed angle in (-pi,
        // pi], so the matching candidate always gives the arc shorter than a half circle.
        if (MatchesDirection(start, end, left, direction))
        {
            center = left;
            return true;
        }

        if (MatchesDirection(start, end, right, direction))
        {
            center = right;
            return true;
        }

        return false;
    }

    private bool TryCreateCornerRounding(
        MprContourSegment previous,
        MprContourSegment next,
        double radius,
        MprContourElementGeometry corner,
        [NotNullWhen(true)] out MprContourSegment? adjustedPrevious,
        [NotNullWhen(true)] out MprContourSegment? arc,
        [NotNullWhen(true)] out MprContourSegment? adjustedNext,
        out string? failure)
    {
        adjustedPrevious = null;
        arc = null;
        adjustedNext = null;
        failure = null;
        // Both neighbours must be lines.
        if (previous.Kind != MprContourSegmentKind.Line || next.Kind != MprContourSegmentKind.Line)
        {
            failure = "KR 的相邻元素不是两条 KL。";
            return false;
        }

        // Both neighbours must have the same coordinate system id and the same transform.
        if (previous.TransformTrace.CoordinateSystemId != next.TransformTrace.CoordinateSystemId ||
            previous.TransformTrace.LocalToSide != next.TransformTrace.LocalToSide)
        {
            failure = "KR 跨越不同 KO 坐标系。";
            return false;
        }

        /*
         * 本实现支持平面角点的外部和内部圆角：圆弧与两条 KL 相切，
         * 起终点分别位于两条 KL 上，到交点的距离相同。
         */
        var intersection = LineIntersection(previous.LocalStart, previous.LocalEnd, next.LocalStart, next.LocalEnd);
        // The corner is where the two infinite lines cross, which need not be where the first line
        // ends.
        if (intersection is not { } cornerPoint)
        {
            failure = "KR 的相邻 KL 平行或无法相交。";
            return false;
        }

        // Directions run from the first line's start to the corner, and from the corner to the
        // second line's end, all in XY.
        if (!TryNormalize2D(previous.LocalStart, cornerPoint, out var previousDirection) ||
            !TryNormalize2D(cornerPoint, next.LocalEnd, out var nextDirection))
        {
            failure = "KR 的相邻 KL 长度为零。";
            return false;
        }

        // cross gives the turn side, positive for a left turn, and angle gives the deflection
        // between the directions; a straight or fully reversed corner is rejected.
        var cross = previousDirection.X * nextDirection.Y - previousDirection.Y * nextDirection.X;
        var dot = Math.Clamp(previousDirection.X * nextDirection.X + previousDirection.Y * nextDirection.Y, -1, 1);
        var angle = Math.Acos(dot);
        if (Math.Abs(cross) <= PointTolerance || angle <= PointTolerance || Math.Abs(Math.PI - angle) <= PointTolerance)
        {
            failure = "KR 的相邻 KL 不能形成有限圆角。";
            return false;
        }

        // Distance from the corner to each tangent point. Example: lines (0,0)-(20,0) and
        // (20,0)-(20,20) with R 5 give angle pi/2 and trim 5, so the arc runs from (15,0) to
        // (20,5) around (15,5), counterclockwise.
        var halfTrim = radius * Math.Tan(angle / 2);
        // The available lengths run from each line's far endpoint to the corner, measured in XY.
        var incoming = Distance2D(previous.LocalStart, cornerPoint);
        var outgoing = Distance2D(cornerPoint, next.LocalEnd);
        // The tolerance keeps exact tangent contact finite for materialization
        // while still rejecting an arc that intersects the opposite endpoint.
        if (halfTrim <= PointTolerance || halfTrim >= incoming - PointTolerance || halfTrim >= outgoing - PointTolerance)
        {
            failure = "KR 半径超过相邻 KL 可用长度。";
            return false;
        }

        // The center lies on the side toward which the path turns.
        var convexSideNormal = cross > 0
            ? new Vector3(-previousDirection.Y, previousDirection.X, 0)
            : new Vector3(previousDirection.Y, -previousDirection.X, 0);
        var arcStart = OffsetAlong(cornerPoint, previousDirection, -halfTrim);
        var arcEnd = OffsetAlong(cornerPoint, nextDirection, halfTrim);
        var arcCenter = OffsetAlong(arcStart, convexSideNormal, radius);
        if (!MprCurve3.IsValidPlanarArc(arcStart, arcEnd, arcCenter, radius, new Vector3(0, 0, 1)))
        {
            failure = "KR 不能生成有效的平面圆弧。";
            return false;
        }

        // A left turn gives a counterclockwise arc and a right turn a clockwise one.
        var direction = cross > 0 ? ArcDirection.CounterClockwise : ArcDirection.Clockwise;
        // Only the facing endpoints move: the first line keeps its start and the second keeps its
        // end.
        adjustedPrevious = WithLocalEndpoints(previous, previous.LocalStart, arcStart);
        adjustedNext = WithLocalEndpoints(next, arcEnd, next.LocalEnd);
        // The arc uses the first line's trace and takes the corner element as its source.
        arc = CreateSegment(
            MprContourSegmentKind.Arc,
            arcStart,
            arcEnd,
            arcCenter,
            radius,
            direction,
            previous.TransformTrace,
            corner.Source);
        return true;
    }

    private MprContourSegment CreateSegment(
        MprContourSegmentKind kind,
        Point3 localStart,
        Point3 localEnd,
        Point3? localArcCenter,
        double? radius,
        ArcDirection? direction,
        MprTransformTrace trace,
        MprContourElement source)
    {
        // Side points and the center come from the trace's local-to-side transform; the local
        // values are stored exactly as given.
        var sideStart = trace.LocalToSide.TransformPoint(localStart);
        var sideEnd = trace.LocalToSide.TransformPoint(localEnd);
        var sideCenter = localArcCenter is { } arcCenter
            ? trace.LocalToSide.TransformPoint(arcCenter)
            : (Point3?)null;
        return new MprContourSegment(kind, localStart, localEnd, sideStart, sideEnd, localArcCenter, sideCenter, radius,
            direction, trace, source);
    }

    /// <summary>
    /// Moves both endpoints and recomputes their side points; arc center, radius and direction are
    /// kept.
    /// </summary>
    private MprContourSegment WithLocalEndpoints(MprContourSegment segment, Point3 localStart, Point3 localEnd)
    {
        return segment with
        {
            LocalStart = localStart,
            LocalEnd = localEnd,
            SideStart = segment.TransformTrace.LocalToSide.TransformPoint(localStart),
            SideEnd = segment.TransformTrace.LocalToSide.TransformPoint(localEnd)
        };
    }

    /// <summary>
    /// Derived is combined with the existing endpoint source flags, so a commanded KA keeps Direct
    /// as well.
    /// </summary>
    private void SetDerivedArcElement(
        List<MprContourElementGeometry> elements,
        int index,
        MprContourSegment arc)
    {
        var element = elements[index];
        elements[index] = element with
        {
            LocalEnd = arc.LocalEnd,
            SideEnd = arc.SideEnd,
            EndpointSource = element.EndpointSource | MprContourEndpointSource.Derived,
            LocalArcCenter = arc.LocalArcCenter,
            SideArcCenter = arc.SideArcCenter,
            Radius = arc.Radius,
            ArcDirection = arc.ArcDirection,
            TransformTrace = arc.TransformTrace
        };
    }

    private Dictionary<int, ContourSlot> GetContourSlots(IReadOnlyList<MprContourGeometry> contours)
    {
        // The cached dictionary is reused only for the very same list instance.
        if (_contoursByNumber is not null && ReferenceEquals(contours, _indexedContours))
            return _contoursByNumber;

        var result = new Dictionary<int, ContourSlot>(contours.Count);
        foreach (var contour in contours)
        {
            _execution.CancellationToken.ThrowIfCancellationRequested();
            var number = contour.Source.Number;
            // Duplicate object numbers have no unambiguous target.  Keep an
            // empty sentinel instead of removing the key, so every further
            // duplicate is still recognized.
            if (!result.TryAdd(number, new ContourSlot(contour, null)))
                result[number] = default;
        }

        _indexedContours = contours;
        _contoursByNumber = result;
        return result;
    }

    /// <summary>
    /// Maps two element indices to a selection over offset indices: elements Start..End-1, then
    /// 0..WrapEnd-1. The start element is left out because milling begins at its end point. With 6
    /// elements, forward 1 to 4 gives elements 2,3,4, and forward 4 to 1 gives Start 5, End 6,
    /// WrapEnd 2, i.e. elements 5,0,1.
    /// </summary>
    private static ContourSelection SelectRange(int count, int startIndex, int endIndex, bool reverse, bool fullLoop)
    {
        // A full loop from element 2 of 6 covers elements 3,4,5 and then 0,1,2, so it ends back at
        // element 2's end point.
        if (fullLoop)
            return new ContourSelection(startIndex + 1, count, startIndex + 1, reverse);
        (startIndex, endIndex) = reverse
            ? (endIndex, startIndex)
            : (startIndex, endIndex);
        // A reverse walk swaps the references first: reverse from 4 to 1 selects elements 2,3,4,
        // which Materialize then copies back to front.
        return startIndex < endIndex
            ? new ContourSelection(startIndex + 1, endIndex + 1, 0, reverse)
            : new ContourSelection(startIndex + 1, count, endIndex + 1, reverse);
    }

    /// <summary>
    /// Swaps the endpoints in both frames and flips an arc's direction; center and radius stay, so
    /// the same arc is traversed backward.
    /// </summary>
    private static MprContourSegment Reverse(MprContourSegment segment)
    {
        return segment with
        {
            LocalStart = segment.LocalEnd,
            LocalEnd = segment.LocalStart,
            SideStart = segment.SideEnd,
            SideEnd = segment.SideStart,
            ArcDirection = segment.Kind == MprContourSegmentKind.Arc
                ? segment.ArcDirection switch
                {
                    ArcDirection.CounterClockwise => ArcDirection.Clockwise,
                    ArcDirection.Clockwise => ArcDirection.CounterClockwise,
                    _ => null
                }
                : segment.ArcDirection
        };
    }

    /// <summary>
    /// Produces a new array. Trace and source are kept; only the local Z values and the side points
    /// derived from them change.
    /// </summary>
    private IReadOnlyList<MprContourSegment> SetLocalZ(
        IReadOnlyList<MprContourSegment> segments,
        double z,
        bool relative)
    {
        return segments.Select(segment =>
        {
            var localStart = segment.LocalStart with { Z = relative ? segment.LocalStart.Z + z : z };
            var localEnd = segment.LocalEnd with { Z = relative ? segment.LocalEnd.Z + z : z };
            var localCenter = segment.LocalArcCenter is { } center
                ? center with { Z = relative ? center.Z + z : z }
                : (Point3?)null;
            return segment with
            {
                LocalStart = localStart,
                LocalEnd = localEnd,
                SideStart = segment.TransformTrace.LocalToSide.TransformPoint(localStart),
                SideEnd = segment.TransformTrace.LocalToSide.TransformPoint(localEnd),
                LocalArcCenter = localCenter,
                SideArcCenter = localCenter is null
                    ? null
                    : segment.TransformTrace.LocalToSide.TransformPoint(localCenter.Value)
            };
        }).ToArray();
    }

    private bool TryExtendPath(
        MprContourMillingOperation operation,
        IReadOnlyList<MprContourSegment> source,
        out IReadOnlyList<MprContourSegment> result)
    {
        result = source;
        // VLS extends the path before its first segment, and VLE after its last segment.
        var firstField = operation.Source.FindField("VLS");
        var lastField = operation.Source.FindField("VLE");
        // A field that is present must evaluate to a double; an absent field counts as 0.
        if ((firstField is not null && firstField.IsPresent && firstField.EffectiveValue is not double) ||
            (lastField is not null && lastField.IsPresent && lastField.EffectiveValue is not double))
        {
            AddDiagnostic(operation.Source, "MPR_GEOMETRY_CONTOUR_EXTENSION_INVALID", "轮廓延长值无法求值。");
            return false;
        }

        var firstExtension = firstField?.EffectiveValue is double firstValue ? firstValue : 0;
        var lastExtension = lastField?.EffectiveValue is double lastValue ? lastValue : 0;
        // When both ends are zero the original list is returned unchanged.
        if (firstExtension == 0 && lastExtension == 0)
            return true;
        if (firstExtension < 0 || lastExtension < 0 || source.Count == 0)
        {
            AddDiagnostic(operation.Source, "MPR_GEOMETRY_CONTOUR_EXTENSION_INVALID", "轮廓延长值必须非负且具有可用首尾段。");
            return false;
        }

        // Works on a copy, so the list passed in is not modified.
        var paths = source.ToArray();
        bool Extend(int index, double amount, bool before)
        {
            if (amount == 0) return true;
            var segment = paths[index];
            Point3 localPoint;
            if (segment.Kind == MprContourSegmentKind.Line)
            {
                // A line is lengthened along its own direction; e.g. VLS 5 on (0,0)-(10,0) moves
                // its start to (-5,0).
                var direction = (segment.LocalEnd - segment.LocalStart).Normalize();
                localPoint = before
                    ? segment.LocalStart + direction * -amount
                    : segment.LocalEnd + direction * amount;
            }
            else if (segment.LocalArcCenter is { } center &&
                     segment.Radius is > 0)
            {
                // The extra angle is amount divided by the radius; any total sweep that would
                // reach a full turn is refused.
                if (Math.Abs((double)segment.Curve.SweepRadians) + amount / segment.Radius.Value >= Math.PI * 2 - 1e-9)
                {
                    AddDiagnostic(
                        operation.Source,
                        "MPR_GEOMETRY_CONTOUR_EXTENSION_UNSUPPORTED",
                        "圆弧延长达到整圈，不能用单个圆弧端点表示。");
                    return false;
                }

                var point = before ? segment.LocalStart : segment.LocalEnd;
                // A Ccw arc extended at its end rotates by a positive angle; extending at the
                // start or extending a Cw arc flips the sign. Example: R 10 and amount 5 add 0.5
                // rad.
                var angle = amount / segment.Radius.Value *
                            (segment.ArcDirection == ArcDirection.CounterClockwise ? 1 : -1) *
                            (before ? -1 : 1);
                var vector = point - center;
                // The rotation happens in local XY around the center, and the moved endpoint keeps
                // its Z.
                localPoint = new Point3(
                    center.X + vector.X * Math.Cos(angle) - vector.Y * Math.Sin(angle),
                    center.Y + vector.X * Math.Sin(angle) + vector.Y * Math.Cos(angle),
                    point.Z);
            }
            else
            {
                return false;
            }

            paths[index] = WithLocalEndpoints(segment, before ? localPoint : segment.LocalStart,
                before ? segment.LocalEnd : localPoint);
            return true;
        }

        // With a single segment both extensions apply to the same entry, and the second one works
        // on the result of the first.
        if (!Extend(0, firstExtension, true) || !Extend(paths.Length - 1, lastExtension, false))
            return false;
        result = paths.AsReadOnly();
        return true;
    }

    private MprContourMillingAxialProfile CreateAxialProfile(
        double? localZ,
        IReadOnlyList<MprContourSegment> path)
    {
        // Without a workpiece or a size, thickness is null and the profile is reported as
        // unavailable.
        var thickness = _workpiece?.Size?.Thickness;
        MprContourMillingAxialProfile Unavailable(string message) => new(
            localZ, null, thickness, MprContourMillingAxialState.Unavailable, message);

        // A thickness that is missing, zero or negative makes the profile unavailable.
        if (thickness is not > 0)
            return Unavailable("板件厚度不可用，无法计算 ZA 与材料的轴向关系。");
        // Every segment's local Z axis must equal side Z within tolerance.
        if (path.Count == 0 || path.Any(segment =>
                Math.Abs(segment.TransformTrace.LocalToSide.ZAxis.X) > PointTolerance ||
                Math.Abs(segment.TransformTrace.LocalToSide.ZAxis.Y) > PointTolerance ||
                Math.Abs(segment.TransformTrace.LocalToSide.ZAxis.Z - 1) > PointTolerance))
        {
            return Unavailable("当前只对与板件 Z 轴同向的轮廓铣计算板厚轴向关系。");
        }

        // Every segment start and end must share one side Z.
        var sideZ = path[0].SideStart.Z;
        if (path.Any(segment =>
                Math.Abs(segment.SideStart.Z - sideZ) > PointTolerance ||
                Math.Abs(segment.SideEnd.Z - sideZ) > PointTolerance))
        {
            return Unavailable("编程路径不在单一 side Z 高度，无法计算板厚轴向关系。");
        }

        // Side Z is compared against 0 and the thickness. Example for thickness 19: 25 is above
        // the workpiece, 19 the top surface, 10 partial depth, 0 full thickness, and -2 through
        // the bottom.
        var state = sideZ > thickness.Value + PointTolerance
            ? MprContourMillingAxialState.AboveWorkpiece
            : Math.Abs(sideZ - thickness.Value) <= PointTolerance
                ? MprContourMillingAxialState.TopSurface
                : sideZ > PointTolerance
                    ? MprContourMillingAxialState.PartialDepth
                    : Math.Abs(sideZ) <= PointTolerance
                        ? MprContourMillingAxialState.FullThickness
                        : MprContourMillingAxialState.ThroughBottom;
        return new MprContourMillingAxialProfile(localZ, sideZ, thickness, state, null);
    }

    private void AddCoordinateDiagnostic(MprCoordinateResolution resolution)
    {
        if (resolution.Diagnostic is { } issue)
            _diagnostics.Add(issue);
    }

    private void AddDiagnostic(MprSection section, string code, string message)
    {
        // Only the diagnostics appended since the previous call are indexed
        // here, so keeping the set in sync costs O(new diagnostics) instead of
        // rehashing the whole diagnostic list on every call.
        _seenDiagnostics ??= [];
        while (_indexedDiagnosticCount < _diagnostics.Count)
        {
            var diagnostic = _diagnostics[_indexedDiagnosticCount];
            // Entries without a section id are skipped, so they never suppress a later warning.
            if (diagnostic.SectionId is { } diagnosticSectionId)
                _seenDiagnostics.Add((diagnosticSectionId, diagnostic.Code));
            _indexedDiagnosticCount++;
        }
        // A pair already seen, whether it was added here or by other code, suppresses this
        // warning.
        if (!_seenDiagnostics.Add((section.Id, code)))
            return;

        _diagnostics.Add(new MprDiagnostic(code, MprDiagnosticSeverity.Warning, MprDiagnosticStage.Geometry,
            message, SectionId: section.Id));
        // The new entry is already in the set, so the counter moves past it.
        _indexedDiagnosticCount = _diagnostics.Count;
    }

    private bool IsSupportedBoundary(MprContourElementGeometry element)
    {
        // Only the side end point matters here; the element's projection state is not checked.
        return element.SideEnd is not null;
    }

    private bool IsClosed(IReadOnlyList<MprContourSegment> segments)
    {
        // An empty list is never closed.
        return segments.Count > 0 && AreContinuous(segments) && PointsNear(segments[^1].SideEnd, segments[0].SideStart);
    }

    private bool AreContinuous(IReadOnlyList<MprContourSegment> segments)
    {
        for (var index = 1; index < segments.Count; index++)
        {
            _execution.CancellationToken.ThrowIfCancellationRequested();
            if (!PointsNear(segments[index - 1].SideEnd, segments[index].SideStart))
                return false;
        }

        // An empty list counts as not continuous, while a single segment counts as continuous.
        return segments.Count > 0;
    }

    private static bool PointsNear(Point3? left, Point3? right)
    {
        // A null on either side means no match. The test is per axis, so points within a box of
        // the tolerance match, not only those within a sphere.
        return left is { } first &&
               right is { } second &&
               Math.Abs(first.X - second.X) <= PointTolerance &&
               Math.Abs(first.Y - second.Y) <= PointTolerance &&
               Math.Abs(first.Z - second.Z) <= PointTolerance;
    }

    /// <summary>
    /// Unavailable or non-finite values give null.
    /// </summary>
    private double? CommandCoordinate(MprField<double> field, double? previous)
    {
        if (!field.TryGetValue(out var value) || !double.IsFinite(value))
            return null;
        if (field.Expression?.IsRelative != true)
            return value;
        return previous is { } current ? current + value : null;
    }

    private double? Finite(MprField<double> field)
    {
        return field.TryGetValue(out var value) && double.IsFinite(value)
            ? value
            : null;
    }

    private double? PositiveFinite(MprField<double> field)
    {
        var value = Finite(field);
        // Zero, negative and missing values all become null.
        return value > 0 ? value : null;
    }

    private ArcDirection? ResolveArcDirection(MprField<double> field)
    {
        // Only exactly 0 (clockwise) and 1 (counterclockwise) are accepted; any other value leaves
        // the direction unknown.
        return Finite(field) switch
        {
            0 => ArcDirection.Clockwise,
            1 => ArcDirection.CounterClockwise,
            _ => null
        };
    }

    private Point3? Transform(MprTransformTrace? trace, Point3? point)
    {
        if (trace is null || point is null)
            return null;
        return trace.LocalToSide.TransformPoint(point.Value);
    }

    /// <summary>
    /// True when the signed angle from start to end around the center has the sign that the
    /// direction requires.
    /// </summary>
    private bool MatchesDirection(Point3 start, Point3 end, Point3 center, ArcDirection direction)
    {
        var angle = NormalizeSignedAngle(Math.Atan2(end.Y - center.Y, end.X - center.X) -
                                         Math.Atan2(start.Y - center.Y, start.X - center.X));
        return direction == ArcDirection.CounterClockwise ? angle > 0 : angle < 0;
    }

    /// <summary>
    /// Brings an angle into (-pi, pi].
    /// </summary>
    private double NormalizeSignedAngle(double angle)
    {
        while (angle > Math.PI)
            angle -= Math.PI * 2;
        while (angle <= -Math.PI)
            angle += Math.PI * 2;
        return angle;
    }

    /// <summary>
    /// Intersection of the two infinite lines in XY, with Z set to the average of the four
    /// endpoints. The parallel test is applied to the unnormalized cross product, so it scales with
    /// segment lengths.
    /// </summary>
    private Point3? LineIntersection(Point3 firstStart, Point3 firstEnd, Point3 secondStart, Point3 secondEnd)
    {
        var firstDx = firstEnd.X - firstStart.X;
        var firstDy = firstEnd.Y - firstStart.Y;
        var secondDx = secondEnd.X - secondStart.X;
        var secondDy = secondEnd.Y - secondStart.Y;
        var denominator = firstDx * secondDy - firstDy * secondDx;
        if (Math.Abs(denominator) <= PointTolerance)
            return null;

        var deltaX = secondStart.X - firstStart.X;
        var deltaY = secondStart.Y - firstStart.Y;
        var ratio = (deltaX * secondDy - deltaY * secondDx) / denominator;
        return new Point3(
            firstStart.X + firstDx * ratio,
            firstStart.Y + firstDy * ratio,
            (firstStart.Z + firstEnd.Z + secondStart.Z + secondEnd.Z) / 4);
    }

    private bool TryNormalize2D(Point3 start, Point3 end, out Vector3 vector)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length <= PointTolerance)
        {
            vector = default;
            return false;
        }

        vector = new Vector3(dx / length, dy / length, 0);
        return true;
    }

    private Point3 OffsetAlong(Point3 point, Vector3 direction, double distance)
    {
        return point + direction * distance;
    }

    private double Distance2D(Point3 first, Point3 second)
    {
        var dx = first.X - second.X;
        var dy = first.Y - second.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Contour is null for a number that appears more than once; Index is filled in lazily.
    /// </summary>
    private readonly record struct ContourSlot(
        MprContourGeometry? Contour,
        ContourIndex? Index);

    /// <summary>
    /// Start and End index _segmentOffsets. WrapEnd is the number of elements taken from the
    /// beginning after the seam, 0 for none. IsReverse only changes copy order and which endpoints
    /// are checked.
    /// </summary>
    private readonly record struct ContourSelection(int Start, int End, int WrapEnd, bool IsReverse);

    /// <summary>
    /// Prefix-sum index over one contour's elements and segments. It answers count, completeness
    /// and continuity questions about a selection without walking the segments.
    /// </summary>
    private sealed class ContourIndex
    {
        /// <summary>First command number maps to its immutable element.</summary>
        private readonly Dictionary<int, int> _elementNumberToIndex;
        /// <summary>Segments ordered by element and internal generation order.</summary>
        private readonly IReadOnlyList<MprContourSegment> _segments;
        /// <summary>
        /// _segmentOffsets[i] is the number of segments belonging to elements before i, so element
        /// i owns the segments from _segmentOffsets[i] up to _segmentOffsets[i+1].
        /// </summary>
        private readonly int[] _segmentOffsets;
        /// <summary>
        /// _incompletePrefix[i] counts the non-complete elements before i.
        /// </summary>
        private readonly int[] _incompletePrefix;
        /// <summary>
        /// _breakPrefix[i] counts the gaps between consecutive segments up to position i; entry 0
        /// is always 0.
        /// </summary>
        private readonly int[] _breakPrefix;
        /// <summary>
        /// Whether the last segment ends where the first one starts.
        /// </summary>
        private readonly bool _wrapContinuous;

        public ContourIndex(MprContourGeometry contour, CancellationToken cancellationToken)
        {
            var elements = contour.Elements;
            var segments = contour.Segments;
            _elementNumberToIndex = new Dictionary<int, int>(elements.Count);
            _segmentOffsets = new int[elements.Count + 1];
            _incompletePrefix = new int[elements.Count + 1];
            var segmentIndex = 0;
            for (var elementIndex = 0; elementIndex < elements.Count; elementIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var element = elements[elementIndex];
                var number = element.Source.Number;
                // A repeated element number is set to -1, so TryGetElementIndex rejects it.
                if (!_elementNumberToIndex.TryAdd(number, elementIndex))
                    _elementNumberToIndex[number] = -1;
                _incompletePrefix[elementIndex + 1] = _incompletePrefix[elementIndex] +
                                                      (element.State == MprProjectionState.Complete ? 0 : 1);
                // While segments appear in element order, each is matched to its element by
                // reference to the same source element.
                while (segmentIndex < segments.Count && ReferenceEquals(segments[segmentIndex].Source, element.Source))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    segmentIndex++;
                }

                _segmentOffsets[elementIndex + 1] = segmentIndex;
            }

            // If that walk did not consume every segment, OrderSegments regroups them and rewrites
            // the offsets.
            _segments = segmentIndex == segments.Count ? segments : OrderSegments(contour, cancellationToken);
            _breakPrefix = new int[_segments.Count];
            for (var index = 1; index < _segments.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var breaks = !PointsNear(_segments[index - 1].SideEnd, _segments[index].SideStart);
                _breakPrefix[index] = _breakPrefix[index - 1] + (breaks ? 1 : 0);
            }

            _wrapContinuous = _segments.Count > 0 &&
                              PointsNear(_segments[^1].SideEnd, _segments[0].SideStart);
        }

        public bool TryGetElementIndex(int number, out int index)
        {
            return _elementNumberToIndex.TryGetValue(number, out index) && index >= 0;
        }

        public int GetSegmentCount(ContourSelection selection)
        {
            return _segmentOffsets[selection.End] - _segmentOffsets[selection.Start] +
                   _segmentOffsets[selection.WrapEnd];
        }

        public bool HasIncompleteElements(ContourSelection selection)
        {
            // An incomplete element in either the main range or the wrapped prefix makes the
            // selection incomplete.
            return _incompletePrefix[selection.End] != _incompletePrefix[selection.Start] ||
                   _incompletePrefix[selection.WrapEnd] != 0;
        }

        public bool AreRawSegmentsContinuous(ContourSelection selection)
        {
            return AreRawSegmentsContinuous(
                _segmentOffsets[selection.Start],
                _segmentOffsets[selection.End],
                _segmentOffsets[selection.WrapEnd]);
        }

        public bool IsContinuousPath(ContourSelection selection, Point3? expectedStart, Point3? expectedEnd)
        {
            var firstSegment = _segmentOffsets[selection.Start];
            var lastSegment = _segmentOffsets[selection.End];
            var wrapCount = _segmentOffsets[selection.WrapEnd];
            // An empty selection is never a path.
            if (firstSegment == lastSegment && wrapCount == 0)
                return false;
            // With an empty main range the path starts at segment 0; when a wrapped part exists,
            // the last segment is the end of that part.
            var first = _segments[firstSegment < lastSegment ? firstSegment : 0];
            var last = _segments[(wrapCount > 0 ? wrapCount : lastSegment) - 1];
            // For a reverse walk the expected start must be the end of the last selected segment,
            // and the expected end must be the start of the first.
            return PointsNear(expectedStart, selection.IsReverse ? last.SideEnd : first.SideStart) &&
                   AreRawSegmentsContinuous(firstSegment, lastSegment, wrapCount) &&
                   PointsNear(selection.IsReverse ? first.SideStart : last.SideEnd, expectedEnd);
        }

        public MprContourSegment[] Materialize(ContourSelection selection, int count,
            CancellationToken cancellationToken)
        {
            var firstSegment = _segmentOffsets[selection.Start];
            var lastSegment = _segmentOffsets[selection.End];
            var wrapCount = _segmentOffsets[selection.WrapEnd];
            var result = new MprContourSegment[count];
            var destination = 0;

            void CopyRange(int left, int right)
            {
                for (var index = 0; index < right - left; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var segment = _segments[selection.IsReverse ? right - 1 - index : left + index];
                    result[destination++] = selection.IsReverse ? Reverse(segment) : segment;
                }
            }

            // A reverse copy takes the wrapped part first, with each range back to front, which
            // exactly mirrors the forward order.
            if (selection.IsReverse)
            {
                CopyRange(0, wrapCount);
                CopyRange(firstSegment, lastSegment);
            }
            else
            {
                CopyRange(firstSegment, lastSegment);
                CopyRange(0, wrapCount);
            }

            return result;
        }

        private bool AreRawSegmentsContinuous(int start, int end, int wrapEnd)
        {
            // When both parts are non-empty, the seam between the last segment and the first must
            // also join.
            return IsContinuousInterval(start, end) &&
                   IsContinuousInterval(0, wrapEnd) &&
                   (start == end || wrapEnd == 0 || _wrapContinuous);
        }

        private bool IsContinuousInterval(int start, int end)
        {
            // Only joins between positions start and end-1 count; the gap before start is not
            // included.
            return start == end || _breakPrefix[end - 1] == _breakPrefix[start];
        }

        /// <summary>
        /// Groups segments by source element reference and emits them in element order, keeping
        /// each group's internal order; segments whose source matches no element are left out.
        /// </summary>
        private List<MprContourSegment> OrderSegments(MprContourGeometry contour, CancellationToken cancellationToken)
        {
            var segmentLookup = new Dictionary<MprContourElement, List<MprContourSegment>>(
                ReferenceEqualityComparer.Instance);
            foreach (var segment in contour.Segments)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!segmentLookup.TryGetValue(segment.Source, out var segments))
                    segmentLookup.Add(segment.Source, segments = []);
                segments.Add(segment);
            }

            var ordered = new List<MprContourSegment>(contour.Segments.Count);
            for (var elementIndex = 0; elementIndex < contour.Elements.Count; elementIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (segmentLookup.TryGetValue(contour.Elements[elementIndex].Source, out var segments))
                    ordered.AddRange(segments);
                _segmentOffsets[elementIndex + 1] = ordered.Count;
            }

            return ordered;
        }
    }
}
