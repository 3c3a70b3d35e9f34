/*
 * Wraps an angled saw-groove macro in the same pattern as the vertical saw: condition and enable
 * go to the base for activation, and the geometry, A angle, additional angle, groove width, depth
 * and tool are stored as fields. Unlike the vertical saw, it carries no coordinate-system field.
 */
namespace EvdeRa;

/// <summary>Saw-groove operation in the machine-tool A/C coordinate system.</summary>
public sealed class MprAngledSawingOperation : MprOperation
{
    internal MprAngledSawingOperation(MprDocument document, MprMacroSection source)
        : base(document, source,
            source.Get(MprAngledSawingDefinitions.Activation.Condition),
            source.Get(MprAngledSawingDefinitions.Activation.Enable))
    {
        StartX = source.Get(MprAngledSawingDefinitions.StartX);
        StartY = source.Get(MprAngledSawingDefinitions.StartY);
        StartZ = source.Get(MprAngledSawingDefinitions.StartZ);
        EndX = source.Get(MprAngledSawingDefinitions.EndX);
        EndY = source.Get(MprAngledSawingDefinitions.EndY);
        AlternativeZ = source.Get(MprAngledSawingDefinitions.AlternativeZ);
        // Both angles are stored as raw field values; nothing here combines them with the start
        // and end points.
        AAngle = source.Get(MprAngledSawingDefinitions.AAngle);
        AdditionalAngle = source.Get(MprAngledSawingDefinitions.AdditionalAngle);
        GrooveWidth = source.Get(MprAngledSawingDefinitions.GrooveWidth);
        Depth = source.Get(MprAngledSawingDefinitions.Depth);
        Tool = source.Get(MprAngledSawingDefinitions.Tool);
    }

    public MprField<double> StartX { get; }
    public MprField<double> StartY { get; }
    public MprField<double> StartZ { get; }
    public MprField<double> EndX { get; }
    public MprField<double> EndY { get; }
    public MprField<double> AlternativeZ { get; }
    public MprField<double> AAngle { get; }
    public MprField<double> AdditionalAngle { get; }
    public MprField<double> GrooveWidth { get; }
    public MprField<double> Depth { get; }
    public MprField<string> Tool { get; }
}
