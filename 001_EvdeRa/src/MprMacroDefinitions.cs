/*
 * Turns a fixed table of macro rows into one finished macro definition per row, in table order.
 * Each row pairs a numeric code with a standard id, an official name and a display name. For every
 * row, Build opens a builder keyed by the code's section id. It adds the typed fields of a
 * dedicated definitions class when ConfigureTypedFields has a case for the code, then adds process
 * parameters and the known field keys from GetObservedFields. Finally it builds the macro and lets
 * the process-parameter helper describe choices on the result. The integer code is the only thing
 * linking these steps, so every lookup is keyed on it.
 */
using System.Collections.Generic;

namespace EvdeRa;

/// <summary>
/// Has no mutable state; each Build call starts new builders from the read-only Specs table.
/// </summary>
internal static class MprMacroDefinitions
{
    /// <summary>
    /// One catalogue row. Code feeds the macro code, the section id, the typed-field switch and the
    /// observed-key lookup, so changing a row's code changes all four at once.
    /// </summary>
    private sealed record MacroSpec(
        int Code,
        MprStandardMacroId StandardId,
        string OfficialName,
        string DisplayName);

    /// <summary>
    /// Row order becomes the order of Build's output. Codes rise but leave gaps (110, 111, 118 and
    /// others), and only codes listed here produce a definition. A new row still yields a
    /// definition without a typed class or observed keys, carrying just what the builder and the
    /// process-parameter helper give it.
    /// </summary>
    private static readonly MacroSpec[] Specs =
    [
        new(100, MprStandardMacroId.Workpiece,                 "Workpiece",                     "工件"),
        new(101, MprStandardMacroId.Comment,                   "Comment",                       "注释"),
        new(102, MprStandardMacroId.DrillingVertical,          "Drilling_vertical",             "垂直钻孔"),
        new(103, MprStandardMacroId.DrillingHorizontal,        "Drilling_horizontal",           "水平钻孔"),
        new(104, MprStandardMacroId.DrillingWithAAngle,        "Drilling_with_A_angle",         "A 角度钻孔"),
        new(105, MprStandardMacroId.TrimmingVertical,          "Trimming_vertical",             "垂直铣削"),
        new(106, MprStandardMacroId.GluingEdges,               "Gluing_edges",                  "封边涂胶"),
        new(107, MprStandardMacroId.FlushTrimmingEdges,        "Flush_trimming_edges",          "齐平铣边"),
        new(108, MprStandardMacroId.SnippingEdges,             "Snipping_edges",                "切边"),
        new(109, MprStandardMacroId.SawingVertical,            "Sawing_vertical",               "垂直锯切"),
        new(112, MprStandardMacroId.PocketTrimmingVertical,    "Pocket_trimming_vertical",      "垂直袋铣"),
        new(113, MprStandardMacroId.TrimmingFromBelow,         "Trimming_from_below",           "从下方铣削"),
        new(114, MprStandardMacroId.ClampingSingle,            "Clamping_single",               "单个夹具"),
        new(115, MprStandardMacroId.ClampingConsole,           "Clamping_console",              "托架夹具"),
        new(116, MprStandardMacroId.NcSubProgram,              "NC_sub_program",                "NC 子程序"),
        new(117, MprStandardMacroId.NcStop,                    "NC_Stop",                       "程序停止"),
        new(119, MprStandardMacroId.TrimmingPolygon,           "Trimming_polygon",              "多边形铣削"),
        new(121, MprStandardMacroId.Block,                     "Block",                         "块"),
        new(122, MprStandardMacroId.Sequence,                  "Sequence",                      "加工顺序"),
        new(123, MprStandardMacroId.PocketTrimmingHorizontal,  "Pocket_trimming_horizontal",    "水平袋铣"),
        new(124, MprStandardMacroId.SawingWithAAngle,          "Sawing_with_A_angle",           "A 角度锯切"),
        new(125, MprStandardMacroId.SandingVertical,           "Sanding_vertical",              "垂直磨削"),
        new(126, MprStandardMacroId.BlowOff,                   "Blow_off",                      "吹扫"),
        new(127, MprStandardMacroId.NotchCorner,               "Notch_corner",                  "切角"),
        new(128, MprStandardMacroId.TrimmingVerticalTraced,    "Trimming_vertical_traced",      "垂直键控铣削"),
        new(129, MprStandardMacroId.Measure,                   "Measure",                       "测量"),
        new(130, MprStandardMacroId.ClampingLongitudinalConsole, "Clamping_longitudinal_console", "纵向托架夹具"),
        new(131, MprStandardMacroId.DrillingFromBelow,         "Drilling_from_below",           "从下方钻孔"),
        new(132, MprStandardMacroId.MeasureWorkpiecePosition,  "Measure_workpiece_position",    "测量工件位置"),
        new(133, MprStandardMacroId.TrimmingHorizontal,        "Trimming_horizontal",           "水平铣削"),
        new(134, MprStandardMacroId.RabbetPressureZone,        "Rabbet_pressure_zone",          "槽口压紧段"),
        new(136, MprStandardMacroId.ApplyTMoldEdge,            "Apply_T_Mold_edge",             "安装 T 型封边条"),
        new(139, MprStandardMacroId.Component,                 "Component",                     "组件"),
        new(140, MprStandardMacroId.TrimmingWithAAngle,        "Trimming_with_A_angle",         "A 角度铣削"),
        new(141, MprStandardMacroId.PocketTrimmingWithAAngle,  "Pocket_trimming_with_A_angle",  "A 角度袋铣"),
        new(148, MprStandardMacroId.TransportWorkpiece,        "Transport_Workpiece",           "输送工件"),
        new(149, MprStandardMacroId.TrimmingVerticalWithCAxis, "Trimming_vertical_with_C_axis", "C 轴垂直铣削"),
        new(151, MprStandardMacroId.PocketTrimmingFromBelow,   "Pocket_trimming_from_below",    "从下方袋铣"),
        new(152, MprStandardMacroId.GraphicalComment,          "Graphical_comment",             "图形注释"),
        new(153, MprStandardMacroId.NcSubProgramWithTool,      "NC_sub_program_with_tool",      "带刀具的 NC 子程序"),
        new(154, MprStandardMacroId.ProjectContour,            "Project_contour",               "投影轮廓"),
        new(157, MprStandardMacroId.CfFlushTrimming,           "CF_Flush_trimming",             "CF 齐平铣"),
        new(158, MprStandardMacroId.CfRouting,                 "CF_Routing",                    "CF 铣削"),
        new(159, MprStandardMacroId.CfGluingEdges,             "CF_Gluing_edges",               "CF 涂胶"),
        new(165, MprStandardMacroId.CfPressureZone,            "CF_Pressure_zone",              "CF 压紧段"),
        new(166, MprStandardMacroId.CfSnipping,                "CF_Snipping",                   "CF 切断"),
        new(167, MprStandardMacroId.CfSanding,                 "CF_Sanding",                    "CF 磨削"),
        new(170, MprStandardMacroId.CfContour,                 "CF_Contour",                    "CF 轮廓宏"),
        new(171, MprStandardMacroId.RoundOffCorner,            "Round_off_corner",              "倒角"),
        new(180, MprStandardMacroId.ChangeTechnologyParameter, "Change_technology_parameter",   "修改技术参数"),
        new(181, MprStandardMacroId.PocketTrimmingFreeform,    "Pocket_trimming_freeform",      "任意形状袋铣"),
        new(182, MprStandardMacroId.ReduceOffcuts,             "Reduce_offcuts",                "切碎余料"),
        new(184, MprStandardMacroId.TransportWorkpiecePortal,  "Transport_workpiece_portal",    "龙门输送工件"),
        new(188, MprStandardMacroId.GluingEasyEdge,            "Gluing_easyEdge",               "easyEdge 封边涂胶"),
        new(190, MprStandardMacroId.CopyMilling,               "Copy_milling",                  "仿形铣"),
        new(192, MprStandardMacroId.DowelingHorizontal,        "Doweling_horizontal",           "水平打榫"),
        new(193, MprStandardMacroId.SawingContour,             "Sawing_contour",                "轮廓上锯切"),
        new(194, MprStandardMacroId.GroovingContour,           "Grooving_contour",              "轮廓上开槽"),
        new(195, MprStandardMacroId.GluingPowerEdge,           "Gluing_powerEdge",              "powerEdge 封边涂胶"),
    ];

    /// <summary>
    /// Returns a new list with one definition per row of Specs, in the same order, so the 59 rows
    /// give 59 definitions. Nothing is cached: a second call builds every definition again, reusing
    /// the same static field objects from the typed definition classes.
    /// </summary>
    public static IReadOnlyList<MprMacroDefinition> Build()
    {
        // Sized to the row count because every row adds exactly one entry.
        var result = new List<MprMacroDefinition>(Specs.Length);

        foreach (var spec in Specs)
        {
            // Only the wrapped code goes to BuildMacro; the helpers below still take the raw
            // integer.
            var code = new MprMacroCode(spec.Code);
            // The section id comes from the same code as the typed classes' Owner ids: code 112
            // gives the same id that MprPocketDefinitions.Owner builds with ForMacro(112). The
            // display name is the Chinese label from the row.
            var builder = new MprDefinitionBuilder(
                MprSectionDefinitionId.ForMacro(spec.Code),
                spec.DisplayName
            );
            // Typed fields are added first, then process parameters for the same code, then
            // observed keys. For a code with no case in ConfigureTypedFields, such as 101, this
            // call leaves the builder as it was.
            ConfigureTypedFields(builder, spec.Code);
            MprProcessParameterDefinitions.AddTo(builder, spec.Code);

            // Observed keys overlap with typed ones. For code 112, all thirteen typed keys (XA,
            // YA, ZA, LA, BR, RD, WI, TI, F_, KO, T_, DS, XY) also appear in its observed list,
            // and for 141 all twelve of its typed keys do.
            builder.AddObservedFields(GetObservedFields(spec.Code));

            // The macro is built only once all three field sources are in, and it takes the
            // standard id and official name from the row.
            var definition = builder.BuildMacro(
                code,
                spec.StandardId,
                spec.OfficialName
            );
            // Runs on the built definition rather than the builder, so it has to come after
            // BuildMacro.
            MprProcessParameterDefinitions.DescribeChoices(definition);
            result.Add(definition);
        }

        return result;
    }

    /// <summary>
    /// Adds a dedicated typed field set for exactly ten codes: 100, 102, 103, 104, 105, 109, 112,
    /// 115, 124 and 141. Every other code, such as 106 or 113, matches no case and returns with the
    /// builder untouched. Each case matches one value, so case order has no effect.
    /// </summary>
    private static void ConfigureTypedFields(MprDefinitionBuilder builder, int code)
    {
        switch (code)
        {
            case 100:
                MprWorkpieceDefinitions.AddTo(builder);
                break;
            case 102:
                MprVerticalDrillingDefinitions.AddTo(builder);
                break;
            case 103:
                MprHorizontalDrillingDefinitions.AddTo(builder);
                break;
            case 104:
                MprAngledDrillingDefinitions.AddTo(builder);
                break;
            case 105:
                MprContourMillingDefinitions.AddTo(builder);
                break;
            case 109:
                MprVerticalSawingDefinitions.AddTo(builder);
                break;
            // Code 112 uses the vertical pocket class, whose Owner is ForMacro(112), matching the
            // section id the builder was opened with.
            case 112:
                MprPocketDefinitions.AddTo(builder);
                break;
            case 115:
                MprClampingDefinitions.AddTo(builder);
                break;
            // Code 141 uses the angled pocket class, not the vertical one used for 112. It
            // therefore gets A and C axis angles but no typed feed rate, direction or lateral
            // ratio.
            case 141:
                MprAngledPocketDefinitions.AddTo(builder);
                break;
            case 124:
                MprAngledSawingDefinitions.AddTo(builder);
                break;
        }
    }

    /// <summary>
    /// Returns the keys seen for a code. Eighteen codes have a list; any other code, including
    /// codes in Specs such as 113 or 195, gets an empty list, so AddObservedFields receives no keys
    /// for it. The lists are not all alphabetical (104's is not). Code 115's list holds numbered
    /// slots 1 to 8 for each of TY, VA, WI and YA, plus AN, KO and XA.
    /// </summary>
    private static IReadOnlyList<string> GetObservedFields(int code) => code switch
    {
        100 => ["AX", "AY", "BR", "DI", "FNX", "FNY", "LA", "RB", "RL", "RNX", "RNY", "RNZ"],
        101 => ["EN", "KAT", "KM", "MNM", "ORI"],
        102 => ["_MXF", "_MYF", "_MZF", "??", "AB", "AN", "ASG", "BM", "DU", "EN", "HP", "KAT", "KO", "MI", "MLM", "MLR", "MNM", "MX", "MXF", "MXR", "MY", "MYF", "MYR", "MZ", "MZF", "MZR", "ORI", "RM", "S_", "S_P", "SP", "SYA", "SYV", "TI", "TNO", "VW", "WI", "WW", "XA", "YA", "YVE", "ZA", "ZT"],
        103 => ["A_", "_MXF", "_MYF", "_MZF", "??", "AB", "AN", "ANA", "ASG", "BM", "BM2", "DU", "EN", "HP", "KAT", "KO", "LA", "MI", "MLM", "MLR", "MNM", "MX", "MXF", "MXR", "MY", "MYF", "MYR", "MZ", "MZF", "MZR", "ORI", "RM", "S_", "SM", "SP", "SYA", "SYV", "TI", "VW", "WI", "WW", "XA", "YA", "YVE", "ZA", "ZT"],
        104 => ["XA", "YA", "AB", "AN", "ZA", "CA", "WI", "BM", "DU", "TI", "F_", "ZT", "RM", "VW", "SM", "S_", "ZS", "ZSA", "HP", "SP", "YVE", "WW", "ASG", "KAT", "MNM", "ORI", "MX", "MY", "MZ", "MXF", "MYF", "MZF", "SYA", "SYV", "KO"],
        105 => ["_MXF", "_MYF", "_MZF", "??", "AB", "AF", "ANZZST", "ASG", "ASZ", "AW", "AWN", "BL", "BW", "EA", "EE", "EM", "EN", "F_", "HP", "KAT", "KG", "MBA", "MDA", "MDE", "MLM", "MLR", "MNM", "MWA", "MX", "MXF", "MXR", "MY", "MYF", "MYR", "MZ", "MZF", "MZR", "ORI", "OSZI", "OSZVS", "RI", "RK", "RP", "RSEL", "RWID", "S_", "SC", "SM", "SP", "STUFEN", "SYA", "SYV", "TDM", "TNO", "VLE", "VLS", "WW", "WZS", "YVE", "ZA", "ZSTART"],
        106 => ["??", "AB", "ABA", "ABN", "ABT", "ABV", "AC", "ASG", "AV", "CF", "DK", "DM", "DZ", "EA", "EE", "EN", "F_", "FK", "FR", "HL", "HL2", "HP", "KAT", "KB", "KC", "KCA", "KM", "KN", "KP", "KS", "KSO", "KZ", "LA", "M15", "MD", "MDA", "MDE", "MNM", "MX", "MXF", "MY", "MYF", "MZ", "MZF", "NDDA", "NDDE", "NDWA", "NDWE", "NM", "ORI", "P59", "P60", "RI", "RSEL", "RSP", "RV", "RWID", "S_", "S_P", "SA", "SCA", "SE", "SK", "SKH", "SKV", "SL", "SM", "SP", "SW", "SWA", "SYA", "SYV", "TB", "TL", "TNO", "VA", "VK", "VM", "WS", "WW", "YVE"],
        107 => ["??", "AB", "AC", "AG", "ASG", "CF", "EA", "EE", "EN", "F_", "HP", "KAT", "KU", "LAP", "MD", "MNM", "MX", "MXF", "MY", "MYF", "MZ", "MZF", "ORI", "P60", "RI", "RSEL", "RWID", "S_", "SA", "SL", "SP", "SYA", "SYV", "TRF", "WW", "YVE"],
        108 => ["ABH", "ABV", "ASG", "EA", "EE", "F_", "HK", "HP", "KAT", "KO", "MNM", "MX", "MXF", "MY", "MYF", "MZ", "MZF", "P60", "P61", "P62", "RI", "RK", "S_", "SP", "T_", "VH", "VK", "WW", "YVE"],
        109 => ["??", "EM", "MN", "MV", "NB", "OP", "RK", "TI", "TV", "XA", "XE", "XY", "YA", "YE"],
        112 => ["_MXF", "_MYF", "_MZF", "??", "ASG", "ASZ", "AWN", "BL", "BR", "DS", "EN", "F_", "HP", "KAT", "KG", "KO", "LA", "MBA", "MLM", "MLR", "MNM", "MWA", "MX", "MXF", "MXR", "MY", "MYF", "MYR", "MZ", "MZF", "MZR", "ORI", "OSZI", "OSZVS", "RD", "RP", "S_", "SM", "SP", "SYA", "SYV", "T_", "TI", "WI", "WW", "XA", "XY", "YA", "YVE", "ZA", "ZT", "ZU"],
        115 => ["AN", "KO", "TY1", "TY2", "TY3", "TY4", "TY5", "TY6", "TY7", "TY8", "VA1", "VA2", "VA3", "VA4", "VA5", "VA6", "VA7", "VA8", "WI1", "WI2", "WI3", "WI4", "WI5", "WI6", "WI7", "WI8", "XA", "YA1", "YA2", "YA3", "YA4", "YA5", "YA6", "YA7", "YA8"],
        121 => ["AX", "AY", "CS", "DP", "KAT", "KO", "MNM", "NM", "OC", "ORI", "RX", "RY", "XP", "YP", "ZP"],
        124 => ["??", "EM", "MN", "MV", "RK", "T_", "TI", "TV", "WI", "XA", "XE", "YA", "YE", "ZA"],
        126 => ["AB", "ASG", "EA", "EE", "EN", "F_", "HP", "KAT", "MNM", "MX", "MXF", "MY", "MYF", "MZ", "MZF", "ORI", "P60", "RI", "RK", "RSEL", "RWID", "SP", "SYA", "SYV", "WW", "YVE", "ZA"],
        141 => ["A_", "ASG", "BR", "C_", "DS", "F_", "HP", "KAT", "KG", "KO", "LA", "MNM", "MX", "MXF", "MY", "MYF", "MZ", "MZF", "RD", "RP", "SP", "T_", "TI", "WI", "WW", "XA", "XY", "YA", "YVE", "Z_", "ZT"],
        180 => ["AU", "DS_ORT1", "DS_ORT2", "DS_STR1", "DS_STR2", "DS_TYP1", "DS_TYP2", "DS_WER1", "DS_WER2", "EA", "EE", "FF", "FN", "KAT", "MNM", "ORI"],
        182 => ["ANZZST", "AS", "ASG", "AZ", "BL", "EA", "EM", "EN", "ET", "F_", "HP", "HS", "HV", "KAT", "MB", "MNM", "MS", "MX", "MXF", "MY", "MYF", "MZ", "MZF", "MZK", "NR", "NS", "ORI", "OSZI", "OSZVS", "PT", "RT", "RW", "RX", "RY", "SF", "SO", "SP", "STUFEN", "SW", "SX", "SY", "SYA", "SYV", "T_", "TR", "VS", "WE", "WW", "XM", "XP", "YM", "YP", "YVE", "ZA", "ZH", "ZSTART", "ZU", "ZV"],
        _ => []
    };
}
