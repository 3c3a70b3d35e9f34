/*
 * Declares the field set of macro 102. It combines activation and common drilling fields for the
 * same owner with start mode, series length, series angle, drilling mode and tool. AddTo registers
 * them in that order.
 */
namespace EvdeRa;

internal static class MprVerticalDrillingDefinitions
{
    internal static readonly MprSectionDefinitionId Owner = MprSectionDefinitionId.ForMacro(102);
    internal static readonly MprActivationDefinitions Activation = new(Owner);
    internal static readonly MprDrillingCommonDefinitions Common = new(Owner);
    internal static readonly MprFieldDefinition<int> PositionMode = MprDefinitionFactory.Integer(Owner, "MI", "孔组起点模式");
    internal static readonly MprFieldDefinition<double> SeriesLength = MprDefinitionFactory.Number(Owner, "LA", "孔组总长度");
    internal static readonly MprFieldDefinition<double> SeriesAngle = MprDefinitionFactory.Number(Owner, "WI", "孔组排列角", MprUnit.Degree, MprFieldCategory.Normal);
    /// <summary>
    /// BM parses into a vertical-drilling-mode enum here, not the string used by macro 104.
    /// </summary>
    internal static readonly MprFieldDefinition<MprVerticalDrillingMode> DrillMode = MprDefinitionFactory.VerticalDrillingMode(Owner, "BM", "垂直钻模式");
    internal static readonly MprFieldDefinition<string> Tool = ToolDefinition(Owner, "TNO");
    internal static void AddTo(MprDefinitionBuilder builder)
    {
        Activation.AddTo(builder);
        Common.AddTo(builder);
        builder.Add(PositionMode); builder.Add(SeriesLength); builder.Add(SeriesAngle); builder.Add(DrillMode); builder.Add(Tool);
    }
    /// <summary>
    /// Builds the tool field with the given key and "T_" and "T" as trailing arguments; this class
    /// passes only the "TNO" key.
    /// </summary>
    static MprFieldDefinition<string> ToolDefinition(MprSectionDefinitionId owner, string key)
        => MprDefinitionFactory.String(owner, key, "刀具号", MprFieldCategory.Tool, MprUnit.Identifier, "T_", "T");
}
