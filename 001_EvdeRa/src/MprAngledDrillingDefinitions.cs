/*
 * Declares the field set of macro 104 and registers it with a definition builder. The activation
 * and common drilling fields are built against this same owner id, so they belong to macro 104 and
 * not to the vertical or horizontal macros. AddTo adds the activation fields first, then the
 * common ones, then the angled-specific fields. The static fields let other code look up
 * definitions directly.
 */
namespace EvdeRa;

internal static class MprAngledDrillingDefinitions
{
    internal static readonly MprSectionDefinitionId Owner = MprSectionDefinitionId.ForMacro(104);
    internal static readonly MprActivationDefinitions Activation = new(Owner);
    internal static readonly MprDrillingCommonDefinitions Common = new(Owner);
    internal static readonly MprFieldDefinition<double> CenterX = MprDefinitionFactory.Number(Owner, "XM", "孔组中心 X");
    internal static readonly MprFieldDefinition<double> CenterY = MprDefinitionFactory.Number(Owner, "YM", "孔组中心 Y");
    internal static readonly MprFieldDefinition<double> SeriesLength = MprDefinitionFactory.Number(Owner, "LA", "孔组长度");
    internal static readonly MprFieldDefinition<double> AAngle = MprDefinitionFactory.Number(Owner, "WI", "A 轴角度", MprUnit.Degree, MprFieldCategory.ProcessParameter);
    internal static readonly MprFieldDefinition<double> CAngle = MprDefinitionFactory.Number(Owner, "CA", "C 轴角度", MprUnit.Degree, MprFieldCategory.ProcessParameter);
    internal static readonly MprFieldDefinition<string> DrillMode = MprDefinitionFactory.String(Owner, "BM", "钻孔模式", MprFieldCategory.ProcessParameter, MprUnit.None);
    internal static readonly MprFieldDefinition<string> Tool = MprDefinitionFactory.String(Owner, "TNO", "刀具号", MprFieldCategory.Tool, MprUnit.Identifier, "T_", "T");
    internal static readonly MprFieldDefinition<int> OriginalIndex = MprDefinitionFactory.Integer(Owner, "ORI", "原始宏序号", MprUnit.Identifier, MprFieldCategory.Metadata);
    internal static void AddTo(MprDefinitionBuilder builder)
    {
        Activation.AddTo(builder); Common.AddTo(builder); builder.Add(AAngle); builder.Add(CAngle); builder.Add(DrillMode); builder.Add(OriginalIndex); builder.Add(Tool);
        // The WIU, ANU and ABU definitions are created anew on every AddTo call and are kept in no
        // static field, so outside this class they can be reached only through the builder.
        builder.Add(MprDefinitionFactory.Number(Owner, "WIU", "下方孔组角度", MprUnit.Degree)); builder.Add(MprDefinitionFactory.Integer(Owner, "ANU", "下方孔数", MprUnit.Count)); builder.Add(MprDefinitionFactory.Number(Owner, "ABU", "下方孔距")); builder.Add(CenterX); builder.Add(CenterY); builder.Add(SeriesLength);
    }
}
