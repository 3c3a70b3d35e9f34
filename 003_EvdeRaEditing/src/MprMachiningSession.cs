/*
 * Wraps a text edit session so machining operations can be updated, copied, created and deleted as
 * candidates, each checked before it is applied or saved. Every Prepare method builds edit output
 * through the inner session without accepting it. Candidate then parses or rebinds that output,
 * projects geometry and validates the touched operation; for a save it validates every changed
 * operation. A list of per-operation revision records runs parallel to the operation order and is
 * stored per source snapshot, so the list follows whichever snapshot the inner session currently
 * holds. Candidates carry the context object that was current when they were made, and changing
 * geometry options or rebinding replaces it, which makes older candidates unusable.
 */
namespace EvdeRa.Editing;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvdeRa.Binding;
using EvdeRa.Syntax;

/// <summary>加工级编辑会话。写入和保存仍复用原有的安全字段范围、无损切片与原子保存。</summary>
public sealed class MprMachiningSession
{
    /// <summary>
    /// Inner session that owns the text, undo stack and saving; this class only decides what to
    /// write and whether it is valid.
    /// </summary>
    private readonly MprEditSession _edit;
    /// <summary>
    /// One revision list per source snapshot, in operation order; keying on the snapshot lets the
    /// list follow the inner session through accepted outputs and undo/redo, and weak keys let
    /// lists for dropped snapshots be collected.
    /// </summary>
    private readonly ConditionalWeakTable<MprSourceText, ImmutableList<MprMachiningRevision>> _history = new();
    /// <summary>
    /// Baseline lookup from a revision's Identity to the revision object and the operation at the
    /// last open or successful save; ValidateChanges skips records that still match it.
    /// </summary>
    private readonly Dictionary<object, (MprMachiningRevision Revision, MprOperation Operation)> _saved = [];
    private MprGeometryOptions _geometryOptions;
    /// <summary>
    /// Throws when the current snapshot has no recorded list, so a snapshot not registered by
    /// SetBaseline or Apply is refused rather than guessed.
    /// </summary>
    private ImmutableList<MprMachiningRevision> Revisions => _history.TryGetValue(_edit.Source, out var value) ? value : throw new InvalidOperationException("缺少当前源快照的加工历史。");
    /// <summary>
    /// Token compared by reference in CheckCandidate; replacing it invalidates every candidate
    /// prepared before.
    /// </summary>
    private object _context = new();

    /// <summary>创建加工会话，并约定当前加工顺序作为加工模型顺序。</summary>
    public MprMachiningSession(MprDocument document, MprGeometryOptions? geometryOptions = null)
    {
        _edit = MprEditSession.Start(document);
        _geometryOptions = geometryOptions ?? MprGeometryOptions.Default;
        // One revision per operation with no scoring conversion and no identity given; SetBaseline
        // records these as the saved state.
        SetBaseline(document, document.Operations.Select(_ => new MprMachiningRevision(null, null)).ToImmutableList());
    }

    /// <summary>当前视图；验证后才能应用内容候选。</summary>
    public MprDocument Document => _edit.Document;
    /// <summary>当前源套修订。</summary>
    public long Revision => _edit.Revision;
    /// <summary>相对打开时或最近一次成功保存的基线是否有改动。</summary>
    public bool HasChanges => _edit.HasChanges;
    /// <summary>是否存在撤销记录。</summary>
    public bool CanUndo => _edit.CanUndo;
    /// <summary>是否存在重做记录。</summary>
    public bool CanRedo => _edit.CanRedo;

    /// <summary>替换用于下一次候选的逻辑几何选项；已准备的候选随之失效。</summary>
    public void SetGeometryOptions(MprGeometryOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _geometryOptions = options;
        // Earlier candidates projected geometry with the old options, so they must no longer be
        // applied or saved.
        _context = new();
    }

    /// <summary>在基线处重新绑定目录、布局或项目变量；成功后只能从原始母线重作。</summary>
    public void Rebind(MprRuntimeContext context, CancellationToken cancellationToken = default)
    {
        _edit.Rebind(context, cancellationToken);
        // Bound values may change, so prepared candidates are invalidated the same way.
        _context = new();
    }

    /// <summary>为一个现有加工生成最小源值候选；此操作不需要边界确认，但仍只写安全层。</summary>
    public MprMachiningCandidate PrepareUpdate(MprOperation operation, IReadOnlyList<MprMachiningChange> changes, CancellationToken cancellationToken = default)
    {
        // Index into the current document; the draft keeps the same operation order, so the lambda
        // finds the operation by this index.
        var index = Check(operation);
        var revisions = Revisions;
        // Starts from the operation's last scoring conversion so a repeated sawing mode switch can
        // reuse its reverse text.
        var scoring = revisions[index].Scoring;
        var output = _edit.PrepareDocumentChanges(draft =>
        {
            // Runs inside the draft; the conversion Apply returns is captured for the new revision
            // record.
            scoring = Apply(draft, draft.Document.Operations[index], changes, scoring);
        }, cancellationToken);
        // A new revision object, keeping the old identity, is made only when the output content
        // differs from the baseline fingerprint; otherwise the old record stays.
        if (output.Source?.ContentFingerprint != output.BaselineFingerprint)
            revisions = revisions.SetItem(index, new(scoring, revisions[index].Identity));
        // Candidate validates only this operation.
        return Candidate(output, revisions, index, cancellationToken);
    }

    /// <summary>复制一个加工并独立应用参数；未改修订隐式保留预划线的当前逻辑模型。</summary>
    public MprMachiningCandidate PrepareCopy(MprOperation operation, IReadOnlyList<MprMachiningChange> changes, CancellationToken cancellationToken = default)
    {
        var index = Check(operation);
        var revisions = Revisions;
        var scoring = revisions[index].Scoring;
        // First pass applies the changes to the original only to obtain its modified text; this
        // output is never accepted.
        var updated = _edit.PrepareDocumentChanges(draft =>
        {
            scoring = Apply(draft, draft.Document.Operations[index], changes, scoring);
        }, cancellationToken);
        // If the changed text cannot be written, the unwritable output becomes the candidate so
        // its diagnostics reach the caller.
        if (!updated.CanWrite) return Candidate(updated, revisions, index, cancellationToken);
        var document = updated.Parse(cancellationToken);
        var source = document.Operations[index].Source;
        // Entire section text of the changed operation, taken from the parsed first-pass document.
        var text = MprEditingBridge.GetStructureText(document.Source, MprEditingBridge.EntireSection(document.Source, source));
        // The first output was not accepted, so this second pass edits the unchanged original and
        // only the inserted copy carries the new values.
        var output = _edit.PrepareDocumentChanges(draft =>
        {
            draft.InsertStructure(text, draft.Document.Operations[index].Source, true);
        }, cancellationToken);
        // The copy gets the computed scoring and a fresh record with no identity at index + 1, and
        // Candidate validates the operation found there.
        return Candidate(output, revisions.Insert(index + 1, new(scoring, null)), index + 1, cancellationToken);
    }

    /// <summary>新增加工；输入是源宏结构及必须显式给出的字段值，不用工艺示意值补全。</summary>
    public MprMachiningCandidate PrepareCreate(MprMachiningKind kind, IReadOnlyList<MprMachiningChange> changes, string? tool = null, CancellationToken cancellationToken = default)
    {
        if (!Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        // Contour milling and pocket need an explicit tool; drilling kinds may omit it.
        if ((kind is MprMachiningKind.ContourMilling or MprMachiningKind.Pocket) && string.IsNullOrWhiteSpace(tool))
            throw new ArgumentException("新增铣削加工需要明确刀具号，不使用示意刀具替代工艺刀具。", nameof(tool));
        // Minimal macro text: '<' plus the numeric kind, then the fixed fields each drilling kind
        // needs; all other values must come from changes. For example, vertical drilling gets
        // AN="1" and BM="LS" lines.
        var source = new StringBuilder("<").Append((int)kind).Append('\n');
        if (kind is MprMachiningKind.VerticalDrilling or MprMachiningKind.HorizontalDrilling or MprMachiningKind.AngledDrilling)
            source.Append("AN=\"1\"\n");
        if (kind == MprMachiningKind.VerticalDrilling) source.Append("BM=\"LS\"\n");
        if (kind == MprMachiningKind.AngledDrilling) source.Append("BM=\"STD\"\n");
        if (kind == MprMachiningKind.HorizontalDrilling) source.Append("BM2=\"STD\"\n");
        if (tool is not null)
        {
            CheckText(tool);
            // Vertical and angled drilling and contour milling take the tool as TNO, the other
            // kinds as T_; CheckText keeps the value from breaking the quoted KEY="value" line.
            source.Append(kind is MprMachiningKind.VerticalDrilling or MprMachiningKind.AngledDrilling or MprMachiningKind.ContourMilling ? "TNO" : "T_").Append("=\"").Append(tool).Append("\"\n");
        }
        MprScoringConversion? scoring = null;
        var output = _edit.PrepareDocumentChanges(draft =>
        {
            // Scratch session over the draft document: the new structure is inserted and accepted
            // here so Apply can address it as a parsed operation.
            var scratch = MprEditSession.Start(draft.Document);
            scratch.InsertStructure(source.ToString(), null, true);
            scratch.AcceptOutput(scratch.PrepareOutput(cancellationToken));
            // The inserted structure is expected to be last; a missing one or a kind mismatch
            // means the header text did not parse as the requested kind.
            var operation = scratch.Document.Operations.LastOrDefault() ?? throw new InvalidOperationException("新增加工没有形成有效源结构。");
            if (MprMachiningParameters.Kind(operation) != kind) throw new InvalidOperationException("新增加工没有形成有效源结构。");
            // Changes go to the scratch operation, and the returned conversion is captured for the
            // new revision.
            scoring = Apply(scratch, operation, changes);
            var appliedOutput = scratch.PrepareOutput(cancellationToken);
            if (!appliedOutput.CanWrite) throw new InvalidOperationException("新增加工文本无法按源编码表示。");
            var appliedDocument = appliedOutput.Parse(cancellationToken);
            var appliedSource = appliedDocument.Operations.Last().Source;
            // Only the final text of the scratch operation is carried into the real draft; the
            // scratch session itself is dropped.
            draft.InsertStructure(MprEditingBridge.GetStructureText(appliedDocument.Source, MprEditingBridge.EntireSection(appliedDocument.Source, appliedSource)), null, true);
        }, cancellationToken);
        // The operation count before the insert is the index of the appended one; for example, 3
        // existing operations give index 3 for the new fourth.
        return Candidate(output, Revisions.Add(new(scoring, null)), Document.Operations.Count, cancellationToken);
    }

    /// <summary>删除整个加工结构。</summary>
    public MprMachiningCandidate PrepareDelete(MprOperation operation, CancellationToken cancellationToken = default)
    {
        var index = Check(operation);
        var output = _edit.PrepareDocumentChanges(draft => draft.Remove(draft.Document.Operations[index].Source), cancellationToken);
        // No target index, so Candidate only checks that the shortened revision list matches the
        // remaining operations.
        return Candidate(output, Revisions.RemoveAt(index), null, cancellationToken);
    }
    /// <summary>应用已验证的候选内容；应用不代表已保存。</summary>
    public void Apply(MprMachiningCandidate candidate)
    {
        CheckCandidate(candidate);
        // Accepting first moves the inner session to the new snapshot, which then serves as the
        // key for the candidate's revision list.
        _edit.AcceptOutput(candidate.Output, candidate.Document?.Syntax);
        _history.AddOrUpdate(_edit.Source, candidate.Revisions);
    }
    /// <summary>撤销上一次成功应用的候选。</summary>
    public bool Undo() => _edit.Undo();
    /// <summary>重做上一次撤销的候选。</summary>
    public bool Redo() => _edit.Redo();
    /// <summary>显式放弃未保存的编辑历史并回到打开基线。</summary>
    public void Discard() => _edit.RevertAll();
    /// <summary>准备保存候选并验证所有改动记录。</summary>
    public MprMachiningCandidate PrepareSave(CancellationToken cancellationToken = default) => Candidate(_edit.PrepareOutput(cancellationToken), Revisions, null, cancellationToken, true);

    /// <summary>重新校验输出和所有改动记录后才保存；任何验证异常表示操作未开始。</summary>
    public async Task<MprSaveResult> SaveAsync(MprMachiningCandidate candidate, MprSaveOptions? options = null, CancellationToken cancellationToken = default)
    {
        CheckCandidate(candidate);
        var issues = new List<MprDiagnostic>();
        // Validation is repeated against the candidate's own document, and the first error aborts
        // before the inner session writes anything.
        ValidateChanges(candidate.Document!, candidate.Geometry!, candidate.Revisions, issues, cancellationToken);
        if (issues.FirstOrDefault(item => item.Severity == MprDiagnosticSeverity.Error) is { } error)
            throw new InvalidOperationException(error.Message);
        var result = await _edit.SavePreparedAsync(candidate.Output, options, cancellationToken).ConfigureAwait(false);
        // Only a committed or unchanged save resets the baseline; any other state keeps the old
        // baseline and revision list.
        if (result.State is MprSaveState.Unchanged or MprSaveState.Committed)
            SetBaseline(candidate.Document!, candidate.Revisions);
        return result;
    }

    private void SetBaseline(MprDocument document, ImmutableList<MprMachiningRevision> revisions)
    {
        // Rebuilds the saved-state map from the given document and revision list, which must be in
        // the same order and of equal length.
        _saved.Clear();
        var index = 0;
        foreach (var revision in revisions)
        {
            // Scoring conversions are dropped at the baseline so later sawing switches start from
            // the saved text; the identity carries over.
            var saved = revision.Scoring is null ? revision : new MprMachiningRevision(null, revision.Identity);
            if (!ReferenceEquals(revision, saved)) revisions = revisions.SetItem(index, saved);
            // Each identity maps to the saved record and the operation at the same index; a
            // shorter document throws here.
            _saved.Add(saved.Identity, (saved, document.Operations[index++]));
        }
        // The stripped list replaces the history for the current snapshot so the records match the
        // _saved entries by reference.
        _history.AddOrUpdate(_edit.Source, revisions);
    }

    private void CheckCandidate(MprMachiningCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Rejects candidates made under a replaced context or flagged as not applicable.
        if (!ReferenceEquals(candidate.Context, _context) || !candidate.CanApply) throw new InvalidOperationException("加工候选无效或计算上下文已改变。");
    }

    private int Check(MprOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // 使用当前逻辑模型而非 ?? 中未应用的负索引别名；带 ?? 但未应用的加工不应被当成当前对象。
        var operations = Document.Operations;
        // Lookup is by reference, so an equal-looking operation from another snapshot is rejected;
        // the result of Kind is discarded, and any exception it raises propagates before an index
        // is returned.
        for (var index = 0; index < operations.Count; index++) if (ReferenceEquals(operations[index], operation)) { _ = MprMachiningParameters.Kind(operation); return index; }
        throw new ArgumentException("加工不属于当前工作快照。", nameof(operation));
    }

    private MprMachiningCandidate Candidate(MprEditOutput output, ImmutableList<MprMachiningRevision> revisions, int? index, CancellationToken token, bool validateChanges = false)
    {
        // Unwritable output: no document, geometry or target, only the output's diagnostics.
        if (!output.CanWrite) return new(output, null, null, null, output.Diagnostics, _context, revisions);
        // When the output is still the current snapshot and the session holds syntax for it, that
        // syntax is rebound with the runtime context instead of being reparsed.
        var document = output.Source == _edit.Source && _edit.ExistingSyntax is { } syntax && ReferenceEquals(syntax.Source, output.Source)
            ? new MprDocumentBinder().Bind(syntax, _edit.RuntimeContext, token) : output.Parse(token);
        var geometry = MprGeometry.Project(document, _geometryOptions, token);
        var target = index is { } i ? document.Operations.ElementAtOrDefault(i) : null;
        var issues = output.Diagnostics.ToList();
        // The revision list and operations must have the same count, and a requested target must
        // exist; otherwise no further validation runs.
        if (revisions.Count != document.Operations.Count || index is not null && target is null) issues.Add(Error("候选加工与预期的源宏顺序不符。"));
        else if (target is not null && index is { } targetIndex) ValidateTarget(target, geometry, revisions[targetIndex], issues, token);
        else if (validateChanges) ValidateChanges(document, geometry, revisions, issues, token);
        // Duplicates are removed only when there are two or more issues.
        return new(output, document, geometry, target, issues.Count < 2 ? issues : [.. issues.Distinct()], _context, revisions);
    }

    private void ValidateChanges(
        MprDocument document, MprGeometryDocument geometry, ImmutableList<MprMachiningRevision> revisions,
        List<MprDiagnostic> issues, CancellationToken token)
    {
        // Text used to compare an operation against its saved form.
        static string Body(MprOperation operation)
        {
            var source = operation.Document.Source;
            var span = operation.Source.Source;
            var clean = !source.HasSubLineEncodingSplits;
            for (var line = span.StartLine - 1; clean && line < span.EndLine; line++) clean = source.Lines[line].IsStatelessAsciiCompatible;
            // Trailing CR/LF is trimmed, so a line ending at the very end does not count as a
            // change.
            return (clean ? source.GetText(span) : MprEditingBridge.GetStructureText(source, span)).TrimEnd('\r', '\n');
        }

        token.ThrowIfCancellationRequested();
        var index = 0;
        // 身份是对象引用；不要依赖 ==/immutable 相等的集合，否则改回相同值会绕过保存前验证。
        foreach (var revision in revisions)
        {
            token.ThrowIfCancellationRequested();
            var target = document.Operations[index++];
            // Validated when the identity has no baseline entry, as for a copy or new operation,
            // or when the record was replaced and its text differs from the saved text; a replaced
            // record whose text is back to the saved text is skipped.
            if (!_saved.TryGetValue(revision.Identity, out var saved) ||
                !ReferenceEquals(revision, saved.Revision) &&
                Body(target) != Body(saved.Operation)) ValidateTarget(target, geometry, revision, issues, token);
        }
    }

    private static void ValidateTarget(MprOperation target, MprGeometryDocument geometry, MprMachiningRevision revision, List<MprDiagnostic> issues, CancellationToken token)
    {
        // Source diagnostics are kept when they have no field definition or belong to a field that
        // matters for this operation.
        issues.AddRange(target.Source.Diagnostics.Where(item => item.FieldDefinitionId is not { } id || IsEffective(target, id.RawKey)));
        var projection = geometry.FindOperation(target.Id);
        // 可执行加工必须能投影成逻辑对象；禁用的铣削没有几何对象，但仍需要验证已确定的源字段。
        if (projection is not null) issues.AddRange(projection.Diagnostics);
        // 禁用的单孔仍可能绕过投影器中更早的 TI 语义诊断，因此此处也必须发布。
        if (target.Activation == MprActivationState.Active)
        {
            // For an enabled operation, a missing or uncertain projection, or an
            // incomplete drilling projection, leaves its geometry unchecked, so that becomes an
            // error.
            if (projection is null || projection.State == MprProjectionState.Unavailable ||
                (target is MprDrillingOperation && projection.State == MprProjectionState.Partial))
                issues.Add(Error("本次加工缺少可验证的编程几何，请先修正参数或补齐所需格式依据。"));
            else if (target is MprPocketOperation pocket &&
                projection.Diagnostics.Any(item => item.Code == "MPR_GEOMETRY_POCKET_TOOL_TOO_LARGE"))
                issues.Add(Error("指定刀具半径超过袋铣尺寸或角半径。", pocket.Tool));
        }
        // 每个字段都可能引用所有权不明或不适用的引用；它们必须进入此目标自身的判定，
        // 并阻止只改无关 TNO 的候选应用或保存。
        foreach (var field in target.Source.Fields)
            if (field.State is (MprFieldState.MissingOptional or MprFieldState.Unresolved or MprFieldState.Ignored) &&
                field.Definition?.Category is not (MprFieldCategory.DifferInline or MprFieldCategory.BoolText)
                // 与源值无法真正确定的标签必须独立于生成目标处理，不能再被笼统的“缺少几何”掩盖。
                && IsEffective(target, field.Definition?.RawKey ?? field.Key))
                issues.Add(Error($"字段 {field.Key} 无法在当前上下文中确定有效值。", field));
        // Workpiece thickness serves as the default start Z for pockets and saws.
        ValidateOperation(target, geometry.Workpiece?.Size?.Thickness, issues);
        // A recorded scoring conversion must still agree: its disabled-when expression, evaluated
        // on this document, must match whether the current scoring field holds its disabled value;
        // a failed evaluation or one flagged IsStandard also counts as a mismatch.
        if (revision.Scoring is { } scoring && target is MprVerticalSawingOperation saw)
        {
            var scoringField = MprMachiningParameters.Field(saw, saw.AlternativeZ.IsPresent ? "VZ" : "TV")!;
            var value = target.Document.EvaluateExpression(scoring.DisabledWhen, token);
            if (!value.Succeeded || value.IsStandard || (value.Value != 0) != IsScoringDisabled(saw, scoringField))
                issues.Add(Error("自动转换无法保持预划线的启用状态，请明确指定目标预划线值。", scoringField));
        }
    }

    /// <summary>
    /// Turns parameter changes into key/text patches, resolves mode switches per kind and writes
    /// each patch through edit; returns the scoring conversion, which is unchanged unless a sawing
    /// switch replaces or drops it.
    /// </summary>
    private static MprScoringConversion? Apply(MprEditSession edit, MprOperation operation, IReadOnlyList<MprMachiningChange> changes, MprScoringConversion? scoring = null)
    {
        ArgumentNullException.ThrowIfNull(changes);
        var definitions = MprMachiningParameters.Definitions(MprMachiningParameters.Kind(operation));
        var choices = new Dictionary<MprMachiningParameter, string?>();
        // Ordinal sorting writes the patches in the same order for the same changes.
        var patches = new SortedDictionary<string, string?>(StringComparer.Ordinal);
        foreach (var change in changes)
        {
            // Each parameter may appear once; a repeat throws before anything is written.
            if (!choices.TryAdd(change.Parameter, change.Text)) throw new ArgumentException("同一加工参数不能重复提交。", nameof(changes));
            var definition = definitions.SingleOrDefault(item => item.Parameter == change.Parameter) ?? throw new ArgumentException("参数不适用于当前加工。", nameof(changes));
            if (change.Text is null && !definition.Removable) throw new ArgumentException(definition.Label + " 不能移除。");
            if (change.Text is { } text) { CheckText(text); if (definition.Choices is { Count: > 0 } values && !values.Contains(text, StringComparer.Ordinal)) throw new ArgumentException(definition.Label + " 不是受支持的选项。"); }
            // Parameters with an empty Key only select a mode for the resolvers below and write
            // nothing themselves.
            if (definition.Key.Length > 0) patches.Add(definition.Key, change.Text);
        }
        if (operation is MprDrillingOperation)
        {
            if (patches.ContainsKey("AN") && patches.ContainsKey("LA")) throw new ArgumentException("数量和长度是互斥排列方式，一次修改只能明确其中一种。", nameof(changes));
            // AN 为权威数量；清除旧 LA，源值会随 AN 重绑，符号和内部单位因此也能自动继承。
            if (patches.ContainsKey("AN")) patches["LA"] = null;
            else if (patches.ContainsKey("LA")) patches["AN"] = null;
        }
        if (operation is MprAngledDrillingOperation angled)
            ResolveAngled(angled, choices.GetValueOrDefault(MprMachiningParameter.PositionMode), choices.GetValueOrDefault(MprMachiningParameter.ToolAxis), patches);
        if (operation is MprVerticalSawingOperation saw)
            scoring = ResolveSawing(saw, choices.GetValueOrDefault(MprMachiningParameter.SawDepthMode), patches, scoring);
        if (operation is MprPocketOperation pocket && choices.GetValueOrDefault(MprMachiningParameter.PocketDiameter) is { } pocketDiameter)
        {
            // Diameter rewrites LA, BR and RD together, so any of them patched directly would
            // conflict.
            if (patches.ContainsKey("LA") || patches.ContainsKey("BR") || patches.ContainsKey("RD")) throw new ArgumentException("圆形直径不能与长宽圆角同时修改。", nameof(changes));
            if (!MprMachiningParameters.IsCircular(pocket)) throw new ArgumentException("当前袋铣不是已确定的圆形，不能按直径改写。", nameof(changes));
            // Example: diameter 40 writes RD=(40)/2; if the pocket is not 0×0, LA and BR are both
            // set to 40, otherwise they stay 0 and keep the 0×0-with-radius circle form.
            patches["RD"] = "(" + pocketDiameter + ")/2";
            if (pocket.Length.Value != 0 || pocket.Width.Value != 0) patches["LA"] = patches["BR"] = pocketDiameter;
        }
        // Null text removes a field, other text sets or inserts it.
        foreach (var (key, text) in patches) Put(edit, operation, key, text);
        return scoring;
    }

    /// <summary>按模式重写几何位置/平面法向槽；切换后另一组新源位置必须显式存在。</summary>
    private static void ResolveAngled(MprAngledDrillingOperation angled, string? positionMode, string? toolAxis, SortedDictionary<string, string?> patches)
    {
        // Perpendicular removes WI and CA, so patching either at the same time is contradictory.
        if (toolAxis == "perpendicular")
        {
            if (patches.ContainsKey("WI") || patches.ContainsKey("CA")) throw new ArgumentException("平面法向方式不能同时设置自由角。");
            // MohDrill 的 LW=1 为平面法向，源文本中不存在 WI/CA。
            patches["WI"] = patches["CA"] = null;
        }
        // Free needs both angles, each either patched now or already holding a value.
        if (toolAxis == "free" && ((!patches.ContainsKey("WI") && !angled.AAngle.HasValue) || (!patches.ContainsKey("CA") && !angled.CAngle.HasValue)))
            throw new ArgumentException("切换自由刀轴需要明确提供 A 和 C。");
        // Without a mode the current form is kept (centered when either center field is present);
        // mode "1" selects the center slots, any other mode the plain X/Y slots.
        var centered = positionMode is null ? angled.CenterX.IsPresent || angled.CenterY.IsPresent : positionMode == "1";
        void ResolvePosition(MprField<double> first, MprField<double> center)
        {
            // Nothing to do when this axis has no X/Y patch and no mode switch; for example, mode
            // "1" with X=100 takes the X patch, marks X for removal and writes 100 to the center
            // slot.
            if (!patches.Remove(first.Key, out var value) && positionMode is null) return;
            var source = centered ? center : first;
            var other = centered ? first : center;
            if (positionMode is not null) patches[other.Key] = null;
            // 新槽可以显式提供目标位置，或使用源中现有的另一槽已确定的位置值。
            if (value is not null) patches[source.Key] = value;
            else if (!source.IsPresent && other.IsPresent) patches[source.Key] = other.Text;
        }
        ResolvePosition(angled.X, angled.CenterX);
        ResolvePosition(angled.Y, angled.CenterY);
    }

    private static MprScoringConversion? ResolveSawing(MprVerticalSawingOperation saw, string? mode, SortedDictionary<string, string?> patches, MprScoringConversion? conversion)
    {
        // A depth exchange is needed when a mode is given or the main depth or Z is patched.
        var exchangeDepth = mode is not null || patches.ContainsKey("TI") || patches.ContainsKey("Z_");
        // Without a mode, patching Z_ selects Z style, patching TI selects depth style, and
        // otherwise the current style is kept.
        var byZ = mode is null ? patches.ContainsKey("Z_") || (!patches.ContainsKey("TI") && saw.AlternativeZ.IsPresent) : mode == "z";
        if (patches.ContainsKey(byZ ? "TI" : "Z_") || patches.ContainsKey(byZ ? "TV" : "VZ"))
            throw new ArgumentException("锯切和预划线必须使用同一种终点方式，深度与加工 Z 不能同时提交。");
        var thickness = saw.Document.Workpiece?.Thickness;
        // Start Z: patched ZA, else present ZA text, else workpiece thickness text; it stays null
        // when none exists.
        var startZ = patches.TryGetValue("ZA", out var patchedStart) ? patchedStart : saw.StartZ.IsPresent ? saw.StartZ.Text : null;
        startZ ??= thickness?.Text;
        var scoringKey = byZ ? "VZ" : "TV";
        var scoringPatch = patches.TryGetValue(scoringKey, out var requestedScoring);
        // A previous conversion is dropped when scoring is patched under a style change or to new
        // text, since its reverse text no longer matches the field.
        if (scoringPatch && (byZ != saw.AlternativeZ.IsPresent || requestedScoring != MprMachiningParameters.Field(saw, scoringKey)?.Text))
            conversion = null;

        // TV also counts as absent when the workpiece thickness itself is absent.
        bool Absent(MprField field) =>
            field.State == MprFieldState.Missing || field.Key == "TV" && thickness?.State == MprFieldState.Missing;
        bool IsDisabled(MprField field) =>
            Absent(field) && IsScoringDisabled(saw, field);
        // Moves one value from the style being left (source key) to the style being entered
        // (target key).
        void Exchange(string depthKey, string zKey, bool scoring)
        {
            var sourceKey = byZ ? depthKey : zKey;
            var targetKey = byZ ? zKey : depthKey;
            if (MprMachiningParameters.Field(saw, sourceKey) is not { IsPresent: true } source) return;
            // The old key is always removed; an explicit patch for the target key wins over
            // conversion.
            patches[sourceKey] = null;
            if (patches.ContainsKey(targetKey)) return;
            // For the main cut any present target value is ambiguous; for scoring it is ambiguous
            // only when neither side holds a disabled value.
            if (MprMachiningParameters.Field(saw, targetKey) is { IsPresent: true } target && (!scoring || !IsDisabled(source)) &&
                (!scoring || !IsDisabled(target))) throw new ArgumentException($"源文件同时指定了 {sourceKey} 与 {targetKey}，请明确提供目标值。");
            // 有模型表达式时其文本只是源记录，不能在另一组新语义中继续使用。
            if (!source.HasValue || source.Expression?.IsRelative == true || string.IsNullOrWhiteSpace(startZ)) throw new ArgumentException($"起点或 {sourceKey} 无法确定绝对值，切换方式需要明确提供 {targetKey}。");
            // 主锯切 TI 与预划线 Z_ 分别相对起点和板厚；不得用同一个绝对 Z 代入两边。
            var absolute = $"({startZ})-({source.Text})";
            // 预划线没有单独起点字段，与主锯切共用 ZA/默认加工 Z。止动 Z 在重做时依赖板厚，
            // 因此两者都必须是确定值；停用 VZ 使用板厚，TV 使用 0。
            if (!scoring) { patches[targetKey] = absolute; return; }
            // Both directions use start minus value: start 19 with TI=5 gives Z_=(19)-(5), and
            // Z_=14 gives TI=(19)-(14). Scoring also needs a positive thickness that is not
            // relative, to write the disabled value.
            if (thickness is not { HasValue: true }
                || thickness.Value <= 0
                || thickness.Expression?.IsRelative == true) throw new ArgumentException("无法确定预划线停用高度，切换方式需要明确提供 " + targetKey + "。");
            // 两种模式都只是同一物理状态的两种写法：VZ=板厚 和 TV=0。切换时保留这一含义
            // 必须同时考虑 ZA/默认 Z 两种加工 Z 来源；两端的解释可能不同。
            var thicknessOff = byZ ? thickness.Text : "0";
            // A disabled source maps straight to the target's disabled form: VZ equal to the
            // thickness text, or TV=0.
            if (IsDisabled(source)) { patches[targetKey] = thicknessOff; return; }
            // Disabled-when condition over the source text: (TV)=0 when moving to Z,
            // (VZ)=(thickness) when moving to depth; a prior conversion's condition is reused.
            var disabledWhen = conversion?.DisabledWhen ?? (byZ ? "(" + source.Text + ")=0" : $"({source.Text})=({thickness.Text})");
            // 最近一次逻辑转换的 Start Z 在两种写法之间保持标量恒等；只复用它的反变换，不改变基础 MPR 格式。
            if (conversion?.StartZ == startZ) patches[targetKey] = conversion!.ReverseText;
            else patches[targetKey] = Absent(source) || startZ == thickness.Text ? absolute : $"IF({disabledWhen})THEN({thicknessOff})ELSE({absolute})";
            // With start equal to thickness, the plain difference already maps TV=0 to
            // VZ=thickness and back, so no IF is needed; otherwise, e.g. TV=2, start 19, thickness
            // 18 gives VZ=IF((2)=0)THEN(18)ELSE((19)-(2)). A start matching the last conversion
            // restores its reverse text instead.
            conversion = new(disabledWhen, startZ, source.Text);
        }
        if (exchangeDepth) Exchange("TI", "Z_", false);
        // The main depth is exchanged first; scoring follows when the style changes or scoring is
        // patched.
        if (byZ != saw.AlternativeZ.IsPresent || scoringPatch) Exchange("TV", "VZ", true);
        return conversion;
    }

    private static void Put(MprEditSession edit, MprOperation operation, string key, string? text)
    {
        if (MprMachiningParameters.Field(operation, key) is { IsPresent: true } field)
        {
            // `SetText(text,...,0)` 与此处的 `text == null` 有相反语义；避免误删重复字段的另一份源值。
            if (field.Occurrences.Count != 1) throw new ArgumentException(key + " 存在重复源值，不能隐式选择。");
            // Null removes the single occurrence and text replaces it; an absent field with null
            // text needs no write.
            if (text is null) edit.Remove(field, false); else edit.SetText(field, text);
        }
        else if (text is not null) edit.InsertText(operation.Source, key, text);
    }

    private static void CheckText(string value)
    {
        // 源字段本身不允许跨行或嵌入分隔符；此处只接受一行简单数值、表达式或枚举代码。
        if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(['\r', '\n', '"', '\0']) >= 0) throw new ArgumentException("加工参数必须为非空单行数值、表达式或已知代码。");
    }

    /// <summary>
    /// Per-field range checks that hold regardless of geometry, then kind-specific checks.
    /// </summary>
    private static void ValidateOperation(MprOperation operation, double? defaultZ, List<MprDiagnostic> issues)
    {
        // 单字段越界必须独立于生成几何，否则可以继续保存任意源记录。
        foreach (var definition in MprMachiningParameters.Definitions(MprMachiningParameters.Kind(operation)))
        {
            // Keyless, non-effective and absent fields are skipped.
            if (definition.Key.Length == 0 || !IsEffective(operation, definition.Key)) continue;
            if (MprMachiningParameters.Field(operation, definition.Key) is not { IsPresent: true } field) continue;
            if (definition.Choices is { Count: > 0 } choices && !choices.Contains(field.Text, StringComparer.Ordinal)) issues.Add(Error(definition.Label + " 的源值没有对应加工语义。", field));
            if (field.EffectiveValue is double value)
            {
                // StepDepth and Dwell may not be negative for any kind, LateralStep only for
                // vertical sawing.
                if (value < 0 && (definition.Parameter is MprMachiningParameter.StepDepth or MprMachiningParameter.Dwell ||
                    definition.Parameter == MprMachiningParameter.LateralStep && operation is MprVerticalSawingOperation)) issues.Add(Error(definition.Label + " 不能为负数。", field));
                if (definition.Parameter is MprMachiningParameter.Feed or MprMachiningParameter.ZFeed && value < 0) issues.Add(Error(definition.Label + " 不能为负速度。", field));
            }
        }
        if (operation is MprDrillingOperation drilling)
        {
            // 这些是加工操作的必需几何量；仅标记 Z 后若字段被隐藏，几何强制仍会看到默认几何。
            if (!(drilling.Diameter.TryGetValue(out var diameter) && diameter > 0)) issues.Add(Error("孔径必须为有效正数。", drilling.Diameter));
            // Depth is checked only where IsEffective says TI applies.
            if (IsEffective(drilling, "TI") && !(drilling.Depth.TryGetValue(out var depth) && depth > 0)) issues.Add(Error("非通孔必须指定有效正深度。", drilling.Depth));
            if (drilling.Count.IsPresent && !(drilling.Count.TryGetValue(out var count) && count >= 1)) issues.Add(Error("加工孔数必须为正整数，删除加工请使用整组删除。", drilling.Count));
        }
        else if (operation is MprPocketOperation pocket) ValidatePocket(pocket, defaultZ, issues);
        else if (operation is MprVerticalSawingOperation saw) ValidateSawing(saw, defaultZ, issues);
    }

    private static void ValidatePocket(MprPocketOperation pocket, double? defaultZ, List<MprDiagnostic> issues)
    {
        // Example: 100×40 passes with a corner radius up to 20, half the smaller side; 0×0 passes
        // only with a positive radius; 100×0 fails.
        if (!(pocket.Depth.TryGetValue(out var depth) && depth > 0)) issues.Add(Error("袋铣深度必须为有效正数。", pocket.Depth));
        // 0×0 在格式中表示零半径圆角；只有该值配合正角半径时才是有效圆形，
        // 其他单侧零均是矩形退化。
        if (!(pocket.Length.TryGetValue(out var length) && pocket.Width.TryGetValue(out var width) &&
            (length > 0 && width > 0 || length == 0 && width == 0 && pocket.CornerRadius.EffectiveValue is double r && r > 0)))
            issues.Add(Error("袋铣长宽必须为正数，零长宽圆形需明确指定正半径。", pocket.Length));
        else if (pocket.CornerRadius.IsPresent && (!pocket.CornerRadius.TryGetValue(out var radius) || radius < 0 || length > 0 && radius > Math.Min(length, width) / 2))
            issues.Add(Error("角半径无效或超出袋铣尺寸。", pocket.CornerRadius));
        // XY is a percentage from 0 to 100 inclusive.
        if (MprMachiningParameters.Field(pocket, "XY") is { IsPresent: true } feed && !(feed.EffectiveValue is double feedPercent && feedPercent is >= 0 and <= 100))
            issues.Add(Error("袋铣横向进刀比例必须在 0 到 100 之间。", feed));
        // Z must have a value; when ZA is absent the default thickness stands in, so only a
        // missing default fails.
        if (!pocket.Z.HasValue && (pocket.Z.IsPresent || defaultZ is null)) issues.Add(Error("袋铣必须有有效起点 ZA 或可用的默认板厚。", pocket.Z));
    }

    private static void ValidateSawing(MprVerticalSawingOperation saw, double? defaultZ, List<MprDiagnostic> issues)
    {
        if (saw.GrooveWidth.IsPresent && !(saw.GrooveWidth.TryGetValue(out var width) && width > 0)) issues.Add(Error("锯槽宽度必须为有效正数。", saw.GrooveWidth));
        // Exactly one of TI and Z_ must be present.
        if (saw.Depth.IsPresent == saw.AlternativeZ.IsPresent) issues.Add(Error("锯切必须明确且只指定深度或加工 Z 中的一种。", saw.Depth));
        else
        {
            var start = saw.StartZ.IsPresent ? saw.StartZ.EffectiveValue as double? : defaultZ;
            if (start is not { } reference) { issues.Add(Error("锯切必须有有效起点 ZA 或可用的默认板厚。", saw.StartZ)); return; }
            var byZ = saw.AlternativeZ.IsPresent;
            var targetField = byZ ? saw.AlternativeZ : saw.Depth;
            // Z style needs an end Z below the start; depth style needs a positive depth.
            if (!(targetField.TryGetValue(out var target) && (byZ ? target < reference : target > 0))) { issues.Add(Error(byZ ? "锯切终点 Z 必须低于起点。" : "锯切深度必须为有效正数。", targetField)); return; }
            var scoringField = MprMachiningParameters.Field(saw, byZ ? "VZ" : "TV");
            var otherScoringField = MprMachiningParameters.Field(saw, byZ ? "TV" : "VZ");
            // Scoring written in the other style is allowed only as a disabled value.
            if (otherScoringField is { IsPresent: true } && !IsScoringDisabled(saw, otherScoringField)) issues.Add(Error("预划线必须与主锯切采用相同的终点方式。", otherScoringField));
            if (scoringField is not { IsPresent: true } || IsScoringDisabled(saw, scoringField)) return;
            // Enabled scoring must lie strictly between the surface and the main cut's end: with
            // start 18 and Z_=2, VZ must be above 2 and below 18; with TI=10, TV must be above 0
            // and below 10.
            if (scoringField.EffectiveValue is not double scoring || (byZ ? !(scoring > target && scoring < reference) : !(scoring > 0 && scoring < target)))
                issues.Add(Error("启用预划线时，预划线深度必须大于零并小于主切割深度。", scoringField));
        }
    }

    /// <summary>
    /// TV=0, or VZ (any other key) equal to a positive workpiece thickness, means scoring is off; a
    /// field without a numeric value never counts as disabled.
    /// </summary>
    private static bool IsScoringDisabled(MprVerticalSawingOperation saw, MprField field) => field.EffectiveValue is double value &&
        (field.Key == "TV" ? value == 0 :
            saw.Document.Workpiece?.Thickness.EffectiveValue is double thickness && thickness > 0 && value == thickness);

    /// <summary>
    /// Whether a key affects this operation; fields that are not effective are exempt from the
    /// field checks.
    /// </summary>
    private static bool IsEffective(MprOperation operation, string key)
    {
        if (operation.Activation == MprActivationState.Active && key is "EN" or "??") return false;
        // 空深度在格式中是通孔，影响几何/代码 TI，但不是可写的 TI 字段。
        if (operation is MprVerticalDrillingOperation { IsDepthEffective: false } && key == "TI") return false;
        // Spacing AB matters only with a length LA or more than one copy.
        if (operation is MprDrillingOperation drilling && key == "AB")
            return MprMachiningParameters.Field(operation, "LA") is { IsPresent: true } ||
                (drilling.Count.EffectiveValue is int copies && copies > 1);
        // ZT, RM and VW matter only when the drilling mode text is BMR, read from BM2 for
        // horizontal drilling and BM otherwise.
        if (operation is MprDrillingOperation && key is "ZT" or "RM" or "VW") return MprMachiningParameters.Field(operation, operation is MprHorizontalDrillingOperation ? "BM2" : "BM")?.Text == "BMR";
        // Horizontal WI matters only when the direction is angled.
        if (operation is MprHorizontalDrillingOperation horizontal && key == "WI")
            return horizontal.Direction.TryGetValue(out var direction) && direction == MprHorizontalDrillingDirection.FreeAngle;
        if (operation is MprVerticalSawingOperation saw)
        {
            // MV and VT matter only when the scoring field of the current style is present and not
            // disabled.
            if (key is "MV" or "VT") return MprMachiningParameters.Field(saw, saw.AlternativeZ.IsPresent ? "VZ" : "TV") is { IsPresent: true } scoring && !IsScoringDisabled(saw, scoring);
        }
        return true;
    }
    /// <summary>
    /// All validation errors share one code and stage and point at the field's source, section and
    /// definition when a field is given.
    /// </summary>
    private static MprDiagnostic Error(string message, MprField? field = null) => new MprDiagnostic("MPR_MACHINING_INVALID", MprDiagnosticSeverity.Error, MprDiagnosticStage.Editing, message, field?.Source, field?.SectionId, field?.Definition?.Id, null, null);
}
