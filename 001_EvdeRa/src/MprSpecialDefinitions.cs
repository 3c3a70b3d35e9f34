/*
 * Exposes the fixed special section definitions as get-only properties that are set once, when the
 * class is first used. Four of them are empty shells with only an id and a display name, so they
 * define no fields and no commands. The coordinate sub-system and contour element definitions come
 * from their own Build methods.
 */
using System;

namespace EvdeRa;

/// <summary>
/// 定义固定的特殊池。这些池负责对应的依值范围内容，而不是直接保存字段行。
/// </summary>
internal static class MprSpecialDefinitions
{
    /// 文件头没有命令，也没有总是可见的字段。它的主要价值是稳定的身份和名称。
    public static MprSpecialSectionDefinition Header { get; } =
        new(new("Header"), "Header",
            Array.Empty<MprFieldDefinition>(), Array.Empty<MprCommandDefinition>());

    public static MprSpecialSectionDefinition VariableTable { get; } =
        new(new("Variable"), "变量表",
            Array.Empty<MprFieldDefinition>(), Array.Empty<MprCommandDefinition>());

    public static MprSpecialSectionDefinition CoordinateContainer { get; } =
        new(new("CoordinateSystem"), "坐标系容器",
            Array.Empty<MprFieldDefinition>(), Array.Empty<MprCommandDefinition>());

    /// <summary>
    /// Built by MprCoordinateDefinitions.Build instead of an empty shell, so this section carries
    /// the fields and commands that method defines.
    /// </summary>
    public static MprSpecialSectionDefinition CoordinateSubSystem { get; } =
        MprCoordinateDefinitions.Build();

    public static MprSpecialSectionDefinition Contour { get; } =
        new(new("Contour"), "轮廓",
            Array.Empty<MprFieldDefinition>(), Array.Empty<MprCommandDefinition>());

    public static MprSpecialSectionDefinition ContourElement { get; } =
        MprContourElementDefinitions.Build();
}
