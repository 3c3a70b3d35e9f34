/*
 * Builds the list of editable parameters for the six supported operation kinds, each with its
 * macro key, label, unit, group, removable flag and choice list. A static table made once per kind
 * by BuildDefinitions drives both entry points. DescribeNew fills the entries with fixed starting
 * values for a new operation. Describe reads each value from an existing operation, through its
 * macro fields or through values worked out from other fields. Start and end references for
 * contour milling take their choices from the document's contour elements rather than the static
 * table.
 */
using System.Globalization;

namespace EvdeRa.Editing;

public static class MprMachiningParameters
{
    /// <summary>
    /// Every entry starts as null except the ones matched here. For example, vertical drilling gets
    /// DrillMode "LS" and the other drill kinds get "STD". LateralStep gets "80" only for pockets
    /// and stays null for sawing. PocketDiameter is left out because Text can only work it out from
    /// an existing operation's corner radius.
    /// </summary>
    public static IReadOnlyList<MprMachiningParameterValue> DescribeNew(MprMachiningKind kind, MprDocument? document = null)
    { if (!Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind)); return Array.AsReadOnly(Definitions(kind).Where(static item => item.Parameter != MprMachiningParameter.PocketDiameter).Select(item => new MprMachiningParameterValue(item.Parameter, item.Label, item.Key, item.Parameter switch { MprMachiningParameter.Count => "1", MprMachiningParameter.PositionMode or MprMachiningParameter.SeriesAngle or MprMachiningParameter.Angle => "0", MprMachiningParameter.DrillMode => kind == MprMachiningKind.VerticalDrilling ? "LS" : "STD", MprMachiningParameter.ToolAxis => "perpendicular", MprMachiningParameter.SawDepthMode => "depth", MprMachiningParameter.MillingDirection => 1.ToString(CultureInfo.InvariantCulture), MprMachiningParameter.LateralStep when kind == MprMachiningKind.Pocket => 80.0.ToString(CultureInfo.InvariantCulture), _ => null }, item.Unit, item.Group, item.Removable, Choices(item, document))).ToArray());
    }

    /// <summary>
    /// Unlike DescribeNew, this keeps PocketDiameter. Kind throws for any operation outside the six
    /// supported types.
    /// </summary>
    public static IReadOnlyList<MprMachiningParameterValue> Describe(MprOperation operation) => Array.AsReadOnly(Definitions(Kind(operation)).Select(item => new MprMachiningParameterValue(item.Parameter, item.Label, item.Key, Text(operation, item), item.Unit, item.Group, item.Removable, Choices(item, operation.Document))).ToArray());

    /// <summary>
    /// Only StartReference and EndReference with a non-null document get choices from the document;
    /// every other case returns the fixed list from the definition.
    /// </summary>
    private static IReadOnlyList<string> Choices(Definition definition, MprDocument? document)
    {
        if (document is not null && definition.Parameter is MprMachiningParameter.StartReference or MprMachiningParameter.EndReference)
            return document.Contours.Count == 0 ? Array.Empty<string>() : document.Contours.SelectMany(contour => contour.Elements.Select(element => $"{contour.Number}:{element.Number}")).ToSnapshotList();
        return definition.Choices;
    }

    /// <summary>
    /// Built once for every enum value when the class is first used, so a kind with no catalog
    /// macro or a missing macro field makes that first use throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<MprMachiningKind, Definition[]> DefinitionsByKind = Enum.GetValues<MprMachiningKind>().ToDictionary(kind => kind, BuildDefinitions);

    public static MprMachiningKind Kind(MprOperation operation) => operation switch
    {
        MprVerticalDrillingOperation => MprMachiningKind.VerticalDrilling,
        MprHorizontalDrillingOperation => MprMachiningKind.HorizontalDrilling,
        MprAngledDrillingOperation => MprMachiningKind.AngledDrilling,
        MprPocketOperation => MprMachiningKind.Pocket,
        MprContourMillingOperation => MprMachiningKind.ContourMilling,
        MprVerticalSawingOperation => MprMachiningKind.Sawing,
        _ => throw new ArgumentException("该源加工不属于当前六类参数编辑范围。", nameof(operation))
    };

    internal static MprField? Field(MprOperation operation, string key) => operation.Source.FindField(key);
    /// <summary>
    /// Entries added through Choice carry no macro key, so each of them (SawDepthMode, angled
    /// PositionMode, ToolAxis, PocketDiameter) must be answered before the field lookup at the end.
    /// The casts are safe only because those parameters exist solely in the definitions of the
    /// matching kind.
    /// </summary>
    private static string? Text(MprOperation operation, Definition definition)
    {
        if (definition.Parameter == MprMachiningParameter.SawDepthMode)
            return ((MprVerticalSawingOperation)operation).AlternativeZ.IsPresent ? "z" : "depth";
        if (operation is MprAngledDrillingOperation angled)
        {
            // Point mode is chosen when either centre coordinate is present. In that mode X and Y
            // show the centre fields instead of the XA and YA fields.
            bool pointMode = angled.CenterX.IsPresent || angled.CenterY.IsPresent;
            if (definition.Parameter == MprMachiningParameter.PositionMode) return pointMode ? "1" : "0";
            if (pointMode && definition.Parameter == MprMachiningParameter.X) return angled.CenterX.Text;
            if (pointMode && definition.Parameter == MprMachiningParameter.Y) return angled.CenterY.Text;
        }
        if (definition.Parameter == MprMachiningParameter.ToolAxis)
            return ((MprAngledDrillingOperation)operation).ToolAxisMode == MprAngledDrillingToolAxisMode.PerpendicularToActivePlane ? "perpendicular" : "free";
        if (definition.Parameter == MprMachiningParameter.PocketDiameter)
            return IsCircular((MprPocketOperation)operation) ? "2*(" + ((MprPocketOperation)operation).CornerRadius.Text + ")" : null;
        var field = Field(operation, definition.Key);
        // An absent field gives null, just as a missing default does in DescribeNew.
        return field?.IsPresent == true ? field.Text : null;
    }

    /// <summary>
    /// Requires a positive radius and readable length and width. The pocket is circular either when
    /// both are 0 or when both equal twice the radius within 1e-8. For example, radius 10 with 20 ×
    /// 20 is circular, and 20 × 18 is not.
    /// </summary>
    internal static bool IsCircular(MprPocketOperation pocket) =>
        pocket.CornerRadius.TryGetValue(out var radius) && radius > 0 && pocket.Length.TryGetValue(out var length) && pocket.Width.TryGetValue(out var width) && ((length == 0 && width == 0) || (length == width && Math.Abs(length - 2 * radius) < 1e-8));

    internal static IReadOnlyList<Definition> Definitions(MprMachiningKind kind) => DefinitionsByKind.GetValueOrDefault(kind) ?? throw new ArgumentOutOfRangeException(nameof(kind));

    private static Definition[] BuildDefinitions(MprMachiningKind kind)
    {
        // Looks up the catalog macro by the kind's integer value; a kind without a macro throws.
        var macro = MprMacroCatalog.Find(new((int)kind)) ?? throw new ArgumentOutOfRangeException(nameof(kind));
        var definitions = new List<Definition>();
        bool drill = kind is MprMachiningKind.VerticalDrilling or MprMachiningKind.HorizontalDrilling or MprMachiningKind.AngledDrilling;
        // Contour milling has no XA/YA start point; its path is given by the start and end
        // references added further down.
        if (kind != MprMachiningKind.ContourMilling) { Add(MprMachiningParameter.X, "XA", "geometry", false); Add(MprMachiningParameter.Y, "YA", "geometry", false); }
        // The Z field may be removed only for vertical drilling, sawing and pockets.
        Add(MprMachiningParameter.Z, "ZA", "geometry", kind is MprMachiningKind.VerticalDrilling or MprMachiningKind.Sawing or MprMachiningKind.Pocket);
        if (drill)
        {
            Add(MprMachiningParameter.Diameter, "DU", "geometry", false);
            Add(MprMachiningParameter.Count, "AN", "group", false); Add(MprMachiningParameter.SeriesLength, "LA", "group", false); Add(MprMachiningParameter.Spacing, "AB", "group", false);
            // For angled drilling this is a fixed "0"/"1" choice not backed by a macro field; Text
            // works it out from whether the centre coordinates are present.
            if (kind == MprMachiningKind.AngledDrilling) Choice(MprMachiningParameter.PositionMode, "", "定位方式", "", "group", false, ["0", "1"]);
            else Add(MprMachiningParameter.PositionMode, "MI", "group", false);
            if (kind == MprMachiningKind.VerticalDrilling) { Add(MprMachiningParameter.SeriesAngle, "WI", "group", false); Add(MprMachiningParameter.DrillMode, "BM", "process", false); }
            else
            {
                // Horizontal drilling reads the drill mode from BM2 because it uses its BM field
                // for Direction.
                Add(MprMachiningParameter.DrillMode, kind == MprMachiningKind.HorizontalDrilling ? "BM2" : "BM", "process", false);
                if (kind == MprMachiningKind.HorizontalDrilling) { Add(MprMachiningParameter.Direction, "BM", "geometry", false); Add(MprMachiningParameter.FreeAngle, "WI", "geometry", false); }
                else { Choice(MprMachiningParameter.ToolAxis, "", "刀轴方式", "", "geometry", false, ["perpendicular", "free"]); Add(MprMachiningParameter.AAngle, "WI", "geometry", false); Add(MprMachiningParameter.CAngle, "CA", "geometry", false); }
            }
            Add(MprMachiningParameter.StepDepth, "ZT", "cycle", false);
            Add(MprMachiningParameter.Retraction, "RM", "cycle", false);
            Add(MprMachiningParameter.Dwell, "VW", "cycle", false);
        }
        if (kind == MprMachiningKind.Pocket)
        {
            // This is a display-only diameter with no key and no choices; Text works out its value
            // for circular pockets.
            Choice(MprMachiningParameter.PocketDiameter, "", "圆形直径", "mm", "geometry", false, Array.Empty<string>());
            Add(MprMachiningParameter.Length, "LA", "geometry", false); Add(MprMachiningParameter.Width, "BR", "geometry", false); Add(MprMachiningParameter.CornerRadius, "RD", "geometry", false); Add(MprMachiningParameter.Angle, "WI", "geometry", false);
            Add(MprMachiningParameter.MillingDirection, "DS", "process", false); Add(MprMachiningParameter.StepDepth, "ZT", "process", false);
        }
        if (kind == MprMachiningKind.ContourMilling)
        {
            Add(MprMachiningParameter.StartReference, "EA", "geometry", false); Add(MprMachiningParameter.EndReference, "EE", "geometry", false); Add(MprMachiningParameter.Forward, "RI", "geometry", false);
            Add(MprMachiningParameter.Approach, "MDA", "process", false); Add(MprMachiningParameter.Exit, "MDE", "process", false); Add(MprMachiningParameter.VerticalMotion, "EM", "process", false); Add(MprMachiningParameter.ProlongStart, "VLS", "process", false); Add(MprMachiningParameter.ProlongEnd, "VLE", "process", false);
        }
        if (kind == MprMachiningKind.Sawing)
        {
            Choice(MprMachiningParameter.SawDepthMode, "", "终点方式", "", "geometry", false, ["depth", "z"]);
            Add(MprMachiningParameter.EndX, "XE", "geometry", false); Add(MprMachiningParameter.EndY, "YE", "geometry", false); Add(MprMachiningParameter.EndZ, "Z_", "geometry", false);
            Add(MprMachiningParameter.GrooveWidth, "NB", "geometry", true); Add(MprMachiningParameter.InsertMode, "EM", "process", false); Add(MprMachiningParameter.SawMode, "MN", "process", false);
            Add(MprMachiningParameter.ScoringDepth, "TV", "scoring", false); Add(MprMachiningParameter.ScoringZ, "VZ", "scoring", false); Add(MprMachiningParameter.ScoringOffset, "VT", "scoring", false); Add(MprMachiningParameter.ScoringMode, "MV", "scoring", false);
        }
        // Offset uses the AD field for sawing and the AB field for contour milling.
        if (kind is MprMachiningKind.ContourMilling or MprMachiningKind.Sawing) { Add(MprMachiningParameter.Compensation, "RK", "geometry", false); Add(MprMachiningParameter.Offset, kind == MprMachiningKind.Sawing ? "AD" : "AB", "process", false); }
        if (kind != MprMachiningKind.ContourMilling) Add(MprMachiningParameter.Depth, "TI", "geometry", false);
        // Feed is added only for kinds that are not drilling. Pocket and sawing also get a lateral
        // step and a Z feed, both appended last.
        if (!drill) { Add(MprMachiningParameter.Feed, "F_", "process", true); if (kind != MprMachiningKind.ContourMilling) { Add(MprMachiningParameter.LateralStep, "XY", "process", false); Add(MprMachiningParameter.ZFeed, "ZU", "process", true); } }
        // The order of the calls above is the order in which the editor receives the parameters.
        return definitions.ToArray();

        // Throws if the macro lacks the key, so a missing core field stops the table from being
        // built. The stored key and label come from the macro field's RawKey and DisplayName, not
        // from the arguments.
        void Add(MprMachiningParameter name, string key, string group = "geometry", bool removable = false)
        {
            var field = macro.FindField(key) ?? throw new InvalidOperationException($"加工参数 {kind}.{key} 缺少核心字段定义。");
            // Any unit not listed here is shown as an empty string.
            string unit = field.Unit switch { MprUnit.Millimeter => "mm", MprUnit.Degree => "°", MprUnit.MeterPerMinute => "m/min", MprUnit.Percent => "%", _ => "" };
            definitions.Add(new(name, field.RawKey, field.DisplayName, unit, group, removable, field.Choices));
        }
        // Adds an entry that is not tied to a macro field, using the key, label, unit and choices
        // given by the caller.
        void Choice(MprMachiningParameter name, string key, string label, string unit = "mm", string group = "geometry", bool removable = false, string[] choices = null!) => definitions.Add(new(name, key, label, unit, group, removable, MprSnapshotList.FromOwnedArray(choices)));
    }

    /// <summary>
    /// One row of the parameter table. Key is the macro field key that Text uses to find the
    /// operation's value, and Choices holds the fixed values shown for selection.
    /// </summary>
    internal sealed record Definition(MprMachiningParameter Parameter, string Key, string Label, string Unit, string Group, bool Removable, IReadOnlyList<string> Choices);
}
