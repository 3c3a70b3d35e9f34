/*
 * Diagnostics carry a code, severity, stage and message plus optional location identifiers, and
 * derive a value-compared key from a subset of them. Expression records hold formula text with its
 * referenced names, and each evaluation pairs one expression with a value or an error.
 */
using System.Collections.Generic;

namespace EvdeRa;

public sealed record MprDiagnostic(
    string Code,
    MprDiagnosticSeverity Severity,
    MprDiagnosticStage Stage,
    string Message,
    MprSourceSpan? Source = null,
    MprSectionId? SectionId = null,
    MprFieldDefinitionId? FieldDefinitionId = null,
    MprCommandDefinitionId? CommandDefinitionId = null,
    int? OccurrenceIndex = null)
{
    /// <summary>
    /// The key leaves out Severity, Message and Source, so those fields play no part in key
    /// equality.
    /// </summary>
    public MprDiagnosticKey Key =>
        new(Code, Stage, SectionId, FieldDefinitionId,
            CommandDefinitionId, OccurrenceIndex);
}
public readonly record struct MprDiagnosticKey(
    string Code,
    MprDiagnosticStage Stage,
    MprSectionId? SectionId,
    MprFieldDefinitionId? FieldDefinitionId,
    MprCommandDefinitionId? CommandDefinitionId,
    int? OccurrenceIndex);
public sealed record MprExpression(
    string Text,
    bool IsRelative,
    IReadOnlyList<string> ReferencedVariables,
    IReadOnlyList<string> ReferencedFunctions,
    IReadOnlyList<string> RequiredRuntimeVariables);
/// <summary>
/// Value and Error are non-nullable, so both carry some value whether Succeeded is true or false.
/// </summary>
internal sealed record MprExpressionEvaluation(
    bool Succeeded,
    double Value,
    bool IsStandard,
    MprExpression Expression,
    MprExpressionError Error,
    string? ErrorMessage);
