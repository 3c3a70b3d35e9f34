/*
 * Wraps a three-digit macro code and exposes the default catalog's macro definitions, both as a
 * list and by code.
 */
using System.Globalization;
namespace EvdeRa;

/// <summary>普通 MPR 宏 code；值始终来自解析，不枚举不存在的标准集合。</summary>
public readonly record struct MprMacroCode
{
    public MprMacroCode(int value) => Value = value is >= 100 and <= 999 ? value : throw new ArgumentOutOfRangeException(nameof(value), "MPR 普通宏 code 必须为三位数字。");
    public int Value { get; }
    public override string ToString() => Value.ToString("000", CultureInfo.InvariantCulture);
    /// <summary>
    /// A marker such as " &lt;104&gt;&gt; " is trimmed and loses its trailing '&gt;' characters,
    /// leaving "&lt;104". Its three digits are parsed with NumberStyles.None, so "&lt;+12" or
    /// embedded spaces fail. Values below 100 are rejected here, so the constructor below cannot
    /// throw.
    /// </summary>
    internal static bool TryParseMarker(string marker, out MprMacroCode code)
    {
        var text = marker.Trim().TrimEnd('>'); code = default!;
        if (text.Length != 4 || text[0] != '<' || !int.TryParse(text.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < 100) return false;
        code = new MprMacroCode(value); return true;
    }
}
/// <summary>正式宏定义目录。</summary>
public static class MprMacroCatalog
{
    public static IReadOnlyList<MprMacroDefinition> All => MprDefinitionCatalog.Default.Macros;
    public static MprMacroDefinition? Find(MprMacroCode code) => MprDefinitionCatalog.Default.FindMacro(code);
}
