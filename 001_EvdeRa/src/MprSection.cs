/*
 * Read-only section snapshots: an abstract base holds the shared data, and sealed or derived kinds
 * fix the section kind and definition. The base constructor indexes fields that carry a definition
 * into per-slot storage. There, a later write to a slot replaces an earlier one, while Fields
 * keeps every entry in file order. Lookups by key, by definition id and by typed definition all
 * read those slots first. Parameters lazily appends the defined fields that are not present and
 * caches the result across threads. Header sections add a name index over their values, and
 * container kinds filter their children by type.
 */
namespace EvdeRa;

using System.Linq;
using System.Threading;

/// <summary>
/// 具体结构 section 的语义快照；具体类型由 <see cref="Kind"/> 决定
/// </summary>
public abstract partial class MprSection
{
    /// <summary>
    /// One entry per field slot of the section definition; holds the last field written to that
    /// slot, or null if the file never wrote it.
    /// </summary>
    private readonly MprField[] _definedSlots;
    /// <summary>
    /// Counts distinct slots written, not writes, so duplicates do not inflate it.
    /// </summary>
    private readonly int _writtenDefinedCount;
    /// <summary>
    /// Cache for Parameters; stays null until the first read that needs a merged list.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<MprField>? _parameters;

    private protected MprSection(MprSectionId id, MprSectionKind kind, string rawMarker, string headerText,
        MprSourceSpan source, MprSectionId? parentId, MprSectionDefinition? definition,
        System.Collections.Generic.IReadOnlyList<MprEntry> entries,
        System.Collections.Generic.IReadOnlyList<MprField> fields,
        System.Collections.Generic.IReadOnlyList<MprSection> children,
        System.Collections.Generic.IReadOnlyList<MprDiagnostic> diagnostics)
    {
        Id = id;
        Kind = kind;
        RawMarker = rawMarker;
        HeaderText = headerText;
        Source = source;
        ParentId = parentId;
        Definition = definition;
        Entries = MprSnapshotList.ToSnapshotList(entries);
        Children = MprSnapshotList.ToSnapshotList(children);
        Diagnostics = MprSnapshotList.ToSnapshotList(diagnostics);
        // 原始快照保留文件顺序和重复条目；插槽按定义索引已写入的字段，
        // 重复写入时以最后一个为准。
        Fields = MprSnapshotList.ToSnapshotList(fields);
        // A missing definition, or one with no fields, gives an empty slot array and leaves the
        // written count at zero.
        _definedSlots = definition?.Fields is { Count: > 0 } definedFields ? new MprField[definedFields.Count] : [];
        if (_definedSlots.Length == 0)
        {
            // With no slots there is nothing to index; Parameters then returns Fields directly.
            return;
        }
        for (var index = 0; index < Fields.Count; index++)
        {
            var field = Fields[index];
            // Only fields that carry a definition the section definition resolves to a slot are
            // indexed; dynamic fields are reached only by the linear scan in FindField.
            if (field.Definition is { } fieldDefinition && definition!.TryFindFieldSlot(fieldDefinition.Id, out var slot))
            {
                // Example: fields A, B, A written to slots 0 and 1 of 3 give a count of 2, and
                // slot 0 holds the second A.
                if (_definedSlots[slot] is null)
                {
                    _writtenDefinedCount++;
                }
                _definedSlots[slot] = field;
            }
        }
    }

    /// <summary>
    /// 全局 ordinal 标识
    /// </summary>
    public MprSectionId Id { get; }
    /// <summary>
    /// section 在文档中的序号
    /// </summary>
    public int Ordinal => Id.Ordinal;
    /// <summary>
    /// section 类别
    /// </summary>
    public MprSectionKind Kind { get; }
    /// <summary>
    /// 原始 section 标记
    /// </summary>
    public string RawMarker { get; }
    /// <summary>
    /// section 标题文本
    /// </summary>
    public string HeaderText { get; }
    /// <summary>
    /// section 的原始出处
    /// </summary>
    public MprSourceSpan Source { get; }
    /// <summary>
    /// Set only by the child kinds (sub-systems, contour elements, unknown sections); the top-level
    /// constructors pass null.
    /// </summary>
    public MprSectionId? ParentId { get; }
    /// <summary>
    /// Null for unknown sections and for macros built without a definition, such as extension
    /// macros.
    /// </summary>
    public MprSectionDefinition? Definition { get; }
    /// <summary>
    /// section 正文条目
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<MprEntry> Entries { get; }
    /// <summary>
    /// 整个 section 的结构字段，按文件中的原始顺序保留所有条目（含重复写入）
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<MprField> Fields { get; }
    /// <summary>
    /// <see cref="Fields"/> 加上未写入的定义字段（缺失场景）；结果在首次读取后缓存。
    /// 快速读"当前生效值"应优先使用强类型 accessor 或 <see cref="FindField"/>。
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<MprField> Parameters
    {
        get
        {
            // Fast path: when every slot was written, or there is no definition, no merge is
            // needed and the raw list is returned as is.
            if (Definition is null || _writtenDefinedCount == _definedSlots.Length)
            {
                return Fields;
            }
            // Volatile read so a list published by another thread is seen fully built.
            if (Volatile.Read(ref _parameters) is { } cached)
            {
                return cached;
            }
            // Sized for all written fields plus one place per unwritten slot; for example, 5
            // fields and 3 slots with 2 written give 6.
            var merged = new MprField[Fields.Count + _definedSlots.Length - _writtenDefinedCount];
            for (var index = 0; index < Fields.Count; index++)
            {
                merged[index] = Fields[index];
            }
            var count = Fields.Count;
            // Walks the slots in definition order, so missing fields follow the file-ordered
            // fields in that order; only fields reported as not present are appended.
            for (var index = 0; index < _definedSlots.Length; index++)
            {
                var definedField = GetOrCreateDefinedField(index);
                if (!definedField.IsPresent)
                {
                    merged[count++] = definedField;
                }
            }
            var snapshot = MprSnapshotList.FromOwnedArray(merged);
            // Several threads may build a list at once; only the first one stored is kept, and a
            // thread that loses returns the stored one instead of its own.
            return Interlocked.CompareExchange(ref _parameters, snapshot, null) ?? snapshot;
        }
    }
    /// <summary>
    /// 字面字段名查找；定义字段通过冻结定义的 O(1) 插槽读取，动态字段保持 O(Fields) 线性查找
    /// </summary>
    public MprField? FindField(string key)
    {
        // Throws for null, empty or whitespace keys.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // A key the definition resolves to a slot returns the slot's field, which is the last
        // write. A key it does not resolve falls through to an ordinal scan that returns the first
        // match.
        if (Definition is not null && Definition.TryFindFieldSlot(key, out var slot))
        {
            return GetOrCreateDefinedField(slot);
        }
        for (var index = 0; index < Fields.Count; index++)
        {
            var field = Fields[index];
            if (field.Key == key)
            {
                return field;
            }
        }
        return null;
    }
    /// <summary>
    /// Returns null when there is no definition or the id has no slot in it.
    /// </summary>
    internal MprField? FindDefinedField(MprFieldDefinitionId id)
    {
        return Definition is not null && Definition.TryFindFieldSlot(id, out var slot)
            ? GetOrCreateDefinedField(slot)
            : null;
    }
    public System.Collections.Generic.IReadOnlyList<MprSection> Children { get; }
    /// <summary>
    /// 本 section 的诊断快照
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<MprDiagnostic> Diagnostics { get; }

    /// <summary>
    /// 获取定义字段的强类型快照；字段定义不属于本 section 时抛出，字段未写入时返回缺失场景
    /// </summary>
    public MprField<T> Get<T>(MprFieldDefinition<T> definition)
    {
        System.ArgumentNullException.ThrowIfNull(definition);
        // Guards against reading a field definition that belongs to another section type; the
        // owner must equal this section's definition id.
        if (Definition?.Id != definition.Owner)
        {
            throw new System.ArgumentException(
                $"字段 Definition '{definition.Id}' 不属于 section '{Definition?.Id}'.",
                nameof(definition));
        }
        // A written slot is cast to the typed field. Otherwise the definition builds a
        // missing-field value for this section's id.
        return FindDefinedField(definition.Id) is { } field
            ? (MprField<T>)field
            : (MprField<T>)definition.CreateMissing(Id);
    }
    /// <summary>
    /// The field last written to the slot, or the definition's missing field for a slot the file
    /// never wrote.
    /// </summary>
    private MprField GetOrCreateDefinedField(int slot)
        => _definedSlots[slot] ?? Definition!.Fields[slot].CreateMissing(Id);
}

/// <summary>
/// MPRHEADER 的语义 section，<see cref="Values"/> 保留所有值的原始写入顺序；
/// 同名值由 <see cref="TryGet"/> 返回首个，由 <see cref="GetAll"/> 返回全部。
/// </summary>
public sealed class MprHeaderSection : MprSection
{
    /// <summary>
    /// Maps each name, compared ordinally, to its values in file order.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<MprHeaderValue>> _valuesByName;

    /// <summary>
    /// Passes no fields or children to the base, so header values are reached through Values,
    /// TryGet and GetAll rather than FindField.
    /// </summary>
    internal MprHeaderSection(MprSectionId id, string rawMarker, string headerText,
        MprSourceSpan source, System.Collections.Generic.IReadOnlyList<MprEntry> entries,
        System.Collections.Generic.IReadOnlyList<MprHeaderValue> values,
        System.Collections.Generic.IReadOnlyList<MprDiagnostic> diagnostics)
        : base(id, MprSectionKind.Header, rawMarker, headerText, source, null,
            MprSpecialDefinitions.Header, entries, [], [], diagnostics)
    {
        Values = MprSnapshotList.ToSnapshotList(values);
        // GroupBy keeps the original order inside each group, so the first element of a group is
        // the first value written under that name.
        _valuesByName = values.GroupBy(value => value.Name, System.StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => MprSnapshotList.ToSnapshotList(group), System.StringComparer.Ordinal);
    }
    public System.Collections.Generic.IReadOnlyList<MprHeaderValue> Values { get; }
    public bool TryGet(string name, out MprHeaderValue value)
    {
        if (_valuesByName.TryGetValue(name, out var values))
        {
            value = values[0];
            return true;
        }
        // On a miss the out value is null and must not be used.
        value = null!;
        return false;
    }
    /// <summary>
    /// An unknown name yields an empty array rather than null.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<MprHeaderValue> GetAll(string name)
        => System.Collections.Generic.CollectionExtensions.GetValueOrDefault(_valuesByName, name)
            ?? System.Array.Empty<MprHeaderValue>();
}

/// <summary>
/// MPRTABLE 的语义 section，<see cref="Variables"/> 是保持文件顺序的控制变量集合。
/// </summary>
public sealed class MprVariableSection : MprSection
{
    /// <summary>
    /// Like the header, passes no fields or children to the base; the variables are kept only in
    /// Variables, in file order.
    /// </summary>
    internal MprVariableSection(MprSectionId id, string rawMarker, string headerText, MprSourceSpan source,
        System.Collections.Generic.IReadOnlyList<MprEntry> entries,
        System.Collections.Generic.IReadOnlyList<MprVariable> variables,
        System.Collections.Generic.IReadOnlyList<MprDiagnostic> diagnostics)
        : base(id, MprSectionKind.VariableTable, rawMarker, headerText, source, null,
            MprSpecialDefinitions.VariableTable, entries, [], [], diagnostics) => Variables = MprSnapshotList.ToSnapshotList(variables);
    public System.Collections.Generic.IReadOnlyList<MprVariable> Variables { get; }
}

/// <summary>
/// MPRCSYSTEM 语义容器；相对坐标系是容器的子 section
/// </summary>
public sealed class MprCoordinateContainerSection : MprSection
{
    /// <summary>
    /// SubSystems filters Children by type on every access and builds a new array each time,
    /// skipping children of other kinds.
    /// </summary>
    internal MprCoordinateContainerSection(MprSectionId id, string rawMarker, string headerText,
        MprSourceSpan source, System.Collections.Generic.IReadOnlyList<MprEntry> entries,
        System.Collections.Generic.IReadOnlyList<MprField> fields,
        System.Collections.Generic.IReadOnlyList<MprSection> children,
        System.Collections.Generic.IReadOnlyList<MprDiagnostic> diagnostics)
        : base(id, MprSectionKind.CoordinateContainer, rawMarker, headerText, source, null,
            MprSpecialDefinitions.CoordinateContainer, entries, fields, children, diagnostics)
    {
    }
    /// <summary>
    /// 从子节点筛选出坐标系
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<MprCoordinateSubSystemSection> SubSystems
        => Children.OfType<MprCoordinateSubSystemSection>().ToArray();
}

/// <summary>
/// 坐标系容器下的相对坐标系 section
/// </summary>
public sealed class MprCoordinateSubSystemSection : MprSection
{
    /// <summary>
    /// Always has no children; parentId links it to its container.
    /// </summary>
    internal MprCoordinateSubSystemSection(MprSectionId id, string rawMarker, string headerText,
        MprSourceSpan source, MprSectionId? parentId,
        System.Collections.Generic.IReadOnlyList<MprEntry> entries,
        System.Collections.Generic.IReadOnlyList<MprField> fields,
        System.Collections.Generic.IReadOnlyList<MprDiagnostic> diagnostics)
        : base(id, MprSectionKind.CoordinateSubSystem, rawMarker, headerText, source, parentId,
            MprSpecialDefinitions.CoordinateSubSystem, entries, fields, [], diagnostics)
    {
    }
}

/// <summary>
/// MPRCONTOUR 的语义 section
/// </summary>
public sealed class MprContourSection : MprSection
{
    /// <summary>
    /// Elements filters Children to element sections on every access and allocates a new array each
    /// time.
    /// </summary>
    internal MprContourSection(MprSectionId id, string rawMarker, string headerText,
        MprSourceSpan source, System.Collections.Generic.IReadOnlyList<MprEntry> entries,
        System.Collections.Generic.IReadOnlyList<MprField> fields,
        System.Collections.Generic.IReadOnlyList<MprSection> children,
        System.Collections.Generic.IReadOnlyList<MprDiagnostic> diagnostics)
        : base(id, MprSectionKind.Contour, rawMarker, headerText, source, null,
            MprSpecialDefinitions.Contour, entries, fields, children, diagnostics)
    {
    }
    /// <summary>
    /// 从所有子集中抽取出 MprContourElementSection
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<MprContourElementSection> Elements
        => Children.OfType<MprContourElementSection>().ToArray();
}

/// <summary>
/// 轮廓的元素子 section
/// </summary>
public sealed class MprContourElementSection : MprSection
{
    /// <summary>
    /// A leaf with no children; parentId links it to the owning contour.
    /// </summary>
    internal MprContourElementSection(MprSectionId id, string rawMarker, string headerText,
        MprSourceSpan source, MprSectionId? parentId,
        System.Collections.Generic.IReadOnlyList<MprEntry> entries,
        System.Collections.Generic.IReadOnlyList<MprField> fields,
        System.Collections.Generic.IReadOnlyList<MprDiagnostic> diagnostics)
        : base(id, MprSectionKind.ContourElement, rawMarker, headerText, source, parentId,
            MprSpecialDefinitions.ContourElement, entries, fields, [], diagnostics)
    {
    }
}

/// <summary>
/// 宏 section；<see cref="Code"/> + <see cref="Definition"/>， <see cref="Definition"/>
/// 能提供字段的类型化接口
/// </summary>
public class MprMacroSection : MprSection
{
    /// <summary>
    /// The Definition property hides the base one and casts it back to a macro definition, so
    /// IsStandard is true only when a definition was passed here.
    /// </summary>
    internal MprMacroSection(MprSectionId id, MprSectionKind kind, string rawMarker, string headerText,
        MprSourceSpan source, MprMacroCode code, MprMacroDefinition? definition,
        System.Collections.Generic.IReadOnlyList<MprEntry> entries,
        System.Collections.Generic.IReadOnlyList<MprField> fields,
        System.Collections.Generic.IReadOnlyList<MprDiagnostic> diagnostics)
        : base(id, kind, rawMarker, headerText, source, null, definition,
            entries, fields, [], diagnostics) => Code = code;
    /// <summary>
    /// 原始宏码
    /// </summary>
    public MprMacroCode Code { get; }
    /// <summary>
    /// 标准宏定义；非标准宏为 null
    /// </summary>
    public new MprMacroDefinition? Definition => (MprMacroDefinition?)base.Definition;
    /// <summary>
    /// 判断该宏是否有标准宏定义
    /// </summary>
    public bool IsStandard => Definition is not null;
}

/// <summary>
/// 扩展宏的语义 section；没有标准定义，<see cref="MprMacroSection.Definition"/> 为 null
/// </summary>
public sealed class MprExtensionMacroSection : MprMacroSection
{
    /// <summary>
    /// Always passes a null definition, so IsStandard is false, and FindField can only scan the raw
    /// fields.
    /// </summary>
    internal MprExtensionMacroSection(MprSectionId id, string rawMarker, string headerText,
        MprSourceSpan source, MprMacroCode code, System.Collections.Generic.IReadOnlyList<MprEntry> entries,
        System.Collections.Generic.IReadOnlyList<MprField> fields,
        System.Collections.Generic.IReadOnlyList<MprDiagnostic> diagnostics)
        : base(id, MprSectionKind.ExtensionMacro, rawMarker, headerText, source, code, null,
            entries, fields, diagnostics)
    {
    }
}

/// <summary>
/// 结构可辨识但类型未知的 section，没有定义
/// </summary>
public sealed class MprUnknownSection : MprSection
{
    /// <summary>
    /// With a null definition, Parameters returns Fields unchanged and FindField and
    /// FindDefinedField never use slots.
    /// </summary>
    internal MprUnknownSection(MprSectionId id, string rawMarker, string headerText,
        MprSourceSpan source, MprSectionId? parentId,
        System.Collections.Generic.IReadOnlyList<MprEntry> entries,
        System.Collections.Generic.IReadOnlyList<MprField> fields,
        System.Collections.Generic.IReadOnlyList<MprSection> children,
        System.Collections.Generic.IReadOnlyList<MprDiagnostic> diagnostics)
        : base(id, MprSectionKind.Unknown, rawMarker, headerText, source, parentId,
            null, entries, fields, children, diagnostics)
    {
    }
}
