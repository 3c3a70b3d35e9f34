/*
 * Models source entries and the typed fields built from them. Every entry carries its key
 * spelling, its occurrence index among same-key entries and its line span. Value entries add raw
 * and trimmed text, text style and value spans; command entries bind a definition; unknown entries
 * keep the raw arguments. A field gathers all value entries of one semantic key and records which
 * occurrence is selected, the parse state, any expression and diagnostics. Typed fields hold a
 * parsed value, and unknown fields expose their text. EffectiveValue and ValueOrigin fall back to
 * a per-definition format default, which applies only when a field's state is Missing.
 */
namespace EvdeRa;

/// <summary>语义文檔中一个保真条目的通用源身份。</summary>
public abstract class MprEntry
{
    /// <summary>
    /// private protected limits construction to derived types in this assembly.
    /// </summary>
    private protected MprEntry(string key, int occurrenceIndex, MprSourceSpan source)
    {
        Key = key; OccurrenceIndex = occurrenceIndex; Source = source;
    }

    /// <summary>按原词法拼写的键名，不做大小写规范化或隐式 trim。</summary>
    public string Key { get; }
    /// <summary>相同键首次为 0，随后严格按节内可见顺序递增。</summary>
    public int OccurrenceIndex { get; }
    /// <summary>从行首到原始换行符、不含换行本身的源范围。</summary>
    public MprSourceSpan Source { get; }
}

/// <summary>K= 行，或单引号多行续行的一个文本值来源。</summary>
public sealed class MprValueEntry : MprEntry
{
    internal MprValueEntry(string key, int occurrenceIndex, string rawText, string text,
        MprValueTextStyle textStyle, MprSourceSpan source, MprSourceSpan rawValueSource,
        MprSourceSpan valueSource) : base(key, occurrenceIndex, source)
    {
        RawText = rawText; Text = text; TextStyle = textStyle;
        RawValueSource = rawValueSource; ValueSource = valueSource;
    }
    /// <summary>保留原样的值文本，不含键名和前置等号。</summary>
    public string RawText { get; }
    /// <summary>单引号无变量标量的内部文本；其余情况为去首尾空白的值。</summary>
    public string Text { get; }
    /// <summary>值的单行、双引号多行或单引号多行表示。</summary>
    public MprValueTextStyle TextStyle { get; }
    /// <summary>开始引号后、结束引号前；普通文本就是整体值范围。</summary>
    public MprSourceSpan RawValueSource { get; }
    /// <summary>内容范围；单引号多行时不跨越物理换行边界。</summary>
    public MprSourceSpan ValueSource { get; }
    /// <summary>值是否采用多行引号文本风格。</summary>
    public bool IsMultiline => TextStyle == MprValueTextStyle.MultilineQuoted;
}

/// <summary>已由上下文规则绑定的意图命令行。</summary>
public sealed class MprCommandEntry : MprEntry
{
    /// <summary>
    /// Key is taken from the definition's RawKey, not from the source line, while RawText keeps the
    /// line as written.
    /// </summary>
    internal MprCommandEntry(MprCommandDefinition definition, int occurrenceIndex, string arguments, string rawText,
        MprSourceSpan source) : base(definition.RawKey, occurrenceIndex, source)
    {
        Definition = definition; Arguments = arguments; RawText = rawText;
    }
    /// <summary>绑定的命令定义。</summary>
    public MprCommandDefinition Definition { get; }
    /// <summary>保真参数文本（可以为空或仅空白）。</summary>
    public string Arguments { get; }
    /// <summary>键与参数组成的原始行文本（不含换行）。</summary>
    public string RawText { get; }
}

/// <summary>已知 ASCII 键，但当前上下文没有匹配的命令定义的条目。</summary>
public sealed class MprUnknownEntry : MprEntry
{
    /// <summary>
    /// Unlike a command entry, the key here is the spelling passed in by the caller, because there
    /// is no definition to take it from.
    /// </summary>
    internal MprUnknownEntry(string key, int occurrenceIndex, string arguments, string rawText, MprSourceSpan source)
        : base(key, occurrenceIndex, source)
    {
        Arguments = arguments; RawText = rawText;
    }
    /// <summary>保持原状的参数文本。</summary>
    public string Arguments { get; }
    /// <summary>键和参数组成的原始行文本。</summary>
    public string RawText { get; }
}

/// <summary>按语义键聚合同名普通标量后得到的类型化字段。</summary>
public abstract class MprField
{
    private protected MprField(MprSectionId sectionId, MprFieldDefinition? definition, string key,
        MprFieldState state, IReadOnlyList<MprValueEntry> occurrences, MprValueEntry? selectedOccurrence,
        MprExpression? expression, IReadOnlyList<MprDiagnostic> diagnostics)
    {
        SectionId = sectionId; Definition = definition; Key = key; State = state;
        Occurrences = MprSnapshotList.ToSnapshotList(occurrences);
        // SelectedOccurrence drives IsPresent, RawText, Text, TextStyle and Source. When it is
        // null the field is missing, and those members report an empty string or null.
        SelectedOccurrence = selectedOccurrence;
        Expression = expression;
        // Occurrences and Diagnostics are held as snapshot lists, so later changes to the lists
        // passed in are not meant to be seen through the field.
        Diagnostics = MprSnapshotList.ToSnapshotList(diagnostics);
    }

    /// <summary>字段是否有可用值。</summary>
    public abstract bool HasValue { get; }
    /// <summary>字段值的运行时类型。</summary>
    public abstract Type ValueType { get; }
    /// <summary>未类型化的字段值；没有值时为 <c>null</c>。</summary>
    public abstract object? UntypedValue { get; }

    /// <summary>拥有此字段的节 ID。</summary>
    public MprSectionId SectionId { get; }
    /// <summary>已识别语义键的定义；未知键为 <c>null</c>。</summary>
    public MprFieldDefinition? Definition { get; }
    /// <summary>原词法键名，保留空格、选项和参数键拼写。</summary>
    public string Key { get; }
    /// <summary>所选出现项的保真原文；字段缺失时为空字符串。</summary>
    public string RawText => SelectedOccurrence?.RawText ?? string.Empty;
    /// <summary>所选出现项的值；单引号完整包围时为内部文本。</summary>
    public string Text => SelectedOccurrence?.Text ?? string.Empty;
    /// <summary>所选出现项的值表示方式；字段缺失时为 <c>null</c>。</summary>
    public MprValueTextStyle? TextStyle => SelectedOccurrence?.TextStyle;
    /// <summary>字段的解析和求值状态。</summary>
    public MprFieldState State { get; }
    /// <summary>表示键位置存在时为 <c>true</c>；缺失时为 <c>false</c>。</summary>
    public bool IsPresent => SelectedOccurrence is not null;
    /// <summary>若 <see cref="State"/> 为 <c>ResolvedExpression</c> 则返回可执行表达式。</summary>
    public MprExpression? Expression { get; }
    /// <summary>若字段是表达式，则返回公式本身需要的运行时变量。</summary>
    public IReadOnlyList<string> RequiredRuntimeVariables => Expression?.RequiredRuntimeVariables ?? [];
    /// <summary>同键全部源出现项，按节内有序顺序排列。</summary>
    public IReadOnlyList<MprValueEntry> Occurrences { get; }
    /// <summary>用于解释运行的所选出现项。单值字段等于首项；缺失时为 <c>null</c>。</summary>
    public MprValueEntry? SelectedOccurrence { get; }
    /// <summary>当前值范围；字段缺失时为 <c>null</c>。</summary>
    public MprSourceSpan? Source => SelectedOccurrence?.ValueSource;
    /// <summary>与值解析或公式求值相关的首选诊断列表。</summary>
    public IReadOnlyList<MprDiagnostic> Diagnostics { get; }
    /// <summary>仅在恰好存在一个源出现项时可编辑。</summary>
    public bool CanEdit => Occurrences.Count == 1;
    /// <summary>字段当前的显示/运行时值表示；HasValue 为 <c>false</c> 且无格式默认值时为 <c>null</c>。</summary>
    public object? EffectiveValue => HasValue ? UntypedValue : FormatDefault;
    /// <summary>当前字段值的来源对象；字段显式存在时优先为 <c>Literal</c> 或 <c>Expression</c>，仅在原文存在且无可解释语义类型转化时则为 <c>RawText</c>，回退到格式默认值时为 <c>FormatDefault</c>，都不存在时为 <c>Unavailable</c>。</summary>
    public MprValueOrigin ValueOrigin => FormatDefault is not null ? MprValueOrigin.FormatDefault
        : !HasValue ? MprValueOrigin.Unavailable
        : this is MprUnknownField || (Definition?.Category == MprFieldCategory.SourceOnly
            && ValueType == typeof(string)) ? MprValueOrigin.RawText
            : State == MprFieldState.ResolvedExpression ? MprValueOrigin.Expression
            : MprValueOrigin.Literal;
    /// <summary>当前字段省略时的格式默认值；仅用于解释和编辑初始值，不表示源文本被隐式改写。</summary>
    private object? FormatDefault => State != MprFieldState.Missing ? null
        : Definition?.Category == MprFieldCategory.Condition ? true
        : Definition?.Id == MprContourMillingDefinitions.MotionMode.Id ? MprTrimmingMotionMode.Manual
        : Definition?.Id == MprPocketDefinitions.Direction.Id ? MprPocketDefinitions.DefaultDirection
        : Definition?.Id == MprPocketDefinitions.Lateral.Id ? MprPocketDefinitions.DefaultLateral
        : Definition?.Id == MprContourMillingDefinitions.ToolAlignment.Id ? 1 : null;
}

/// <summary>字段完成值类型解析后所暴露的强类型访问器。</summary>
/// <typeparam name="T">解析后的强类型值。</typeparam>
public sealed class MprField<T> : MprField
{
    /// <summary>
    /// Backing value, read only through HasValue checks in Value and UntypedValue. TryGetValue
    /// hands it out regardless, so its content is meaningless when HasValue is false.
    /// </summary>
    private readonly T? _value;

    /// <summary>
    /// Dereferences selectedOccurrence for the key, so this path needs a selected entry; missing
    /// fields are created through Missing instead.
    /// </summary>
    internal MprField(MprSectionId sectionId, MprFieldDefinition<T> definition,
        IReadOnlyList<MprValueEntry> occurrences, MprValueEntry? selectedOccurrence, MprParsedFieldValue<T> parsed)
        : base(sectionId, definition, selectedOccurrence!.Key, parsed.State, occurrences, selectedOccurrence,
            parsed.Expression, parsed.Diagnostics)
    {
        // HasValue comes from the parse result, not from presence. A field whose text was found
        // but failed to parse has IsPresent true and HasValue false.
        HasValue = parsed.HasValue;
        _value = parsed.Value;
    }

    /// <summary>缺失字段的类型化视图；固定值不会伪装成源条目的出现位置。</summary>
    private MprField(MprFieldDefinition<T> definition, MprSectionId sectionId) : base(sectionId, definition,
        definition.RawKey, MprFieldState.Missing, [], null, null, [])
    { }

    /// <summary>强类型值是否可用。</summary>
    public override bool HasValue { get; }
    /// <summary>类型化字段的运行时值类型。</summary>
    public override Type ValueType => typeof(T);
    /// <summary>包装 <see cref="Value"/>；未解析时返回 <c>null</c>。</summary>
    public override object? UntypedValue => HasValue ? _value : null;
    /// <summary>强类型值；未解析时再读取将抛出 InvalidOperationException。</summary>
    public T Value => HasValue ? _value! : throw new InvalidOperationException($"字段 '{Definition!.Id}' 当前状态为 {State}，没有可用值。");
    /// <summary>安全尝试读取强类型值。</summary>
    /// <returns>值有效时为 <c>true</c>；错误或缺失时为 <c>false</c>。</returns>
    public bool TryGetValue(out T value)
    {
        // The out value is always assigned, even on failure, so only the return value says whether
        // it can be used.
        value = _value!;
        return HasValue;
    }

    /// <summary>
    /// Creates a field in the Missing state, with no occurrences, no selected entry and HasValue
    /// false. If the definition has a format default, EffectiveValue returns it and ValueOrigin
    /// reports FormatDefault. For example, a missing pocket Lateral field yields 80.0, a missing
    /// condition field yields true, and any other field yields null with origin Unavailable.
    /// </summary>
    internal static MprField<T> Missing(MprFieldDefinition<T> definition, MprSectionId sectionId)
        => new(definition, sectionId);
}

/// <summary>保留值但不将其可靠语义化为强类型的字段。</summary>
public sealed class MprUnknownField : MprField
{
    /// <summary>
    /// Needs at least one occurrence and selects the first one. Its state is Literal, so no format
    /// default applies and ValueOrigin reports RawText.
    /// </summary>
    internal MprUnknownField(MprSectionId sectionId, IReadOnlyList<MprValueEntry> occurrences)
        : base(sectionId, null, occurrences[0].Key, MprFieldState.Literal, occurrences, occurrences[0], null, [])
    { }
    /// <summary>保真文本已存在，即便键对应语义未知。</summary>
    public override bool HasValue => true;
    /// <summary>未知字段保留原文，因此类型为字符串。</summary>
    public override Type ValueType => typeof(string);
    /// <summary>等于保真文本。</summary>
    public override object UntypedValue => Value;
    /// <summary>未能识别语义时保留原始文本值。</summary>
    public string Value => Text;
}
