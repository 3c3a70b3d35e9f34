/*
 * Holds the one shared set of built-in macro definitions, indexed by macro code, and exposes the
 * special-section definitions by forwarding to MprSpecialDefinitions.
 */
namespace EvdeRa;

internal sealed class MprDefinitionCatalog
{
    /// <summary>
    /// The static initializer creates this instance once, so the macro list is built only on the
    /// type's first use.
    /// </summary>
    public static MprDefinitionCatalog Default { get; } = new();
    private readonly IReadOnlyDictionary<MprMacroCode, MprMacroDefinition> _macros;

    private MprDefinitionCatalog()
    {
        IReadOnlyList<MprMacroDefinition> builders = MprMacroDefinitions.Build();
        Macros = MprSnapshotList.ToSnapshotList(builders);
        // ToDictionary throws if two macros share a code, so a duplicate code makes Default fail
        // to initialize.
        _macros = Macros.ToDictionary(definition => definition.Code);
    }

    public IReadOnlyList<MprMacroDefinition> Macros { get; }

    public MprMacroDefinition? FindMacro(MprMacroCode code)
        => _macros.GetValueOrDefault(code);

    internal MprSpecialSectionDefinition Header => MprSpecialDefinitions.Header;
    internal MprSpecialSectionDefinition VariableTable => MprSpecialDefinitions.VariableTable;
    internal MprSpecialSectionDefinition CoordinateContainer => MprSpecialDefinitions.CoordinateContainer;
    internal MprSpecialSectionDefinition CoordinateSubSystem => MprSpecialDefinitions.CoordinateSubSystem;
    internal MprSpecialSectionDefinition Contour => MprSpecialDefinitions.Contour;
    internal MprSpecialSectionDefinition ContourElement => MprSpecialDefinitions.ContourElement;
}
