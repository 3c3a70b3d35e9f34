/*
 * Declares the workpiece section, owned by macro 100, and its three millimetre number fields for
 * length, width and thickness, which are kept as static fields so other code can refer to them.
 * AddTo registers those three and an integer metadata field INCH with a builder. The INCH
 * definition is created anew on each call rather than kept in a field.
 */
namespace EvdeRa;

internal static class MprWorkpieceDefinitions
{
    internal static readonly MprSectionDefinitionId Owner = MprSectionDefinitionId.ForMacro(100);
    internal static readonly MprFieldDefinition<double> Length = MprDefinitionFactory.Number(
        Owner, "LA", "板件长度", MprUnit.Millimeter);
    internal static readonly MprFieldDefinition<double> Width = MprDefinitionFactory.Number(
        Owner, "BR", "板件宽度", MprUnit.Millimeter);
    internal static readonly MprFieldDefinition<double> Thickness = MprDefinitionFactory.Number(
        Owner, "DI", "板件厚度", MprUnit.Millimeter);

    internal static void AddTo(MprDefinitionBuilder builder)
    {
        builder.Add(Length);
        builder.Add(Width);
        builder.Add(Thickness);
        builder.Add(MprDefinitionFactory.Integer(Owner, "INCH", "英寸制", MprUnit.None,
            MprFieldCategory.Metadata));
    }
}
