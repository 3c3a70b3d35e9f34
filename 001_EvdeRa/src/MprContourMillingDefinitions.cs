/*
 * Declares the field definitions for macro 105 and registers them, after the activation fields, in
 * a fixed order. The approach and exit modes use one parser and formatter pair with a flag. With
 * that flag, MDA writes plain tokens such as TAN and MDE writes suffixed ones such as TAN_AB,
 * which matches the choice lists in DescribeChoices. All other fields come from the shared
 * factory.
 */
using System;

namespace EvdeRa;

internal static class MprContourMillingDefinitions
{
    internal static readonly MprSectionDefinitionId Owner = MprSectionDefinitionId.ForMacro(105);

    internal static readonly MprActivationDefinitions Activation = new(Owner);

    internal static readonly MprFieldDefinition<MprTrimmingTransitionMode> ApproachMode =
        Transition("MDA", "进刀模式", false);
    internal static readonly MprFieldDefinition<MprTrimmingTransitionMode> ExitMode =
        Transition("MDE", "退刀模式", true);

    /// <summary>
    /// Calls the constructor directly instead of the factory, passing no alias keys, the group
    /// label, the ProcessParameter category, no unit and occurrence policy First. The exit flag is
    /// passed on to both the parser and the formatter. For example, Tangent with exit true is
    /// written as "TAN_AB".
    /// </summary>
    private static MprFieldDefinition<MprTrimmingTransitionMode> Transition(
        string key, string name, bool exit) =>
        new(Owner, key, Array.Empty<string>(), name, "加工参数",
            MprFieldCategory.ProcessParameter, MprUnit.None,
            MprFieldOccurrencePolicy.First,
            new MprFieldParser<MprTrimmingTransitionMode>((MprFieldParseContext<MprTrimmingTransitionMode> context) =>
                MprValueParsers.TrimmingTransition(context, exit)),
            new MprFieldFormatter<MprTrimmingTransitionMode>((MprTrimmingTransitionMode value) =>
                MprValueFormatters.TrimmingTransition(value, exit)));

    internal static readonly MprFieldDefinition<MprContourElementReference> StartPoint =
        MprDefinitionFactory.ContourReference(Owner, "EA", "加工起点");
    internal static readonly MprFieldDefinition<MprContourElementReference> EndPoint =
        MprDefinitionFactory.ContourReference(Owner, "EE", "加工终点");
    /// <summary>
    /// RI is a Boolean here, and DescribeChoices offers "0" and "1" for it under code 105.
    /// </summary>
    internal static readonly MprFieldDefinition<bool> Forward =
        MprDefinitionFactory.Boolean(Owner, "RI", "轮廓遍历方向",
            MprFieldCategory.Direction);

    internal static readonly MprFieldDefinition<MprTrimmingMotionMode> MotionMode =
        MprDefinitionFactory.TrimmingMotionMode(Owner, "TDM", "运动方向策略");

    internal static readonly MprFieldDefinition<int> ToolAlignment =
        MprDefinitionFactory.Integer(Owner, "WZS", "刀轴对齐", MprUnit.None,
            MprFieldCategory.ProcessParameter);
    /// <summary>
    /// Code 105 reads EM as a Boolean. Code 109 instead registers EM as a string with MOD0–MOD2
    /// choices under its own owner.
    /// </summary>
    internal static readonly MprFieldDefinition<bool> VerticalMotionEnabled =
        MprDefinitionFactory.Boolean(Owner, "EM", "附加垂直活动",
            MprFieldCategory.ProcessParameter);

    internal static readonly MprFieldDefinition<MprTrimmingProcessingSide> ProcessingSide =
        MprDefinitionFactory.TrimmingProcessingSide(Owner, "RK", "刀具半径补偿侧");

    internal static readonly MprFieldDefinition<double> Z =
        MprDefinitionFactory.Number(Owner, "ZA", "绝对刀尖 Z", MprUnit.Millimeter);

    /// <summary>
    /// Here TNO is the key and T_ and T are the extra strings, the reverse of the sawing macros.
    /// </summary>
    internal static readonly MprFieldDefinition<string> Tool =
        MprDefinitionFactory.String(Owner, "TNO", "刀具号",
            MprFieldCategory.Tool, MprUnit.Identifier, "T_", "T");

    internal static void AddTo(MprDefinitionBuilder builder)
    {
        Activation.AddTo(builder);
        builder.Add(ApproachMode);
        builder.Add(ExitMode);
        builder.Add(StartPoint);
        builder.Add(EndPoint);
        builder.Add(Forward);
        builder.Add(MotionMode);
        builder.Add(ToolAlignment);
        builder.Add(VerticalMotionEnabled);
        builder.Add(ProcessingSide);
        builder.Add(Z);
        builder.Add(Tool);
    }
}
