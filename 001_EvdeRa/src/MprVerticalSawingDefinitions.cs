/*
 * Declares the field definitions for macro 109 as static readonly fields that share one Owner id.
 * AddTo registers the activation fields first and then these fields in a fixed order. Static
 * initializers run in textual order, so Owner must stay above every field that uses it; below
 * them, those fields would read its default value.
 */
using System;

namespace EvdeRa;

internal static class MprVerticalSawingDefinitions
{
    internal static readonly MprSectionDefinitionId Owner = MprSectionDefinitionId.ForMacro(109);

    internal static readonly MprActivationDefinitions Activation = new(Owner);

    internal static readonly MprFieldDefinition<double> StartX = Number("XA", "起点 X");
    internal static readonly MprFieldDefinition<double> StartY = Number("YA", "起点 Y");
    internal static readonly MprFieldDefinition<double> StartZ = Number("ZA", "起点 Z");
    internal static readonly MprFieldDefinition<double> EndX = Number("XE", "终点 X");
    internal static readonly MprFieldDefinition<double> EndY = Number("YE", "终点 Y");
    internal static readonly MprFieldDefinition<double> AlternativeZ = Number("Z_", "替代 Z");
    internal static readonly MprFieldDefinition<double> Depth = Number("TI", "锯切深度");
    internal static readonly MprFieldDefinition<double> GrooveWidth = Number("NB", "锯槽宽度");
    /// <summary>
    /// The only field here with a coordinate system reference. The angled sawing macro has no KO
    /// field.
    /// </summary>
    internal static readonly MprFieldDefinition<MprCoordinateSystemId> CoordinateSystem =
        MprDefinitionFactory.CoordinateSystemId(Owner, "KO", "坐标系引用");
    /// <summary>
    /// T_ is the key and TNO and T are passed as extra strings. Contour milling reverses this, with
    /// TNO as its key.
    /// </summary>
    internal static readonly MprFieldDefinition<string> Tool = ToolDefinition("T_");

    /// <summary>
    /// Order: activation, start point, end point, Z_, depth, groove width, coordinate system, then
    /// tool.
    /// </summary>
    internal static void AddTo(MprDefinitionBuilder builder)
    {
        Activation.AddTo(builder);
        AddFields(builder, StartX, StartY, StartZ,
            EndX, EndY, AlternativeZ, Depth, GrooveWidth,
            CoordinateSystem, Tool);
    }

    private static MprFieldDefinition<double> Number(string key, string name) =>
        MprDefinitionFactory.Number(Owner, key, name, MprUnit.Millimeter);

    private static MprFieldDefinition<string> ToolDefinition(
        string key) =>
        MprDefinitionFactory.String(Owner, key, "刀具号",
            MprFieldCategory.Tool, MprUnit.Identifier, "TNO", "T");

    /// <summary>
    /// Adds the fields in argument order, which sets their order in the builder.
    /// </summary>
    private static void AddFields(
        MprDefinitionBuilder builder,
        params MprFieldDefinition[] fields)
    {
        foreach (MprFieldDefinition field in fields)
            builder.Add(field);
    }
}
