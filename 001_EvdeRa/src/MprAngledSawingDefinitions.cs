/*
 * Declares the fields of macro 124 the same way as vertical sawing, but adds two angle fields and
 * has no coordinate system field. Owner is declared first, so every static field initializer that
 * follows sees it. AddTo registers the activation fields and then each field by an explicit
 * builder.Add call, which fixes their order.
 */
namespace EvdeRa;

internal static class MprAngledSawingDefinitions
{
    internal static readonly MprSectionDefinitionId Owner = MprSectionDefinitionId.ForMacro(124);

    internal static readonly MprActivationDefinitions Activation = new(Owner);

    internal static readonly MprFieldDefinition<double> StartX = Number("XA", "起点 X");
    internal static readonly MprFieldDefinition<double> StartY = Number("YA", "起点 Y");
    internal static readonly MprFieldDefinition<double> StartZ = Number("ZA", "起点 Z");
    internal static readonly MprFieldDefinition<double> EndX = Number("XE", "终点 X");
    internal static readonly MprFieldDefinition<double> EndY = Number("YE", "终点 Y");
    internal static readonly MprFieldDefinition<double> AlternativeZ = Number("Z_", "替代 Z");
    /// <summary>
    /// WI and WI2 come from ProcessNumber, so they are in degrees and in the process-parameter
    /// category. The other numbers are millimetre positions.
    /// </summary>
    internal static readonly MprFieldDefinition<double> AAngle =
        ProcessNumber("WI", "A 轴角度");
    internal static readonly MprFieldDefinition<double> AdditionalAngle =
        ProcessNumber("WI2", "附加角度");
    internal static readonly MprFieldDefinition<double> Depth = Number("TI", "锯切深度");
    internal static readonly MprFieldDefinition<double> GrooveWidth = Number("NB", "锯槽宽度");
    internal static readonly MprFieldDefinition<string> Tool = MprDefinitionFactory.String(
        Owner, "T_", "刀具号", MprFieldCategory.Tool, MprUnit.Identifier,
        "TNO", "T");

    /// <summary>
    /// The two angles come between Z_ and TI. The tool field comes last.
    /// </summary>
    internal static void AddTo(MprDefinitionBuilder builder)
    {
        Activation.AddTo(builder);
        builder.Add(StartX);
        builder.Add(StartY);
        builder.Add(StartZ);
        builder.Add(EndX);
        builder.Add(EndY);
        builder.Add(AlternativeZ);
        builder.Add(AAngle);
        builder.Add(AdditionalAngle);
        builder.Add(Depth);
        builder.Add(GrooveWidth);
        builder.Add(Tool);
    }

    private static MprFieldDefinition<double> Number(string key, string name) =>
        MprDefinitionFactory.Number(Owner, key, name, MprUnit.Millimeter);

    /// <summary>
    /// Unlike Number, this passes both the Degree unit and the ProcessParameter category.
    /// </summary>
    private static MprFieldDefinition<double> ProcessNumber(string key, string name) =>
        MprDefinitionFactory.Number(Owner, key, name, MprUnit.Degree,
            MprFieldCategory.ProcessParameter);
}
