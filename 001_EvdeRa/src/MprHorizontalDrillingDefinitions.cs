/*
 * Declares the field set of macro 103 and adds it to a definition builder: activation fields
 * first, then the common drilling fields, then the horizontal ones.
 */
namespace EvdeRa;

internal static class MprHorizontalDrillingDefinitions
{
    internal static readonly MprSectionDefinitionId Owner = MprSectionDefinitionId.ForMacro(103);
    internal static readonly MprActivationDefinitions Activation = new(Owner);
    internal static readonly MprDrillingCommonDefinitions Common = new(Owner);
    internal static readonly MprFieldDefinition<int> PositionMode = MprDefinitionFactory.Integer(Owner, "MI", "孔组起点模式");
    internal static readonly MprFieldDefinition<double> SeriesLength = MprDefinitionFactory.Number(Owner, "LA", "孔组总长度");
    /// <summary>
    /// BM is typed as a direction enum here, whereas macro 104 reads the same key as a plain
    /// string.
    /// </summary>
    internal static readonly MprFieldDefinition<MprHorizontalDrillingDirection> Direction = MprDefinitionFactory.HorizontalDirection(Owner, "BM", "水平钻方向");
    internal static readonly MprFieldDefinition<double> FreeAngle = MprDefinitionFactory.Number(Owner, "WI", "自由方向角度", MprUnit.Degree, MprFieldCategory.Normal);
    /// <summary>
    /// Uses "T_" as the key, with "TNO" and "T" as further arguments. This is the reverse of the
    /// vertical and angled tool fields, which key on "TNO".
    /// </summary>
    internal static readonly MprFieldDefinition<string> Tool = MprDefinitionFactory.String(Owner, "T_", "刀具号", MprFieldCategory.Tool, MprUnit.Identifier, "TNO", "T");
    internal static void AddTo(MprDefinitionBuilder builder) { Activation.AddTo(builder); Common.AddTo(builder); builder.Add(PositionMode); builder.Add(SeriesLength); builder.Add(Direction); builder.Add(FreeAngle); builder.Add(Tool); }
}
