/*
 * Shared enumerations for bound MPR documents, plus two delegates used to parse and format typed
 * field values. They classify sections, diagnostics, field and value states, units, and the
 * contour, drilling, trimming, pocket and material details of machining operations. Most enums
 * rely on implicit numbering from zero, so their first member is the default value.
 */
namespace EvdeRa;
/// <summary>
/// The default value is Active.
/// </summary>
public enum MprActivationState { Active, Inactive, ContextRequired, Invalid }
public enum MprAngledDrillingToolAxisMode { PerpendicularToActivePlane, FreeOrientation, IncompleteFreeOrientation }
public enum MprBoardArrangement { Unspecified, LeftRight }
public enum MprBoardPairStatus { Complete, FrontOnly, BackOnly }
public enum MprBoardSide { Front, Back }
public enum MprBoundaryRelation { Unavailable, Inside, FullyOutside, PartiallyOutside, OutsideBoard, NotRequired }
public enum MprContourCommand { Unknown, StartPoint, Line, Arc, CornerRounding, CorrectedCornerRounding, Chamfer, SplitLine, SplitArc }
/// <summary>
/// Flags with power-of-two values so sources combine; for example, Command | Projected equals 3,
/// and None (0) means no source.
/// </summary>
[Flags]
public enum MprContourEndpointSource { None = 0, Command = 1, Projected = 2, Derived = 4 }
public enum MprContourMillingAxialState { Unavailable, AboveWorkpiece, TopSurface, PartialDepth, FullThickness, ThroughBottom }
public enum MprContourMillingCompensationState { NotEvaluated, Centerline, Resolved, Unavailable, Unsupported }
public enum MprContourMillingPathState { Unresolved, Range, ClosedLoop }
public enum MprContourSegmentKind { Line, Arc }
public enum MprContourTraversalDirection { Unresolved, Forward, Reverse }
public enum MprCoordinateSystemKind { Predefined, Custom }
public enum MprCoordinateSystemState { Resolved, ContextRequired, Invalid }
/// <summary>
/// Implicit values 0, 1 and 2 order severities, so Error compares greater than Warning.
/// </summary>
public enum MprDiagnosticSeverity { Info, Warning, Error }
public enum MprDiagnosticStage { Source, Syntax, Binding, Evaluation, Semantic, Geometry, Pairing, Editing }
public enum MprDrillingPathLengthSource { FileTi, ThroughWorkpiece }
/// <summary>
/// Expression failure kinds, with None (0) as the default for success.
/// </summary>
internal enum MprExpressionError { None, Syntax, MissingVariable, RuntimeContextRequired, UnsupportedFunction, InvalidArgument, DivisionByZero }
public enum MprFieldCategory { Normal, Condition, Metadata, Tool, Direction, ProcessParameter, SourceOnly, DifferInline, BoolText }
/// <summary>
/// Contravariant in T, so a formatter for a base type can be used where one for a derived type is
/// expected.
/// </summary>
internal delegate string MprFieldFormatter<in T>(T value);
public enum MprFieldOccurrencePolicy { First, Last }
/// <summary>
/// Receives a parse context for T and yields a parsed value of T.
/// </summary>
internal delegate MprParsedFieldValue<T> MprFieldParser<T>(MprFieldParseContext<T> context);
/// <summary>
/// Missing is 0, so an unset field state reads as Missing.
/// </summary>
public enum MprFieldState { Missing, Literal, ResolvedExpression, Standard, ContextRequired, Unresolved, Invalid, MissingOptional, Ignored }
public enum MprHorizontalDrillingDirection { Unknown, XPositive, XNegative, YPositive, YNegative, FreeAngle }
public enum MprMaterialCoverage { Unavailable, Complete, MainPathOnly }
public enum MprMaterialVolumeState { Verified, Approximate, Unavailable }
public enum MprPocketStartZSource { ExplicitZa, WorkpieceTopDefault }
public enum MprProjectionState { Inactive, Complete, Partial, Unavailable, NotGeometric }
/// <summary>
/// Because ExtensionMacro comes after Macro, the numbers differ from MprSyntaxSectionKind from
/// Contour onward (6 here, 5 there). The two enums line up by name, not by a numeric cast.
/// </summary>
public enum MprSectionKind { Header, VariableTable, CoordinateContainer, CoordinateSubSystem, Macro, ExtensionMacro, Contour, ContourElement, Unknown }
/// <summary>
/// No member has an explicit value, so numbering follows declaration order: Workpiece is 0, Comment
/// is 1, and GluingPowerEdge is 58. Inserting or reordering members shifts every later value.
/// </summary>
public enum MprStandardMacroId
{
    Workpiece, Comment, DrillingVertical, DrillingHorizontal, DrillingWithAAngle, TrimmingVertical, GluingEdges, FlushTrimmingEdges, SnippingEdges, SawingVertical,
    PocketTrimmingVertical, TrimmingFromBelow, ClampingSingle, ClampingConsole, NcSubProgram, NcStop, TrimmingPolygon, Block, Sequence, PocketTrimmingHorizontal,
    SawingWithAAngle, SandingVertical, BlowOff, NotchCorner, TrimmingVerticalTraced, Measure, ClampingLongitudinalConsole, DrillingFromBelow, MeasureWorkpiecePosition, TrimmingHorizontal,
    RabbetPressureZone, ApplyTMoldEdge, Component, TrimmingWithAAngle, PocketTrimmingWithAAngle, TransportWorkpiece, TrimmingVerticalWithCAxis, PocketTrimmingFromBelow, GraphicalComment, NcSubProgramWithTool,
    ProjectContour, CfFlushTrimming, CfRouting, CfGluingEdges, CfPressureZone, CfSnipping, CfSanding, CfContour, RoundOffCorner, ChangeTechnologyParameter,
    PocketTrimmingFreeform, ReduceOffcuts, TransportWorkpiecePortal, GluingEasyEdge, CopyMilling, DowelingHorizontal, SawingContour, GroovingContour, GluingPowerEdge, DocumentOrigin
}
public enum MprToolGeometryKind { Unknown, Cylindrical }
public enum MprToolMotionKind { Cutting, Link }
public enum MprToolPositionBasis { DrillingAxis, ToolCenterPath, ProgramPath, PocketIllustration }
/// <summary>
/// Unknown is explicitly -1 and Manual is 0, so default(MprTrimmingMotionMode) is Manual, not
/// Unknown.
/// </summary>
public enum MprTrimmingMotionMode { Unknown = -1, Manual = 0, ClimbByDirection = 1, ConventionalByDirection = 2, ClimbByToolSelection = 3, ConventionalByToolSelection = 4 }
public enum MprTrimmingProcessingSide { Unknown, Left, Right, Center }
public enum MprTrimmingTransitionMode { Unknown, NoCheck, Tangent, Side, Vertical }
public enum MprUnit { None, Millimeter, Degree, Count, Boolean, Identifier, Unknown, MeterPerMinute, Percent }
public enum MprValueOrigin { Unavailable, Literal, Expression, FormatDefault, RawText }
public enum MprValueTextStyle { Unquoted, Quoted, MultilineQuoted }
/// <summary>
/// Members are numbered in order: the first five are 0 to 4, the FromBelow set is 5 to 9, and
/// UserDefined is 10.
/// </summary>
public enum MprVerticalDrillingModeKind
{
    SlowFastToDepth, FastFastToDepth, SlowFastSlowThrough, FastFastFastThrough, DrillingWithReturn,
    SlowFastToDepthFromBelow, FastFastToDepthFromBelow, SlowFastSlowThroughFromBelow, FastFastFastThroughFromBelow, DrillingWithReturnFromBelow, UserDefined
}
