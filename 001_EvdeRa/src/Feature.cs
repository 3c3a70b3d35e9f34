/*
 * Describes a workpiece's optionally resolved size and the drilling and vertical sawing feature
 * instances built from program operations. Each feature constructor stores its path inputs and
 * builds its programming geometry, material removal volume and presentation geometry once, so
 * later reads are plain property lookups. The base class gives every instance an identity from its
 * operation and instance index. It starts ProgrammedVolume and Boundary as unavailable
 * placeholders that library code can replace through internal setters. Drilling yields a cylinder
 * volume when its material span and diameter are usable, while sawing always reports its volume as
 * unavailable.
 */
using EvdeRa.Collision;
namespace EvdeRa;
public sealed class MprWorkpieceGeometry
{
    internal MprWorkpieceGeometry(MprWorkpiece source, MprSize3? size)
    {
        Source = source;
        Size = size;
    }
    public MprWorkpiece Source { get; }
    public MprSize3? Size { get; }
    /// <summary>
    /// True only when a size was supplied; a null size leaves the workpiece dimensions unknown.
    /// </summary>
    public bool IsResolved => Size.HasValue;
}
public abstract class MprFeatureInstance
{
    public abstract MprProgrammingGeometry ProgrammingGeometry { get; }
    public abstract MprMaterialVolume MaterialVolume { get; internal set; }
    public abstract MprPresentationGeometry PresentationGeometry { get; }
    public MprMaterialVolume ProgrammedVolume { get; internal set; } = MprMaterialVolume.Unavailable("该加工没有已支持的完整编程体积。");
    /// <summary>
    /// Starts as an unavailable relation with unavailable coverage and a marker code until boundary
    /// projection assigns a real result.
    /// </summary>
    public MprBoundaryFacts Boundary { get; internal set; } = new MprBoundaryFacts(MprBoundaryRelation.Unavailable, false, MprMaterialCoverage.Unavailable, "MPR_BOUNDARY_NOT_PROJECTED");
    private protected MprFeatureInstance(MprOperation operation, int instanceIndex, int instanceCount)
    {
        Operation = operation;
        InstanceIndex = instanceIndex;
        InstanceCount = instanceCount;
        // Pairing the operation id with the instance index keeps repeated instances of one
        // operation distinct.
        Id = new MprFeatureInstanceId(operation.Id, instanceIndex);
    }
    public MprFeatureInstanceId Id { get; }
    /// <summary>
    /// Virtual so that each feature can override it with a narrower operation type, as the drilling
    /// and sawing classes do.
    /// </summary>
    public virtual MprOperation Operation { get; }
    public int InstanceIndex { get; }
    public int InstanceCount { get; }
}
public sealed class MprDrillingFeature : MprFeatureInstance
{
    private readonly MprDrillingOperation drillingOperation;
    private readonly MprDrillingProgrammingGeometry programmingGeometry;
    private readonly MprDrillingPresentationGeometry presentationGeometry;
    internal MprDrillingFeature(MprDrillingOperation operation, int instanceIndex, int instanceCount, MprDrillingPath localPath, MprDrillingPath sidePath, MprDrillingPath? materialPath, double? diameter, MprTransformTrace transformTrace) : base(operation, instanceIndex, instanceCount)
    {
        drillingOperation = operation;
        LocalPath = localPath;
        SidePath = sidePath;
        MaterialPath = materialPath;
        Diameter = diameter;
        TransformTrace = transformTrace;
        // Programming geometry always follows the programmed side path, even when a material span
        // exists.
        programmingGeometry = new MprDrillingProgrammingGeometry(sidePath);
        MaterialVolume = CreateDrillingMaterial(materialPath, diameter);
        // The 1e-08 tolerance matches the zero-length check in CreateDrillingMaterial, so
        // presentation and material agree on whether a span exists.
        bool hasMaterialSpan = materialPath.HasValue && materialPath.GetValueOrDefault().Length > 1e-08;
        // Draws only the part inside the material when there is one, e.g. an axis crossing 18
        // units of panel draws those 18 units; otherwise it draws the whole side path.
        MprDrillingPath presentationPath = hasMaterialSpan ? materialPath!.Value : sidePath;
        presentationGeometry = new MprDrillingPresentationGeometry(presentationPath, diameter, hasMaterialSpan) { ToolPath = MprToolPath.ForDrilling(presentationPath) };
    }
    public override MprDrillingOperation Operation => drillingOperation;
    public MprDrillingPath LocalPath { get; }
    public MprDrillingPath SidePath { get; }
    public MprDrillingPath? MaterialPath { get; }
    public Point3 Entry => SidePath.Entry;
    public Vector3 Direction => SidePath.Direction;
    public double PathLength => SidePath.Length;
    public double? MaterialLength => MaterialPath?.Length;
    public MprDrillingPathLengthSource LengthSource => SidePath.LengthSource;
    public Point3 End => SidePath.End;
    public double? Diameter { get; }
    public override MprDrillingProgrammingGeometry ProgrammingGeometry => programmingGeometry;
    public override MprMaterialVolume MaterialVolume { get; internal set; }
    public override MprDrillingPresentationGeometry PresentationGeometry => presentationGeometry;
    public MprTransformTrace TransformTrace { get; }
    /// <summary>
    /// Checks run in order (missing axis, unusable diameter, zero-length span), and the first
    /// failure returns an unavailable volume with its reason.
    /// </summary>
    private static MprMaterialVolume CreateDrillingMaterial(MprDrillingPath? materialAxis, double? diameter)
    {
        if (materialAxis is not { } axis)
        {
            return MprMaterialVolume.Unavailable("缺少有效板件尺寸，板内轴段不可用。");
        }
        // The negated greater-than test also rejects NaN as well as zero and negative diameters.
        if (!diameter.HasValue || !(diameter.GetValueOrDefault() > 0d))
        {
            return MprMaterialVolume.Unavailable("孔径没有可用正值，不能建立材料去除体积。");
        }
        if (axis.Length <= 1e-08)
        {
            return MprMaterialVolume.Unavailable("钻孔轴与板件没有正长度材料交段。");
        }
        // One verified, complete cylinder along the material span, with a radius of half the
        // diameter, e.g. diameter 8 gives radius 4.
        return new MprMaterialVolume(MprMaterialVolumeState.Verified, MprMaterialCoverage.Complete, [new MprSolidComponent(0, null, new Cylinder(axis.Entry, axis.End, diameter.Value / 2d))], null, null);
    }
}
public sealed class MprSawingFeature : MprFeatureInstance
{
    private readonly MprVerticalSawingOperation sawingOperation;
    private readonly MprSawingProgrammingGeometry programmingGeometry;
    private readonly MprSawingPresentationGeometry presentationGeometry;
    /// <summary>
    /// Sawing always forms a single instance, index 0 of 1.
    /// </summary>
    internal MprSawingFeature(MprVerticalSawingOperation operation, MprPoint2 localStart, MprPoint2 localEnd, double? localZ, double? grooveWidth, double? depth, MprTransformTrace transformTrace) : base(operation, 0, 1)
    {
        sawingOperation = operation;
        LocalStart = localStart;
        LocalEnd = localEnd;
        LocalZ = localZ;
        GrooveWidth = grooveWidth;
        Depth = depth;
        TransformTrace = transformTrace;
        // A missing Z is taken as 0 only so the points can be transformed; the side points stay
        // null unless Z was given.
        Point3 localStartPoint = new Point3(localStart.X, localStart.Y, localZ.GetValueOrDefault());
        Point3 localEndPoint = new Point3(localEnd.X, localEnd.Y, localZ.GetValueOrDefault());
        Point3 sideStart = transformTrace.LocalToSide.TransformPoint(localStartPoint);
        Point3 sideEnd = transformTrace.LocalToSide.TransformPoint(localEndPoint);
        SideStart = localZ.HasValue ? sideStart : null;
        SideEnd = localZ.HasValue ? sideEnd : null;
        programmingGeometry = new MprSawingProgrammingGeometry(localStart, localEnd, localZ, grooveWidth, depth);
        // Sawing never produces a material volume, so collision checks cannot use it.
        MaterialVolume = MprMaterialVolume.Unavailable("锯片方向、Z 缺省和锯槽扫掠规则尚未形成可用于碰撞的材料体积。");
        // Presentation still receives the zero-defaulted points, with a flag telling whether Z was
        // actually resolved.
        presentationGeometry = new MprSawingPresentationGeometry(sideStart, sideEnd, localZ.HasValue, grooveWidth);
    }
    public override MprVerticalSawingOperation Operation => sawingOperation;
    public MprPoint2 LocalStart { get; }
    public MprPoint2 LocalEnd { get; }
    public double? LocalZ { get; }
    public Point3? SideStart { get; }
    public Point3? SideEnd { get; }
    public double? GrooveWidth { get; }
    public double? Depth { get; }
    public override MprSawingProgrammingGeometry ProgrammingGeometry => programmingGeometry;
    public override MprMaterialVolume MaterialVolume { get; internal set; }
    public override MprSawingPresentationGeometry PresentationGeometry => presentationGeometry;
    public MprTransformTrace TransformTrace { get; }
}
