/*
 * Maps a clamping macro section into a console operation. The activation condition and enable
 * field go to the base operation, and the scalar fields are read directly. One slot object is
 * built for each entry of the shared slot definition table, so the number of slots follows that
 * table and not the value of the Count field.
 */
namespace EvdeRa;

public sealed class MprClampingConsole : MprOperation
{
    internal MprClampingConsole(MprDocument document, MprMacroSection source)
        : base(document, source,
            source.Get(MprClampingDefinitions.Activation.Condition),
            source.Get(MprClampingDefinitions.Activation.Enable))
    {
        X = source.Get(MprClampingDefinitions.X);
        Count = source.Get(MprClampingDefinitions.Count);
        CoordinateSystem = source.Get(MprClampingDefinitions.CoordinateSystem);
        var slots = MprClampingDefinitions.Slots;
        var mappedSlots = new MprClampSlot[slots.Length];
        // Index is 1-based, so the first definition becomes slot 1.
        for (var index = 0; index < mappedSlots.Length; index++)
        {
            mappedSlots[index] = new MprClampSlot(source, slots[index], index + 1);
        }
        // mappedSlots is a local array and is not referenced after this line.
        Slots = MprSnapshotList.FromOwnedArray(mappedSlots);
    }

    public MprField<double> X { get; }
    public MprField<int> Count { get; }
    public MprField<MprCoordinateSystemId> CoordinateSystem { get; }
    public IReadOnlyList<MprClampSlot> Slots { get; }
}

public sealed class MprClampSlot
{
    /// <summary>
    /// Each slot reads its seven fields from the same macro section, using only the definitions
    /// that belong to that slot.
    /// </summary>
    internal MprClampSlot(MprMacroSection source, MprClampingDefinitions.Slot definitions, int index)
    {
        Index = index;
        Y = source.Get(definitions.Y);
        Type = source.Get(definitions.Type);
        Angle = source.Get(definitions.Angle);
        BaseAngle = source.Get(definitions.BaseAngle);
        CompoundAngle = source.Get(definitions.CompoundAngle);
        Translation = source.Get(definitions.Translation);
        Vacuum = source.Get(definitions.Vacuum);
    }

    public int Index { get; }
    public MprField<double> Y { get; }
    public MprField<int> Type { get; }
    public MprField<double> Angle { get; }
    public MprField<double> BaseAngle { get; }
    public MprField<double> CompoundAngle { get; }
    public MprField<double> Translation { get; }
    public MprField<bool> Vacuum { get; }
}
