/*
 * Collects field and command definitions for one section id and turns them into a special-section
 * or macro definition. Callers add declared definitions through the two Add overloads, may add
 * keys seen in source through AddObservedFields, and then call BuildSpecial or BuildMacro. A
 * single key set holds every field raw key and alias. The first field to claim a key keeps it: a
 * later field with the same raw key is dropped, while an alias clash throws.
 */
namespace EvdeRa;

/// <summary>MacroDef/CycleDef 组装草稿：原始说明、NOK 记录与观察名使用 first-wins 保证确定性诊断。</summary>
internal sealed class MprDefinitionBuilder
{
    private readonly List<MprFieldDefinition> _fields = [];
    private readonly List<MprCommandDefinition> _commands = [];
    /// <summary>
    /// Raw keys and aliases share this set, which matches the uniqueness the section constructor
    /// checks when the definition is built.
    /// </summary>
    private readonly HashSet<string> _fieldKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _commandKeys = new(StringComparer.Ordinal);

    public MprDefinitionBuilder(MprSectionDefinitionId id, string displayName)
    { Id = id; DisplayName = displayName; }

    public MprSectionDefinitionId Id { get; }
    public string DisplayName { get; }

    public void Add(MprFieldDefinition definition)
    {
        if (definition.Owner != Id) throw new InvalidOperationException($"字段 '{definition.Id}' 的 owner 与 builder '{Id}' 不一致。");
        // 对应旧 MprFile NOK 字段分支：保留第一个原始表达式并忽略后续重复。
        if (!_fieldKeys.Add(definition.RawKey)) return;
        foreach (string alias in definition.Aliases)
        {
            // The raw key is recorded before the aliases are checked, so an alias equal to its own
            // field's raw key also throws.
            if (!_fieldKeys.Add(alias)) throw new InvalidOperationException($"字段 '{definition.Id}' 的 alias '{alias}' 冲突。");
        }
        _fields.Add(definition);
    }

    public void Add(MprCommandDefinition definition)
    {
        if (definition.Owner != Id || !_commandKeys.Add(definition.RawKey))
            throw new InvalidOperationException($"命令 Definition '{definition.Id}' 重复或 owner 不一致。");
        _commands.Add(definition);
    }

    /// <summary>Preserved 字段与旧回灌均调用；观察结果只补 Definition，不覆盖静态声明或来源。</summary>
    public void AddObservedFields(params IEnumerable<string> keys)
    {
        string[] observed = keys.ToArray();
        // 第一个观察到的工具名是 canonical key，其余工具名变体只作 alias。
        if (observed.Any(IsToolKey) && !observed.Any(key => _fieldKeys.Contains(key) && IsToolKey(key)))
        {
            string canonical = observed.First(IsToolKey);
            string[] aliases = ["TNO", "T_", "T"];
            Add(MprDefinitionFactory.String(Id, canonical, "刀具号", MprFieldCategory.Tool,
                                            MprUnit.Identifier, [.. aliases.Where(key => key != canonical)]));
        }

        foreach (string key in observed)
        {
            // Keys already registered, as a raw key or an alias, keep their declared definition.
            if (_fieldKeys.Contains(key)) continue;
            MprFieldDefinition definition = key switch
            {
                "??" => MprDefinitionFactory.Condition(Id, key, "加工条件"),
                "EN" => MprDefinitionFactory.Condition(Id, key, "启用条件"),
                "KO" => MprDefinitionFactory.CoordinateSystemId(Id, key, "坐标系引用"),
                "KM" or "NM" or "KAT" or "MNM" => MprDefinitionFactory.String(Id, key, key, MprFieldCategory.Metadata),
                _ => MprDefinitionFactory.String(Id, key)
            };
            Add(definition);
        }
    }

    public MprSpecialSectionDefinition BuildSpecial()
        => new MprSpecialSectionDefinition(Id, DisplayName, _fields, _commands);

    public MprMacroDefinition BuildMacro(MprMacroCode code, MprStandardMacroId standardId, string officialName)
        => new MprMacroDefinition(Id, DisplayName, code, standardId, officialName, _fields, _commands);

    private static bool IsToolKey(string key) => key is "TNO" or "T_" or "T";
}
