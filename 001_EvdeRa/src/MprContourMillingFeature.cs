/*
 * Builds one contour-milling feature from already-resolved path pieces and derives three views of
 * it: programming geometry over the programmed segments, a material volume, and presentation
 * geometry that pairs the programmed segments with the tool-centre segments and a tool path. The
 * constructor snapshots the segment list first and hands that snapshot to both geometry objects,
 * so they and PathSegments read the same sequence. CreateMaterialVolume turns each tool-centre
 * segment into one vertical solid: a rounded rectangle prism for a line, or a planar arc sweep for
 * an arc. It gives up with a reason at the first segment it cannot model.
 */
namespace EvdeRa;

/// <summary>
/// $E90 的铣削语义、编程路径解析和显示扫掠体分离。
/// </summary>
public sealed class MprContourMillingFeature : MprFeatureInstance
{
    private readonly MprContourMillingOperation _operation;
    private readonly MprContourMillingProgrammingGeometry _programmingGeometry;
    private readonly MprContourMillingPresentationGeometry _presentationGeometry;

    /// <summary>
    /// 用已拥有且不可变的解析值创建铣削特征；不要在公开构造前列表化拥有数组。
    /// </summary>
    internal MprContourMillingFeature(
        MprContourMillingOperation operation,
        MprContourElementReference? startReference,
        MprContourElementReference? endReference,
        MprContourElementGeometry? startElement,
        MprContourElementGeometry? endElement,
        MprContourGeometry contour,
        IReadOnlyList<MprContourSegment> pathSegments,
        MprContourMillingPathState pathState,
        MprContourTraversalDirection traversalDirection,
        double? localToolTipZ,
        MprContourMillingAxialProfile axialProfile,
        MprContourMillingCompensation compensation,
        bool buildMaterial,
        string? pathUnavailableReason,
        string? unsupportedMotion)
        : base(operation, instanceIndex: 0, instanceCount: 1)
    {
        _operation = operation;
        StartReference = startReference;
        EndReference = endReference;
        StartElement = startElement;
        EndElement = endElement;
        Contour = contour;
        // The geometry objects below read this property rather than the argument.
        PathSegments = MprSnapshotList.ToSnapshotList(pathSegments);
        PathState = pathState;
        ProgrammedTraversalDirection = traversalDirection;
        LocalToolTipZ = localToolTipZ;
        AxialProfile = axialProfile;
        Compensation = compensation;
        // 运动路径提供主变换链；机床安装和额外坐标不改变轮廓段含义。
        TransformTraces = MprSnapshotList.ToSnapshotList(
            pathSegments.Select(segment => segment.TransformTrace).Distinct());

        _programmingGeometry = new MprContourMillingProgrammingGeometry(
            PathSegments,
            pathState,
            traversalDirection,
            localToolTipZ);
        // Precedence: an unresolvable path wins, then a disabled material build. Only when neither
        // applies is the swept volume attempted, and that can still come back unavailable with its
        // own reason.
        MaterialVolume = pathUnavailableReason is not null
            ? MprMaterialVolume.Unavailable(pathUnavailableReason)
            : buildMaterial
                ? CreateMaterialVolume(compensation, axialProfile)
                : MprMaterialVolume.Unavailable("轮廓铣材料体积未启用；编程路径、刀心候选和显示几何仍已保留。");
        // The tool path receives both the path-unavailable reason and the unsupported-motion text
        // alongside the processing side.
        _presentationGeometry = new MprContourMillingPresentationGeometry(
            PathSegments,
            compensation.ToolCenterPathSegments,
            compensation.State)
        {
            ToolPath = MprToolPath.ForMilling(
                PathSegments,
                compensation.ToolCenterPathSegments,
                compensation.ProcessingSide,
                pathUnavailableReason,
                unsupportedMotion)
        };
    }

    /// <inheritdoc />
    public override MprContourMillingOperation Operation => _operation;

    /// <summary>$APS 指定的起始已解析元素引用；缺失时为 null。</summary>
    public MprContourElementReference? StartReference { get; }

    /// <summary>$APE 指定的结束已解析元素引用；缺失时为 null。</summary>
    public MprContourElementReference? EndReference { get; }

    /// <summary>$APS 实际命中的已解析 $E 元素。</summary>
    public MprContourElementGeometry? StartElement { get; }

    /// <summary>$APE 实际命中的已解析 $E 元素。</summary>
    public MprContourElementGeometry? EndElement { get; }

    /// <summary>起点与终点之间引用的有界有序轮廓元素范围。</summary>
    public MprContourGeometry Contour { get; }

    /// <summary>
    /// 编程路径中的全部轮廓段，按完整索引包含首尾孔段。
    /// </summary>
    public IReadOnlyList<MprContourSegment> PathSegments { get; }

    /// <summary>已解析编程路径拓扑状态。</summary>
    public MprContourMillingPathState PathState { get; }

    /// <summary>编程起点与已解析路径相邻关系推导出的唯一正向或负向遍历方向。</summary>
    public MprContourTraversalDirection ProgrammedTraversalDirection { get; }

    /// <summary>已证明相同的 $E Z 共同值，否则为 null。</summary>
    public double? LocalToolTipZ { get; }

    /// <summary>
    /// 已建立或不可用的铣削轴向 profile。
    /// </summary>
    public MprContourMillingAxialProfile AxialProfile { get; }

    /// <summary>标称刀具轨迹的刀心补偿尝试；不是加工表面之外的安全偏距。</summary>
    public MprContourMillingCompensation Compensation { get; }

    /// <summary>已建立时返回刀心候选全部段；无刀补时等于编程段。</summary>
    public IReadOnlyList<MprContourSegment> CompensatedPathSegments => Compensation.ToolCenterPathSegments;

    /// <summary>编程主路径的原始段具有的变换链根引用，跨重复实例保持稳定。</summary>
    public IReadOnlyList<MprTransformTrace> TransformTraces { get; }

    /// <inheritdoc />
    public override MprContourMillingProgrammingGeometry ProgrammingGeometry => _programmingGeometry;

    /// <summary>
    /// 可验证的主路径圆柱刀扫掠材料体积；当前不包含凹槽和最终切下材料修剪。
    /// </summary>
    public override MprMaterialVolume MaterialVolume { get; internal set; }

    /// <inheritdoc />
    public override MprContourMillingPresentationGeometry PresentationGeometry => _presentationGeometry;

    /// <summary>
    /// 用星形刀尖编程路径和有效刃段轴向范围建立显式、互斥的圆柱刀扫掠。
    /// </summary>
    private static MprMaterialVolume CreateMaterialVolume(
        MprContourMillingCompensation compensation,
        MprContourMillingAxialProfile axialProfile)
    {
        // Only centreline and resolved compensations carry a usable tool-centre path; any other
        // state returns its own reason, or a generic one when it has none.
        if (compensation.State is not (MprContourMillingCompensationState.Centerline
            or MprContourMillingCompensationState.Resolved))
        {
            return MprMaterialVolume.Unavailable(
                compensation.Reason ?? "轮廓铣刀心主路径尚未解析。");
        }

        // The tool can be null even in the centreline state, because the compensator looks it up
        // there only when both a catalog and a tool number exist.
        MprTool? tool = compensation.Tool;
        if (tool is null)
        {
            return MprMaterialVolume.Unavailable("轮廓铣刀具未从刀具目录解析，不能建立主路径材料体积。");
        }

        if (tool.GeometryKind != MprToolGeometryKind.Cylindrical)
        {
            return MprMaterialVolume.Unavailable(
                $"刀具 {tool.Number} 的几何类型 {tool.GeometryKind} 尚未支持材料扫掠。");
        }

        // The `is not > 0` pattern also rejects a null length, so a missing length fails the same
        // way as zero or a negative length.
        if (tool.EffectiveLength is not > 0)
        {
            return MprMaterialVolume.Unavailable(
                $"刀具 {tool.Number} 缺少正的 EffectiveLength。");
        }

        // A null thickness fails the `> 0` pattern just like a zero one.
        if (axialProfile.SideToolTipZ is not { } toolTipZ
            || axialProfile.BoardThickness is not > 0)
        {
            return MprMaterialVolume.Unavailable("轮廓铣缺少已解析的刀尖 Z 或板厚。");
        }

        // T 是刀尖在路径平面中的 Z；上移量为非负且刀轴为正 Z。
        double cutBottom = Math.Max(0.0, toolTipZ);
        // H=T+L 的有效刃长与板厚求交后必须有正长度；不做悬空裁剪。
        double materialTop = Math.Min(axialProfile.BoardThickness.Value, toolTipZ + tool.EffectiveLength.Value);
        // Example: tip Z 5, effective length 20 and thickness 19 give bottom 5 and top min(19, 25)
        // = 19, a 14-high band. Tip Z -3 with length 10 gives bottom 0 and top 7. A tip at or
        // above the board top leaves no positive band and stops here.
        if (materialTop - cutBottom <= 0.00000001)
        {
            return MprMaterialVolume.Unavailable("圆柱刀具有效刃段与板厚没有正长度材料交段。");
        }

        // In the centreline state this list is the programmed path itself, so an empty programmed
        // path also ends here.
        IReadOnlyList<MprContourSegment> toolCenterSegments = compensation.ToolCenterPathSegments;
        if (toolCenterSegments.Count == 0)
        {
            return MprMaterialVolume.Unavailable("轮廓铣刀心主路径为空。");
        }

        // One component per segment, in path order; both of its indices are the segment index.
        List<MprSolidComponent> components = new(toolCenterSegments.Count);
        for (int index = 0; index < toolCenterSegments.Count; index++)
        {
            MprContourSegment segment = toolCenterSegments[index];
            // Each segment supplies its own transform, so the axis and plane check runs per
            // segment rather than once for the whole path.
            EvdeRa.Collision.Vector3 toolAxis = segment.TransformTrace.LocalToSide.ZAxis;
            // side 将 KONT 局部 Z 映射到路径平面 Z；只接受铣削所需的平面候选。
            if (Math.Abs(toolAxis.X) > 0.00000001
                || Math.Abs(toolAxis.Y) > 0.00000001
                || toolAxis.Z < 1.0 - 0.00000001
                || Math.Abs(segment.SideStart.Z - toolTipZ) > 0.0000001
                || Math.Abs(segment.SideEnd.Z - toolTipZ) > 0.0000001)
            {
                return MprMaterialVolume.Unavailable(
                    "轮廓铣刀轴或主路径不在 side XY 平面，当前不能建立垂直 2.5D 材料体积。");
            }

            EvdeRa.Collision.Solid solid;
            if (segment.Kind == MprContourSegmentKind.Line)
            {
                EvdeRa.Collision.Vector3 delta = segment.SideEnd - segment.SideStart;
                // Only the XY length counts, since the check above pins both ends to the tool tip
                // Z.
                double length = Math.Sqrt((delta.X * delta.X) + (delta.Y * delta.Y));
                // MPR 允许零尺寸或宽度 0 的生成段；二维质心没有定义时保留直立圆柱。
                if (length <= 0.00000001)
                {
                    // A zero-length line becomes an upright cylinder of tool radius that spans the
                    // material band from materialTop down to cutBottom.
                    solid = new EvdeRa.Collision.Cylinder(
                        new EvdeRa.Collision.Point3(segment.SideStart.X, segment.SideStart.Y, materialTop),
                        new EvdeRa.Collision.Point3(segment.SideStart.X, segment.SideStart.Y, cutBottom),
                        tool.Radius);
                }
                else
                {
                    EvdeRa.Collision.Vector3 xAxis = new(delta.X / length, delta.Y / length, 0.0);
                    // yAxis is xAxis turned 90° counter-clockwise in XY. Example: a 100-long
                    // segment with tool radius 4 gives a prism 108 long and 8 wide with corner
                    // radius 4, centred on the midpoint at materialTop and extruded downward by
                    // the band height.
                    EvdeRa.Collision.Vector3 yAxis = new(-xAxis.Y, xAxis.X, 0.0);
                    // 两个端点本身已落在刀心候选段上；只向路径外侧膨胀刀半径。
                    solid = new EvdeRa.Collision.RoundedRectanglePrism(
                        new EvdeRa.Collision.Point3(
                            (segment.SideStart.X + segment.SideEnd.X) / 2.0,
                            (segment.SideStart.Y + segment.SideEnd.Y) / 2.0,
                            materialTop),
                        xAxis,
                        yAxis,
                        new EvdeRa.Collision.Vector3(0.0, 0.0, -1.0),
                        length + (tool.Radius * 2.0),
                        tool.Radius * 2.0,
                        materialTop - cutBottom,
                        tool.Radius);
                }
            }
            else if (segment.Kind == MprContourSegmentKind.Arc)
            {
                // 刀心圆弧是半径形状和刀心同膨胀后的同心弧；整圆刀路仍必须保持开放。
                if (segment.SideArcCenter is not { } cutterCenter
                    || segment.Radius is not > 0
                    || segment.ArcDirection is not { } direction
                    || Math.Abs(cutterCenter.Z - toolTipZ) > 0.0000001)
                {
                    return MprMaterialVolume.Unavailable(
                        "轮廓铣圆弧刀心段缺少平面圆心、半径或方向。");
                }

                // All three points are lifted to materialTop so the sweep extrudes downward from
                // the band top; segment.Radius is the tool-centre arc radius and tool.Radius the
                // cutter radius.
                EvdeRa.Collision.Point3 topCenter = new(cutterCenter.X, cutterCenter.Y, materialTop);
                EvdeRa.Collision.Point3 start = new(segment.SideStart.X, segment.SideStart.Y, materialTop);
                EvdeRa.Collision.Point3 end = new(segment.SideEnd.X, segment.SideEnd.Y, materialTop);
                EvdeRa.Collision.Vector3 topNormal = new(0.0, 0.0, 1.0);
                EvdeRa.Collision.Vector3 prismAxis = new(0.0, 0.0, -1.0);
                solid = new EvdeRa.Collision.PlanarArcSweep(
                    topCenter,
                    start,
                    end,
                    topNormal,
                    direction,
                    prismAxis,
                    materialTop - cutBottom,
                    segment.Radius.Value,
                    tool.Radius);
            }
            else
            {
                // An unknown segment kind aborts the whole volume rather than leaving a gap in it.
                return MprMaterialVolume.Unavailable(
                    $"轮廓路径段 {segment.Kind} 尚未定义材料实体。");
            }

            components.Add(new MprSolidComponent(index, index, solid));
        }

        // Reached only when every segment produced a solid.
        return new MprMaterialVolume(
            MprMaterialVolumeState.Verified,
            MprMaterialCoverage.MainPathOnly,
            components.ToArray(),
            reason: null);
    }
}
