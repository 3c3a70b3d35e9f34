/*
 * Holds one current source text and queues edits against it without changing it until an output is
 * accepted, saved, undone, redone or reverted. Structured edits become span replacements keyed by
 * their target, so editing the same target again replaces the earlier pending edit. Line/column
 * edits queue separately and block further structured edits. Queuing, successful reverts,
 * rebinding and adopting a source each bump the revision; outputs carry that revision and are
 * refused once it moves on. Structures passed in are checked by reference against the lazily bound
 * Document, and a save flag blocks every mutation until the committer returns.
 */
using EvdeRa.Binding;
using EvdeRa.Syntax;
namespace EvdeRa.Editing;

/// <summary>编辑快照；一个会话一次只能有一个活动批。</summary>
public sealed class MprEditSession
{
    /// <summary>
    /// Caps the undo and redo stacks together; PushHistory trims the oldest entries, taking from
    /// undo before redo.
    /// </summary>
    private const int HistoryLimit = 50;
    /// <summary>
    /// 64 &lt;&lt; 20 = 67,108,864 bytes, measured as the summed source lengths of all undo and
    /// redo snapshots.
    /// </summary>
    private const long HistoryByteLimit = 64L << 20;
    /// <summary>
    /// Start(source) may pass null here; Rebind replaces it only after a successful bind.
    /// </summary>
    private MprRuntimeContext _context;
    /// <summary>
    /// Built lazily by Document and cleared by Adopt whenever the source instance changes.
    /// </summary>
    private MprDocument? _document;
    /// <summary>
    /// Syntax retained without a document, so BindCurrent can bind it instead of reparsing when it
    /// still matches Source.
    /// </summary>
    private MprLosslessSyntax? _syntax;
    /// <summary>
    /// _saving spans CommitAsync and makes Mutable throw; _selecting spans a Select callback and
    /// blocks accepting or saving from inside it.
    /// </summary>
    private bool _saving, _selecting;
    private long _revision;
    internal MprRuntimeContext RuntimeContext => _context;
    internal MprLosslessSyntax? ExistingSyntax => _document?.Syntax ?? _syntax;
    /// <summary>
    /// Last source known to be on disk, either the starting source or the last saved one;
    /// HasChanges compares against it and RevertAll returns to it.
    /// </summary>
    internal MprSourceText PersistenceBaseline { get; private set; }
    /// <summary>
    /// Keys are entries, sections, spans, (section, key) pairs for inserts, or a fresh object for
    /// structure inserts, which therefore never merge.
    /// </summary>
    private readonly Dictionary<object, Pending> _changes = [];
    /// <summary>
    /// Applied after the span edits in the order added; while any exist, Queue and CheckSection
    /// refuse structured edits because their offsets would no longer line up.
    /// </summary>
    private readonly List<MprTextEdit> _textEdits = [];
    /// <summary>
    /// Changes already folded into Source since the last save, restored alongside snapshots by undo
    /// and redo.
    /// </summary>
    private readonly List<MprEditChange> _acceptedChanges = [];
    private sealed record Pending(MprSourceSpan Span, string Text, MprEditChange Change);
    private sealed record HistoryEntry(MprSourceText Source, MprEditChange[] Changes);
    private readonly List<HistoryEntry> _undo = [], _redo = [];
    /// <summary>
    /// Compared with an output's Owner before the output may be accepted or saved.
    /// </summary>
    internal object Identity { get; } = new object();

    /// <summary>
    /// Source and PersistenceBaseline start as the same instance, so HasChanges starts false.
    /// </summary>
    private MprEditSession(MprSourceText source, MprRuntimeContext? context, MprDocument? document)
    {
        Source = source;
        PersistenceBaseline = source;
        _context = context;
        _document = document;
    }

    /// <summary>
    /// Reuses the given document, so reading Document does not bind again.
    /// </summary>
    public static MprEditSession Start(MprDocument document) => new(
        (document ?? throw new ArgumentNullException(nameof(document))).Source,
        document.RuntimeContext,
        document);
    /// <summary>
    /// Binding is deferred until Document is first read.
    /// </summary>
    public static MprEditSession Start(MprSourceText source, MprRuntimeContext? runtimeContext = null) => new(
        source ?? throw new ArgumentNullException(nameof(source)), runtimeContext, null);
    public MprSourceText Source { get; private set; }
    public MprDocument Document
    {
        get
        {
            if (_document is null)
            {
                // Keeping the syntax as well lets a later Adopt or Rebind reuse it while the
                // source is unchanged.
                _document = BindCurrent(_context);
                _syntax = _document.Syntax;
            }
            return _document;
        }
    }
    public long Revision => _revision;
    public bool HasPendingChanges => _changes.Count != 0 || _textEdits.Count != 0;
    /// <summary>
    /// Undo and redo require no pending changes, so both report false while any exist.
    /// </summary>
    public bool CanUndo => !HasPendingChanges && _undo.Count != 0;
    public bool CanRedo => !HasPendingChanges && _redo.Count != 0;

    /// <summary>
    /// The new document is bound and cancellation checked before any field is assigned, so a
    /// failure or cancellation leaves the old context and document in place.
    /// </summary>
    public void Rebind(MprRuntimeContext context, CancellationToken cancellationToken = default)
    {
        Mutable(); ArgumentNullException.ThrowIfNull(context);
        Require(!HasPendingChanges, "重绑定前请先处理未采用补丁。");
        var document = BindCurrent(context, cancellationToken); cancellationToken.ThrowIfCancellationRequested();
        _context = context; _document = document; _syntax = document.Syntax; _revision++;
    }

    private MprDocument BindCurrent(MprRuntimeContext context, CancellationToken cancellationToken = default)
    {
        var syntax = ExistingSyntax;
        // Reuse requires the very same source instance; an equal but separate instance is parsed
        // again.
        return syntax is not null && ReferenceEquals(syntax.Source, Source)
            ? new MprDocumentBinder().Bind(syntax, context, cancellationToken)
            : MprFile.Parse(Source, context, cancellationToken);
    }

    /// <summary>
    /// Unlike HasPendingChanges, this also counts accepted but unsaved content.
    /// </summary>
    public bool HasChanges => _changes.Count > 0 || _textEdits.Count > 0 || Source.ContentFingerprint != PersistenceBaseline.ContentFingerprint;
    /// <summary>
    /// Lists accepted changes first, then pending ones, then raw text edits as replacements with no
    /// section and an empty original text.
    /// </summary>
    public IReadOnlyList<MprEditChange> Changes => _acceptedChanges.Concat(_changes.Values.Select(static item => item.Change)).Concat(_textEdits.Select(static item => new MprEditChange(null, string.Empty, false, MprEditKind.Replace, string.Empty, item.Text))).ToSnapshotList();

    public void Set<T>(MprField<T> field, T value)
    {
        var section = Check(field); ArgumentNullException.ThrowIfNull(value);
        SetFieldText(section, field, MprEditingBridge.Format(field, value));
    }

    public void SetText(MprField field, string text) => SetFieldText(Check(field), field, text);

    /// <summary>
    /// A missing or repeated field has no single source entry to replace, so callers must pick an
    /// entry or insert explicitly.
    /// </summary>
    private void SetFieldText(MprSection section, MprField field, string text)
    {
        Require(field.Occurrences.Count == 1, "请明确选择一个源条目，缺失或重复字段不能隐式替换。");
        SetEntryText(section.Id, field.Occurrences[0], text);
    }

    public void SetText(MprValueEntry entry, string text) => SetEntryText(Check(entry).Id, entry, text);

    /// <summary>
    /// Only the value span is replaced and the key text stays; the change is keyed by the entry, so
    /// a second call overwrites the first.
    /// </summary>
    private void SetEntryText(MprSectionId sectionId, MprValueEntry entry, string text, bool isVariable = false)
    {
        Queue(entry, entry.ValueSource, text,
            new(sectionId, entry.Key, isVariable, MprEditKind.Replace, entry.Text, text, entry.OccurrenceIndex));
    }

    public void SetText(MprEntry entry, string text)
    {
        // Value entries replace only their value; any other entry replaces its whole source span.
        if (entry is MprValueEntry value) { SetText(value, text); return; }
        var section = Check(entry);
        var old = MprEditingBridge.GetStructureText(Source, entry.Source);
        Queue(entry, entry.Source, text,
            new(section.Id, entry.Key, false, MprEditKind.Replace, old, text, entry.OccurrenceIndex));
    }

    public void InsertText(MprField field, string text) => InsertFieldText(Check(field), field, text);

    private void InsertFieldText(MprSection section, MprField field, string text)
    {
        // Only absent fields go this way; another occurrence of a present key needs InsertText
        // with a section.
        Require(!field.IsPresent, "已有字段请替换源条目，或明确按段插入另一次出现。");
        InsertFieldText(section, field.Key, text);
    }

    public void InsertText(MprSection section, string key, string text)
    {
        Mutable();
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(text);
        // The section must be the exact instance the current Document returns for its id, not an
        // equal one from an older binding.
        Require(ReferenceEquals(Document.FindSection(section.Id), section), "结构不属于当前会话版本。");
        InsertFieldText(section, key, text);
    }

    private void InsertFieldText(MprSection section, string key, string text)
    {
        ArgumentNullException.ThrowIfNull(text); ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // Rejects keys such as "a b", "a=b" or ones containing quotes.
        if (key.Any(static character => char.IsWhiteSpace(character) || char.IsControl(character) || character is '"' or '\'' or '='))
            throw new ArgumentException("字段键不能包含空白、等号或引号；非键值结构请使用原文编辑。", nameof(key));
        var (span, inserted) = MprEditingBridge.Insert(Source, section, key, text);
        // Keyed by the (section, key) pair, so a second insert of the same key into the same
        // section replaces the first.
        Queue((section, key), span, inserted, new(section.Id, key, false, MprEditKind.Insert, "", text));
    }

    public void Insert<T>(MprField<T> field, T value)
    {
        var section = Check(field); ArgumentNullException.ThrowIfNull(value);
        InsertFieldText(section, field, MprEditingBridge.Format(field, value));
    }

    public void Remove(MprField field, bool allOccurrences = false)
    {
        // Each occurrence is queued as its own removal; several occurrences need allOccurrences
        // set.
        var section = Check(field); Require(field.IsPresent && (allOccurrences || field.Occurrences.Count == 1), "请选择明确的源条目或删除全部重复项。");
        foreach (var entry in field.Occurrences)
            RemoveEntry(section, entry);
    }

    public void Remove(MprEntry entry) => RemoveEntry(Check(entry), entry);
    private void RemoveEntry(MprSection section, MprEntry entry)
    {
        // Removes the span the bridge gives for the whole entry, and shares the entry key, so it
        // replaces any pending SetText on that entry.
        var span = MprEditingBridge.EntireEntry(Source, entry);
        var original = MprEditingBridge.GetStructureText(Source, span);
        Queue(entry, span, "", new(section.Id, entry.Key, false, MprEditKind.Remove, original, null, entry.OccurrenceIndex));
    }
    public void Remove(MprSection section)
    {
        CheckSection(section);
        var span = MprEditingBridge.EntireSection(Source, section);
        var old = MprEditingBridge.GetStructureText(Source, span);
        // Drops pending edits made moot by the removal: non-empty spans wholly inside, and
        // insertions strictly inside. For a section spanning bytes 100–200, a replacement at
        // 120–130 and an insertion at 150 are dropped, but insertions at 100 or 200 stay.
        foreach (var key in _changes.Where(pair =>
                 pair.Value.Span.ByteOffset >= span.ByteOffset && pair.Value.Span.EndByteOffset <= span.EndByteOffset
                 && (pair.Value.Span.ByteLength > 0 || pair.Value.Span.ByteOffset > span.ByteOffset && pair.Value.Span.ByteOffset < span.EndByteOffset)).Select(static pair => pair.Key).ToArray()) _changes.Remove(key);
        Queue(section, span, "", new(section.Id, section.RawMarker, false, MprEditKind.Remove, old, null));
    }
    public void InsertStructure(string text, MprSection? relativeTo = null, bool after = true)
    {
        Mutable(); ArgumentException.ThrowIfNullOrWhiteSpace(text);
        if (relativeTo is not null) CheckSection(relativeTo);
        var (span, inserted) = MprEditingBridge.InsertStructure(Document, relativeTo, after, text);
        // A fresh key means repeated structure inserts all stay queued and no Revert overload can
        // reach them.
        Queue(new object(), span, inserted, new(relativeTo?.Id, "", false, MprEditKind.Insert, "", text));
    }
    public void Set(MprVariable variable, double value)
    {
        if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value), "变量必须为有限值。");
        // "R" with the invariant culture gives round-trip text, such as 0.1 as "0.1" and 1e21 as
        // "1E+21".
        SetText(variable, value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
    }
    public void SetText(MprVariable variable, string text)
    {
        Mutable(); ArgumentNullException.ThrowIfNull(variable);
        Require(Document.Variables.All.Contains(variable), "变量不属于当前会话版本。");
        // Keyed by the variable's source entry and marked as a variable change.
        SetEntryText(variable.SectionId, variable.Source, text, true);
    }

    public void Remove(MprVariable variable)
    {
        Mutable(); ArgumentNullException.ThrowIfNull(variable);
        Require(Document.Variables.All.Contains(variable), "变量不属于当前会话版本。");
        var section = Check(variable.Source);
        RemoveEntry(section, variable.Source);
        var entries = section.Entries;
        // Also removes the value entry right after the variable's entry when its key is "KM"; the
        // loop stops before the last entry, which has no follower.
        for (var i = 0; i < entries.Count - 1; i++)
            if (ReferenceEquals(entries[i], variable.Source))
            {
                if (entries[i + 1] is MprValueEntry displayName && displayName.Key == "KM")
                    RemoveEntry(section, displayName);
                break;
            }
    }

    public void ReplaceText(int startLine, int startColumn, int endLine, int endColumn, string text)
    {
        // The span is keyed by itself in the span queue, not the raw edit list, so it can sit
        // alongside structured edits; replacing with identical text cancels it.
        Mutable(); var span = Source.GetSpan(startLine, startColumn, endLine, endColumn);
        var original = Source.GetSelectedText(span, startColumn, endColumn);
        Queue(span, span, text, new(null, "", false, MprEditKind.Replace, original, text));
    }
    public void ApplyTextEdits(IEnumerable<MprTextEdit> edits)
    {
        Mutable(); ArgumentNullException.ThrowIfNull(edits);
        // Every item is validated before any is added, so a null item leaves the queue untouched.
        var values = edits.ToArray();
        foreach (var item in values) { ArgumentNullException.ThrowIfNull(item); ArgumentNullException.ThrowIfNull(item.Text); }
        _textEdits.AddRange(values); _revision++;
    }

    public bool Revert(MprField field)
    {
        var section = Check(field);
        // Clears pending edits on every occurrence plus any pending insert for this key; the
        // revision moves only if something was removed.
        var removed = false; foreach (var entry in field.Occurrences) removed |= _changes.Remove(entry);
        removed |= _changes.Remove((section, field.Key));
        if (removed) _revision++;
        return removed;
    }

    public bool Revert(MprEntry entry)
    {
        Check(entry); var removed = _changes.Remove(entry);
        if (removed) _revision++; return removed;
    }

    public bool Revert(MprVariable variable)
    {
        Mutable(); ArgumentNullException.ThrowIfNull(variable); Require(Document.Variables.All.Contains(variable), "变量不属于当前会话版本。");
        var removed = _changes.Remove(variable.Source);
        if (removed) _revision++;
        return removed;
    }

    public void RevertAll()
    {
        // Drops all pending edits, returns Source to the last persisted text and clears both
        // history stacks, so this cannot be undone.
        Mutable(); Adopt(PersistenceBaseline); _acceptedChanges.Clear(); _undo.Clear(); _redo.Clear();
    }

    public bool Undo() => RestoreHistory(_undo, _redo);
    public bool Redo() => RestoreHistory(_redo, _undo);
    private bool RestoreHistory(List<HistoryEntry> from, List<HistoryEntry> to)
    {
        Mutable(); Require(!HasPendingChanges, "请先采用或撤销当前未应用补丁。");
        if (from.Count == 0) return false;
        // The current state goes onto the opposite stack before adopting the popped snapshot.
        // After one accept, Undo pops the pre-accept snapshot and pushes the accepted one onto
        // redo.
        var item = from[^1]; from.RemoveAt(from.Count - 1);
        PushHistory(to);
        Adopt(item.Source); _acceptedChanges.Clear(); _acceptedChanges.AddRange(item.Changes); return true;
    }
    private void PushHistory(List<HistoryEntry> history)
    {
        history.Add(new(Source, _acceptedChanges.ToArray()));
        // Trimming is shared by both stacks, so pushing to redo can drop the oldest undo entry;
        // with 50 undo entries, one redo push removes one undo entry.
        while (_undo.Count + _redo.Count > HistoryLimit || _undo.Concat(_redo).Sum(static item => item.Source.ByteLength) > HistoryByteLimit)
            (_undo.Count > 0 ? _undo : _redo).RemoveAt(0);
    }

    /// <summary>
    /// Without pending edits, Source is returned as is after checking its encoding can be restored.
    /// Otherwise span edits and then raw text edits are applied. Encoding failures from either path
    /// become an output with no source and an error diagnostic.
    /// </summary>
    public MprEditOutput PrepareOutput(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try { if (!HasPendingChanges) Source.EnsureRestorableEncoding();
            var updated = !HasPendingChanges ? Source
                : MprEditingBridge.Edit(Source, _changes.Values.Select(static item => (item.Span, item.Text)),
                    _textEdits.Select(static item => (item.StartLine, item.StartColumn, item.EndLine, item.EndColumn, item.Text)), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            return new(this, _revision, Source, updated, Changes, updated.Diagnostics);
        }
        catch (Exception exception) when (exception is System.Text.EncoderFallbackException or InvalidDataException or System.Text.DecoderFallbackException)
	        { return new(this, _revision, Source, null, Changes, [Error("MPR_EDIT_OUTPUT_ENCODING", exception.Message)]); }
    }

    /// <summary>在隔离草稿中准备批处理。</summary>
    public MprEditOutput PrepareChanges(Action<MprEditSession> change, CancellationToken cancellationToken = default) =>
        PrepareChangesCore(change, cancellationToken, false);

    internal MprEditOutput PrepareDocumentChanges(Action<MprEditSession> change, CancellationToken cancellationToken) =>
        PrepareChangesCore(change, cancellationToken, true);

    /// <summary>
    /// The callback runs on a draft session over the same source and context, with the draft marked
    /// as selecting. CheckBaseline runs after the callback and after preparation, so a callback
    /// that changes this session makes the result refused. The result is owned by this session at
    /// the captured revision and combines its accepted changes with the draft's.
    /// </summary>
    private MprEditOutput PrepareChangesCore(Action<MprEditSession> change, CancellationToken cancellationToken, bool reuseDocument)
    {
        Mutable(); ArgumentNullException.ThrowIfNull(change); Require(!HasPendingChanges, "请先处理当前未采用补丁。");
        var revision = _revision; var source = Source; var context = _context;
        void CheckBaseline()
        {
            Mutable();
            Require(_revision == revision && ReferenceEquals(Source, source) && ReferenceEquals(_context, context), "准备变更期间原会话已改变。请基于当前会话重新准备。");
        }
        // Reusing the document makes structures from this session's Document pass the draft's
        // reference checks; a fresh draft binds its own and would reject them.
        var draft = new MprEditSession(source, context, reuseDocument ? Document : null); draft.Select(change); CheckBaseline();
        var output = draft.PrepareOutput(cancellationToken); CheckBaseline();
        return new(this, revision, source, output.Source, Changes.Concat(output.Changes), output.Diagnostics);
    }

    /// <summary>接受同一会话输出，保留撤销历史。</summary>
    public void AcceptOutput(MprEditOutput output) => AcceptOutput(output, null);
    internal void AcceptOutput(MprEditOutput output, MprLosslessSyntax? syntax)
    {
        Mutable(); Require(!_selecting, "准备变更期间不能自行采用输出。");
        ArgumentNullException.ThrowIfNull(output);
        // Output must be writable, owned here, made at the current revision and based on this
        // exact source instance.
        Require(output.CanWrite && output.Owner == Identity && output.Revision == _revision && ReferenceEquals(output.Baseline, Source), "输出不属于当前草稿版本。");
        // History is pushed and redo cleared only when content actually differs; a same-content
        // output still resets pending edits and replaces the accepted changes.
        if (output.Source.ContentFingerprint != Source.ContentFingerprint) { _redo.Clear(); PushHistory(_undo); }
        _acceptedChanges.Clear(); _acceptedChanges.AddRange(output.Changes);
        Adopt(output.Source, syntax);
    }
    public Task<MprSaveResult> SaveAsync(MprSaveOptions? options = null, CancellationToken cancellationToken = default)
        => SaveCoreAsync(options ?? new MprSaveOptions(), cancellationToken, null);
    /// <summary>保存会话自身已准备且用户已审阅的精确输出。</summary>
    public Task<MprSaveResult> SavePreparedAsync(MprEditOutput output, MprSaveOptions? options = null, CancellationToken cancellationToken = default)
    {
        Mutable(); ArgumentNullException.ThrowIfNull(output);
        // Also requires the same save baseline, so an output prepared before an intervening save
        // is refused.
        Require(output.Owner == Identity && output.Revision == _revision && ReferenceEquals(output.Baseline, Source) && ReferenceEquals(output.PersistenceBaseline, PersistenceBaseline), "输出不属于当前会话、修订或保存基线。");
        return CommitAsync(output, options ?? new MprSaveOptions(), cancellationToken, null);
    }

    internal async Task<MprSaveResult> SaveCoreAsync(MprSaveOptions options, CancellationToken token, Action<MprSaveCheckpoint>? checkpoint) => await CommitAsync(PrepareOutput(token), options, token, checkpoint).ConfigureAwait(false);
    private async Task<MprSaveResult> CommitAsync(MprEditOutput output, MprSaveOptions options, CancellationToken token, Action<MprSaveCheckpoint>? checkpoint)
    {
        Mutable(); Require(!_selecting, "批处理选择期间不能自行保存。");
        _saving = true; try {
            var result = await MprFileCommitter.SaveAsync(output, options, token, checkpoint).ConfigureAwait(false);
            // Only Unchanged or Committed results with a source update the session; any other
            // state leaves it as it was.
            if (result.State is MprSaveState.Unchanged or MprSaveState.Committed && result.Source is { } saved)
            {
                // An Unchanged save or a commit of identical content leaves the history as it was.
                if (result.State == MprSaveState.Committed && output.Source.ContentFingerprint != Source.ContentFingerprint) { _redo.Clear(); PushHistory(_undo); }
                // A saved source with a different identity clears both stacks, so no snapshot of
                // the other identity can be restored.
                if (saved.SourceIdentity != Source.SourceIdentity) { _undo.Clear(); _redo.Clear(); }
                Adopt(saved); PersistenceBaseline = saved; _acceptedChanges.Clear();
            }
            return result;
        } finally { _saving = false; }
    }
    internal void Select(Action<MprEditSession> select) { _selecting = true; try { select(this); } finally { _selecting = false; } }
    private void Adopt(MprSourceText source, MprLosslessSyntax? syntax = null)
    {
        // The document is dropped only when the instance changes, and a supplied syntax is kept
        // only if built from that exact source.
        if (!ReferenceEquals(Source, source)) { _document = null; _syntax = ReferenceEquals(syntax?.Source, source) ? syntax : null; }
        // Bumping the revision here invalidates every output prepared before the adopt.
        Source = source; _changes.Clear(); _textEdits.Clear(); _revision++;
    }
    private void Mutable() => Require(!_saving, "保存期间不能修改会话。");
    private void CheckSection(MprSection section)
    {
        Mutable(); ArgumentNullException.ThrowIfNull(section);
        Require(_textEdits.Count == 0, "顺序原文编辑后请先采用输出，再按新位置编辑结构。");
        Require(ReferenceEquals(Document.FindSection(section.Id), section), "结构不属于当前会话版本。");
    }
    /// <summary>
    /// A field with a definition must be what the section returns for that definition id; one
    /// without must equal a field in the section's list.
    /// </summary>
    private MprSection Check(MprField field)
    {
        Mutable(); ArgumentNullException.ThrowIfNull(field);
        var section = Document.FindSection(field.SectionId);
        if (section is not null)
        {
            var definition = field.Definition;
            if (definition is not null && section.FindDefinedField(definition.Id) == field) return section;
            if (definition is null) for (var i = 0; i < section.Fields.Count; i++) if (section.Fields[i] == field) return section;
        }
        throw new InvalidOperationException("字段不属于当前会话版本。");
    }

    private MprSection Check(MprEntry entry)
    {
        Mutable(); ArgumentNullException.ThrowIfNull(entry);
        // Scans every section's entries until one contains the entry.
        return Document.Sections.FirstOrDefault(section => section.Entries.Contains(entry)) ?? throw new InvalidOperationException("源条目不属于当前会话版本。");
    }

    private void Queue(object key, MprSourceSpan span, string text, MprEditChange change)
    {
        Mutable(); ArgumentNullException.ThrowIfNull(text); Require(_textEdits.Count == 0, "顺序原文编辑后请先采用输出，再按新位置编辑结构。");
        // Text equal to the original cancels any pending edit for the key, yet the revision still
        // moves.
        if (change.OriginalText == text) _changes.Remove(key);
        else _changes[key] = new(span, text, change with { Source = span });
        _revision++;
    }

    private static void Require(bool valid, string message)
    {
        if (!valid) throw new InvalidOperationException(message);
    }
    /// <summary>
    /// Errors built here are tagged with the Editing stage.
    /// </summary>
    internal static MprDiagnostic Error(string code, string message) => new(code, MprDiagnosticSeverity.Error, MprDiagnosticStage.Editing, message);
}
