/*
 * Defines the typed fields of the angled pocket macro, code 141, as static instances owned by that
 * macro's section id, and AddTo adds them after the activation fields. Unlike the vertical pocket,
 * it adds A and C axis angles and uses the key Z_ for Z instead of ZA. It has no typed feed rate,
 * direction or lateral field, although F_, DS and XY are among code 141's observed keys.
 */
namespace EvdeRa;

internal static class MprAngledPocketDefinitions
{
    /// <summary>
    /// Declared before every field for the same static-initialization-order reason as in the
    /// vertical pocket.
    /// </summary>
    internal static readonly MprSectionDefinitionId Owner = MprSectionDefinitionId.ForMacro(141);
    internal static readonly MprActivationDefinitions Activation = new(Owner);

    internal static readonly MprFieldDefinition<double> X = Number("XA", "袋铣中心 X");
    internal static readonly MprFieldDefinition<double> Y = Number("YA", "袋铣中心 Y");
    internal static readonly MprFieldDefinition<double> Z = Number("Z_", "袋铣 Z");
    internal static readonly MprFieldDefinition<double> Length = Number("LA", "袋铣长度");
    internal static readonly MprFieldDefinition<double> Width = Number("BR", "袋铣宽度");
    internal static readonly MprFieldDefinition<double> CornerRadius = MprDefinitionFactory.Number(
        Owner, "RD", "圆角半径", MprUnit.Millimeter, MprFieldCategory.Normal, "R");
    internal static readonly MprFieldDefinition<double> PlaneAngle = MprDefinitionFactory.Number(
        Owner, "WI", "平面旋转角", MprUnit.Degree, MprFieldCategory.Normal);
    internal static readonly MprFieldDefinition<double> AAngle = ProcessNumber("A_", "A 轴角度");
    internal static readonly MprFieldDefinition<double> CAngle = ProcessNumber("C_", "C 轴角度");
    internal static readonly MprFieldDefinition<double> Depth = Number("TI", "袋铣深度");
    internal static readonly MprFieldDefinition<MprCoordinateSystemId> CoordinateSystem =
        MprDefinitionFactory.CoordinateSystemId(Owner, "KO", "坐标系引用");
    internal static readonly MprFieldDefinition<string> Tool = MprDefinitionFactory.String(
        Owner, "T_", "刀具号", MprFieldCategory.Tool, MprUnit.Identifier, "TNO", "T");

    internal static void AddTo(MprDefinitionBuilder builder)
    {
        Activation.AddTo(builder);
        foreach (var field in new MprFieldDefinition[]
        {
            X, Y, Z, Length, Width, CornerRadius, PlaneAngle,
            AAngle, CAngle, Depth, CoordinateSystem, Tool
        })
        {
            builder.Add(field);
        }
    }

    private static MprFieldDefinition<double> Number(string key, string name)
    {
        return MprDefinitionFactory.Number(Owner, key, name, MprUnit.Millimeter, MprFieldCategory.Normal);
    }

    /// <summary>
    /// Produces degree values in the process-parameter category and is used only for A_ and C_.
    /// PlaneAngle is also in degrees but stays in the normal category.
    /// </summary>
    private static MprFieldDefinition<double> ProcessNumber(string key, string name)
    {
        return MprDefinitionFactory.Number(Owner, key, name, MprUnit.Degree, MprFieldCategory.ProcessParameter);
    }
}
