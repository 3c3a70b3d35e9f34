/*
 * Turns a programmed contour into a tool-centre candidate path and wraps the outcome, success or
 * not, in one compensation result. Create checks the motion options, path state, requested side,
 * tool catalog and extra offset in that order, and returns at the first problem with a state and a
 * reason. For the left or right side it offsets every segment by tool radius plus extra offset,
 * rejoins each neighbouring pair, and then verifies that the chain is still continuous. All
 * geometry is computed in the segments' local frame, and side coordinates are recomputed from it
 * whenever a point moves.
 */
namespace EvdeRa;

internal static class MprContourPathCompensator
{
    /// <summary>
    /// Used for point coincidence and zero-length tests; PointsNear applies it per axis.
    /// </summary>
    private const double PointTolerance = 0.0000001;
    /// <summary>
    /// A looser tolerance for tangency tests and for matching offset endpoints at tangent joins.
    /// </summary>
    private const double TangentTolerance = 0.000001;

    /// <summary>Creates an auditable centreline candidate path.</summary>
    public static MprContourMillingCompensation Create(
        MprContourMillingOperation operation,
        IReadOnlyList<MprContourSegment> programmedPath,
        MprContourMillingPathState pathState,
        MprToolCatalog? toolCatalog,
        CancellationToken cancellationToken,
        out string? unsupportedMotion)
    {
        // A side that cannot be read becomes Unknown, which is rejected later unless the motion
        // check fails first.
        MprTrimmingProcessingSide requestedSide = operation.ProcessingSide.TryGetValue(out var side)
            ? side
            : MprTrimmingProcessingSide.Unknown;
        string? requestedTool = operation.Tool.TryGetValue(out var tool) && !string.IsNullOrWhiteSpace(tool)
            ? tool!.Trim()
            : null;
        // Assigned before any return, so the caller always receives the motion diagnostic; when it
        // is set, the same text is also the result's reason.
        unsupportedMotion = UnsupportedMotion(operation, programmedPath);
        if (unsupportedMotion is not null)
        {
            return Result(MprContourMillingCompensationState.Unsupported, requestedSide, requestedTool, null, [], unsupportedMotion);
        }

        if (pathState == MprContourMillingPathState.Unresolved)
        {
            return Result(MprContourMillingCompensationState.Unavailable, requestedSide, requestedTool, null, [], "编程主路径不完整，不能计算刀心路径。");
        }

        if (requestedSide == MprTrimmingProcessingSide.Unknown)
        {
            return Result(MprContourMillingCompensationState.Unavailable, requestedSide, requestedTool, null, [], "RK 缺失或无法解析，不能确定刀具半径补偿侧。");
        }

        // Centreline returns the programmed path unchanged as the tool centre. A missing catalog,
        // tool number or catalog entry only leaves the tool null and does not fail this state.
        if (requestedSide == MprTrimmingProcessingSide.Center)
        {
            MprTool? centerTool = toolCatalog is not null && requestedTool is not null && toolCatalog.TryGet(requestedTool, out var resolved)
                ? resolved
                : null;
            return Result(MprContourMillingCompensationState.Centerline, requestedSide, requestedTool, centerTool, programmedPath, null);
        }

        // Without a catalog the radius is unknown, so the state is NotEvaluated rather than
        // Unavailable.
        if (toolCatalog is null)
        {
            return Result(MprContourMillingCompensationState.NotEvaluated, requestedSide, requestedTool, null, [], "未提供 MprToolCatalog，左右刀具半径补偿未计算。");
        }

        if (requestedTool is null)
        {
            return Result(MprContourMillingCompensationState.Unavailable, requestedSide, null, null, [], "轮廓铣未提供可用刀具号。");
        }

        if (!toolCatalog.TryGet(requestedTool, out var selectedTool))
        {
            return Result(MprContourMillingCompensationState.Unavailable, requestedSide, requestedTool, null, [], $"刀具目录中不存在刀具 {requestedTool}。");
        }

        // An AB field that is present but does not evaluate to a double fails; an absent field
        // counts as zero.
        var additionalOffsetField = operation.Source.FindField("AB");
        if (additionalOffsetField is { IsPresent: true, EffectiveValue: not double })
        {
            return Result(MprContourMillingCompensationState.Unavailable, requestedSide, requestedTool, selectedTool, [], "额外轮廓偏置 AB 无法求值。");
        }

        double additionalOffset = additionalOffsetField?.EffectiveValue is double value ? value : 0.0;
        // Example: radius 6 with AB -2 gives 4. AB -6 gives 0, which is rejected, because a
        // non-positive value would put the centre on the path or flip it to the other side.
        double offset = selectedTool.Radius + additionalOffset;
        if (offset <= 0)
        {
            return Result(MprContourMillingCompensationState.Unavailable, requestedSide, requestedTool, selectedTool, [], "刀具半径加额外偏置必须大于零。");
        }

        // Left follows the travel direction and uses the left normal; Right uses the opposite normal.
        double signedOffset = requestedSide == MprTrimmingProcessingSide.Left ? offset : -offset;
        // Only a ClosedLoop path gets a join from its last segment back to its first.
        if (!TryOffsetPath(
                programmedPath,
                pathState == MprContourMillingPathState.ClosedLoop,
                signedOffset,
                cancellationToken,
                out var toolCenterSegments,
                out var failure))
        {
            return Result(MprContourMillingCompensationState.Unsupported, requestedSide, requestedTool, selectedTool, [], failure);
        }

        return Result(MprContourMillingCompensationState.Resolved, requestedSide, requestedTool, selectedTool, toolCenterSegments, null);
    }

    /// <summary>
    /// Runs the checks in a fixed order and returns the first matching text, or null when none
    /// applies.
    /// </summary>
    private static string? UnsupportedMotion(MprContourMillingOperation operation, IReadOnlyList<MprContourSegment> path)
    {
        if (operation.EffectiveMotionMode != MprTrimmingMotionMode.Manual)
        {
            return "TDM 不是已确认的手动策略，无法确定实际遍历方向与刀补侧。";
        }

        if (operation.HasCustomSubprogram)
        {
            return "MD 指定了自定义子程序，无法确定刀具运动。";
        }

        // A present STUFEN or OSZI field blocks the path unless its effective value matches the
        // integer constant 0.
        if (operation.Source.FindField("STUFEN") is { IsPresent: true } stufenField
            && stufenField.EffectiveValue is not 0)
        {
            return "STUFEN 未明确停用分层铣削，不能推断单层刀路。";
        }

        if (operation.Source.FindField("OSZI") is { IsPresent: true } osziField
            && osziField.EffectiveValue is not 0)
        {
            return "OSZI 未明确停用摆动铣削，不能推断定高刀路。";
        }

        // The value is boxed, so a null or any value other than 0 or 1 fails here.
        object? z = operation.Source.Get<int>(MprContourMillingDefinitions.ToolAlignment)
            .EffectiveValue;
        if (z is not (0 or 1))
        {
            return "WZS 无法确定刀轴对齐方式。";
        }

        // Programmed Z=0 is intentionally mapped onto the active plane; this is not an MPR -Z
        // convention, and Standard v1.1 does not define its side/tangent result.
        if (z is 0
            && path.Any(segment => (segment.TransformTrace.LocalToSide.ZAxis - new EvdeRa.Collision.Vector3(0, 0, 1)).Length > 0.000000001))
        {
            return "WZS=0 在当前加工面会改变刀轴或补偿侧，暂不推断刀路。";
        }

        return null;
    }

    /// <summary>
    /// Outputs start as empty and null, so every false return leaves an empty result and a failure
    /// text.
    /// </summary>
    private static bool TryOffsetPath(
        IReadOnlyList<MprContourSegment> source,
        bool closed,
        double signedOffset,
        CancellationToken cancellationToken,
        out IReadOnlyList<MprContourSegment> result,
        out string? failure)
    {
        result = [];
        failure = null;
        if (source.Count == 0)
        {
            failure = "编程路径为空。";
            return false;
        }

        // One shared transform is required because offsets and joins use local XY normals and
        // intersections.
        MprTransform3 localToSide = source[0].TransformTrace.LocalToSide;
        if (source.Any(segment => segment.TransformTrace.LocalToSide != localToSide))
        {
            failure = "路径跨越不同局部坐标变换，当前不计算连续刀具补偿。";
            return false;
        }

        var offset = new List<MprContourSegment>(source.Count);
        foreach (var segment in source)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryOffsetSegment(segment, signedOffset, out var offsetSegment, out failure))
            {
                return false;
            }

            offset.Add(offsetSegment);
        }

        // Example: four closed segments need four joins (0-1, 1-2, 2-3, 3-0), and four open
        // segments need three. A single closed segment gets none.
        int joinCount = closed && source.Count > 1 ? source.Count : source.Count - 1;
        for (int index = 0; index < joinCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The modulo wraps the last closed join back to segment 0, replacing the start that
            // the first join left untouched.
            int next = (index + 1) % source.Count;
            if (!TryJoin(source[index], source[next], offset[index], offset[next],
                    out var joinedPrevious, out var joinedNext, out failure))
            {
                return false;
            }

            // The list is updated in place, so each segment's end comes from the join after it and
            // its start from the join before it.
            offset[index] = joinedPrevious;
            offset[next] = joinedNext;
        }

        // A join point that lies past a line shorter than the offset turns that line around, and
        // the tool would gouge the corner.
        for (int index = 0; index < offset.Count; index++)
        {
            if (source[index].Kind == MprContourSegmentKind.Line
                && TryNormalize(source[index].LocalStart, source[index].LocalEnd, out var programmed)
                && TryNormalize(offset[index].LocalStart, offset[index].LocalEnd, out var joined)
                && (programmed.X * joined.X) + (programmed.Y * joined.Y) < 0)
            {
                failure = $"$E{source[index].Source.Number} 短于补偿偏置，补偿后反向，刀具会过切。";
                return false;
            }
        }

        if (!IsContinuous(offset, closed))
        {
            failure = "补偿后的刀心候选路径不连续。";
            return false;
        }

        result = offset.ToArray();
        return true;
    }

    private static bool TryOffsetSegment(MprContourSegment segment, double signedOffset, out MprContourSegment result, out string? failure)
    {
        failure = null;
        if (segment.Kind == MprContourSegmentKind.Line)
        {
            // The direction ignores Z, so a line whose ends differ only in Z counts as zero
            // length.
            if (!TryNormalize(segment.LocalStart, segment.LocalEnd, out var direction))
            {
                result = null!;
                failure = $"$E{segment.Source.Number} 直线长度为零。";
                return false;
            }

            // (-dy, dx) is the left normal, so a positive offset moves the line left. Example:
            // (0,0)->(10,0) offset by 2 becomes (0,2)->(10,2).
            var normal = new EvdeRa.Collision.Vector3(-direction.Y, direction.X, 0);
            result = WithLocalGeometry(
                segment,
                segment.LocalStart + normal * signedOffset,
                segment.LocalEnd + normal * signedOffset,
                null,
                null);
            return true;
        }

        if (segment.LocalArcCenter is not { } center
            || segment.Radius is not > 0
            || segment.ArcDirection is not { } arcDirection)
        {
            result = null!;
            failure = $"$E{segment.Source.Number} 圆弧缺少圆心、半径或方向。";
            return false;
        }

        // For a counter-clockwise arc, left points toward the centre, so a left offset shrinks it.
        // Example: radius 10 with offset +3 gives 7 counter-clockwise and 13 clockwise; offset -3
        // reverses both.
        double radius = arcDirection == EvdeRa.Collision.ArcDirection.CounterClockwise
            ? segment.Radius.Value - signedOffset
            : segment.Radius.Value + signedOffset;
        // Example failure: a counter-clockwise arc of radius 3 with a left offset of 4 gives -1.
        if (!double.IsFinite(radius) || radius <= PointTolerance)
        {
            result = null!;
            failure = $"$E{segment.Source.Number} 补偿后圆弧半径不为正。";
            return false;
        }

        if (!TryRadial(center, segment.LocalStart, out var startRadial)
            || !TryRadial(center, segment.LocalEnd, out var endRadial))
        {
            result = null!;
            failure = $"$E{segment.Source.Number} 圆弧端点与圆心重合。";
            return false;
        }

        // The centre stays fixed and each end moves along its own radial to the new radius, so the
        // swept angle is unchanged.
        result = WithLocalGeometry(segment, center + (startRadial * radius), center + (endRadial * radius), center, radius);
        return true;
    }

    private static bool TryJoin(
        MprContourSegment originalPrevious,
        MprContourSegment originalNext,
        MprContourSegment offsetPrevious,
        MprContourSegment offsetNext,
        out MprContourSegment joinedPrevious,
        out MprContourSegment joinedNext,
        out string? failure)
    {
        joinedPrevious = offsetPrevious;
        joinedNext = offsetNext;
        failure = null;
        if (originalPrevious.Kind == MprContourSegmentKind.Line && originalNext.Kind == MprContourSegmentKind.Line)
        {
            // Intersects the offset lines as infinite lines, so both are extended at one kind of
            // corner and trimmed at the other. Example: (0,0)->(10,0) then (10,0)->(10,10), offset
            // left by 2, gives (0,2)->(10,2) and (8,0)->(8,10), joined at (8,2).
            var intersection = LineIntersection(
                offsetPrevious.LocalStart,
                offsetPrevious.LocalEnd,
                offsetNext.LocalStart,
                offsetNext.LocalEnd);
            if (intersection is null)
            {
                // A concave or very short parallel offset can have no sensible intersection.
                if (!PointsNear(offsetPrevious.LocalEnd, offsetNext.LocalStart))
                {
                    failure = $"$E{originalPrevious.Source.Number} 与 $E{originalNext.Source.Number} 的平行偏移线无法连接。";
                    return false;
                }

                // Parallel offsets are accepted only when they already touch, as collinear
                // neighbours do; the midpoint closes the tiny gap.
                intersection = Midpoint(offsetPrevious.LocalEnd, offsetNext.LocalStart);
            }

            joinedPrevious = WithEnd(offsetPrevious, intersection.Value);
            joinedNext = WithStart(offsetNext, intersection.Value);
            return true;
        }

        // Any join involving an arc must be a smooth, same-direction tangent continuation.
        if (!AreTangent(originalPrevious, originalNext))
        {
            failure = $"$E{originalPrevious.Source.Number} 与 $E{originalNext.Source.Number} 不是已支持的相切 line/arc 连接。";
            return false;
        }

        // Tangent neighbours share a normal at their contact point, so their offsets should meet
        // there too.
        if (!PointsNear(offsetPrevious.LocalEnd, offsetNext.LocalStart, TangentTolerance))
        {
            failure = $"$E{originalPrevious.Source.Number} 与 $E{originalNext.Source.Number} 补偿后未在共同切点连接。";
            return false;
        }

        var tangent = Midpoint(offsetPrevious.LocalEnd, offsetNext.LocalStart);
        joinedPrevious = WithEnd(offsetPrevious, tangent);
        joinedNext = WithStart(offsetNext, tangent);
        return true;
    }

    private static bool AreTangent(MprContourSegment previous, MprContourSegment next)
    {
        if (!PointsNear(previous.LocalEnd, next.LocalStart, TangentTolerance)
            || !TryTangent(previous, atEnd: true, out var previousDirection)
            || !TryTangent(next, atEnd: false, out var nextDirection))
        {
            return false;
        }

        // Both tangents are unit vectors, so cross near 0 and dot near 1 mean the same direction.
        // A reversal such as (1,0) then (-1,0) has cross 0 but dot -1, and fails.
        double cross = (previousDirection.X * nextDirection.Y) - (previousDirection.Y * nextDirection.X);
        double dot = (previousDirection.X * nextDirection.X) + (previousDirection.Y * nextDirection.Y);
        return Math.Abs(cross) <= TangentTolerance && dot >= 1.0 - TangentTolerance;
    }

    private static bool TryTangent(MprContourSegment segment, bool atEnd, out EvdeRa.Collision.Vector3 tangent)
    {
        if (segment.Kind == MprContourSegmentKind.Line)
        {
            return TryNormalize(segment.LocalStart, segment.LocalEnd, out tangent);
        }

        if (segment.LocalArcCenter is not { } center
            || segment.ArcDirection is not { } direction
            || !TryRadial(center, atEnd ? segment.LocalEnd : segment.LocalStart, out var radial))
        {
            tangent = default;
            return false;
        }

        // The unit radial is turned 90° toward the travel: radial (1,0) gives (0,1)
        // counter-clockwise and (0,-1) clockwise.
        tangent = direction == EvdeRa.Collision.ArcDirection.CounterClockwise
            ? new EvdeRa.Collision.Vector3(-radial.Y, radial.X, 0)
            : new EvdeRa.Collision.Vector3(radial.Y, -radial.X, 0);
        return true;
    }

    /// <summary>
    /// Derives side points and the side centre from the new local values through the segment's own
    /// transform; line callers pass a null centre and radius.
    /// </summary>
    private static MprContourSegment WithLocalGeometry(
        MprContourSegment segment,
        EvdeRa.Collision.Point3 start,
        EvdeRa.Collision.Point3 end,
        EvdeRa.Collision.Point3? center,
        double? radius) => segment with
            {
                LocalStart = start,
                LocalEnd = end,
                SideStart = segment.TransformTrace.LocalToSide.TransformPoint(start),
                SideEnd = segment.TransformTrace.LocalToSide.TransformPoint(end),
                LocalArcCenter = center,
                SideArcCenter = center is null ? null : segment.TransformTrace.LocalToSide.TransformPoint(center.Value),
                Radius = radius,
            };

    /// <summary>
    /// Moves one end only and keeps the centre and radius, so join snapping never alters an arc's
    /// circle.
    /// </summary>
    private static MprContourSegment WithStart(MprContourSegment segment, EvdeRa.Collision.Point3 start) =>
        segment with
        {
            LocalStart = start,
            SideStart = segment.TransformTrace.LocalToSide.TransformPoint(start),
        };

    private static MprContourSegment WithEnd(MprContourSegment segment, EvdeRa.Collision.Point3 end) =>
        segment with
        {
            LocalEnd = end,
            SideEnd = segment.TransformTrace.LocalToSide.TransformPoint(end),
        };

    /// <summary>
    /// For a closed path with more than one segment, the last end must also meet the first start.
    /// </summary>
    private static bool IsContinuous(IReadOnlyList<MprContourSegment> segments, bool closed)
    {
        for (int index = 1; index < segments.Count; index++)
        {
            if (!PointsNear(segments[index - 1].LocalEnd, segments[index].LocalStart))
            {
                return false;
            }
        }

        return !closed
            || segments.Count == 1
            || PointsNear(segments[^1].LocalEnd, segments[0].LocalStart);
    }

    private static bool TryNormalize(EvdeRa.Collision.Point3 start, EvdeRa.Collision.Point3 end, out EvdeRa.Collision.Vector3 direction)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double length = Math.Sqrt((dx * dx) + (dy * dy));
        if (length <= PointTolerance)
        {
            direction = default;
            return false;
        }

        direction = new EvdeRa.Collision.Vector3(dx / length, dy / length, 0);
        return true;
    }

    private static bool TryRadial(EvdeRa.Collision.Point3 center, EvdeRa.Collision.Point3 point, out EvdeRa.Collision.Vector3 radial) =>
        TryNormalize(center, point, out radial);

    /// <summary>
    /// Solves for the parameter along the first line with 2D cross products, and returns null when
    /// the lines are parallel or nearly so. That threshold applies to the unnormalised cross
    /// product, so it scales with segment lengths; the result's Z is the mean of all four endpoint
    /// Zs.
    /// </summary>
    private static EvdeRa.Collision.Point3? LineIntersection(
        EvdeRa.Collision.Point3 firstStart,
        EvdeRa.Collision.Point3 firstEnd,
        EvdeRa.Collision.Point3 secondStart,
        EvdeRa.Collision.Point3 secondEnd)
    {
        double ax = firstEnd.X - firstStart.X;
        double ay = firstEnd.Y - firstStart.Y;
        double bx = secondEnd.X - secondStart.X;
        double by = secondEnd.Y - secondStart.Y;
        double denominator = (ax * by) - (ay * bx);
        if (Math.Abs(denominator) <= PointTolerance)
        {
            return null;
        }

        double cx = secondStart.X - firstStart.X;
        double cy = secondStart.Y - firstStart.Y;
        double parameter = ((cx * by) - (cy * bx)) / denominator;
        return new EvdeRa.Collision.Point3(
            firstStart.X + (ax * parameter),
            firstStart.Y + (ay * parameter),
            (firstStart.Z + firstEnd.Z + secondStart.Z + secondEnd.Z) / 4.0);
    }

    private static EvdeRa.Collision.Point3 Midpoint(EvdeRa.Collision.Point3 first, EvdeRa.Collision.Point3 second) => new(
        (first.X + second.X) / 2.0,
        (first.Y + second.Y) / 2.0,
        (first.Z + second.Z) / 2.0);

    /// <summary>
    /// A per-axis box test, not a Euclidean distance.
    /// </summary>
    private static bool PointsNear(EvdeRa.Collision.Point3 first, EvdeRa.Collision.Point3 second, double tolerance = PointTolerance) =>
        Math.Abs(first.X - second.X) <= tolerance
        && Math.Abs(first.Y - second.Y) <= tolerance
        && Math.Abs(first.Z - second.Z) <= tolerance;

    /// <summary>
    /// Every exit of Create builds its result here, with the path passed through MprSnapshotList.
    /// </summary>
    private static MprContourMillingCompensation Result(
        MprContourMillingCompensationState state,
        MprTrimmingProcessingSide processingSide,
        string? requestedToolNumber,
        MprTool? tool,
        IReadOnlyList<MprContourSegment> path,
        string? diagnostic) => new(
            state,
            processingSide,
            requestedToolNumber,
            tool,
            MprSnapshotList.ToSnapshotList(path),
            diagnostic);
}
