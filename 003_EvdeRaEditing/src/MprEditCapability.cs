/*
 * Derives a field's allowed edits from how many times it occurs.
 */
namespace EvdeRa.Editing;

/// <summary>判断单个字段可以执行的局部操作。</summary>
public sealed record MprEditCapability(MprField Field, bool CanReplace, bool CanInsert, bool CanRemove, bool CanRemoveAll, string? Reason)
{
    public static MprEditCapability Describe(MprField field)
    {
        ArgumentNullException.ThrowIfNull(field);
        var singleOccurrence = field.Occurrences.Count == 1;
        // A field that occurs twice allows only RemoveAll and gets a reason; an absent field
        // allows only Insert.
        return new MprEditCapability(field, singleOccurrence, !field.IsPresent, singleOccurrence, field.IsPresent, field.Occurrences.Count > 1 ? "存在重复项，请选择一次出现或明确删除全部。" : null);
    }
}
