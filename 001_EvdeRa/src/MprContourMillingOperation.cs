/*
 * Wraps one contour-milling macro: condition and enable go to the base for activation, and the
 * start and end contour references, direction, motion and side settings, Z, tool, and approach and
 * exit modes are stored as fields read from the section.
 */
namespace EvdeRa;

/// <summary>
/// One semantic MPR 101/102 contour segment.
/// </summary>
public sealed class MprContourMillingOperation : MprOperation
{
    internal MprContourMillingOperation(MprDocument document, MprMacroSection source)
        : base(document, source,
            source.Get(MprContourMillingDefinitions.Activation.Condition),
            source.Get(MprContourMillingDefinitions.Activation.Enable))
    {
        // StartPoint and EndPoint are contour-element references, not coordinates.
        StartPoint = source.Get(MprContourMillingDefinitions.StartPoint);
        EndPoint = source.Get(MprContourMillingDefinitions.EndPoint);
        Forward = source.Get(MprContourMillingDefinitions.Forward);
        VerticalMotionEnabled = source.Get(MprContourMillingDefinitions.VerticalMotionEnabled);
        ProcessingSide = source.Get(MprContourMillingDefinitions.ProcessingSide);
        MotionMode = source.Get(MprContourMillingDefinitions.MotionMode);
        Z = source.Get(MprContourMillingDefinitions.Z);
        Tool = source.Get(MprContourMillingDefinitions.Tool);
        ApproachMode = source.Get(MprContourMillingDefinitions.ApproachMode);
        ExitMode = source.Get(MprContourMillingDefinitions.ExitMode);
    }

    public MprField<MprContourElementReference> StartPoint { get; }
    public MprField<MprContourElementReference> EndPoint { get; }
    public MprField<bool> Forward { get; }
    public MprField<bool> VerticalMotionEnabled { get; }
    public MprField<MprTrimmingProcessingSide> ProcessingSide { get; }
    /// <summary>
    /// EffectiveMotionMode below reads MotionMode.EffectiveValue and returns Unknown whenever that
    /// value is not an MprTrimmingMotionMode, such as when it is null.
    /// </summary>
    public MprField<MprTrimmingMotionMode> MotionMode { get; }

    /// <summary>Absent BT7 is an explicit BT 0 overcut, not unknown behavior.</summary>
    public MprTrimmingMotionMode EffectiveMotionMode
        => MotionMode.EffectiveValue is MprTrimmingMotionMode mode
            ? mode
            : MprTrimmingMotionMode.Unknown;

    public MprField<double> Z { get; }
    public MprField<string> Tool { get; }
    /// <summary>
    /// Approach and exit are read from separate definitions but share one transition-mode type.
    /// </summary>
    public MprField<MprTrimmingTransitionMode> ApproachMode { get; }
    public MprField<MprTrimmingTransitionMode> ExitMode { get; }
}
