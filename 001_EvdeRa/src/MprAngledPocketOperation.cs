/*
 * Wraps an angled pocket macro the same way as the vertical pocket, passing condition and enable
 * to the base for activation and storing the rest as fields. It adds plane, A and C angles in
 * place of the single rotation angle, and it has no feed-rate field.
 */
namespace EvdeRa;

/// <summary>Pocket milling around an arbitrary surface point with A/C tool orientation.</summary>
public sealed class MprAngledPocketOperation : MprOperation
{
    internal MprAngledPocketOperation(MprDocument document, MprMacroSection source)
        : base(document, source,
            source.Get(MprAngledPocketDefinitions.Activation.Condition),
            source.Get(MprAngledPocketDefinitions.Activation.Enable))
    {
        // Each Get reads its own definition entry and is stored separately; activation depends
        // only on the condition and enable fields passed to the base.
        X = source.Get(MprAngledPocketDefinitions.X);
        Y = source.Get(MprAngledPocketDefinitions.Y);
        Z = source.Get(MprAngledPocketDefinitions.Z);
        Length = source.Get(MprAngledPocketDefinitions.Length);
        Width = source.Get(MprAngledPocketDefinitions.Width);
        CornerRadius = source.Get(MprAngledPocketDefinitions.CornerRadius);
        PlaneAngle = source.Get(MprAngledPocketDefinitions.PlaneAngle);
        AAngle = source.Get(MprAngledPocketDefinitions.AAngle);
        CAngle = source.Get(MprAngledPocketDefinitions.CAngle);
        Depth = source.Get(MprAngledPocketDefinitions.Depth);
        CoordinateSystem = source.Get(MprAngledPocketDefinitions.CoordinateSystem);
        Tool = source.Get(MprAngledPocketDefinitions.Tool);
    }

    public MprField<double> X { get; }
    public MprField<double> Y { get; }
    public MprField<double> Z { get; }
    public MprField<double> Length { get; }
    public MprField<double> Width { get; }
    public MprField<double> CornerRadius { get; }
    public MprField<double> PlaneAngle { get; }
    public MprField<double> AAngle { get; }
    public MprField<double> CAngle { get; }
    public MprField<double> Depth { get; }
    public MprField<MprCoordinateSystemId> CoordinateSystem { get; }
    public MprField<string> Tool { get; }
}
