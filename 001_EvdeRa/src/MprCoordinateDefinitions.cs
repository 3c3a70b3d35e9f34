/*
 * Declares the coordinate subsystem section: an id field, an XYZ position, two Z-axis rotations
 * around a tilt of the new X axis, and a mirror flag. Build adds the eight typed fields in
 * declaration order, then the XF, YF and ZF observed keys, and returns the special section.
 */
namespace EvdeRa;

internal static class MprCoordinateDefinitions {
  internal static readonly MprSectionDefinitionId Owner =
    new("CoordinateSubSystem");

  /// <summary>
  /// The id uses the same coordinate system id type as the KO references in the clamping and
  /// contour sections.
  /// </summary>
  internal static readonly MprFieldDefinition<MprCoordinateSystemId> Id =
    MprDefinitionFactory.CoordinateSystemId(Owner, "NR", "坐标系 ID");
  internal static readonly MprFieldDefinition<double> X =
    MprDefinitionFactory.Number(
      Owner, "XP", "X 位置", MprUnit.Millimeter, MprFieldCategory.Normal);
  internal static readonly MprFieldDefinition<double> Y =
    MprDefinitionFactory.Number(
      Owner, "YP", "Y 位置", MprUnit.Millimeter, MprFieldCategory.Normal);
  internal static readonly MprFieldDefinition<double> Z =
    MprDefinitionFactory.Number(
      Owner, "ZP", "Z 位置", MprUnit.Millimeter, MprFieldCategory.Normal);
  /// <summary>
  /// Build keeps Rotation1, Tilt and Rotation2 in this order, matching their labels as first
  /// rotation, tilt and second rotation.
  /// </summary>
  internal static readonly MprFieldDefinition<double> Rotation1 =
    MprDefinitionFactory.Number(
      Owner, "D1", "第一次 Z 轴旋转", MprUnit.Degree, MprFieldCategory.Normal);
  internal static readonly MprFieldDefinition<double> Tilt =
    MprDefinitionFactory.Number(
      Owner, "KI", "新 X 轴倾斜", MprUnit.Degree, MprFieldCategory.Normal);
  internal static readonly MprFieldDefinition<double> Rotation2 =
    MprDefinitionFactory.Number(
      Owner, "D2", "第二次 Z 轴旋转", MprUnit.Degree, MprFieldCategory.Normal);
  /// <summary>
  /// Mirror is an integer field with no unit, not a boolean.
  /// </summary>
  internal static readonly MprFieldDefinition<int> Mirror =
    MprDefinitionFactory.Integer(
      Owner, "MI", "镜像标记", MprUnit.None, MprFieldCategory.Normal);

  internal static MprSpecialSectionDefinition Build() {
    var builder = new MprDefinitionBuilder(Owner, "坐标子系统");
    foreach (MprFieldDefinition field in new MprFieldDefinition[] {
      Id, X, Y, Z, Rotation1, Tilt, Rotation2, Mirror
    }) {
      builder.Add(field);
    }
    // XF, YF and ZF are only observed, unlike the typed XP, YP and ZP positions.
    builder.AddObservedFields("XF", "YF", "ZF");
    return builder.BuildSpecial();
  }
}
