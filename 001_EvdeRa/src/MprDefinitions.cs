/*
 * Defines the shapes that sections, fields and commands are matched and bound against. A section
 * definition indexes its fields by raw key and alias, and its commands by raw key, and rejects
 * duplicates when it is built; field lookups return slots that address fields by position. Typed
 * field definitions carry a parser and a formatter. Bind picks one occurrence from the source
 * entries, parses it and wraps the result in a typed field, and Format writes a value back as
 * text. Special sections and macros share the base class; macros add a code, a standard id and an
 * official name.
 */
namespace EvdeRa;

/// <summary>内存库中的一个 Section 形状。内建声明与历史观察描述都使用这同一实体。</summary>
public abstract class MprSectionDefinition
{
    /// <summary>
    /// Maps every raw key and alias to the index of its field in Fields, so a lookup by alias
    /// resolves to the same slot as a lookup by raw key.
    /// </summary>
    private readonly Dictionary<string, int> _fieldsByKey;
    private readonly IReadOnlyDictionary<string, MprCommandDefinition> _commandsByKey;

    private protected MprSectionDefinition(
        MprSectionDefinitionId id,
        string displayName,
        IReadOnlyList<MprFieldDefinition> fields,
        IReadOnlyList<MprCommandDefinition> commands)
    {
        Id = id;
        DisplayName = displayName;
        Fields = MprSnapshotList.ToSnapshotList(fields);
        Commands = MprSnapshotList.ToSnapshotList(commands);

        // Built from Fields after the snapshot, so the stored indexes line up with Fields.
        var byKey = new Dictionary<string, int>(Fields.Count, StringComparer.Ordinal);
        for (int index = 0; index < Fields.Count; index++)
        {
            MprFieldDefinition field = Fields[index];
            // A raw key or alias used by two fields, or twice by one field, throws
            // InvalidOperationException, and the section definition is not created.
            AddUnique(byKey, field.RawKey, index, "字段");
            foreach (string alias in field.Aliases)
                AddUnique(byKey, alias, index, "字段别名");
        }

        var byCommand = new Dictionary<string, MprCommandDefinition>(StringComparer.Ordinal);
        foreach (MprCommandDefinition command in Commands)
            AddUnique(byCommand, command.RawKey, command, "命令");
        _fieldsByKey = byKey;
        _commandsByKey = byCommand;
    }

    public MprSectionDefinitionId Id { get; }
    public string DisplayName { get; }
    public IReadOnlyList<MprFieldDefinition> Fields { get; }
    public IReadOnlyList<MprCommandDefinition> Commands { get; }

    public MprFieldDefinition? FindField(string rawKey)
    {
        // Returns null when the key is neither a raw key nor an alias.
        return TryFindFieldSlot(rawKey, out int slot) ? Fields[slot] : null;
    }

    internal bool TryFindFieldSlot(string key, out int slot) => _fieldsByKey.TryGetValue(key, out slot);

    /// <summary>
    /// section 内字段身份的内部对位入口。
    /// 以 raw-key/alias 查找，并且查出的 definition 还必须精确等于被校验 id；
    /// 只有 RawKey 相同而 owner 不同的身份不会命中。
    /// </summary>
    internal bool TryFindFieldSlot(MprFieldDefinitionId id, out int slot)
    {
        // The null check covers a default id, whose RawKey is null and would make the dictionary
        // lookup throw. Because Id is built from the field's raw key, an id built from an alias
        // finds the slot but fails the equality test. For example, a field "TNO" with alias "T"
        // matches (owner, "TNO") but not (owner, "T").
        if (id.RawKey is not null
            && TryFindFieldSlot(id.RawKey, out slot)
            && Fields[slot].Id == id)
        {
            return true;
        }

        // Set to -1 on failure so the out value is never a valid index.
        slot = -1;
        return false;
    }

    public MprCommandDefinition? FindCommand(string rawKey)
        => _commandsByKey.GetValueOrDefault(rawKey);

    private static void AddUnique<T>(Dictionary<string, T> values, string key, T value, string kind)
    {
        if (!values.TryAdd(key, value)) throw new InvalidOperationException($"Definition '{kind}' key '{key}' 重复。");
    }
}

public sealed class MprSpecialSectionDefinition : MprSectionDefinition
{
    internal MprSpecialSectionDefinition(
        MprSectionDefinitionId id,
        string displayName,
        IReadOnlyList<MprFieldDefinition> fields,
        IReadOnlyList<MprCommandDefinition> commands)
        : base(id, displayName, fields, commands)
    {
    }
}

public sealed class MprMacroDefinition : MprSectionDefinition
{
    internal MprMacroDefinition(
        MprSectionDefinitionId id,
        string displayName,
        MprMacroCode code,
        MprStandardMacroId standardId,
        string officialName,
        IReadOnlyList<MprFieldDefinition> fields,
        IReadOnlyList<MprCommandDefinition> commands)
        : base(id, displayName, fields, commands)
    {
        Code = code;
        StandardId = standardId;
        OfficialName = officialName;
    }

    public MprMacroCode Code { get; }
    public MprStandardMacroId StandardId { get; }
    public string OfficialName { get; }
}

public abstract class MprFieldDefinition
{
    /// <summary>
    /// Stays empty unless assigned from inside the library after construction.
    /// </summary>
    public IReadOnlyList<string> Choices { get; internal set; } = [];
    public abstract Type ValueType { get; }

    internal abstract MprField Bind(
        MprSectionId sectionId,
        IReadOnlyList<MprValueEntry> occurrences,
        MprExpressionEngine expressionEngine);
    internal abstract MprField CreateMissing(MprSectionId sectionId);

    private protected MprFieldDefinition(
        MprSectionDefinitionId owner,
        string rawKey,
        IReadOnlyList<string> aliases,
        string displayName,
        string displayGroup,
        MprFieldCategory category,
        MprUnit unit,
        MprFieldOccurrencePolicy occurrencePolicy)
    {
        Owner = owner;
        RawKey = rawKey;
        Aliases = MprSnapshotList.ToSnapshotList(aliases);
        DisplayName = displayName;
        DisplayGroup = displayGroup;
        Category = category;
        Unit = unit;
        OccurrencePolicy = occurrencePolicy;
        // Id is derived only from the owner and the raw key, so aliases never affect identity.
        Id = new MprFieldDefinitionId(owner, rawKey);
    }

    public MprFieldDefinitionId Id { get; }
    public MprSectionDefinitionId Owner { get; }
    public string RawKey { get; }
    public IReadOnlyList<string> Aliases { get; }
    public string DisplayName { get; }
    public string DisplayGroup { get; }
    public MprFieldCategory Category { get; }
    public MprUnit Unit { get; }
    public MprFieldOccurrencePolicy OccurrencePolicy { get; }
}

public sealed class MprFieldDefinition<T> : MprFieldDefinition
{
    private readonly MprFieldParser<T> _parser;
    private readonly MprFieldFormatter<T> _formatter;

    internal MprFieldDefinition(
        MprSectionDefinitionId owner,
        string rawKey,
        IReadOnlyList<string> aliases,
        string displayName,
        string displayGroup,
        MprFieldCategory category,
        MprUnit unit,
        MprFieldOccurrencePolicy occurrencePolicy,
        MprFieldParser<T> parser,
        MprFieldFormatter<T> formatter)
        : base(owner, rawKey, aliases, displayName, displayGroup, category, unit, occurrencePolicy)
    {
        _parser = parser;
        _formatter = formatter;
    }

    public override Type ValueType => typeof(T);

    internal override MprField Bind(
        MprSectionId sectionId,
        IReadOnlyList<MprValueEntry> occurrences,
        MprExpressionEngine expressionEngine)
    {
        // With no occurrences the field is created as missing, and the parser is not called.
        if (occurrences.Count == 0) return CreateMissing(sectionId);
        // Any policy other than First takes the last occurrence. For example, occurrences [a, b,
        // c] give a under First and c otherwise.
        MprValueEntry selected = OccurrencePolicy == MprFieldOccurrencePolicy.First
            ? occurrences[0]
            : occurrences[^1];
        MprParsedFieldValue<T> parsed = _parser(new MprFieldParseContext<T>(this, sectionId, selected, expressionEngine));
        // The field keeps all occurrences as well as the selected one and its parsed result.
        return new MprField<T>(sectionId, this, occurrences, selected, parsed);
    }

    internal override MprField CreateMissing(MprSectionId sectionId) => MprField<T>.Missing(this, sectionId);

    /// <summary>
    /// Writing a value back uses the formatter that the factory paired with this field's parser.
    /// </summary>
    internal string Format(T value) => _formatter(value);
}

public sealed class MprCommandDefinition
{
    internal MprCommandDefinition(MprSectionDefinitionId owner, string rawKey, string displayName)
    {
        Owner = owner;
        RawKey = rawKey;
        DisplayName = displayName;
        // Like a field id, a command id pairs the owner with the raw key.
        Id = new MprCommandDefinitionId(owner, rawKey);
    }

    public MprCommandDefinitionId Id { get; }
    public MprSectionDefinitionId Owner { get; }
    public string RawKey { get; }
    public string DisplayName { get; }
}
