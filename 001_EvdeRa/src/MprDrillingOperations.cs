/*
 * Models drilling macros as operations that share one base. MprDrillingOperation passes the
 * activation condition and enable fields to MprOperation, and reads position, count, spacing,
 * diameter and depth through a common definition set that each subclass supplies. The vertical,
 * horizontal and angled classes add their own fields from their own definition tables, and each
 * reads its coordinate system through its common set. The vertical class derives nullable
 * drill-mode flags, and the angled class classifies its tool axis from which angle fields are
 * present.
 */
namespace EvdeRa;

public abstract class MprDrillingOperation : MprOperation
{
    /// <summary>
    /// private protected allows only subclasses in this assembly to call this constructor. Callers
    /// pass the activation and common definition sets that match the macro being read.
    /// </summary>
    private protected MprDrillingOperation(MprDocument document, MprMacroSection source,
        MprActivationDefinitions activation, MprDrillingCommonDefinitions common)
        : base(document, source, source.Get(activation.Condition), source.Get(activation.Enable))
    {
        X = source.Get(common.X);
        Y = source.Get(common.Y);
        Z = source.Get(common.Z);
        Count = source.Get(common.Count);
        Spacing = source.Get(common.Spacing);
        Diameter = source.Get(common.Diameter);
        Depth = source.Get(common.Depth);
    }

    public MprField<double> X { get; }
    public MprField<double> Y { get; }
    public MprField<double> Z { get; }
    public MprField<int> Count { get; }
    public MprField<double> Spacing { get; }
    public MprField<double> Diameter { get; }
    public MprField<double> Depth { get; }
}

/// <summary>
/// The base constructor receives the vertical drilling tables, so the shared fields are read with
/// this macro's own definitions.
/// </summary>
public sealed class MprVerticalDrillingOperation : MprDrillingOperation
{
    internal MprVerticalDrillingOperation(MprDocument document, MprMacroSection source)
        : base(document, source, MprVerticalDrillingDefinitions.Activation, MprVerticalDrillingDefinitions.Common)
    {
        PositionMode = source.Get(MprVerticalDrillingDefinitions.PositionMode);
        SeriesLength = source.Get(MprVerticalDrillingDefinitions.SeriesLength);
        SeriesAngle = source.Get(MprVerticalDrillingDefinitions.SeriesAngle);
        DrillMode = source.Get(MprVerticalDrillingDefinitions.DrillMode);
        CoordinateSystem = source.Get(MprVerticalDrillingDefinitions.Common.CoordinateSystem);
        Tool = source.Get(MprVerticalDrillingDefinitions.Tool);
    }

    public MprField<int> PositionMode { get; }
    public MprField<double> SeriesLength { get; }
    public MprField<double> SeriesAngle { get; }
    public MprField<MprVerticalDrillingMode> DrillMode { get; }
    /// <summary>
    /// Each flag is null when DrillMode has no value; otherwise it is read from the mapped mode. A
    /// null result means the mode could not be obtained, which is not the same as false.
    /// </summary>
    public bool? IsThrough =>
        DrillMode.TryGetValue(out var mode) ? mode.IsThrough : null;
    public bool? IsFromBelow =>
        DrillMode.TryGetValue(out var mode) ? mode.IsFromBelow : null;
    public bool? IsDepthEffective =>
        DrillMode.TryGetValue(out var mode) ? mode.IsDepthEffective : null;
    public MprField<MprCoordinateSystemId> CoordinateSystem { get; }
    public MprField<string> Tool { get; }
}

public sealed class MprHorizontalDrillingOperation : MprDrillingOperation
{
    internal MprHorizontalDrillingOperation(MprDocument document, MprMacroSection source)
        : base(document, source, MprHorizontalDrillingDefinitions.Activation, MprHorizontalDrillingDefinitions.Common)
    {
        PositionMode = source.Get(MprHorizontalDrillingDefinitions.PositionMode);
        SeriesLength = source.Get(MprHorizontalDrillingDefinitions.SeriesLength);
        Direction = source.Get(MprHorizontalDrillingDefinitions.Direction);
        FreeAngle = source.Get(MprHorizontalDrillingDefinitions.FreeAngle);
        CoordinateSystem = source.Get(MprHorizontalDrillingDefinitions.Common.CoordinateSystem);
        Tool = source.Get(MprHorizontalDrillingDefinitions.Tool);
    }

    public MprField<int> PositionMode { get; }
    public MprField<double> SeriesLength { get; }
    public MprField<MprHorizontalDrillingDirection> Direction { get; }
    public MprField<double> FreeAngle { get; }
    public MprField<MprCoordinateSystemId> CoordinateSystem { get; }
    public MprField<string> Tool { get; }
}

public sealed class MprAngledDrillingOperation : MprDrillingOperation
{
    internal MprAngledDrillingOperation(MprDocument document, MprMacroSection source)
        : base(document, source, MprAngledDrillingDefinitions.Activation, MprAngledDrillingDefinitions.Common)
    {
        CenterX = source.Get(MprAngledDrillingDefinitions.CenterX);
        CenterY = source.Get(MprAngledDrillingDefinitions.CenterY);
        SeriesLength = source.Get(MprAngledDrillingDefinitions.SeriesLength);
        AAngle = source.Get(MprAngledDrillingDefinitions.AAngle);
        CAngle = source.Get(MprAngledDrillingDefinitions.CAngle);
        DrillMode = source.Get(MprAngledDrillingDefinitions.DrillMode);
        OriginalIndex = source.Get(MprAngledDrillingDefinitions.OriginalIndex);
        Tool = source.Get(MprAngledDrillingDefinitions.Tool);
        CoordinateSystem = source.Get(MprAngledDrillingDefinitions.Common.CoordinateSystem);
    }

    /// <summary>
    /// CenterX and CenterY are read separately from the base X and Y, so an angled drilling carries
    /// both pairs.
    /// </summary>
    public MprField<double> CenterX { get; }
    public MprField<double> CenterY { get; }
    public MprField<double> SeriesLength { get; }
    public MprField<double> AAngle { get; }
    public MprField<double> CAngle { get; }
    /// <summary>
    /// Unlike the vertical operation, DrillMode here is a raw string with no derived flags.
    /// </summary>
    public MprField<string> DrillMode { get; }
    public MprField<int> OriginalIndex { get; }
    public MprField<string> Tool { get; }
    public MprField<MprCoordinateSystemId> CoordinateSystem { get; }
    /// <summary>
    /// If neither angle is present, the result is PerpendicularToActivePlane. If at least one is
    /// present, both need values for FreeOrientation. For example, AAngle with a value and CAngle
    /// absent gives IncompleteFreeOrientation, and so does an AAngle that is present without a
    /// value next to a valued CAngle.
    /// </summary>
    public MprAngledDrillingToolAxisMode ToolAxisMode
        => AAngle.IsPresent || CAngle.IsPresent
            ? AAngle.HasValue && CAngle.HasValue
                ? MprAngledDrillingToolAxisMode.FreeOrientation
                : MprAngledDrillingToolAxisMode.IncompleteFreeOrientation
            : MprAngledDrillingToolAxisMode.PerpendicularToActivePlane;
}
