/*
 * Creates every field and command definition so their settings stay uniform. Each field made here
 * selects its first occurrence, and each helper pairs the parser and formatter for its value type.
 * The display group is always derived from the category through DisplayGroup. The specialized
 * helpers also fix the category and unit, so callers pass only the owner, key and display name.
 */
namespace EvdeRa;

/// <summary>静态元数据的唯一构造入口；内建声明和历史扩展都以同一结构表达。</summary>
internal static class MprDefinitionFactory
{
    /// <summary>
    /// General fallback for text values. With only an owner and a key it yields a SourceOnly field
    /// with no unit whose display name is the key, which is how AddObservedFields registers unknown
    /// keys.
    /// </summary>
    public static MprFieldDefinition<string> String(
        MprSectionDefinitionId owner,
        string key,
        string? displayName = null,
        MprFieldCategory category = MprFieldCategory.SourceOnly,
        MprUnit unit = MprUnit.None,
        params string[] aliases)
    {
        return new MprFieldDefinition<string>(
            owner,
            key,
            aliases,
            displayName ?? key,
            DisplayGroup(category),
            category,
            unit,
            MprFieldOccurrencePolicy.First,
            MprValueParsers.String,
            MprValueFormatters.String);
    }

    /// <summary>A length in millimetres, the unit that the callers which give none mean.</summary>
    public static MprFieldDefinition<double> Number(MprSectionDefinitionId owner, string key, string displayName)
        => Number(owner, key, displayName, MprUnit.Millimeter);

    /// <summary>
    /// Unlike String, the display name and unit are required here, and the category defaults to
    /// Normal.
    /// </summary>
    public static MprFieldDefinition<double> Number(
        MprSectionDefinitionId owner,
        string key,
        string displayName,
        MprUnit unit,
        MprFieldCategory category = MprFieldCategory.Normal,
        params string[] aliases)
    {
        return new MprFieldDefinition<double>(
            owner,
            key,
            aliases,
            displayName,
            DisplayGroup(category),
            category,
            unit,
            MprFieldOccurrencePolicy.First,
            MprValueParsers.Number,
            MprValueFormatters.Number);
    }

    /// <summary>
    /// Takes no aliases, so integer fields can be found only by their raw key; the unit defaults to
    /// Count.
    /// </summary>
    public static MprFieldDefinition<int> Integer(
        MprSectionDefinitionId owner,
        string key,
        string displayName,
        MprUnit unit = MprUnit.Count,
        MprFieldCategory category = MprFieldCategory.Normal)
    {
        return new MprFieldDefinition<int>(
            owner,
            key,
            [],
            displayName,
            DisplayGroup(category),
            category,
            unit,
            MprFieldOccurrencePolicy.First,
            MprValueParsers.Integer,
            MprValueFormatters.Integer);
    }

    /// <summary>
    /// Condition fields are booleans in the Condition category. They parse with the condition
    /// parser but are written with the plain boolean formatter.
    /// </summary>
    public static MprFieldDefinition<bool> Condition(MprSectionDefinitionId owner, string key, string displayName)
        => Boolean(owner, key, displayName, MprFieldCategory.Condition);

    public static MprFieldDefinition<bool> Boolean(
        MprSectionDefinitionId owner,
        string key,
        string displayName,
        MprFieldCategory category)
    {
        // The unit here is always Boolean, whatever the category.
        return new MprFieldDefinition<bool>(
            owner,
            key,
            [],
            displayName,
            DisplayGroup(category),
            category,
            MprUnit.Boolean,
            MprFieldOccurrencePolicy.First,
            MprValueParsers.Condition,
            MprValueFormatters.Boolean);
    }

    public static MprCommandDefinition Command(
        MprSectionDefinitionId owner,
        string key,
        string displayName)
    {
        return new MprCommandDefinition(owner, key, displayName);
    }

    /// <summary>
    /// Coordinate system references are SourceOnly fields with an Identifier unit.
    /// </summary>
    public static MprFieldDefinition<MprCoordinateSystemId> CoordinateSystemId(
        MprSectionDefinitionId owner,
        string key,
        string displayName)
        => new(owner, key, [], displayName, DisplayGroup(MprFieldCategory.SourceOnly), MprFieldCategory.SourceOnly,
            MprUnit.Identifier, MprFieldOccurrencePolicy.First, MprValueParsers.CoordinateSystemId, MprValueFormatters.CoordinateSystemId);

    /// <summary>
    /// Contour element references are process parameters with an Identifier unit.
    /// </summary>
    public static MprFieldDefinition<MprContourElementReference> ContourReference(
        MprSectionDefinitionId owner,
        string key,
        string displayName)
        => new(owner, key, [], displayName, DisplayGroup(MprFieldCategory.ProcessParameter), MprFieldCategory.ProcessParameter,
            MprUnit.Identifier, MprFieldOccurrencePolicy.First, MprValueParsers.ContourElementReference, MprValueFormatters.ContourElementReference);

    /// <summary>
    /// Horizontal direction and trimming motion mode fall in the Direction category with no unit.
    /// Vertical drilling mode and trimming side fall under ProcessParameter.
    /// </summary>
    public static MprFieldDefinition<MprHorizontalDrillingDirection> HorizontalDirection(
        MprSectionDefinitionId owner,
        string key,
        string displayName)
        => new(owner, key, [], displayName, DisplayGroup(MprFieldCategory.Direction), MprFieldCategory.Direction,
            MprUnit.None, MprFieldOccurrencePolicy.First, MprValueParsers.HorizontalDirection, MprValueFormatters.HorizontalDirection);

    public static MprFieldDefinition<MprVerticalDrillingMode> VerticalDrillingMode(
        MprSectionDefinitionId owner,
        string key,
        string displayName)
        => new(owner, key, [], displayName, DisplayGroup(MprFieldCategory.ProcessParameter), MprFieldCategory.ProcessParameter,
            MprUnit.Identifier, MprFieldOccurrencePolicy.First, MprValueParsers.VerticalDrillingMode, MprValueFormatters.VerticalDrillingMode);

    public static MprFieldDefinition<MprTrimmingMotionMode> TrimmingMotionMode(
        MprSectionDefinitionId owner,
        string key,
        string displayName)
        => new(owner, key, [], displayName, DisplayGroup(MprFieldCategory.Direction), MprFieldCategory.Direction,
            MprUnit.None, MprFieldOccurrencePolicy.First, MprValueParsers.TrimmingMotionMode, MprValueFormatters.TrimmingMotionMode);

    public static MprFieldDefinition<MprTrimmingProcessingSide> TrimmingProcessingSide(
        MprSectionDefinitionId owner,
        string key,
        string displayName)
        => new(owner, key, [], displayName, DisplayGroup(MprFieldCategory.ProcessParameter), MprFieldCategory.ProcessParameter,
            MprUnit.None, MprFieldOccurrencePolicy.First, MprValueParsers.TrimmingProcessingSide, MprValueFormatters.TrimmingProcessingSide);

    /// <summary>
    /// Maps each category to a fixed display group label. A category outside the listed ones throws
    /// ArgumentOutOfRangeException, so every factory call for that category fails until the
    /// category is added here.
    /// </summary>
    private static string DisplayGroup(MprFieldCategory category) => category switch
    {
        MprFieldCategory.Normal => "常规",
        MprFieldCategory.Condition => "条件",
        MprFieldCategory.Metadata => "元数据",
        MprFieldCategory.Tool => "刀具",
        MprFieldCategory.Direction => "方向",
        MprFieldCategory.ProcessParameter => "加工参数",
        MprFieldCategory.SourceOnly => "来源保真",
        _ => throw new ArgumentOutOfRangeException(nameof(category), category, null)
    };
}
