/*
 * Turns the raw text of MPR field entries into typed values, each wrapped in an
 * MprParsedFieldValue that carries a state, a has-value flag, the value, any parsed expression and
 * diagnostics. Enum-like fields are matched against fixed code tables, and numbers, integers and
 * conditions try an invariant-culture literal first. If that fails, they fall back to the
 * MprExpressionEngine from the parse context. Every failure becomes a Field-stage diagnostic built
 * from the field definition, section and entry, so callers get a value or a reason but never an
 * exception from these parsers.
 */
using System.Globalization;

namespace EvdeRa;

internal static class MprValueParsers
{
    /// <summary>
    /// With exit set, the text must end in "_AB" and the suffix is dropped before matching, so
    /// "tan_ab" gives Tangent, while "TAN" with no suffix becomes empty and is rejected. Without
    /// exit the whole text is matched, so "TAN_AB" is rejected.
    /// </summary>
    public static MprParsedFieldValue<MprTrimmingTransitionMode> TrimmingTransition(
        MprFieldParseContext<MprTrimmingTransitionMode> context, bool exit)
    {
        string text = context.Entry.Text.Trim().ToUpperInvariant();
        string value = exit && text.EndsWith("_AB", StringComparison.Ordinal)
            ? text[..^3] : exit ? string.Empty : text;
        MprTrimmingTransitionMode parsed = value switch
        {
            "NOCHECK" => MprTrimmingTransitionMode.NoCheck,
            "TAN" => MprTrimmingTransitionMode.Tangent,
            "SEI" => MprTrimmingTransitionMode.Side,
            "SEN" => MprTrimmingTransitionMode.Vertical,
            _ => MprTrimmingTransitionMode.Unknown
        };
        return parsed == MprTrimmingTransitionMode.Unknown
            ? Invalid(context, "MPR_TRIMMING_TRANSITION_UNKNOWN", "进退刀模式不是已确认的代码。")
            : new(MprFieldState.Literal, true, parsed, null, []);
    }

    /// <summary>
    /// Keeps the text untrimmed and never fails or adds a diagnostic.
    /// </summary>
    public static MprParsedFieldValue<string> String(MprFieldParseContext<string> context) =>
        new(MprFieldState.Literal, true, context.Entry.Text, null, []);

    public static MprParsedFieldValue<double> Number(MprFieldParseContext<double> context)
    {
        // Shares the literal-then-expression logic with Integer and copies the result field by
        // field into the typed wrapper.
        var result = ParseNumeric(context.Definition, context.SectionId, context.Entry, context.ExpressionEngine);
        return new(result.State, result.HasValue, result.Value, result.Expression, result.Diagnostics);
    }

    public static MprParsedFieldValue<int> Integer(MprFieldParseContext<int> context)
    {
        var result = ParseNumeric(context.Definition, context.SectionId, context.Entry, context.ExpressionEngine);
        // Keeps the numeric state (Standard, ContextRequired, Unresolved, Invalid) and its
        // diagnostics, with 0 as a placeholder value.
        if (!result.HasValue)
        {
            return new(result.State, false, 0, result.Expression, result.Diagnostics);
        }

        double value = result.Value;
        // A value of 2.5 truncates to 2 and is rejected, whether it came from a literal or an
        // evaluated expression.
        if (value != Math.Truncate(value))
        {
            // Invalid replaces the numeric state and drops the expression, so a resolved
            // expression that yields a fraction is reported as Invalid.
            return Invalid(context, "MPR_FIELD_INTEGER_FRACTIONAL", "整数字段不能包含小数部分。");
        }
        // For example, 3e9 passes the fractional check but exceeds int.MaxValue, so it is rejected
        // here before the cast could overflow.
        if (value is < int.MinValue or > int.MaxValue)
        {
            return Invalid(context, "MPR_FIELD_INTEGER_RANGE", "整数字段超出 Int32 范围。");
        }
        return new(result.State, true, (int)value, result.Expression, result.Diagnostics);
    }

    public static MprParsedFieldValue<bool> Condition(MprFieldParseContext<bool> context)
    {
        // Unlike ParseNumeric, empty text is not caught here and goes straight to the expression
        // engine.
        string trimmed = context.Entry.Text.Trim();
        if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) &&
            double.IsFinite(value))
        {
            // Any finite non-zero literal, including "-0.5", counts as true, and only zero is
            // false.
            return new(MprFieldState.Literal, true, value != 0.0, null, []);
        }

        var evaluation = context.ExpressionEngine.Evaluate(trimmed);
        // A Standard result has no numeric value to test, so it is sent to ExpressionFailure along
        // with real evaluation errors.
        return evaluation.Succeeded && !evaluation.IsStandard
            ? new(MprFieldState.ResolvedExpression, true, evaluation.Value != 0.0, evaluation.Expression, [])
            : ExpressionFailure(context, evaluation);
    }

    public static MprParsedFieldValue<MprCoordinateSystemId> CoordinateSystemId(
        MprFieldParseContext<MprCoordinateSystemId> context)
    {
        // The untrimmed text is passed, so any whitespace handling is left to
        // MprCoordinateSystemId.TryParse.
        if (!MprCoordinateSystemId.TryParse(context.Entry.Text, out var value))
        {
            return Invalid(context, "MPR_COORDINATE_ID_INVALID", $"'{context.Entry.Text}' 不是有效坐标系 ID。");
        }
        return new(MprFieldState.Literal, true, value, null, []);
    }

    public static MprParsedFieldValue<MprContourElementReference> ContourElementReference(
        MprFieldParseContext<MprContourElementReference> context)
    {
        // "3 : 7" splits to "3" and "7" and yields (3, 7), while "3:7:1" or "7" fail the
        // two-component check. NumberStyles.Integer also lets a sign through, so "-1:2" is
        // accepted.
        string[] components = context.Entry.Text.Split(':', StringSplitOptions.TrimEntries);
        return components.Length == 2 &&
            int.TryParse(components[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int contourIndex) &&
            int.TryParse(components[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int elementIndex)
            ? new(MprFieldState.Literal, true, new MprContourElementReference(contourIndex, elementIndex), null, [])
            : Invalid(context, "MPR_CONTOUR_REFERENCE_INVALID", $"'{context.Entry.Text}' 不是 contour:element 引用。");
    }

    public static MprParsedFieldValue<MprHorizontalDrillingDirection> HorizontalDirection(
        MprFieldParseContext<MprHorizontalDrillingDirection> context)
    {
        // Matching is case-insensitive after trimming, so " xp " gives XPositive.
        MprHorizontalDrillingDirection direction = context.Entry.Text.Trim().ToUpperInvariant() switch
        {
            "XP" => MprHorizontalDrillingDirection.XPositive,
            "XM" => MprHorizontalDrillingDirection.XNegative,
            "YP" => MprHorizontalDrillingDirection.YPositive,
            "YM" => MprHorizontalDrillingDirection.YNegative,
            "C" => MprHorizontalDrillingDirection.FreeAngle,
            _ => MprHorizontalDrillingDirection.Unknown
        };
        return direction == MprHorizontalDrillingDirection.Unknown
            ? Invalid(context, "MPR_HORIZONTAL_DIRECTION_UNKNOWN", $"'{context.Entry.Text}' 不是已确认的 XP/XM/YP/YM/C。")
            : new(MprFieldState.Literal, true, direction, null, []);
    }

    public static MprParsedFieldValue<MprVerticalDrillingMode> VerticalDrillingMode(
        MprFieldParseContext<MprVerticalDrillingMode> context)
    {
        return MprVerticalDrillingMode.TryParse(context.Entry.Text, out var value)
            ? new(MprFieldState.Literal, true, value, null, [])
            : Invalid(context, "MPR_VERTICAL_DRILLING_MODE_INVALID",
                $"'{context.Entry.Text}' 不是官方垂直钻 BM 模式或三字符自定义模式。");
    }

    public static MprParsedFieldValue<MprTrimmingMotionMode> TrimmingMotionMode(
        MprFieldParseContext<MprTrimmingMotionMode> context)
    {
        // Only the trimmed text is compared, with no numeric parse, so "01" or "1.0" fall through
        // to Unknown.
        MprTrimmingMotionMode mode = context.Entry.Text.Trim() switch
        {
            "0" => MprTrimmingMotionMode.Manual,
            "1" => MprTrimmingMotionMode.ClimbByDirection,
            "2" => MprTrimmingMotionMode.ConventionalByDirection,
            "3" => MprTrimmingMotionMode.ClimbByToolSelection,
            "4" => MprTrimmingMotionMode.ConventionalByToolSelection,
            _ => MprTrimmingMotionMode.Unknown
        };
        return mode == MprTrimmingMotionMode.Unknown
            ? Invalid(context, "MPR_TRIMMING_MOTION_MODE_UNKNOWN", $"'{context.Entry.Text}' 不在 TDM=0..4 范围内。")
            : new(MprFieldState.Literal, true, mode, null, []);
    }

    public static MprParsedFieldValue<MprTrimmingProcessingSide> TrimmingProcessingSide(
        MprFieldParseContext<MprTrimmingProcessingSide> context)
    {
        // Upper-casing lets "NoWRK" and "nowrk" both match Center.
        MprTrimmingProcessingSide side = context.Entry.Text.Trim().ToUpperInvariant() switch
        {
            "WRKL" => MprTrimmingProcessingSide.Left,
            "WRKR" => MprTrimmingProcessingSide.Right,
            "NOWRK" => MprTrimmingProcessingSide.Center,
            _ => MprTrimmingProcessingSide.Unknown
        };
        return side == MprTrimmingProcessingSide.Unknown
            ? Invalid(context, "MPR_TRIMMING_PROCESSING_SIDE_UNKNOWN", $"'{context.Entry.Text}' 不是 WRKL/WRKR/NoWRK。")
            : new(MprFieldState.Literal, true, side, null, []);
    }

    /// <summary>
    /// Maps an evaluation error to a state, code and severity. RuntimeContextRequired becomes
    /// ContextRequired with Information severity, MissingVariable or UnsupportedFunction become
    /// Unresolved as Warnings, and anything else, including a Standard result with no error, is
    /// Invalid. The expression is kept, but the value is always default.
    /// </summary>
    private static MprParsedFieldValue<T> ExpressionFailure<T>(MprFieldParseContext<T> context,
        MprExpressionEvaluation evaluation)
    {
        MprFieldState state = evaluation.Error switch
        {
            MprExpressionError.RuntimeContextRequired => MprFieldState.ContextRequired,
            MprExpressionError.MissingVariable or MprExpressionError.UnsupportedFunction => MprFieldState.Unresolved,
            _ => MprFieldState.Invalid
        };
        string code = evaluation.Error switch
        {
            MprExpressionError.RuntimeContextRequired => "MPR_RUNTIME_CONTEXT_REQUIRED",
            MprExpressionError.MissingVariable => "MPR_EXPRESSION_VARIABLE_MISSING",
            MprExpressionError.UnsupportedFunction => "MPR_EXPRESSION_FUNCTION_UNSUPPORTED",
            _ => "MPR_EXPRESSION_INVALID"
        };
        var severity = evaluation.Error == MprExpressionError.RuntimeContextRequired
            ? MprDiagnosticSeverity.Info
            : MprDiagnosticSeverity.Warning;
        var diagnostic = Diagnostic(context, code, severity, evaluation.ErrorMessage ?? "表达式无法求值。");
        return new(state, false, default, evaluation.Expression, [diagnostic]);
    }

    /// <summary>
    /// Always gives the Invalid state with a Warning and no expression, whatever the caller had
    /// parsed.
    /// </summary>
    private static MprParsedFieldValue<T> Invalid<T>(MprFieldParseContext<T> context, string code, string message)
    {
        var diagnostic = Diagnostic(context, code, MprDiagnosticSeverity.Warning, message);
        return new(MprFieldState.Invalid, false, default, null, [diagnostic]);
    }

    private static NumericParseResult ParseNumeric(MprFieldDefinition definition, MprSectionId sectionId,
        MprValueEntry entry, MprExpressionEngine expressionEngine)
    {
        // Blank or whitespace-only text is rejected here with its own code instead of being passed
        // to the expression engine.
        string trimmed = entry.Text.Trim();
        if (trimmed.Length == 0)
        {
            return new(MprFieldState.Invalid, false, 0,
                null, [Diagnostic(definition, sectionId, entry, "MPR_FIELD_NUMBER_EMPTY",
                    MprDiagnosticSeverity.Warning, "数值字段不能为空。")]);
        }
        // Float style with the invariant culture accepts "1.5e3" but not "1,5". Text that
        // overflows to infinity fails IsFinite and falls through to the expression engine.
        if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) &&
            double.IsFinite(value))
        {
            return new(MprFieldState.Literal, true, value, null, []);
        }

        var evaluation = expressionEngine.Evaluate(trimmed);
        if (evaluation.Succeeded)
        {
            // A Standard result is a success with no value: HasValue is false and no diagnostic is
            // added, so callers must check the state rather than treat it as an error.
            return evaluation.IsStandard
                ? new(MprFieldState.Standard, false, 0, evaluation.Expression, [])
                : new(MprFieldState.ResolvedExpression, true, evaluation.Value, evaluation.Expression, []);
        }

        // Applies the same error-to-state, code and severity mapping as ExpressionFailure, but
        // builds the diagnostic from the definition, section and entry directly.
        MprFieldState state = evaluation.Error switch
        {
            MprExpressionError.RuntimeContextRequired => MprFieldState.ContextRequired,
            MprExpressionError.MissingVariable or MprExpressionError.UnsupportedFunction => MprFieldState.Unresolved,
            _ => MprFieldState.Invalid
        };
        string code = evaluation.Error switch
        {
            MprExpressionError.RuntimeContextRequired => "MPR_RUNTIME_CONTEXT_REQUIRED",
            MprExpressionError.MissingVariable => "MPR_EXPRESSION_VARIABLE_MISSING",
            MprExpressionError.UnsupportedFunction => "MPR_EXPRESSION_FUNCTION_UNSUPPORTED",
            _ => "MPR_EXPRESSION_INVALID"
        };
        var severity = evaluation.Error == MprExpressionError.RuntimeContextRequired
            ? MprDiagnosticSeverity.Info : MprDiagnosticSeverity.Warning;
        return new(state, false, 0, evaluation.Expression,
            [Diagnostic(definition, sectionId, entry, code, severity, evaluation.ErrorMessage ?? "表达式无法求值。")]);
    }

    /// <summary>
    /// Prefixes the message with the field's display name and a full-width colon. It also records
    /// the entry's source and occurrence index so duplicate entries can be told apart.
    /// </summary>
    private static MprDiagnostic Diagnostic<T>(MprFieldParseContext<T> context, string code,
        MprDiagnosticSeverity severity, string message) => new MprDiagnostic(code, severity,
            MprDiagnosticStage.Binding, $"{context.Definition.DisplayName}：{message}", context.Entry.ValueSource,
            context.SectionId, context.Definition.Id, null, context.Entry.OccurrenceIndex);

    private static MprDiagnostic Diagnostic(MprFieldDefinition definition, MprSectionId sectionId,
        MprValueEntry entry, string code, MprDiagnosticSeverity severity, string message) =>
        new MprDiagnostic(code, severity, MprDiagnosticStage.Binding, $"{definition.DisplayName}：{message}",
            entry.ValueSource, sectionId, definition.Id, null, entry.OccurrenceIndex);

    /// <summary>
    /// Untyped carrier shared by Number and Integer, so Integer can inspect the double before
    /// narrowing it.
    /// </summary>
    private readonly record struct NumericParseResult(MprFieldState State, bool HasValue, double Value,
        MprExpression? Expression, IReadOnlyList<MprDiagnostic> Diagnostics);
}
