/*
 * Wraps a vertical pocket macro: the constructor hands the definition's condition and enable
 * fields to the base for activation, then stores each geometry, feed, coordinate-system and tool
 * field as read from the section.
 */
namespace EvdeRa;

/// <summary>
/// Vertical pocket milling with explicit corner radius and rotation angle.
/// </summary>
public sealed class MprPocketOperation : MprOperation
{
    internal MprPocketOperation(MprDocument document, MprMacroSection source)
        : base(document, source,
            source.Get(MprPocketDefinitions.Activation.Condition),
            source.Get(MprPocketDefinitions.Activation.Enable))
    {
        // Fields are kept as MprField values, not plain numbers, so a caller must check each one's
        // state before using its value; an operation can be Active while, say, Width is absent.
        X = source.Get(MprPocketDefinitions.X);
        Y = source.Get(MprPocketDefinitions.Y);
        Z = source.Get(MprPocketDefinitions.Z);
        Length = source.Get(MprPocketDefinitions.Length);
        Width = source.Get(MprPocketDefinitions.Width);
        CornerRadius = source.Get(MprPocketDefinitions.CornerRadius);
        Angle = source.Get(MprPocketDefinitions.Angle);
        Depth = source.Get(MprPocketDefinitions.Depth);
        FeedRate = source.Get(MprPocketDefinitions.FeedRate);
        CoordinateSystem = source.Get(MprPocketDefinitions.CoordinateSystem);
        Tool = source.Get(MprPocketDefinitions.Tool);
    }

    public MprField<double> X { get; }
    public MprField<double> Y { get; }
    public MprField<double> Z { get; }
    public MprField<double> Length { get; }
    public MprField<double> Width { get; }
    public MprField<double> CornerRadius { get; }
    public MprField<double> Angle { get; }
    public MprField<double> Depth { get; }
    public MprField<double> FeedRate { get; }
    public MprField<MprCoordinateSystemId> CoordinateSystem { get; }
    public MprField<string> Tool { get; }
}
