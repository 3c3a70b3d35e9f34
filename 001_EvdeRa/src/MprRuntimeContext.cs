/*
 * Holds a fixed, ordinal-keyed set of named numeric variables used during value evaluation. The
 * constructor validates the input and copies it once into a frozen dictionary, so an instance
 * never changes afterwards. ForMirror builds the mirror flag set, and the internal lookups read
 * from the same frozen map.
 */
using System.Collections.Frozen;

namespace EvdeRa;

public sealed class MprRuntimeContext
{
    private readonly IReadOnlyDictionary<string, double> _values;

    public MprRuntimeContext(IReadOnlyDictionary<string, double>? values = null)
    {
        var frozen = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var pair in values ?? new Dictionary<string, double>())
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(pair.Key);
            if (!double.IsFinite(pair.Value))
            {
                throw new ArgumentException($"运行变量 '{pair.Key}' 必须是有限数值。", nameof(values));
            }
            // Comparing -0.0 with 0 is true, so negative zero is stored as 0.0. Add throws if two
            // incoming keys are equal under ordinal comparison.
            frozen.Add(pair.Key, pair.Value == 0 ? 0.0 : pair.Value);
        }
        _values = frozen.ToFrozenDictionary(StringComparer.Ordinal);
    }

    public IReadOnlyDictionary<string, double> Values => _values;

    public static MprRuntimeContext Empty { get; } = new();
    private static readonly HashSet<string> KnownVariableNames = new(StringComparer.Ordinal)
    {
        "_mirror", "_nonmirror",
        "_ymirror", "_nonymirror",
        "_top", "_bottom"
    };

    /// <summary>
    /// Each flag is paired with its opposite: mirror=true gives _mirror 1 and _nonmirror 0, and
    /// yMirror sets the y pair the same way.
    /// </summary>
    public static MprRuntimeContext ForMirror(bool mirror, bool yMirror)
    {
        return new MprRuntimeContext(new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["_mirror"] = mirror ? 1.0 : 0.0,
            ["_nonmirror"] = mirror ? 0.0 : 1.0,
            ["_ymirror"] = yMirror ? 1.0 : 0.0,
            ["_nonymirror"] = yMirror ? 0.0 : 1.0
        });
    }

    internal bool TryGetValue(string name, out double value) => _values.TryGetValue(name, out value);
    internal bool Contains(string name) => _values.ContainsKey(name);
    internal static bool IsKnownVariable(string name) => KnownVariableNames.Contains(name);
}
