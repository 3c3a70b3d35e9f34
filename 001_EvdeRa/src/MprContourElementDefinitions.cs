/*
 * Declares the special section for contour elements, built from numeric fields, two coordinate
 * system references and eight commands that all share the ContourElement owner. Build registers
 * the fields first, then a set of observed keys, then the commands, and returns the finished
 * special section. Most numbers go through Number, which makes them millimeter SourceOnly fields.
 * Radius and Direction are built directly because they take extra key arguments and, for
 * Direction, a different unit and category.
 */
namespace EvdeRa;

internal static class MprContourElementDefinitions {
  /// <summary>
  /// Owner is declared before every field so that static initialization has set it before Number
  /// and Command read it.
  /// </summary>
  internal static readonly MprSectionDefinitionId Owner =
    new("ContourElement");

  internal static readonly MprFieldDefinition<double> Length =
    Number("L", "线段长度");
  internal static readonly MprFieldDefinition<double> X = Number("X", "命令 X");
  internal static readonly MprFieldDefinition<double> Y = Number("Y", "命令 Y");
  internal static readonly MprFieldDefinition<double> Z = Number("Z", "命令 Z");
  /// <summary>
  /// Keys with a leading dot are the projected counterparts of the plain keys and are kept as
  /// separate fields.
  /// </summary>
  internal static readonly MprFieldDefinition<double> ProjectedX =
    Number(".X", "投影 X");
  internal static readonly MprFieldDefinition<double> ProjectedY =
    Number(".Y", "投影 Y");
  internal static readonly MprFieldDefinition<double> ProjectedZ =
    Number(".Z", "投影 Z");
  internal static readonly MprFieldDefinition<double> CenterI =
    Number("I", "圆心 I");
  internal static readonly MprFieldDefinition<double> CenterJ =
    Number("J", "圆心 J");
  internal static readonly MprFieldDefinition<double> ProjectedCenterI =
    Number(".I", "投影圆心 I");
  internal static readonly MprFieldDefinition<double> ProjectedCenterJ =
    Number(".J", "投影圆心 J");
  /// <summary>
  /// Radius is built directly so that RD and .R can be passed as further key arguments next to R,
  /// while it stays SourceOnly in millimeters.
  /// </summary>
  internal static readonly MprFieldDefinition<double> Radius =
    MprDefinitionFactory.Number(
      Owner,
      "R",
      "半径",
      MprUnit.Millimeter,
      MprFieldCategory.SourceOnly,
      "RD",
      ".R");
  /// <summary>
  /// Direction has no unit, uses the Direction category and also takes the .DS key.
  /// </summary>
  internal static readonly MprFieldDefinition<double> Direction =
    MprDefinitionFactory.Number(
      Owner,
      "DS",
      "圆弧方向",
      MprUnit.None,
      MprFieldCategory.Direction,
      ".DS");
  internal static readonly MprFieldDefinition<double> SplitDistance =
    Number("AV", "距实际点的分开距离");
  internal static readonly MprFieldDefinition<double> ConstructionDistance =
    Number("AK", "距构造点的分开距离");
  /// <summary>
  /// The command and projected references use separate keys, KO and .KO, both typed as coordinate
  /// system ids.
  /// </summary>
  internal static readonly MprFieldDefinition<MprCoordinateSystemId>
    CoordinateSystem =
      MprDefinitionFactory.CoordinateSystemId(Owner, "KO", "命令坐标系引用");
  internal static readonly MprFieldDefinition<MprCoordinateSystemId>
    ProjectedCoordinateSystem =
      MprDefinitionFactory.CoordinateSystemId(Owner, ".KO", "投影坐标系引用");

  /// <summary>
  /// Command keys share the field owner and are registered only after all fields in Build.
  /// </summary>
  internal static readonly MprCommandDefinition StartPoint =
    Command("KP", "轮廓起点");
  internal static readonly MprCommandDefinition Line =
    Command("KL", "直线");
  internal static readonly MprCommandDefinition Arc =
    Command("KA", "圆弧");
  internal static readonly MprCommandDefinition CornerRounding =
    Command("KR", "圆角");
  internal static readonly MprCommandDefinition CorrectedCornerRounding =
    Command("KKR", "修正圆角");
  internal static readonly MprCommandDefinition Chamfer =
    Command("KF", "倒角");
  internal static readonly MprCommandDefinition SplitLine =
    Command("KSL", "在直线上分开");
  internal static readonly MprCommandDefinition SplitArc =
    Command("KSA", "在圆上分开");

  /// <summary>
  /// A fresh builder is created on each call, and registration follows the array orders below.
  /// </summary>
  internal static MprSpecialSectionDefinition Build() {
    var builder = new MprDefinitionBuilder(Owner, "轮廓元素");
    foreach (MprFieldDefinition field in new MprFieldDefinition[] {
      Length, X, Y, Z, ProjectedX, ProjectedY, ProjectedZ, CenterI, CenterJ,
      ProjectedCenterI, ProjectedCenterJ, Radius, Direction,
      SplitDistance, ConstructionDistance, CoordinateSystem,
      ProjectedCoordinateSystem
    }) {
      builder.Add(field);
    }
    // These keys are added as observed fields with no unit or category given; WI appears both
    // plain and with a dot.
    builder.AddObservedFields(".WAZ", ".WI", ".WO", ".WZ", "WI");
    foreach (MprCommandDefinition command in new MprCommandDefinition[] {
      StartPoint, Line, Arc, CornerRounding, CorrectedCornerRounding,
      Chamfer, SplitLine, SplitArc
    }) {
      builder.Add(command);
    }
    return builder.BuildSpecial();
  }

  /// <summary>
  /// This is the helper for the SourceOnly millimeter numbers that most fields use.
  /// </summary>
  private static MprFieldDefinition<double> Number(string key, string name) {
    return MprDefinitionFactory.Number(
      Owner, key, name, MprUnit.Millimeter, MprFieldCategory.SourceOnly);
  }

  private static MprCommandDefinition Command(string key, string name) {
    return MprDefinitionFactory.Command(Owner, key, name);
  }
}
