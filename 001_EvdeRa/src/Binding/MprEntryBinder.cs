/*
 * Turns each section's raw entries into bound entries and fields, and evaluates single values as
 * numbers or expressions. Value entries are grouped by key in first-occurrence order: known keys
 * are found through the section definition's slot lookup, unknown keys through an ordinal
 * dictionary. Each group is then bound by its field definition with the shared expression engine,
 * or kept as an unknown field. Command entries are matched against the definition's commands, and
 * unknown fields and commands are reported only when the caller asks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EvdeRa.Syntax;

namespace EvdeRa.Binding;

internal static class MprDynamicValueBinder
{
    /// <summary>
    /// A finite invariant-culture number is tried first, then the engine. For example, "12.5" gives
    /// Literal 12.5, while "1e400" parses to infinity, fails IsFinite and goes to the engine.
    /// </summary>
    public static DynamicValueResult Bind(MprSectionId sectionId, MprValueEntry entry, MprExpressionEngine expressionEngine, string diagnosticPrefix)
    {
        var raw = entry.Text.Trim();
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var literal) && double.IsFinite(literal))
            return new DynamicValueResult(MprFieldState.Literal, literal, null, Array.Empty<MprDiagnostic>());
        var evaluation = expressionEngine.Evaluate(raw);
        if (evaluation.Succeeded)
            return evaluation.IsStandard
                ? new DynamicValueResult(MprFieldState.Standard, null, evaluation.Expression, Array.Empty<MprDiagnostic>())
                : new DynamicValueResult(MprFieldState.ResolvedExpression, evaluation.Value, evaluation.Expression, Array.Empty<MprDiagnostic>());
        // Text that does not parse as an expression stays a Literal with no number and no
        // diagnostic.
        if (evaluation.Error == MprExpressionError.Syntax) return new DynamicValueResult(MprFieldState.Literal, null, null, Array.Empty<MprDiagnostic>());
        var state = evaluation.Error switch
        {
            MprExpressionError.RuntimeContextRequired => MprFieldState.ContextRequired,
            MprExpressionError.MissingVariable or MprExpressionError.UnsupportedFunction => MprFieldState.Unresolved,
            _ => MprFieldState.Invalid
        };
        // With prefix P, a missing variable gives P_REFERENCE_MISSING and state Unresolved.
        // Needing runtime context uses a fixed code regardless of the prefix and is the only case
        // reported as Info rather than Warning.
        var code = evaluation.Error == MprExpressionError.RuntimeContextRequired ? "MPR_RUNTIME_CONTEXT_REQUIRED" : evaluation.Error == MprExpressionError.MissingVariable ? diagnosticPrefix + "_REFERENCE_MISSING" : evaluation.Error == MprExpressionError.UnsupportedFunction ? diagnosticPrefix + "_FUNCTION_UNSUPPORTED" : diagnosticPrefix + "_EXPRESSION_INVALID";
        var severity = evaluation.Error == MprExpressionError.RuntimeContextRequired ? MprDiagnosticSeverity.Info : MprDiagnosticSeverity.Warning;
        var diagnostic = new MprDiagnostic(code, severity, MprDiagnosticStage.Evaluation, evaluation.ErrorMessage ?? "动态值表达式无法求值。", entry.ValueSource, sectionId, null, null, entry.OccurrenceIndex);
        return new DynamicValueResult(state, null, evaluation.Expression, new[] { diagnostic });
    }
    /// <summary>
    /// A result without a number becomes a failed symbol. ContextRequired maps to
    /// RuntimeContextRequired, and every other state, Standard included, maps to MissingVariable;
    /// the expression's required runtime variables are carried along.
    /// </summary>
    public static MprExpressionSymbol ToSymbol(DynamicValueResult value) =>
        value.NumericValue.HasValue ? MprExpressionSymbol.Resolved(value.NumericValue.Value)
        : MprExpressionSymbol.Failed(value.State == MprFieldState.ContextRequired ? MprExpressionError.RuntimeContextRequired : MprExpressionError.MissingVariable, value.Expression?.RequiredRuntimeVariables);
}

internal sealed record DynamicValueResult(MprFieldState State, double? NumericValue, MprExpression? Expression, IReadOnlyList<MprDiagnostic> Diagnostics);

internal static class MprEntryBinder
{
    // Keep known-field lookups in a stack buffer to avoid a dictionary allocation per
    // valid section while repeated known fields still aggregate.
    private const int StackFieldSlots = 64;

    /// <summary>
    /// Entries keep their source order, while fields come out one per distinct key in
    /// first-appearance order. For example, keys A, B, A give two fields: A with two occurrences,
    /// then B with one. Binding warnings come in entry order, followed by field diagnostics in
    /// field order.
    /// </summary>
    public static MprBoundSectionContent Bind(MprDocumentId documentId, MprSyntaxSection syntax, MprSectionDefinition? definition, MprExpressionEngine expressionEngine, bool reportUnknown)
    {
        var sectionId = new MprSectionId(documentId, syntax.Ordinal);
        var entries = new MprEntry[syntax.Entries.Count];
        List<MprDiagnostic>? diagnostics = null;
        var definitionFieldCount = definition?.Fields.Count ?? 0;
        // knownSlots[i] holds the groups index for definition field i, or -1 until that field
        // first appears.
        Span<int> knownSlots = definitionFieldCount <= StackFieldSlots
            ? stackalloc int[definitionFieldCount]
            : new int[definitionFieldCount];
        knownSlots.Fill(-1);
        Dictionary<string, int>? unknownGroups = null;
        // The capacity is capped by the entry count, since each group needs at least one entry.
        var groups = new List<FieldGroup>(Math.Min(entries.Length, Math.Max(definitionFieldCount, 4)));

        for (var index = 0; index < entries.Length; index++)
        {
            expressionEngine.CheckCancellation();
            var rawEntry = syntax.Entries[index];
            if (rawEntry is MprSyntaxValueEntry valueEntry)
            {
                var entry = CreateValueEntry(valueEntry);
                entries[index] = entry;
                if (definitionFieldCount > 0 && definition!.TryFindFieldSlot(entry.Key, out var slot))
                {
                    var groupIndex = knownSlots[slot];
                    if (groupIndex < 0)
                    {
                        knownSlots[slot] = groups.Count;
                        groups.Add(new FieldGroup(definition.Fields[slot], entry));
                    }
                    else
                    {
                        // FieldGroup is a struct, so the span is needed to reach the stored
                        // element itself; adding through the copy that the list indexer returns
                        // would be lost. The span is fetched again each time because groups.Add
                        // can reallocate the backing array.
                        var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(groups);
                        span[groupIndex].AddOccurrence(entry);
                    }
                }
                else
                {
                    // Unknown keys group by exact ordinal match, so keys that differ only in case
                    // form separate fields.
                    unknownGroups ??= new Dictionary<string, int>(StringComparer.Ordinal);
                    if (unknownGroups.TryGetValue(entry.Key, out var groupIndex))
                    {
                        var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(groups);
                        span[groupIndex].AddOccurrence(entry);
                    }
                    else
                    {
                        unknownGroups.Add(entry.Key, groups.Count);
                        groups.Add(new FieldGroup(null, entry));
                    }

                    // The warning is raised for every occurrence of an unknown key, not only the
                    // first.
                    if (reportUnknown)
                    {
                        (diagnostics ??= new List<MprDiagnostic>()).Add(new MprDiagnostic(
                            "MPR_BINDING_FIELD_UNKNOWN",
                            MprDiagnosticSeverity.Warning,
                            MprDiagnosticStage.Binding,
                            $"section '{syntax.RawMarker}' 的字段 '{entry.Key}' 没有 Definition。",
                            entry.Source,
                            sectionId,
                            OccurrenceIndex: entry.OccurrenceIndex));
                    }
                }
                continue;
            }
            // Any entry that is not a value entry is taken to be a command; another entry type
            // would throw InvalidCastException.
            var commandEntry = (MprSyntaxCommandEntry)rawEntry;
            if (definition?.FindCommand(commandEntry.RawKey) is { } definedCommand)
            {
                entries[index] = new MprCommandEntry(definedCommand, commandEntry.OccurrenceIndex, commandEntry.Arguments, commandEntry.RawText, commandEntry.FullSpan);
            }
            else
            {
                entries[index] = CreateUnknownCommand(commandEntry);
                if (reportUnknown)
                {
                    (diagnostics ??= new List<MprDiagnostic>()).Add(new MprDiagnostic(
                        "MPR_BINDING_COMMAND_UNKNOWN",
                        MprDiagnosticSeverity.Warning,
                        MprDiagnosticStage.Binding,
                        $"section '{syntax.RawMarker}' 的命令 '{commandEntry.RawKey}' 没有 Definition。",
                        commandEntry.FullSpan,
                        sectionId,
                        OccurrenceIndex: commandEntry.OccurrenceIndex));
                }
            }
        }

        var boundFields = new MprField[groups.Count];
        for (var index = 0; index < boundFields.Length; index++)
        {
            expressionEngine.CheckCancellation();
            var group = groups[index];
            // A single occurrence needs no list, so the first entry is wrapped in a one-element
            // array.
            var occurrences = group.Multiple is null ? MprSnapshotList.FromOwnedArray(new[] { group.First }) : MprSnapshotList.ToSnapshotList(group.Multiple);
            var field = group.Definition?.Bind(sectionId, occurrences, expressionEngine) ?? new MprUnknownField(sectionId, occurrences);
            boundFields[index] = field;
            if (field.Diagnostics.Count > 0) (diagnostics ??= new List<MprDiagnostic>()).AddRange(field.Diagnostics);
        }
        // The diagnostics list stays null until something is reported, so a section without
        // diagnostics returns the shared empty array.
        return new MprBoundSectionContent(
            MprSnapshotList.FromOwnedArray(entries),
            MprSnapshotList.FromOwnedArray(boundFields),
            diagnostics is null ? Array.Empty<MprDiagnostic>() : MprSnapshotList.ToSnapshotList(diagnostics));
    }

    /// <summary>
    /// A multiline value takes precedence over its quote style; a single-line quoted value is
    /// Quoted, and anything else is Plain.
    /// </summary>
    public static MprValueEntry CreateValueEntry(MprSyntaxValueEntry entry) => new(
        entry.RawKey,
        entry.OccurrenceIndex,
        entry.RawValueText,
        entry.ValueText,
        entry.IsMultiline ? MprValueTextStyle.MultilineQuoted : entry.QuoteStyle == MprQuoteStyle.Quoted ? MprValueTextStyle.Quoted : MprValueTextStyle.Unquoted,
        entry.FullSpan,
        entry.RawValueSpan,
        entry.ValueSpan);

    public static MprUnknownEntry CreateUnknownCommand(MprSyntaxCommandEntry entry) => new(entry.RawKey, entry.OccurrenceIndex, entry.Arguments, entry.RawText, entry.FullSpan);

    /// <summary>
    /// Multiple stays null while a key has one occurrence. The second AddOccurrence seeds it with
    /// First, so the list then holds every occurrence in order.
    /// </summary>
    private struct FieldGroup
    {
        public FieldGroup(MprFieldDefinition? definition, MprValueEntry first)
        {
            Definition = definition;
            First = first;
        }
        public MprFieldDefinition? Definition { get; }
        public MprValueEntry First { get; }
        public List<MprValueEntry>? Multiple { get; private set; }
        public void AddOccurrence(MprValueEntry value) => (Multiple ??= new List<MprValueEntry> { First }).Add(value);
    }
}
