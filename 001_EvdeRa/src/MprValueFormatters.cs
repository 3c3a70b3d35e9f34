/*
 * Turns typed values into controller text when files are written. Each method either maps a known
 * value to a fixed token or checks the value and then emits its text. Anything it cannot write,
 * such as an unmapped enum value, a non-finite number, negative contour numbers or an inconsistent
 * id, throws ArgumentOutOfRangeException or ArgumentException instead of writing text.
 */
using System;
using System.Globalization;

namespace EvdeRa;

/// <summary>
/// 已知业务值的格式化器都产生控制器原文。
/// </summary>
internal static class MprValueFormatters
{
    public static string TrimmingTransition(
        MprTrimmingTransitionMode value,
        bool exit)
    {
        // The discard arm throws for any enum value not listed, so no fallback text is ever
        // written.
        string body = value switch
        {
            MprTrimmingTransitionMode.NoCheck => "NOCHECK",
            MprTrimmingTransitionMode.Tangent => "TAN",
            MprTrimmingTransitionMode.Side => "SEI",
            MprTrimmingTransitionMode.Vertical => "SEN",
            _ => throw new ArgumentOutOfRangeException(nameof(value), "未确认的进退刀模式不可写入。")
        };
        // For example, Side with exit true gives "SEI_AB", and with exit false gives "SEI".
        return body + (exit ? "_AB" : string.Empty);
    }

    /// <summary>
    /// Returns the text unchanged, with no quoting or escaping.
    /// </summary>
    public static string String(string value) => value;

    /// <summary>
    /// NaN and infinities are rejected. The "R" format with the invariant culture gives
    /// round-trippable text that always uses '.', so 0.1 becomes "0.1" and 1e20 becomes "1E+20".
    /// </summary>
    public static string Number(double value)
    {
        if (!double.IsFinite(value))
            throw new ArgumentOutOfRangeException(nameof(value), value, "MPR 数值必须是有限值。");
        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The invariant culture keeps the minus sign and digits the same on every machine.
    /// </summary>
    public static string Integer(int value) => value.ToString(CultureInfo.InvariantCulture);

    public static string Boolean(bool value) => value ? "1" : "0";

    /// <summary>
    /// Parses RawValue again and requires its normalized form to equal the value's own. A raw text
    /// that fails to parse or normalizes differently throws, and the raw text that parsed is what
    /// gets written.
    /// </summary>
    public static string CoordinateSystemId(MprCoordinateSystemId value)
    {
        if (!MprCoordinateSystemId.TryParse(value.RawValue, out MprCoordinateSystemId parsed) ||
            parsed.NormalizedValue != value.NormalizedValue)
        {
            throw new ArgumentException("坐标系 ID 的 RawValue 与 NormalizedValue 不一致。", nameof(value));
        }

        return parsed.RawValue;
    }

    /// <summary>
    /// Zero is allowed. The text itself comes from the reference's own ToString.
    /// </summary>
    public static string ContourElementReference(MprContourElementReference value)
    {
        if (value.ContourNumber < 0 || value.ElementNumber < 0)
            throw new ArgumentOutOfRangeException(nameof(value), value, "轮廓和元素编号不能为负数。");
        return value.ToString();
    }

    public static string HorizontalDirection(MprHorizontalDrillingDirection value) => value switch
    {
        MprHorizontalDrillingDirection.XPositive => "XP",
        MprHorizontalDrillingDirection.XNegative => "XM",
        MprHorizontalDrillingDirection.YPositive => "YP",
        MprHorizontalDrillingDirection.YNegative => "YM",
        MprHorizontalDrillingDirection.FreeAngle => "C",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "不能写入 Unknown 水平钻方向。")
    };

    /// <summary>
    /// Parses Code again and compares the result with the whole value, so a value whose kind and
    /// code disagree throws instead of being written.
    /// </summary>
    public static string VerticalDrillingMode(MprVerticalDrillingMode value)
    {
        if (!MprVerticalDrillingMode.TryParse(value.Code, out MprVerticalDrillingMode parsed) ||
            parsed != value)
        {
            throw new ArgumentException("垂直钻模式 kind 与 code 不一致。", nameof(value));
        }

        return parsed.Code;
    }

    /// <summary>
    /// Writes the modes as the digits "0" to "4".
    /// </summary>
    public static string TrimmingMotionMode(MprTrimmingMotionMode value) => value switch
    {
        MprTrimmingMotionMode.Manual => "0",
        MprTrimmingMotionMode.ClimbByDirection => "1",
        MprTrimmingMotionMode.ConventionalByDirection => "2",
        MprTrimmingMotionMode.ClimbByToolSelection => "3",
        MprTrimmingMotionMode.ConventionalByToolSelection => "4",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "不能写入 Unknown 轮廓铣运动模式。")
    };

    /// <summary>
    /// Center is written as "NoWRK", which is the middle entry of the RK choice lists.
    /// </summary>
    public static string TrimmingProcessingSide(MprTrimmingProcessingSide value) => value switch
    {
        MprTrimmingProcessingSide.Left => "WRKL",
        MprTrimmingProcessingSide.Right => "WRKR",
        MprTrimmingProcessingSide.Center => "NoWRK",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "不能写入 Unknown 加工侧。")
    };
}
