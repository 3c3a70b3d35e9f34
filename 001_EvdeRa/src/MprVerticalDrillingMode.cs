/*
 * Models the BM value of a vertical-drilling macro as a small value type that pairs a kind with
 * its normalized code. TryParse is the single entry point: it maps the ten listed codes to shared
 * static instances and accepts any other three-character ASCII letter-or-digit code as a
 * user-defined mode. FromCode wraps TryParse and throws when TryParse rejects the text. IsThrough,
 * IsFromBelow and IsDepthEffective answer true or false for listed kinds and null for user-defined
 * ones, so callers must handle the unknown case.
 */
namespace EvdeRa;

/// <summary>
/// Assembly-defined semantics for an MPR vertical-drilling <c>BM</c> value.
/// </summary>
public readonly record struct MprVerticalDrillingMode
{
    /// <summary>
    /// Private, so apart from default values, instances come from the static members or from
    /// TryParse, which stores Code already trimmed and upper-cased.
    /// </summary>
    private MprVerticalDrillingMode(MprVerticalDrillingModeKind kind, string code)
    {
        Kind = kind;
        Code = code;
    }

    /// <summary>Slow movement until the programmed depth.</summary>
    public static MprVerticalDrillingMode SlowFastToDepth { get; } = new(MprVerticalDrillingModeKind.SlowFastToDepth, "LS");

    /// <summary>Fast movement until the programmed depth.</summary>
    public static MprVerticalDrillingMode FastFastToDepth { get; } = new(MprVerticalDrillingModeKind.FastFastToDepth, "SS");

    /// <summary>Slow movement through the opposite side.</summary>
    public static MprVerticalDrillingMode SlowFastSlowThrough { get; } = new(MprVerticalDrillingModeKind.SlowFastSlowThrough, "LSL");

    /// <summary>Fast movement through the opposite side.</summary>
    public static MprVerticalDrillingMode FastFastFastThrough { get; } = new(MprVerticalDrillingModeKind.FastFastFastThrough, "SSS");

    /// <summary>Drilling followed by a return movement.</summary>
    public static MprVerticalDrillingMode DrillingWithReturn { get; } = new(MprVerticalDrillingModeKind.DrillingWithReturn, "BMR");

    /// <summary>Slow movement until the programmed depth, from below.</summary>
    public static MprVerticalDrillingMode SlowFastToDepthFromBelow { get; } = new(MprVerticalDrillingModeKind.SlowFastToDepthFromBelow, "LSU");

    /// <summary>Fast movement until the programmed depth, from below.</summary>
    public static MprVerticalDrillingMode FastFastToDepthFromBelow { get; } = new(MprVerticalDrillingModeKind.FastFastToDepthFromBelow, "SSU");

    /// <summary>Slow movement through the opposite side, from below.</summary>
    public static MprVerticalDrillingMode SlowFastSlowThroughFromBelow { get; } = new(MprVerticalDrillingModeKind.SlowFastSlowThroughFromBelow, "LSLU");

    /// <summary>Fast movement through the opposite side, from below.</summary>
    public static MprVerticalDrillingMode FastFastFastThroughFromBelow { get; } = new(MprVerticalDrillingModeKind.FastFastFastThroughFromBelow, "SSSU");

    /// <summary>Drilling followed by a return movement, from below.</summary>
    public static MprVerticalDrillingMode DrillingWithReturnFromBelow { get; } = new(MprVerticalDrillingModeKind.DrillingWithReturnFromBelow, "BMRU");

    public MprVerticalDrillingModeKind Kind { get; }

    /// <summary>
    /// Holds the normalized code text; it is null only on a default value, and ToString turns that
    /// null into an empty string.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// True only for codes accepted by the three-character rule in TryParse; the listed codes never
    /// produce this kind.
    /// </summary>
    public bool IsUserDefined => Kind == MprVerticalDrillingModeKind.UserDefined;

    /// <summary>Whether this mode drills through the assembly. Unknown codes have no profile.</summary>
    public bool? IsThrough =>
        Kind switch
        {
            MprVerticalDrillingModeKind.SlowFastSlowThrough or
            MprVerticalDrillingModeKind.FastFastFastThrough or
            MprVerticalDrillingModeKind.SlowFastSlowThroughFromBelow or
            MprVerticalDrillingModeKind.FastFastFastThroughFromBelow => true,
            MprVerticalDrillingModeKind.UserDefined => null,
            _ => false
        };

    /// <summary>Whether this mode enters from below. Unknown codes have no direction profile.</summary>
    public bool? IsFromBelow =>
        Kind switch
        {
            MprVerticalDrillingModeKind.SlowFastToDepthFromBelow or
            MprVerticalDrillingModeKind.FastFastToDepthFromBelow or
            MprVerticalDrillingModeKind.SlowFastSlowThroughFromBelow or
            MprVerticalDrillingModeKind.FastFastFastThroughFromBelow or
            MprVerticalDrillingModeKind.DrillingWithReturnFromBelow => true,
            MprVerticalDrillingModeKind.UserDefined => null,
            _ => false
        };

    /// <summary><c>TX</c> has a programmed depth unless this is a through mode.</summary>
    public bool? IsDepthEffective => IsThrough is { } isThrough ? !isThrough : null;

    /// <summary>
    /// Throws ArgumentException when TryParse rejects the text; for example " lsu " yields
    /// SlowFastToDepthFromBelow, while "AB" throws.
    /// </summary>
    public static MprVerticalDrillingMode FromCode(string code)
        => TryParse(code, out var mode)
            ? mode
            : throw new ArgumentException("垂直钻模式必须是官方 BM code，或三个 ASCII 字母/数字组成的自定义 code。", nameof(code));

    public static bool TryParse(string? text, out MprVerticalDrillingMode value)
    {
        // Null becomes an empty string, which matches no listed code and fails the length check,
        // so TryParse(null) returns false.
        var normalized = text?.Trim().ToUpperInvariant() ?? string.Empty;
        // Listed codes are checked first, so the three-letter codes LSL, SSS, LSU, SSU and BMR map
        // to their fixed kinds rather than becoming user-defined.
        var known = normalized switch
        {
            "LS" => SlowFastToDepth,
            "SS" => FastFastToDepth,
            "LSL" => SlowFastSlowThrough,
            "SSS" => FastFastFastThrough,
            "BMR" => DrillingWithReturn,
            "LSU" => SlowFastToDepthFromBelow,
            "SSU" => FastFastToDepthFromBelow,
            "LSLU" => SlowFastSlowThroughFromBelow,
            "SSSU" => FastFastFastThroughFromBelow,
            "BMRU" => DrillingWithReturnFromBelow,
            _ => (MprVerticalDrillingMode?)null
        };
        if (known is not null)
        {
            value = known.Value;
            return true;
        }

        // Any other code is accepted only if it has exactly three ASCII letters or digits after
        // normalization; for example " a1b " becomes user-defined "A1B", while "ABCD" or "A-B"
        // falls through.
        if (normalized.Length == 3 && normalized.All(char.IsAsciiLetterOrDigit))
        {
            value = new MprVerticalDrillingMode(MprVerticalDrillingModeKind.UserDefined, normalized);
            return true;
        }

        // On failure the out value is the default struct, whose Code is null.
        value = default;
        return false;
    }

    public override string ToString()
        => Code ?? string.Empty;
}
