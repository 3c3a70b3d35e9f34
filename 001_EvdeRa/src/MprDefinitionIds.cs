/*
 * Value-equal identities for sections, fields and commands. Field and command ids pair the owning
 * section id with a raw key and print as "Owner.RawKey".
 */
namespace EvdeRa;

public readonly record struct MprSectionDefinitionId(string Value)
{
    public override string ToString() => Value;
    /// <summary>
    /// A macro section id reads "Macro:" followed by the macro code's own string form.
    /// </summary>
    internal static MprSectionDefinitionId ForMacro(int code) => new($"Macro:{new MprMacroCode(code)}");
}

public readonly record struct MprFieldDefinitionId(MprSectionDefinitionId Owner, string RawKey)
{
    public override string ToString() => $"{Owner}.{RawKey}";
}

public readonly record struct MprCommandDefinitionId(MprSectionDefinitionId Owner, string RawKey)
{
    public override string ToString() => $"{Owner}.{RawKey}";
}
