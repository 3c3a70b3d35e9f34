/*
 * Defines the typed fields of the vertical pocket macro, code 112, as shared static instances
 * owned by that macro's section id. AddTo hands a builder the activation fields and then these
 * thirteen fields in a fixed order. Most geometry values are millimetres in the normal category.
 * The angle, feed rate and lateral ratio carry their own units, and feed and lateral are process
 * parameters.
 */
namespace EvdeRa;

internal static class MprPocketDefinitions
{
    internal const int DefaultDirection = 1;
    internal const double DefaultLateral = 80;

    /// <summary>
    /// Must stay above every field initializer. Static fields initialize in textual order, so a
    /// field declared earlier would read Owner's default value.
    /// </summary>
    internal static readonly MprSectionDefinitionId Owner = MprSectionDefinitionId.ForMacro(112);
    internal static readonly MprActivationDefinitions Activation = new(Owner);

    // Geometry coordinates.
    internal static readonly MprFieldDefinition<double> X = Number("XA", "袋铣中心 X");
    internal static readonly MprFieldDefinition<double> Y = Number("YA", "袋铣中心 Y");
    /// <summary>
    /// Passes the same unit and category that Number would give; only the call form differs.
    /// </summary>
    internal static readonly MprFieldDefinition<double> Z = MprDefinitionFactory.Number(
        Owner, "ZA", "袋铣 Z", MprUnit.Millimeter, MprFieldCategory.Normal);
    internal static readonly MprFieldDefinition<double> Length = Number("LA", "袋铣长度");
    internal static readonly MprFieldDefinition<double> Width = Number("BR", "袋铣宽度");
    internal static readonly MprFieldDefinition<double> CornerRadius = MprDefinitionFactory.Number(
        Owner, "RD", "圆角半径", MprUnit.Millimeter, MprFieldCategory.Normal, "R");
    internal static readonly MprFieldDefinition<double> Angle = MprDefinitionFactory.Number(
        Owner, "WI", "平面旋转角", MprUnit.Degree, MprFieldCategory.Normal);
    internal static readonly MprFieldDefinition<double> Depth = Number("TI", "袋铣深度");

    internal static readonly MprFieldDefinition<double> FeedRate = MprDefinitionFactory.Number(
        Owner, "F_", "编程进给速度", MprUnit.MeterPerMinute, MprFieldCategory.ProcessParameter);
    internal static readonly MprFieldDefinition<MprCoordinateSystemId> CoordinateSystem =
        MprDefinitionFactory.CoordinateSystemId(Owner, "KO", "坐标系引用");
    internal static readonly MprFieldDefinition<string> Tool = ToolDefinition();
    internal static readonly MprFieldDefinition<int> Direction = MprDefinitionFactory.Integer(
        Owner, "DS", "铣削方向", MprUnit.None, MprFieldCategory.Normal);
    internal static readonly MprFieldDefinition<double> Lateral = MprDefinitionFactory.Number(
        Owner, "XY", "横向进刀比例", MprUnit.Percent, MprFieldCategory.ProcessParameter);

    /// <summary>
    /// Activation fields are added before the typed fields. The same static field instances go to
    /// every builder this is called with, for example on each call to MprMacroDefinitions.Build.
    /// </summary>
    internal static void AddTo(MprDefinitionBuilder builder)
    {
        Activation.AddTo(builder);
        foreach (var field in new MprFieldDefinition[]
        {
            X, Y, Z, Length, Width, CornerRadius, Angle, Depth,
            FeedRate, CoordinateSystem, Tool, Direction, Lateral
        })
        {
            builder.Add(field);
        }
    }

    private static MprFieldDefinition<double> Number(string key, string name)
    {
        return MprDefinitionFactory.Number(Owner, key, name, MprUnit.Millimeter, MprFieldCategory.Normal);
    }

    private static MprFieldDefinition<string> ToolDefinition()
    {
        return MprDefinitionFactory.String(
            Owner, "T_", "刀具号", MprFieldCategory.Tool, MprUnit.Identifier, "TNO", "T");
    }
}
