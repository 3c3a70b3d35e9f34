/*
 * Carries the inputs for parsing one field entry, and the resulting state, value, expression and
 * diagnostics.
 */
namespace EvdeRa;

internal readonly record struct MprFieldParseContext<T>(MprFieldDefinition<T> Definition, MprSectionId SectionId, MprValueEntry Entry, MprExpressionEngine ExpressionEngine);

internal readonly record struct MprParsedFieldValue<T>(MprFieldState State, bool HasValue, T? Value, MprExpression? Expression, IReadOnlyList<MprDiagnostic> Diagnostics);
