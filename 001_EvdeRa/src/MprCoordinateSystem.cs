/*
 * Resolves each coordinate subsystem of a document into a transform from local to side
 * coordinates. Resolve returns the state, the transform and the diagnostics as one result. The
 * mapper flattens the subsystems of every container section into a single list.
 */
using EvdeRa.Collision;

namespace EvdeRa;

public sealed class MprCoordinateSystem
{
    internal MprCoordinateSystem(MprDocument document, MprCoordinateContainerSection container, MprCoordinateSubSystemSection source)
    {
        Document = document;
        Container = container;
        Source = source;
        Id = source.Get(MprCoordinateDefinitions.Id);
        X = source.Get(MprCoordinateDefinitions.X);
        Y = source.Get(MprCoordinateDefinitions.Y);
        Z = source.Get(MprCoordinateDefinitions.Z);
        Rotation1 = source.Get(MprCoordinateDefinitions.Rotation1);
        Tilt = source.Get(MprCoordinateDefinitions.Tilt);
        Rotation2 = source.Get(MprCoordinateDefinitions.Rotation2);
        Mirror = source.Get(MprCoordinateDefinitions.Mirror);
        (State, LocalToSide, var diagnostics) = Resolve();
        Diagnostics = MprSnapshotList.ToSnapshotList(diagnostics);
    }

    public MprDocument Document { get; }
    public MprCoordinateContainerSection Container { get; }
    public MprCoordinateSubSystemSection Source { get; }
    public MprField<MprCoordinateSystemId> Id { get; }
    public MprField<double> X { get; }
    public MprField<double> Y { get; }
    public MprField<double> Z { get; }
    public MprField<double> Rotation1 { get; }
    public MprField<double> Tilt { get; }
    public MprField<double> Rotation2 { get; }
    public MprField<int> Mirror { get; }
    public MprCoordinateSystemState State { get; }
    public MprTransform3? LocalToSide { get; }
    public IReadOnlyList<MprDiagnostic> Diagnostics { get; }

    private (MprCoordinateSystemState State, MprTransform3? Transform, IReadOnlyList<MprDiagnostic> Diagnostics) Resolve()
    {
        // This check runs before values are extracted. A field that waits on runtime context then
        // yields ContextRequired with no transform and no diagnostic, instead of being reported as
        // incomplete.
        if (new MprField[]
        {
            Id, X, Y, Z, Rotation1, Tilt, Rotation2, Mirror
        }.Any(field => field.State == MprFieldState.ContextRequired))
        {
            return (MprCoordinateSystemState.ContextRequired, null, []);
        }
        // Any field still without a value at this point makes the definition Invalid, with one
        // incompleteness diagnostic. Evaluation stops at the first missing field.
        if (!Id.TryGetValue(out var id) || !X.TryGetValue(out var x) || !Y.TryGetValue(out var y) ||
            !Z.TryGetValue(out var z) || !Rotation1.TryGetValue(out var rotation1) ||
            !Tilt.TryGetValue(out var tilt) || !Rotation2.TryGetValue(out var rotation2) ||
            !Mirror.TryGetValue(out var mirror))
        {
            return (MprCoordinateSystemState.Invalid, null, [Diagnostic("MPR_COORDINATE_DEFINITION_INCOMPLETE", "坐标系定义的 NR/XP/YP/ZP/D1/KI/D2/MI 未全部求值。")]);
        }
        // Only 0 and 1 are accepted. For example, MI=2 yields Invalid with a mirror diagnostic and
        // no transform.
        if (mirror != 0 && mirror != 1)
        {
            return (MprCoordinateSystemState.Invalid, null, [Diagnostic("MPR_COORDINATE_MIRROR_INVALID", $"坐标系 '{id}' 的 MI={mirror} 无效，仅支持 0 或 1。")]);
        }
        // A non-arbitrary plane id must have zero tilt and zero second rotation; a nonzero value
        // in either makes the definition Invalid.
        if (!id.IsArbitraryPlane && (tilt != 0 || rotation2 != 0))
        {
            return (MprCoordinateSystemState.Invalid, null, [Diagnostic("MPR_COORDINATE_PLANE_ANGLES_INVALID", $"普通平面坐标系 '{id}' 不支持非零 KI/D2；任意平面编号必须从 F00 开始。")]);
        }
        // Mirroring is passed as a flag that is true only when mirror is 1.
        var transform = MprTransform3.FromWoodWop(new Point3(x, y, z), rotation1, tilt, rotation2, mirror == 1);
        return (MprCoordinateSystemState.Resolved, transform, []);
    }

    /// <summary>
    /// Diagnostics from this type are errors of the semantic mapping stage and are tied to the
    /// subsystem section's id.
    /// </summary>
    private MprDiagnostic Diagnostic(string code, string message)
        => new(code, MprDiagnosticSeverity.Error, MprDiagnosticStage.Semantic,
            message, SectionId: Source.Id);
}

internal static class MprCoordinateSemanticMapper
{
    public static IReadOnlyList<MprCoordinateSystem> Map(MprDocument document)
        => MprSnapshotList.ToSnapshotList(document.Sections.OfType<MprCoordinateContainerSection>()
            .SelectMany(container => container.SubSystems.Select(source => new MprCoordinateSystem(document, container, source))));
}
