/*
 * Turns drilling axes and milling contours into ordered segments, each with a tool axis and an
 * optional compensation normal, and judges whether they form one usable path. The constructor is
 * the single gate. It drops zero-length lines, then checks that consecutive segments meet end to
 * start and share one tool axis. It records the first problem in UnavailableReason but still keeps
 * the segments. ForDrilling, ForMilling and Transform all build through it, so a transformed path
 * is filtered and checked again.
 */
using EvdeRa.Collision;

namespace EvdeRa;

/// <summary>一段机床加工路径，带刀轴与可选的补偿方向。</summary>
public sealed record MprToolPathSegment(
    MprCurve3 Curve,
    Vector3 ToolAxis,
    Vector3? CompensationNormal,
    MprToolMotionKind Motion = MprToolMotionKind.Cutting);

/// <summary>解析后的机床加工路径；缺少刀具、补偿或轮廓依据时不提供含义未定的猜测轨迹。</summary>
public sealed class MprToolPath
{
    /// <summary>
    /// One distance limit serves both to discard short lines and to tolerate gaps and axis
    /// differences between neighbouring segments.
    /// </summary>
    private const double Tolerance = 1e-7;

    internal MprToolPath(IEnumerable<MprToolPathSegment> segments, MprToolPositionBasis basis,
        string? unavailableReason = null, double? previewToolRadius = null)
    {
        // Lines shorter than the tolerance are removed, but arcs are kept even when their start
        // and end coincide.
        Segments = Array.AsReadOnly(segments.Where(segment =>
            segment.Curve.Kind == MprContourSegmentKind.Arc ||
            (segment.Curve.End - segment.Curve.Start).Length > Tolerance).ToArray());
        PositionBasis = basis;
        PreviewToolRadius = previewToolRadius;
        UnavailableReason = unavailableReason;
        // A reason supplied by the caller wins; this fallback text is used only when nothing
        // survived filtering.
        if (Segments.Count == 0 && UnavailableReason is null)
            UnavailableReason = "没有非零长度的已确定路径。";
        // The loop stops at the first gap or axis change, and when a reason already exists these
        // checks are skipped entirely.
        for (var i = 1; i < Segments.Count && UnavailableReason is null; ++i)
        {
            if ((Segments[i].Curve.Start - Segments[i - 1].Curve.End).Length > Tolerance)
                UnavailableReason = "已解析路径不连续，缺少段间连接依据。";
            else if ((Segments[i].ToolAxis - Segments[i - 1].ToolAxis).Length > Tolerance)
                UnavailableReason = "路径刀轴发生变化，缺少转轴连接依据。";
        }
    }

    /// <summary>按加工顺序排列的路径段。</summary>
    public IReadOnlyList<MprToolPathSegment> Segments { get; }

    /// <summary>路径位置依据，不假设工具中心与轮廓中心相同。</summary>
    public MprToolPositionBasis PositionBasis { get; }

    /// <summary>可选的预览刀具半径。</summary>
    public double? PreviewToolRadius { get; }

    /// <summary>路径不可用时的说明；路径可用时为 null。</summary>
    public string? UnavailableReason { get; }

    /// <summary>
    /// Null when filtering left no segments; otherwise the first segment's start and axis are used,
    /// even if the path is marked unavailable.
    /// </summary>
    public MprToolPose? StartPose => Segments.Count == 0 ? null :
        new(Segments[0].Curve.Start, Segments[0].ToolAxis, PositionBasis);

    /// <summary>
    /// Builds a single line from Entry to End with the axis pointing against Direction and no
    /// compensation normal; if Entry and End lie within 1e-7, the line is dropped and the path
    /// reports that it has no usable length.
    /// </summary>
    internal static MprToolPath ForDrilling(MprDrillingPath axis) => new(
        new[] { new MprToolPathSegment(new MprCurve3(MprContourSegmentKind.Line,
                    axis.Entry, axis.End, null, null, null, null, null),
            axis.Direction * -1.0, null) },
        MprToolPositionBasis.DrillingAxis);

    internal static MprToolPath ForMilling(
        IReadOnlyList<MprContourSegment> programmed,
        IReadOnlyList<MprContourSegment> toolCenter,
        MprTrimmingProcessingSide processingSide,
        string? unavailableReason = null,
        string? unsupportedMotion = null)
    {
        // An unsupported motion yields an empty path whose reason is that text, and any other
        // reason passed in is ignored.
        if (unsupportedMotion is not null)
            return new(Array.Empty<MprToolPathSegment>(), MprToolPositionBasis.ProgramPath,
                unsupportedMotion);
        return new(
            (toolCenter.Count > 0 ? toolCenter : programmed).Select(
            segment =>
            {
                var frame = segment.TransformTrace.LocalToSide;
                // The tool axis is the normalized Z axis of the segment's local-to-side frame.
                var l = frame.ZAxis.Normalize();
                var direction = processingSide switch
                {
                    MprTrimmingProcessingSide.Left => 1,
                    MprTrimmingProcessingSide.Right => -1,
                    _ => 0
                };
                // With Left in a right-handed frame the normal equals the axis, Right gives its
                // negative, and a mirrored frame flips both; any other side leaves the normal
                // null.
                return new MprToolPathSegment(segment.Curve, l,
                    direction == 0 ? null : l * (direction * Handedness(frame)));
            }),
            toolCenter.Count > 0 ? MprToolPositionBasis.ToolCenterPath : MprToolPositionBasis.ProgramPath,
            unavailableReason);
    }

    /// <summary>
    /// Basis, reason and preview radius carry over unchanged, and the constructor reruns filtering
    /// and continuity on the mapped segments, so scaling can shrink a line enough that it is
    /// dropped.
    /// </summary>
    internal MprToolPath Transform(MprTransform3 transform) => new(
        Segments.Select(segment => new MprToolPathSegment(
            segment.Curve.Transform(transform),
            transform.TransformVector(segment.ToolAxis).Normalize(),
            segment.CompensationNormal is null
                ? null
                : (transform.TransformVector(segment.CompensationNormal.Value).Normalize() * Handedness(transform)),
            segment.Motion)),
        PositionBasis, UnavailableReason, PreviewToolRadius);

    /// <summary>
    /// Returns the sign of the triple product (X × Y) · Z: identity gives 1, negating Z gives -1,
    /// and a degenerate frame gives 0, which turns a compensation normal into a zero vector.
    /// </summary>
    private static double Handedness(MprTransform3 frame)
        => Math.Sign((frame.XAxis.Y * frame.YAxis.Z - frame.XAxis.Z * frame.YAxis.Y) * frame.ZAxis.X +
                     (frame.XAxis.Z * frame.YAxis.X - frame.XAxis.X * frame.YAxis.Z) * frame.ZAxis.Y +
                     (frame.XAxis.X * frame.YAxis.Y - frame.XAxis.Y * frame.YAxis.X) * frame.ZAxis.Z);
}

/// <summary>一次机床加工姿态。</summary>
public sealed record MprToolPose(Point3 Position, Vector3 Axis, MprToolPositionBasis PositionBasis);
