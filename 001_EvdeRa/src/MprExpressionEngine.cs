/*
 * Turns one formula string into an MprExpressionEvaluation that holds either a finite value or an
 * error code and message, plus sorted lists of the variables, functions and runtime variables it
 * refers to. Evaluate trims the text and strips a leading '@' as the relative marker. It answers
 * plain number literals, STANDARD and a single resolvable name without parsing. Other text passes
 * through Lexer and the recursive-descent Parser into an immutable node tree, whose Collect walk
 * gathers the names that are checked before any arithmetic runs. Names resolve in a fixed order:
 * built-in constants, then the runtime context, then resolved symbols.
 */
using System.Globalization;

namespace EvdeRa;

/// <summary>解析 MPR 表达式中的公式语法。</summary>
internal sealed class MprExpressionEngine(
    IReadOnlyDictionary<string, MprExpressionSymbol>? symbols = null,
    MprRuntimeContext? runtimeContext = null,
    CancellationToken cancellationToken = default) {
    /// <summary>
    /// Symbols defined earlier in the scope. Without a dictionary, an empty ordinal one is used, so
    /// every name that is not a constant or a runtime value is unresolved.
    /// </summary>
    private readonly IReadOnlyDictionary<string, MprExpressionSymbol> _symbols =
        symbols ?? new Dictionary<string, MprExpressionSymbol>(StringComparer.Ordinal);
    private readonly CancellationToken _token = cancellationToken;
    /// <summary>
    /// A missing runtime context becomes MprRuntimeContext.Empty, so lookups below need no null
    /// checks.
    /// </summary>
    private readonly MprRuntimeContext _runtimeContext = runtimeContext ?? MprRuntimeContext.Empty;

    /// <summary>
    /// Evaluate calls this once before any work, and parsing and evaluation do not check the token
    /// again, so cancellation is seen only at the start of a call.
    /// </summary>
    internal void CheckCancellation() => _token.ThrowIfCancellationRequested();

    /// <summary>求值表达式。</summary>
    public MprExpressionEvaluation Evaluate(string text) {
        CheckCancellation();
        // The '@' marker is stripped before every check, while `original` keeps it and is the text
        // reported in every result; for example "@ 5" gives source "5", value 5 and a relative
        // flag of true.
        string original = text.Trim();
        bool isRelative = original.StartsWith('@');
        string source = isRelative ? original[1..].TrimStart() : original;

        // The 4096-character limit applies to the text after the marker is removed.
        if (source.Length > 4096)
            return Failure(original, isRelative, [], [], [], MprExpressionError.InvalidArgument,
                "表达式超过 4096 个字符，未执行求值。");

        // The parse result is kept for two later uses; TryParse also accepts "NaN" and "Infinity"
        // and returns infinity for an overflowing literal such as "1e400", which the next check
        // rejects as InvalidArgument rather than a syntax error.
        bool numberLiteral = double.TryParse(
            source, NumberStyles.Float, CultureInfo.InvariantCulture, out double numericValue);
        if (numberLiteral && !double.IsFinite(numericValue))
            return Failure(original, isRelative, [], [], [], MprExpressionError.InvalidArgument,
                "数值必须有限，不能为 NaN、无穷或溢出值。");

        // Must come before the fast paths, because IsNumberLiteral and IsSingleIdentifier both
        // read index 0.
        if (source.Length == 0)
            return Failure(original, isRelative, [], [], [], MprExpressionError.Syntax, "表达式为空。");

        // Exact, case-sensitive match; the result has value 0, the third constructor flag set and
        // no referenced names.
        if (source.Equals("STANDARD", StringComparison.Ordinal))
            return new(true, 0, true, CreateExpression(original, isRelative, [], [], []), MprExpressionError.None, null);

        // Fast path only when the whole text is a plain literal, giving the same value the parser
        // would produce.
        if (numberLiteral && IsNumberLiteral(source))
            return new(true, numericValue, false,
                new(original, isRelative, [], [], []), MprExpressionError.None, null);

        // A name that resolves to a finite value is answered directly; an unresolved or non-finite
        // one falls through to the full path, so that, for example, an undefined "W" is reported
        // by ResolveDependencies as MissingVariable.
        if (IsSingleIdentifier(source) && TryResolveIdentifier(source, out double resolvedValue) &&
            double.IsFinite(resolvedValue)) {
            IReadOnlyList<string> identifierReference = MprSnapshotList.FromOwnedArray([source]);
            return new(true, resolvedValue, false,
                new(original, isRelative, identifierReference, [], []), MprExpressionError.None, null);
        }

        ExpressionNode parsed;
        try {
            // The Parser constructor already reads the first token, so lexer errors are caught
            // here as well.
            parsed = new Parser(source).Parse();
        } catch (ExpressionSyntaxException exception) {
            return Failure(original, isRelative, [], [], [], MprExpressionError.Syntax, exception.Message);
        }

        HashSet<string> referencedVariables = new(StringComparer.Ordinal);
        HashSet<string> referencedFunctions = new(StringComparer.Ordinal);
        // One walk fills both sets, and names repeated in the formula collapse to one entry.
        parsed.Collect(referencedVariables, referencedFunctions);

        // "IF" reaches this set from conditional nodes and is listed as supported, so conditionals
        // pass.
        string[] unsupportedFunctions = referencedFunctions.Where(name => !SupportedFunctions.Contains(name)).ToArray();
        if (unsupportedFunctions.Length > 0)
            return Failure(original, isRelative, referencedVariables, referencedFunctions, [],
                MprExpressionError.UnsupportedFunction, $"函数 '{string.Join("', '", unsupportedFunctions)}' 不受支持。");

        // Missing variables take precedence: if a formula has both a missing name and a
        // runtime-only name, only MissingVariable is reported.
        DependencyResolution dependencies = ResolveDependencies(referencedVariables);
        if (dependencies.MissingVariables.Count > 0)
            return Failure(original, isRelative, referencedVariables, referencedFunctions,
                dependencies.RequiredRuntimeVariables, MprExpressionError.MissingVariable,
                $"变量 '{string.Join("', '", dependencies.MissingVariables)}' 未在当前顺序作用域中定义。");

        // Returns before any arithmetic when a name can only be supplied by a runtime context that
        // does not hold it.
        if (dependencies.RequiredRuntimeVariables.Count > 0)
            return Failure(original, isRelative, referencedVariables, referencedFunctions,
                dependencies.RequiredRuntimeVariables, MprExpressionError.RuntimeContextRequired,
                "表达式需要 RuntimeContext 变量：" +
                string.Join(", ", dependencies.RequiredRuntimeVariables) + "。");

        try {
            // At this point only ExpressionEvaluationException (InvalidArgument or DivisionByZero)
            // is turned into a failure; an InvalidOperationException from an internal mismatch
            // propagates to the caller.
            double value = EvaluateNode(parsed);
            return new(true, value, false,
                CreateExpression(original, isRelative, referencedVariables, referencedFunctions, []),
                MprExpressionError.None, null);
        } catch (ExpressionEvaluationException exception) {
            return Failure(original, isRelative, referencedVariables, referencedFunctions, [],
                exception.Error, exception.Message);
        }
    }

    /// <summary>
    /// Accepts an optional sign, digits with an optional point and at least one digit on either
    /// side of it, then an optional exponent that must have digits: "1.", ".5" and "-2e3" pass,
    /// while ".", "1e" and "5x" fail. The caller guarantees non-empty text.
    /// </summary>
    private static bool IsNumberLiteral(ReadOnlySpan<char> text) {
        int index = 0;
        if (text[index] is '+' or '-')
            index++;

        int integerStart = index;
        while (index < text.Length && char.IsAsciiDigit(text[index]))
            index++;

        bool hasInteger = index != integerStart;
        if (index < text.Length && text[index] == '.') {
            index++;
            int fractionStart = index;
            while (index < text.Length && char.IsAsciiDigit(text[index]))
                index++;

            if (!hasInteger && index == fractionStart)
                return false;
        } else if (!hasInteger) {
            return false;
        }

        if (index < text.Length && text[index] is 'E' or 'e') {
            index++;
            if (index < text.Length && text[index] is '+' or '-')
                index++;

            int exponentStart = index;
            while (index < text.Length && char.IsAsciiDigit(text[index]))
                index++;
            if (index == exponentStart)
                return false;
        }

        // The whole span must be consumed, so any trailing character rejects the text.
        return index == text.Length;
    }

    /// <summary>
    /// Uses the same characters the lexer accepts for an identifier; the text must be non-empty.
    /// </summary>
    private static bool IsSingleIdentifier(string text) {
        if (text[0] != '_' && !char.IsLetter(text[0]))
            return false;

        foreach (char value in text.AsSpan(1)) {
            if (value != '_' && !char.IsLetterOrDigit(value))
                return false;
        }

        // The lexer turns these words into operators, so they must never be looked up as
        // variables.
        return text != "AND" && text != "OR" && text != "NOT";
    }

    /// <summary>
    /// Every node, including intermediate ones, is checked: "1e200*1e200" overflows to infinity and
    /// POW(-8, 0.5) gives NaN, and both become InvalidArgument.
    /// </summary>
    private double EvaluateNode(ExpressionNode node) {
        double value = EvaluateNodeCore(node);
        if (!double.IsFinite(value))
            throw InvalidArguments("运算产生了非有限数值。");

        return value;
    }

    /// <summary>
    /// Only the chosen branch of a conditional is evaluated, so IF(1) THEN(2) ELSE(1/0) gives 2
    /// without a division error.
    /// </summary>
    private double EvaluateNodeCore(ExpressionNode node) => node switch {
        NumberNode value => value.Value,
        IdentifierNode identifier => ResolveIdentifier(identifier.Name),
        UnaryNode unary => EvaluateUnary(unary),
        BinaryNode binary => EvaluateBinary(binary),
        FunctionNode function => EvaluateFunction(function),
        ConditionalNode conditional =>
            EvaluateNode(conditional.Condition) is not 0 ? EvaluateNode(conditional.WhenTrue) : EvaluateNode(conditional.WhenFalse),
        _ => throw new InvalidOperationException("未知表达式节点：" + node.GetType().Name)
    };

    /// <summary>
    /// Throws only if TryResolveIdentifier disagrees with ResolveDependencies, which has already
    /// accepted every name.
    /// </summary>
    private double ResolveIdentifier(string name) {
        if (!TryResolveIdentifier(name, out double value))
            throw new InvalidOperationException($"依赖检查后变量 '{name}' 仍不可用。");

        return value;
    }

    /// <summary>
    /// Because constants are checked first, runtime values and symbols cannot override them; a
    /// runtime value overrides a symbol with the same name.
    /// </summary>
    private bool TryResolveIdentifier(string name, out double value) {
        if (GetBuiltInConstant(name) is double constant) {
            value = constant;
            return true;
        }

        if (_runtimeContext.TryGetValue(name, out value))
            return true;

        // An unresolved symbol is skipped here; ResolveDependencies decides whether it counts as
        // missing or as runtime-required.
        if (_symbols.TryGetValue(name, out MprExpressionSymbol? symbol) && symbol.IsResolved) {
            value = symbol.Value!.Value;
            return true;
        }

        return false;
    }

    private double EvaluateUnary(UnaryNode unary) {
        double operand = EvaluateNode(unary.Operand);
        // NOT maps any nonzero value to 0 and zero to 1, so NOT(5) = 0 and NOT(0) = 1.
        return unary.Operator switch {
            TokenKind.Plus => operand,
            TokenKind.Minus => -operand,
            TokenKind.Not => IsTrue(operand) ? 0 : 1,
            _ => throw new InvalidOperationException($"未知一元运算：{unary.Operator}")
        };
    }

    /// <summary>
    /// Both operands are evaluated before the operator is chosen, so AND and OR do not
    /// short-circuit: "1 OR 1/0" reports DivisionByZero.
    /// </summary>
    private double EvaluateBinary(BinaryNode binary) {
        double left = EvaluateNode(binary.Left);
        double right = EvaluateNode(binary.Right);
        // Comparisons use exact double equality and return 1 or 0, so 0.1+0.2=0.3 gives 0. A zero
        // divisor is caught before division instead of producing infinity.
        return binary.Operator switch {
            TokenKind.Plus => left + right,
            TokenKind.Minus => left - right,
            TokenKind.Star => left * right,
            TokenKind.Slash when right is 0 => throw new ExpressionEvaluationException(MprExpressionError.DivisionByZero, "表达式发生除零。"),
            TokenKind.Slash => left / right,
            TokenKind.Caret => Math.Pow(left, right),
            TokenKind.Equal => Bool(left == right),
            TokenKind.NotEqual => Bool(left != right),
            TokenKind.Less => Bool(left < right),
            TokenKind.LessEqual => Bool(left <= right),
            TokenKind.Greater => Bool(left > right),
            TokenKind.GreaterEqual => Bool(left >= right),
            TokenKind.And => Bool(IsTrue(left) && IsTrue(right)),
            TokenKind.Or => Bool(IsTrue(left) || IsTrue(right)),
            _ => throw new InvalidOperationException($"未知二元运算：{binary.Operator}")
        };
    }

    /// <summary>
    /// Arguments are evaluated left to right and each is checked for finiteness before the function
    /// runs, so MAX(1, 1/0) fails with DivisionByZero.
    /// </summary>
    private double EvaluateFunction(FunctionNode function) => EvaluateFunctionValue(
        function.Name, [.. function.Arguments.Select(EvaluateNode)]);
    /// <summary>
    /// Trigonometric functions take degrees and inverse ones return degrees: SIN(30) is about 0.5
    /// and ARCTAN(1) = 45. MOD takes one argument and returns its integer part toward zero, and
    /// PREC returns the signed remainder: MOD(-2.75) = -2, PREC(-2.75) = -0.75. The default arm is
    /// reached only for a name in SupportedFunctions that has no arm here.
    /// </summary>
    private double EvaluateFunctionValue(string name, IReadOnlyList<double> values) => name switch {
        "SIN" => Require(name, values, 1, args => Math.Sin(ToRadians(args[0]))),
        "COS" => Require(name, values, 1, args => Math.Cos(ToRadians(args[0]))),
        "TAN" => Require(name, values, 1, args => Math.Tan(ToRadians(args[0]))),
        "ARCSIN" => ApplyDomain(name, values, Math.Asin),
        "ARCCOS" => ApplyDomain(name, values, Math.Acos),
        "ARCTAN" => Require(name, values, 1, args => ToDegrees(Math.Atan(args[0]))),
        "EXP" => Require(name, values, 1, args => Math.Exp(args[0])),
        "LN" => values is [double value] && value > 0 ? Math.Log(value) : throw InvalidArguments("LN 需要一个正数参数。"),
        "SQRT" => values is [double value] && value >= 0 ? Math.Sqrt(value) : throw InvalidArguments("SQRT 需要一个非负参数。"),
        "MOD" => Require(name, values, 1, args => Math.Truncate(args[0])),
        "PREC" => Require(name, values, 1, args => args[0] - Math.Truncate(args[0])),
        "ABS" => Require(name, values, 1, args => Math.Abs(args[0])),
        "MIN" => RequireAtLeast(name, values, args => args.Min()),
        "MAX" => RequireAtLeast(name, values, args => args.Max()),
        "ROUND" => ApplyRound(values),
        "FLOOR" => Require(name, values, 1, args => Math.Floor(args[0])),
        "CEIL" or "CEILING" => Require(name, values, 1, args => Math.Ceiling(args[0])),
        "POW" => Require(name, values, 2, args => Math.Pow(args[0], args[1])),
        _ => throw new InvalidOperationException($"依赖检查后函数 '{name}' 仍不受支持。")
    };

    /// <summary>
    /// Sorts each referenced name into missing, runtime-required or resolvable. The order of tests
    /// matches TryResolveIdentifier, so a name accepted here also resolves during evaluation.
    /// </summary>
    private DependencyResolution ResolveDependencies(IEnumerable<string> references) {
        HashSet<string> missing = new(StringComparer.Ordinal);
        HashSet<string> required = new(StringComparer.Ordinal);
        foreach (string reference in references) {
            if (GetBuiltInConstant(reference) is not null || _runtimeContext.Contains(reference))
                continue;

            if (_symbols.TryGetValue(reference, out MprExpressionSymbol? symbol)) {
                if (!symbol.IsResolved) {
                    // A symbol that itself waits on runtime values passes on its own required
                    // names rather than its name, so the expression reports the underlying runtime
                    // variables.
                    if (symbol.Error == MprExpressionError.RuntimeContextRequired)
                        required.UnionWith(symbol.RequiredRuntimeVariables);
                    else
                        missing.Add(reference);
                }
            } else if (MprRuntimeContext.IsKnownVariable(reference)) {
                required.Add(reference);
            } else {
                missing.Add(reference);
            }
        }

        // Both lists are sorted ordinally, so messages and results do not depend on set order.
        return new([.. missing.OrderBy(value => value, StringComparer.Ordinal)],
            [.. required.OrderBy(value => value, StringComparer.Ordinal)]);
    }

    /// <summary>
    /// Failures carry value 0 and keep whatever names were collected before the failing check.
    /// </summary>
    private static MprExpressionEvaluation Failure(
        string text, bool isRelative, IEnumerable<string> variables, IEnumerable<string> functions,
        IEnumerable<string> requiredRuntimeVariables, MprExpressionError error, string message) =>
        new(false, 0, false,
            CreateExpression(text, isRelative, variables, functions, requiredRuntimeVariables), error, message);

    private static MprExpression CreateExpression(
        string text, bool isRelative, IEnumerable<string> variables, IEnumerable<string> functions,
        IEnumerable<string> requiredRuntimeVariables) => new(
            text, isRelative, SortedNames(variables), SortedNames(functions), SortedNames(requiredRuntimeVariables));

    /// <summary>
    /// ToArray makes a new array, which is not used after being passed on; sorting is skipped for
    /// zero or one name.
    /// </summary>
    private static IReadOnlyList<string> SortedNames(IEnumerable<string> names) {
        string[] values = names.ToArray();
        if (values.Length > 1)
            Array.Sort(values, StringComparer.Ordinal);

        return MprSnapshotList.FromOwnedArray(values);
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "_cc" and "_CC" give different values.
    /// </summary>
    private static double? GetBuiltInConstant(string name) => name switch {
        "_cc" or "_no" => 0,
        "_cw" or "_ok" => 1,
        "_CC" => 2,
        "_CW" => 3,
        _ => null
    };

    /// <summary>
    /// Any nonzero value, including a negative one, counts as true.
    /// </summary>
    private static bool IsTrue(double value) => value is not 0.0;

    private static double Bool(bool value) => value ? 1 : 0;

    private static double ToRadians(double value) => value * Math.PI / 180.0;

    private static double ToDegrees(double value) => value * 180.0 / Math.PI;

    /// <summary>
    /// The argument count must match exactly: POW(2) and ABS(1, 2) fail with InvalidArgument.
    /// </summary>
    private static double Require(
        string name, IReadOnlyList<double> values, int count, Func<IReadOnlyList<double>, double> evaluate) {
        if (values.Count != count)
            throw InvalidArguments($"函数 '{name}' 需要 {count} 个参数，实际为 {values.Count} 个。");

        return evaluate(values);
    }

    private static double RequireAtLeast(
        string name, IReadOnlyList<double> values, Func<IReadOnlyList<double>, double> evaluate) {
        if (values.Count == 0)
            throw InvalidArguments($"函数 '{name}' 至少需要 1 个参数。");

        return evaluate(values);
    }

    /// <summary>
    /// The domain is checked before the call, so ARCSIN and ARCCOS never produce NaN; ARCSIN(1) =
    /// 90, and ARCCOS(2) fails.
    /// </summary>
    private static double ApplyDomain(string name, IReadOnlyList<double> values, Func<double, double> function) {
        if (values is not [double value] || value is not (>= -1 and <= 1))
            throw InvalidArguments($"函数 '{name}' 需要 -1 到 1 之间的参数。");

        return ToDegrees(function(values[0]));
    }

    private static double ApplyRound(IReadOnlyList<double> values) {
        // Accepts one argument, or two where the second is a whole number from 0 to 15. With zero
        // arguments the condition is true, so the method throws before reading values[0].
        if (values.Count !=1 &&
            (values.Count != 2 || values[1] is < 0 or > 15 || values[1] != Math.Truncate(values[1])))
            throw InvalidArguments("ROUND 需要 1 个参数，或第 2 个参数为 0 到 15 的整数。");

        double value = values[0];
        int precision = values.Count == 1 ? 0 : (int)values[1];
        // Whole-number rounding moves midpoints away from zero: ROUND(2.5) = 3 and ROUND(-2.5) =
        // -3.
        if (precision == 0)
            return Math.Round(value, MidpointRounding.AwayFromZero);
        // Magnitudes of at least 1e16 are above 2^53, where doubles hold no fractional digits, so
        // they are returned unchanged.
        if (Math.Abs(value) >= 1e16)
            return value;

        // The value at index n is 10^n, and its 16 entries cover every precision from 0 to 15
        // allowed above.
        ReadOnlySpan<double> rounders = [1, 10, 100, 1000, 10000, 100000, 1e6, 1e7, 1e8, 1e9, 1e10, 1e11, 1e12, 1e13, 1e14, 1e15];
        double rounder = rounders[precision];
        // Scales, rounds and scales back: ROUND(1.25, 1) gives 12.5, which rounds to 13 and is
        // returned as 1.3.
        return Math.Round(value * rounder, MidpointRounding.AwayFromZero) / rounder;
    }

    private static ExpressionEvaluationException InvalidArguments(string message) =>
        new(MprExpressionError.InvalidArgument, message);

    /// <summary>
    /// "IF" is listed only so that the name added by ConditionalNode passes the support check; IF
    /// never becomes a FunctionNode.
    /// </summary>
    private static readonly HashSet<string> SupportedFunctions = new(StringComparer.Ordinal) {
        "IF", "SIN", "COS", "TAN", "ARCSIN", "ARCCOS", "ARCTAN", "EXP", "LN", "SQRT",
        "MOD", "PREC", "ABS", "MIN", "MAX", "ROUND", "FLOOR", "CEIL", "CEILING", "POW"
    };

    private sealed record DependencyResolution(
        IReadOnlyList<string> MissingVariables, IReadOnlyList<string> RequiredRuntimeVariables);

    /// <summary>
    /// Immutable parse tree; Collect walks the whole subtree and adds variable names and function
    /// names to the caller's sets.
    /// </summary>
    private abstract record ExpressionNode {
        public abstract void Collect(HashSet<string> variables, HashSet<string> functions);
    }

    private sealed record NumberNode(double Value) : ExpressionNode {
        public override void Collect(HashSet<string> variables, HashSet<string> functions) { }
    }

    private sealed record IdentifierNode(string Name) : ExpressionNode {
        public override void Collect(HashSet<string> variables, HashSet<string> functions) => variables.Add(Name);
    }

    private sealed record UnaryNode(TokenKind Operator, ExpressionNode Operand) : ExpressionNode {
        public override void Collect(HashSet<string> variables, HashSet<string> functions) =>
            Operand.Collect(variables, functions);
    }

    private sealed record BinaryNode(ExpressionNode Left, TokenKind Operator, ExpressionNode Right)
        : ExpressionNode {
        public override void Collect(HashSet<string> variables, HashSet<string> functions) {
            Left.Collect(variables, functions);
            Right.Collect(variables, functions);
        }
    }

    private sealed record FunctionNode(string Name, IReadOnlyList<ExpressionNode> Arguments) : ExpressionNode {
        public override void Collect(HashSet<string> variables, HashSet<string> functions) {
            functions.Add(Name);
            foreach (ExpressionNode argument in Arguments)
                argument.Collect(variables, functions);
        }
    }

    private sealed record ConditionalNode(ExpressionNode Condition, ExpressionNode WhenTrue, ExpressionNode WhenFalse)
        : ExpressionNode {
        public override void Collect(HashSet<string> variables, HashSet<string> functions) {
            functions.Add("IF");
            Condition.Collect(variables, functions);
            WhenTrue.Collect(variables, functions);
            WhenFalse.Collect(variables, functions);
        }
    }

    /// <summary>
    /// Recursive descent with one token of lookahead, from lowest to highest precedence: OR, AND, a
    /// single comparison, + and -, * and /, unary signs and NOT, then ^. OR, AND, additive and
    /// multiplicative chains group to the left.
    /// </summary>
    private sealed class Parser {
        private readonly Lexer _lexer;
        private Token _current;
        /// <summary>
        /// _depth counts active ParseUnary frames, and _tokenCount counts every token consumed so
        /// far.
        /// </summary>
        private int _depth;
        private int _tokenCount;

        /// <summary>
        /// The first token is read at once, so lexer errors can already surface from the
        /// constructor.
        /// </summary>
        public Parser(string text) {
            _lexer = new(text);
            _current = _lexer.Next();
        }

        /// <summary>
        /// The End token must follow, so "1 2" or an extra ')' becomes a syntax error.
        /// </summary>
        public ExpressionNode Parse() {
            ExpressionNode result = ParseOr();
            Expect(TokenKind.End, "表达式末尾存在无法识别的内容。");
            return result;
        }

        private ExpressionNode ParseOr() {
            ExpressionNode left = ParseAnd();
            while (_current.Kind is TokenKind.Or) {
                TokenKind op = Take().Kind;
                left = new BinaryNode(left, op, ParseAnd());
            }

            return left;
        }

        private ExpressionNode ParseAnd() {
            ExpressionNode left = ParseComparison();
            while (_current.Kind is TokenKind.And) {
                TokenKind op = Take().Kind;
                left = new BinaryNode(left, op, ParseComparison());
            }

            return left;
        }

        /// <summary>
        /// Only one comparison is allowed: "1&lt;2&lt;3" parses 1&lt;2, then Expect(End) fails on
        /// the second '&lt;'.
        /// </summary>
        private ExpressionNode ParseComparison() {
            ExpressionNode left = ParseAdditive();
            if (_current.Kind is TokenKind.Equal or TokenKind.NotEqual or TokenKind.Less or
                TokenKind.LessEqual or TokenKind.Greater or TokenKind.GreaterEqual) {
                TokenKind op = Take().Kind;
                return new BinaryNode(left, op, ParseAdditive());
            }

            return left;
        }

        private ExpressionNode ParseAdditive() {
            ExpressionNode left = ParseTerm();
            while (_current.Kind is TokenKind.Plus or TokenKind.Minus) {
                TokenKind op = Take().Kind;
                left = new BinaryNode(left, op, ParseTerm());
            }

            return left;
        }

        private ExpressionNode ParseTerm() {
            ExpressionNode left = ParseUnary();
            while (_current.Kind is TokenKind.Star or TokenKind.Slash) {
                TokenKind op = Take().Kind;
                left = new BinaryNode(left, op, ParseUnary());
            }

            return left;
        }

        /// <summary>
        /// Every nested construct (parentheses, function arguments, branches, sign chains,
        /// exponents) passes through here, so this counter bounds recursion depth; finally restores
        /// it on both return and throw.
        /// </summary>
        private ExpressionNode ParseUnary() {
            if (++_depth > 64)
                throw Syntax("表达式嵌套超过 64 层。");

            try {
                if (_current.Kind is TokenKind.Plus or TokenKind.Minus or TokenKind.Not) {
                    Token op = Take();
                    return new UnaryNode(op.Kind, ParseUnary());
                }

                return ParsePower();
            } finally {
                _depth--;
            }
        }

        /// <summary>
        /// The right operand goes through ParseUnary, so ^ groups to the right and allows a signed
        /// exponent: 2^3^2 = 512 and 2^-1 = 0.5. Unary minus wraps ParsePower, so -2^2 = -4.
        /// </summary>
        private ExpressionNode ParsePower() {
            ExpressionNode value = ParsePrimary();
            if (_current.Kind is not TokenKind.Caret)
                return value;

            Token op = Take();
            return new BinaryNode(value, op.Kind, ParseUnary());
        }

        private ExpressionNode ParsePrimary() {
            if (_current.Kind is TokenKind.Number) {
                Token token = Take();
                // An overflowing token such as "1e400" parses to infinity here and is rejected
                // later by EvaluateNode.
                if (!double.TryParse(token.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    throw Syntax("无效数字。");

                return new NumberNode(value);
            }

            if (_current.Kind is TokenKind.LeftParenthesis) {
                Take();
                ExpressionNode value = ParseOr();
                Expect(TokenKind.RightParenthesis, "缺少 ')'。");
                return value;
            }

            if (_current.Kind is not TokenKind.Identifier)
                throw Syntax($"位置 {_current.Position} 的 token '{_current.Text}' 不能开始表达式。");

            string name = Take().Text;
            // A name followed by '(' is a call, and IF always becomes a conditional; a name
            // without '(' is a variable, even IF or THEN.
            if (_current.Kind is TokenKind.LeftParenthesis) {
                if (name == "IF")
                    return ParseConditional();

                return ParseFunction(name);
            }

            return new IdentifierNode(name);
        }

        private ExpressionNode ParseFunction(string name) {
            Expect(TokenKind.LeftParenthesis, "函数缺少 '('。");
            List<ExpressionNode> arguments = new();
            // An empty argument list is accepted here; the function evaluators then reject it
            // through their count checks.
            if (_current.Kind is TokenKind.RightParenthesis) {
                Take();
                return new FunctionNode(name, arguments);
            }

            while (true) {
                arguments.Add(ParseOr());
                if (_current.Kind is not TokenKind.Comma)
                    break;

                Take();
            }

            Expect(TokenKind.RightParenthesis, "函数参数后应为 ',' 或 ')'。");
            return new FunctionNode(name, arguments);
        }

        /// <summary>
        /// The accepted form is IF(cond) THEN(a) ELSE(b); THEN and ELSE are case-sensitive
        /// identifiers, and ELSE is required.
        /// </summary>
        private ExpressionNode ParseConditional() {
            Expect(TokenKind.LeftParenthesis, "IF 缺少 '('。");
            ExpressionNode condition = ParseOr();
            Expect(TokenKind.RightParenthesis, "IF 条件后缺少 ')'。");
            ExpectIdentifier("THEN", "IF 后缺少 THEN(...)。");
            ExpressionNode whenTrue = ParseOptionalParenthesized();
            ExpectIdentifier("ELSE", "THEN 后缺少 ELSE(...)。");
            ExpressionNode whenFalse = ParseOptionalParenthesized();
            return new ConditionalNode(condition, whenTrue, whenFalse);
        }

        private ExpressionNode ParseOptionalParenthesized() {
            Expect(TokenKind.LeftParenthesis, "条件分支缺少 '('。");
            // An empty branch such as THEN() evaluates to 0.
            if (_current.Kind is TokenKind.RightParenthesis) {
                Take();
                return new NumberNode(0);
            }

            ExpressionNode value = ParseOr();
            Expect(TokenKind.RightParenthesis, "条件分支缺少 ')'。");
            return value;
        }

        private void ExpectIdentifier(string value, string message) {
            if (_current.Kind is not TokenKind.Identifier || _current.Text != value)
                throw Syntax(message);

            Take();
        }

        private void Expect(TokenKind kind, string message) {
            if (_current.Kind != kind)
                throw Syntax(message);

            Take();
        }

        /// <summary>
        /// Every consumed token counts, including the End token taken by Parse, so taking a 513th
        /// token throws.
        /// </summary>
        private Token Take() {
            if (++_tokenCount > 512)
                throw Syntax("表达式超过 512 个词元。");

            Token result = _current;
            _current = _lexer.Next();
            return result;
        }

        /// <summary>
        /// The reported position is that of the lookahead token, not the one just consumed.
        /// </summary>
        private ExpressionSyntaxException Syntax(string message) =>
            new($"位置 {_current.Position}：{message}");
    }

    /// <summary>
    /// Each call to Next returns one token. After the text is consumed it keeps returning End at
    /// the text length.
    /// </summary>
    private sealed class Lexer(string text) {
        private int _position;

        public Token Next() {
            while (_position < text.Length && char.IsWhiteSpace(text[_position]))
                _position++;

            if (_position >= text.Length)
                return new(TokenKind.End, string.Empty, _position);

            int start = _position;
            char value = text[_position++];
            // A '.' starts a number only when a digit follows; a lone '.' falls to the operator
            // switch and is rejected.
            if (char.IsAsciiDigit(value) || value == '.' && _position < text.Length &&
                char.IsAsciiDigit(text[_position])) {
                while (_position < text.Length && char.IsAsciiDigit(text[_position]))
                    _position++;
                if (_position < text.Length && text[_position] == '.') {
                    _position++;
                    while (_position < text.Length && char.IsAsciiDigit(text[_position]))
                        _position++;
                }
                // An exponent marker must be followed by digits, so "2e" and "2E+" throw instead
                // of splitting into a number and a name.
                if (_position < text.Length && text[_position] is 'E' or 'e') {
                    _position++;
                    if (_position < text.Length && text[_position] is '+' or '-')
                        _position++;

                    int exponent = _position;
                    while (_position < text.Length && char.IsAsciiDigit(text[_position]))
                        _position++;
                    if (_position == exponent)
                        throw new ExpressionSyntaxException($"位置 {start}：指数缺少数字。");
                }

                return new(TokenKind.Number, text[start.._position], start);
            }

            if (value == '_' || char.IsLetter(value)) {
                while (_position < text.Length && (text[_position] == '_' || char.IsLetterOrDigit(text[_position])))
                    _position++;

                string identifier = text[start.._position];
                // Keywords are matched in upper case only; "and" or "Or" stays an ordinary
                // identifier.
                return identifier switch {
                    "AND" => new(TokenKind.And, identifier, start),
                    "OR" => new(TokenKind.Or, identifier, start),
                    "NOT" => new(TokenKind.Not, identifier, start),
                    _ => new(TokenKind.Identifier, identifier, start)
                };
            }

            // '=' and '==' both mean equality, '<>' is the same as '!=', and '!' alone is NOT; a
            // single '&' or '|' is rejected as unrecognized.
            return value switch {
                '+' => new(TokenKind.Plus, "+", start),
                '-' => new(TokenKind.Minus, "-", start),
                '*' => new(TokenKind.Star, "*", start),
                '/' => new(TokenKind.Slash, "/", start),
                '^' => new(TokenKind.Caret, "^", start),
                '(' => new(TokenKind.LeftParenthesis, "(", start),
                ')' => new(TokenKind.RightParenthesis, ")", start),
                ',' => new(TokenKind.Comma, ",", start),
                '=' => Match('=') ? new(TokenKind.Equal, "==", start) : new(TokenKind.Equal, "=", start),
                '!' => Match('=') ? new(TokenKind.NotEqual, "!=", start) : new(TokenKind.Not, "!", start),
                '<' => Match('=') ? new(TokenKind.LessEqual, "<=", start) : Match('>') ? new(TokenKind.NotEqual, "<>", start) : new(TokenKind.Less, "<", start),
                '>' => Match('=') ? new(TokenKind.GreaterEqual, ">=", start) : new(TokenKind.Greater, ">", start),
                '&' when Match('&') => new(TokenKind.And, "&&", start),
                '|' when Match('|') => new(TokenKind.Or, "||", start),
                _ => throw new ExpressionSyntaxException($"位置 {start}：无法识别字符 '{value}'。")
            };
        }

        /// <summary>
        /// Consumes the character only when it matches, so failed attempts can be chained.
        /// </summary>
        private bool Match(char expected) {
            if (_position >= text.Length || text[_position] != expected)
                return false;

            _position++;
            return true;
        }
    }

    private enum TokenKind {
        End, Number, Identifier, Plus, Minus, Star, Slash, Caret, LeftParenthesis,
        RightParenthesis, Comma, Equal, NotEqual, Less, LessEqual, Greater, GreaterEqual,
        And, Or, Not
    }

    /// <summary>
    /// Position is a character index into the text after the '@' marker has been removed.
    /// </summary>
    private readonly record struct Token(TokenKind Kind, string Text, int Position);

    private sealed class ExpressionSyntaxException(string message) : Exception(message);

    /// <summary>
    /// Carries the error code that Evaluate copies into the failure result.
    /// </summary>
    private sealed class ExpressionEvaluationException(MprExpressionError error, string message) : Exception(message) {
        public MprExpressionError Error { get; } = error;
    }
}
