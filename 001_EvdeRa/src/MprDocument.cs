/*
 * Builds an immutable snapshot of one parsed machining program. The constructor receives the
 * parsed sections, variable table, expression symbols and pipeline diagnostics. It then derives
 * the header and macro list, and asks the semantic mapper for the workpiece, operations, drilling,
 * coordinate systems and contours. Finally it merges every diagnostic and every required runtime
 * variable into single lists. Header values and variables each store their own evaluation state,
 * numeric value, optional expression and diagnostics. The variable table groups definitions by
 * exact name, so duplicates stay reachable. Expression evaluation builds a fresh engine from the
 * private symbol table and the runtime context on each call.
 */
namespace EvdeRa;

/// <summary>同一个 <see cref="MprSourceText"/> 与同一条词法-语法管线的不可变快照。</summary>
public sealed class MprDocument
{
    /// <summary>
    /// Backs FindOperation. It is filled with ToDictionary, so operation Ids must be unique within
    /// a snapshot, or the constructor throws on the duplicate key.
    /// </summary>
    private readonly IReadOnlyDictionary<MprOperationId, MprOperation> _operationsById;
    /// <summary>
    /// Symbol table that every expression engine from CreateExpressionEngine is built over; it is
    /// not exposed publicly.
    /// </summary>
    private readonly IReadOnlyDictionary<string, MprExpressionSymbol> _symbols;

    internal MprDocument(MprDocumentId id, MprSnapshotId snapshotId, MprSourceText source,
        EvdeRa.Syntax.MprLosslessSyntax syntax,
        MprSection[] sections, MprVariableTable variables,
        IReadOnlyDictionary<string, MprExpressionSymbol> symbols,
        IReadOnlyList<MprDiagnostic> diagnostics,
        MprRuntimeContext runtimeContext)
    {
        Id = id; SnapshotId = snapshotId; Source = source; Syntax = syntax;
        // FindSection indexes this list by a section Id's ordinal, so the order of the sections
        // array is the order those ordinals address.
        Sections = MprSnapshotList.FromOwnedArray(sections);
        Variables = variables;
        _symbols = symbols;
        RuntimeContext = runtimeContext;
        // Takes the first header section in section order, or null when there is none. Later
        // header sections are not used here, but their values still feed RequiredRuntimeVariables
        // below.
        Header = sections.OfType<MprHeaderSection>().FirstOrDefault();
        Macros = MprSnapshotList.ToSnapshotList(sections.OfType<MprMacroSection>());
        // The mapper receives this instance while it is still being constructed. Properties
        // assigned above are already set when it runs, while those assigned after it are still
        // null, so moving assignments across this line changes what the mapper can see.
        var semanticMapper = MprSemanticMapper.Map(this);
        Workpiece = semanticMapper.Workpiece;
        Operations = semanticMapper.Operations;
        _operationsById = Operations.ToDictionary(operation => operation.Id);
        DrillingOperations = semanticMapper.DrillingOperations;
        ClampingConsoles = MprSnapshotList.ToSnapshotList(Operations.OfType<MprClampingConsole>());
        CoordinateSystems = semanticMapper.CoordinateSystems;
        Contours = semanticMapper.Contours;

        // Source section Ids that produced at least one operation; a macro in this set counts as
        // interpreted.
        var mapped = Operations.Select(operation => operation.Source.Id).ToHashSet();
        // A macro is listed as uninterpreted when no operation came from it and its standard Id is
        // neither Workpiece (the stock dimensions) nor DocumentOrigin. A macro without a Definition yields a null
        // StandardId, which passes both "is not" tests, so it is listed unless it was mapped.
        UninterpretedMacros = MprSnapshotList.ToSnapshotList(
            Macros.Where(macro => macro.Definition?.StandardId is not MprStandardMacroId.Workpiece
                and not MprStandardMacroId.DocumentOrigin && !mapped.Contains(macro.Id)));
        // Order is the pipeline diagnostics first, then each coordinate system's diagnostics in
        // list order, then one warning per uninterpreted macro, tied to that macro's source and
        // section Id.
        Diagnostics = MprSnapshotList.ToSnapshotList(diagnostics
            .Concat(CoordinateSystems.SelectMany(coordinate => coordinate.Diagnostics))
            .Concat(UninterpretedMacros.Select(macro => new MprDiagnostic("MPR_MACRO_SEMANTICS_UNSUPPORTED",
                MprDiagnosticSeverity.Warning, MprDiagnosticStage.Semantic,
                $"宏 <{macro.Code}> 仅保留字段，尚未解释加工语义。", macro.Source, SectionId: macro.Id))));
        // Collects names from every section field, from every value of every header section, and
        // from every variable, then removes duplicates and sorts ordinally. For example, "b", "A"
        // and "A" become ["A", "b"], and "a" and "A" remain two separate entries.
        RequiredRuntimeVariables = MprSnapshotList.ToSnapshotList(sections
            .SelectMany(section => section.Fields).SelectMany(field => field.RequiredRuntimeVariables)
            .Concat(sections.OfType<MprHeaderSection>().SelectMany(section => section.Values)
                .SelectMany(value => value.RequiredRuntimeVariables))
            .Concat(variables.All.SelectMany(variable => variable.RequiredRuntimeVariables))
            .Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal));
    }

    /// <summary>稳定文档身份。当前由源身份决定，不包含修订计数。</summary>
    public MprDocumentId Id { get; }
    /// <summary>本次派生的不可变快照身份。</summary>
    public MprSnapshotId SnapshotId { get; }
    /// <summary>此快照完整拥有的源文本与编码状态。</summary>
    public MprSourceText Source { get; }
    /// <summary>文档头。</summary>
    public MprHeaderSection? Header { get; }
    /// <summary>原始变量表。</summary>
    public MprVariableTable Variables { get; }
    /// <summary>保留全部源条目、注释与未知条目的有序节。</summary>
    public IReadOnlyList<MprSection> Sections { get; }
    /// <summary>所有宏节。</summary>
    public IReadOnlyList<MprMacroSection> Macros { get; }
    /// <summary>格式可保存但尚未完成语义解释的宏。</summary>
    public IReadOnlyList<MprMacroSection> UninterpretedMacros { get; }
    /// <summary>当前可识别的工件语义。</summary>
    public MprWorkpiece? Workpiece { get; }
    /// <summary>MPR 意图层操作。</summary>
    public IReadOnlyList<MprOperation> Operations { get; }
    /// <summary>已识别钻孔操作。</summary>
    public IReadOnlyList<MprDrillingOperation> DrillingOperations { get; }
    /// <summary>操作中已识别的夹紧台。</summary>
    public IReadOnlyList<MprClampingConsole> ClampingConsoles { get; }
    /// <summary>已声明或隐式解析的工作平面。</summary>
    public IReadOnlyList<MprCoordinateSystem> CoordinateSystems { get; }
    /// <summary>按可见顺序排列的轮廓元素链。</summary>
    public IReadOnlyList<MprContour> Contours { get; }
    /// <summary>所有解析、验证和映射问题。</summary>
    public IReadOnlyList<MprDiagnostic> Diagnostics { get; }
    /// <summary>所有静态变量引用及表达式依赖需要的运行时变量，字典序排序。</summary>
    public IReadOnlyList<string> RequiredRuntimeVariables { get; }
    /// <summary>表达式求值所用运行时上下文。</summary>
    public MprRuntimeContext RuntimeContext { get; }

    /// <summary>根据稳定 ID 查找节；<c>null</c> 表示该 ID 不属于此快照。</summary>
    public MprSection? FindSection(MprSectionId id)
        => id.DocumentId == Id && id.Ordinal >= 0 && id.Ordinal < Sections.Count
            && Sections[id.Ordinal].Id == id ? Sections[id.Ordinal] : null;

    /// <summary>根据操作稳定 ID 查找操作；ID 属于其他快照时返回 null。</summary>
    public MprOperation? FindOperation(MprOperationId id) => _operationsById.GetValueOrDefault(id);

    internal EvdeRa.Syntax.MprLosslessSyntax Syntax { get; }
    /// <summary>
    /// Each call creates a new engine over the same symbols and runtime context, carrying the given
    /// cancellation token.
    /// </summary>
    internal MprExpressionEngine CreateExpressionEngine(CancellationToken token = default)
        => new(_symbols, RuntimeContext, token);
    /// <summary>
    /// One-off evaluation on a throwaway engine; no engine state survives between calls.
    /// </summary>
    internal MprExpressionEvaluation EvaluateExpression(string text, CancellationToken token)
        => CreateExpressionEngine(token).Evaluate(text);
}

/// <summary>[BASIC]/[HEADER] 中的一个逻辑值。</summary>
public sealed class MprHeaderValue
{
    /// <summary>
    /// The caller computes State, the numeric value and the expression. Name, RawText and Text are
    /// read through from the source entry and are not stored separately.
    /// </summary>
    internal MprHeaderValue(MprSectionId sectionId, MprValueEntry source, MprFieldState state,
        double? numericValue, MprExpression? expression, IReadOnlyList<MprDiagnostic> diagnostics)
    {
        SectionId = sectionId; Source = source; State = state; NumericValue = numericValue; Expression = expression;
        Diagnostics = MprSnapshotList.ToSnapshotList(diagnostics);
    }
    /// <summary>所属文档头节 ID。</summary>
    public MprSectionId SectionId { get; }
    /// <summary>原始键名（保留大小写、前导空白与重复索引）。</summary>
    public string Name => Source.Key;
    /// <summary>值区间内保真原文。</summary>
    public string RawText => Source.RawText;
    /// <summary>若原文是单引号包围，则剥离外围引号后的文本。</summary>
    public string Text => Source.Text;
    /// <summary>此项的求值状态。</summary>
    public MprFieldState State { get; }
    /// <summary>成功求值时的浮点值。</summary>
    public double? NumericValue { get; }
    /// <summary>若原值是算术表达式则返回可执行表达式。</summary>
    public MprExpression? Expression { get; }
    /// <summary>若有，则为表达式本身需要的变量。</summary>
    public IReadOnlyList<string> RequiredRuntimeVariables => Expression?.RequiredRuntimeVariables ?? [];
    /// <summary>源条目与文本段地址。</summary>
    public MprValueEntry Source { get; }
    /// <summary>绑定到此值的问题。</summary>
    public IReadOnlyList<MprDiagnostic> Diagnostics { get; }
}

/// <summary>[VARIABLES] 中的一条变量，含原始字母名和符号名。</summary>
public sealed class MprVariable
{
    /// <summary>
    /// Description is stored apart from the value entry, so the value text and spans come only from
    /// Source.
    /// </summary>
    internal MprVariable(MprSectionId sectionId, MprValueEntry source, string? description, MprFieldState state,
        double? numericValue, MprExpression? expression, IReadOnlyList<MprDiagnostic> diagnostics)
    {
        SectionId = sectionId; Source = source; Description = description; State = state;
        NumericValue = numericValue; Expression = expression;
        Diagnostics = MprSnapshotList.ToSnapshotList(diagnostics);
    }
    /// <summary>所属节 ID。</summary>
    public MprSectionId SectionId { get; }
    /// <summary>原词法名称，如 <c>X1</c> 或 <c>SAW_THICK</c>。</summary>
    public string Name => Source.Key;
    /// <summary>保真原始值文本。</summary>
    public string RawText => Source.RawText;
    /// <summary>去除单引号后的文本值（若带引号）。</summary>
    public string Text => Source.Text;
    /// <summary>变量表后续内容（通常是 <c>DESCR=…</c>）。</summary>
    public string? Description { get; }
    /// <summary>求值状态。</summary>
    public MprFieldState State { get; }
    /// <summary>成功求值时的浮点值。</summary>
    public double? NumericValue { get; }
    /// <summary>原值是公式时可执行的变量表达式。</summary>
    public MprExpression? Expression { get; }
    /// <summary>变量定义所依赖的运行时底层变量名。</summary>
    public IReadOnlyList<string> RequiredRuntimeVariables => Expression?.RequiredRuntimeVariables ?? [];
    /// <summary>源条目与文本段地址。</summary>
    public MprValueEntry Source { get; }
    /// <summary>变量级别的问题列表。</summary>
    public IReadOnlyList<MprDiagnostic> Diagnostics { get; }
}

/// <summary>[VARIABLES] 的查找表，支持精确变量定义（不含数值合并）。</summary>
public sealed class MprVariableTable
{
    /// <summary>
    /// Maps each exact variable name to all of its definitions in source order. Keys compare
    /// ordinally, so "x1" and "X1" are different names.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlyList<MprVariable>> _variablesByName;

    internal MprVariableTable(IReadOnlyList<MprVariable> variables)
    {
        All = MprSnapshotList.ToSnapshotList(variables);
        // GroupBy keeps first-appearance order inside each group, so element 0 of every list is
        // the earliest definition, which is what TryGet returns.
        _variablesByName = variables.GroupBy(variable => variable.Name, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => MprSnapshotList.ToSnapshotList(group), StringComparer.Ordinal);
    }

    /// <summary>包括重复名称在内的全部变量定义。</summary>
    public IReadOnlyList<MprVariable> All { get; }

    /// <summary>按字面量名称（含字母大小写与空白）返回第一个定义。</summary>
    public bool TryGet(string name, out MprVariable variable)
    {
        // Every group holds at least one definition, so index 0 is always present. On a miss the
        // out value is null, and the return value must be checked first.
        if (_variablesByName.TryGetValue(name, out var variables)) { variable = variables[0]; return true; }
        variable = null!;
        return false;
    }

    /// <summary>按完全相同的原始变量名称查找，不规范化大小写。</summary>
    public MprVariable GetRequired(string name)
        => TryGet(name, out var variable) ? variable : throw new KeyNotFoundException($"变量 '{name}' 不存在。");

    /// <summary>返回所有同名变量定义；未知名称返回空列表。</summary>
    public IReadOnlyList<MprVariable> GetAll(string name)
        => _variablesByName.GetValueOrDefault(name) ?? [];
}
