/*
 * Base for the typed operations: each derived constructor passes in its condition and enable
 * fields, and the base derives an id from the document and the section ordinal and fixes
 * Activation once.
 */
namespace EvdeRa;

public abstract class MprOperation
{
    private protected MprOperation(MprDocument document, MprMacroSection source, MprField<bool> condition, MprField<bool> enable)
    {
        Document = document;
        Source = source;
        Id = new MprOperationId(document.Id, source.Ordinal);
        Condition = condition;
        Enable = enable;
        Activation = ResolveActivation(condition, enable);
    }

    public MprOperationId Id { get; }
    public MprDocument Document { get; }
    public MprMacroSection Source { get; }
    public MprField<bool> Condition { get; }
    public MprField<bool> Enable { get; }
    public MprActivationState Activation { get; }

    /// <summary>
    /// True when an MD field is present and its trimmed text is neither empty nor "0"; " 0 " gives
    /// false and "5" gives true.
    /// </summary>
    internal bool HasCustomSubprogram
    {
        get
        {
            var subprogram = Source.FindField("MD");
            if (subprogram is not { IsPresent: true })
                return false;

            var value = subprogram.Text.Trim();
            return value.Length != 0 && value != "0";
        }
    }

    /// <summary>
    /// An explicit false wins over context-required, which wins over present-but-unparsed
    /// (Invalid); otherwise the result is Active.
    /// </summary>
    private static MprActivationState ResolveActivation(params MprField<bool>[] fields)
    {
        if (fields.Any(field => field.TryGetValue(out var value) && !value))
            return MprActivationState.Inactive;
        if (fields.Any(field => field.State == MprFieldState.ContextRequired))
            return MprActivationState.ContextRequired;
        if (fields.Any(field => field.IsPresent && !field.HasValue))
            return MprActivationState.Invalid;
        return MprActivationState.Active;
    }
}
