/*
 * Wraps a vertical saw-groove macro: condition and enable go to the base for activation, and the
 * start point, end point, alternative Z, groove width, depth, coordinate system and tool are
 * stored as fields read from the section.
 */
namespace EvdeRa;

/// <summary>
/// Vertical saw-groove operation. X/Y endpoints are horizontal coordinates;
/// Z is sampled along the line and Depth is the cutting distance from that surface.
/// </summary>
public sealed class MprVerticalSawingOperation : MprOperation
{
    internal MprVerticalSawingOperation(MprDocument document, MprMacroSection source)
        : base(document, source,
            source.Get(MprVerticalSawingDefinitions.Activation.Condition),
            source.Get(MprVerticalSawingDefinitions.Activation.Enable))
    {
        // Only the start point carries a Z field; the end point has X and Y alone, and
        // AlternativeZ is kept as a separate field.
        StartX = source.Get(MprVerticalSawingDefinitions.StartX);
        StartY = source.Get(MprVerticalSawingDefinitions.StartY);
        StartZ = source.Get(MprVerticalSawingDefinitions.StartZ);
        EndX = source.Get(MprVerticalSawingDefinitions.EndX);
        EndY = source.Get(MprVerticalSawingDefinitions.EndY);
        AlternativeZ = source.Get(MprVerticalSawingDefinitions.AlternativeZ);
        GrooveWidth = source.Get(MprVerticalSawingDefinitions.GrooveWidth);
        Depth = source.Get(MprVerticalSawingDefinitions.Depth);
        CoordinateSystem = source.Get(MprVerticalSawingDefinitions.CoordinateSystem);
        Tool = source.Get(MprVerticalSawingDefinitions.Tool);
    }

    public MprField<double> StartX { get; }
    public MprField<double> StartY { get; }
    public MprField<double> StartZ { get; }
    public MprField<double> EndX { get; }
    public MprField<double> EndY { get; }
    public MprField<double> AlternativeZ { get; }
    public MprField<double> GrooveWidth { get; }
    public MprField<double> Depth { get; }
    public MprField<string> Tool { get; }
    public MprField<MprCoordinateSystemId> CoordinateSystem { get; }
}
