/*
 * Names machining operation kinds and their parameters as enums with fixed numeric values, so a
 * cast from a stored integer maps to the same member whatever the declaration order.
 */
namespace EvdeRa.Editing;

/// <summary>Identifies a consequential machining instruction.</summary>
public enum MprMachiningKind
{
    /// <summary>
    /// The values start at 102 and skip numbers, so zero and any unlisted integer cast to an
    /// unnamed kind; Enum.IsDefined tells which ones are listed.
    /// </summary>
    VerticalDrilling = 102,
    HorizontalDrilling = 103,
    AngledDrilling = 104,
    ContourMilling = 105,
    Sawing = 109,
    Pocket = 112,
}

/// <summary>Documented consequential machining parameters.</summary>
public enum MprMachiningParameter
{
    /// <summary>
    /// The values run from 0 to 48 without gaps, and X is the enum's default value.
    /// </summary>
    X = 0,
    Y = 1,
    Z = 2,
    EndX = 3,
    EndY = 4,
    Diameter = 5,
    Depth = 6,
    Count = 7,
    Spacing = 8,
    PositionMode = 9,
    SeriesLength = 10,
    SeriesAngle = 11,
    DrillMode = 12,
    Direction = 13,
    FreeAngle = 14,
    AAngle = 15,
    CAngle = 16,
    ToolAxis = 17,
    StepDepth = 18,
    Retraction = 19,
    Dwell = 20,
    Length = 21,
    Width = 22,
    CornerRadius = 23,
    PocketDiameter = 24,
    Angle = 25,
    MillingDirection = 26,
    LateralStep = 27,
    Feed = 28,
    ZFeed = 29,
    StartReference = 30,
    EndReference = 31,
    Forward = 32,
    Compensation = 33,
    Approach = 34,
    Exit = 35,
    VerticalMotion = 36,
    Offset = 37,
    ProlongStart = 38,
    ProlongEnd = 39,
    GrooveWidth = 40,
    EndZ = 41,
    SawDepthMode = 42,
    InsertMode = 43,
    SawMode = 44,
    ScoringDepth = 45,
    ScoringZ = 46,
    ScoringOffset = 47,
    ScoringMode = 48,
}
