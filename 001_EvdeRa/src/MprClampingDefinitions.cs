/*
 * Defines the fields of the clamping fixture section owned by macro 115: an activation group, a
 * carrier X position, a fixture count, a coordinate system reference and eight numbered slots of
 * per-fixture fields. AddTo registers everything in a fixed order: activation first, then the
 * three shared fields, then each slot's seven fields from slot 1 to slot 8.
 */
namespace EvdeRa;

internal static class MprClampingDefinitions {
  /// <summary>
  /// Static fields initialize in textual order, so Owner must stay first; Number and every Slot
  /// constructor read it.
  /// </summary>
  internal static readonly MprSectionDefinitionId Owner =
    MprSectionDefinitionId.ForMacro(115);

  /// <summary>
  /// Each key is a prefix plus the slot index, so slot 3 gets YA3, TY3, WI3, WG3, W13, TR3 and VA3.
  /// </summary>
  internal sealed class Slot {
    internal readonly MprFieldDefinition<double> Y;
    internal readonly MprFieldDefinition<int> Type;
    internal readonly MprFieldDefinition<double> Angle;
    internal readonly MprFieldDefinition<double> BaseAngle;
    internal readonly MprFieldDefinition<double> CompoundAngle;
    internal readonly MprFieldDefinition<double> Translation;
    internal readonly MprFieldDefinition<bool> Vacuum;

    public Slot(int index) {
      Y = Number($"YA{index}", $"夹具 {index} 位置 Y", MprUnit.Millimeter);
      Type = MprDefinitionFactory.Integer(
        Owner,
        $"TY{index}",
        $"夹具 {index} 标识",
        MprUnit.Identifier,
        MprFieldCategory.Normal);
      Angle = Number(
        $"WI{index}", $"夹具 {index} 支座角度", MprUnit.Degree);
      BaseAngle = Number(
        $"WG{index}", $"夹具 {index} 底板角度", MprUnit.Degree);
      CompoundAngle = Number(
        $"W1{index}", $"夹具 {index} 复合件角度", MprUnit.Degree);
      Translation = Number(
        $"TR{index}", $"夹具 {index} 复合件相对位移", MprUnit.Millimeter);
      Vacuum = MprDefinitionFactory.Boolean(
        Owner,
        $"VA{index}",
        $"夹具 {index} 真空",
        MprFieldCategory.ProcessParameter);
    }

    /// <summary>
    /// A new array is built on each access, in the order AddTo registers the fields.
    /// </summary>
    internal IEnumerable<MprFieldDefinition> Fields => new MprFieldDefinition[] {
      Y, Type, Angle, BaseAngle, CompoundAngle, Translation, Vacuum
    };
  }

  internal static readonly MprActivationDefinitions Activation = new(Owner);
  internal static readonly MprFieldDefinition<double> X =
    Number("XA", "托架中心 X", MprUnit.Millimeter);
  internal static readonly MprFieldDefinition<int> Count =
    MprDefinitionFactory.Integer(
      Owner, "AN", "夹具数量", MprUnit.Count, MprFieldCategory.Normal);
  internal static readonly MprFieldDefinition<MprCoordinateSystemId>
    CoordinateSystem = MprDefinitionFactory.CoordinateSystemId(
      Owner, "KO", "坐标系引用");
  /// <summary>
  /// Range(1, 8) yields indices 1 to 8, so Slots[0] holds slot 1.
  /// </summary>
  internal static readonly Slot[] Slots = Enumerable.Range(1, 8)
    .Select(index => new Slot(index))
    .ToArray();

  internal static void AddTo(MprDefinitionBuilder builder) {
    Activation.AddTo(builder);
    foreach (MprFieldDefinition field in new MprFieldDefinition[] {
      X, Count, CoordinateSystem
    }.Concat(Slots.SelectMany(slot => slot.Fields))) {
      builder.Add(field);
    }
  }

  /// <summary>
  /// This is the shared helper for Normal-category numeric fields of this owner.
  /// </summary>
  private static MprFieldDefinition<double> Number(
    string key, string name, MprUnit unit) =>
    MprDefinitionFactory.Number(
      Owner, key, name, unit, MprFieldCategory.Normal);
}
