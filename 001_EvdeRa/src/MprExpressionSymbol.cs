/*
 * Resolved and Failed build the two shapes: a number with no error, or an error with no number
 * plus runtime variables.
 */
namespace EvdeRa;

internal sealed record MprExpressionSymbol(double? Value, MprExpressionError Error, IReadOnlyList<string> RequiredRuntimeVariables)
{
    /// <summary>
    /// Needs both no error and a value, so None with a null value still counts as unresolved.
    /// </summary>
    public bool IsResolved => Error == MprExpressionError.None && Value.HasValue;

    public static MprExpressionSymbol Resolved(double value)
    {
        return new MprExpressionSymbol(value, MprExpressionError.None, []);
    }

    public static MprExpressionSymbol Failed(
        MprExpressionError error,
        IReadOnlyList<string>? requiredRuntimeVariables = null)
    {
        // A null list becomes empty, so RequiredRuntimeVariables is never null here.
        return new MprExpressionSymbol(null, error, requiredRuntimeVariables ?? []);
    }
}
