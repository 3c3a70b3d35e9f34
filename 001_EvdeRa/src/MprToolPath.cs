/*
 * Loads a tool catalogue from XML whose root is ArrayOfTool, turning each direct Tool child into
 * an MprTool and handing the whole set to the MprToolCatalog constructor. Parsing only checks that
 * Number and Radius are present and that numeric texts parse with the invariant culture. The
 * constructor then requires a positive finite radius and length, trims numbers and rejects
 * duplicates. TryGet looks tools up through a case-insensitive map keyed by the trimmed number,
 * while Tools keeps the input order.
 */
/*
 * Turns drilling axes and milling contours into ordered segments, each with a tool axis and an
 * optional compensation normal, and judges whether they form one usable path. The constructor is
 * the single gate. It drops zero-length lines, then checks that consecutive segments meet end to
 * start and share one tool axis. It records the first problem in UnavailableReason but still keeps
 * the segments. ForDrilling, ForMilling and Transform all build through it, so a transformed path
 * is filtered and checked again.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using EvdeRa.Collision;

namespace EvdeRa;

/// <summary>
/// woodWOP 刀具目录中的刀具几何解释方式。
/// </summary>
public enum MprToolGeometryInterpretation
{
    /// <summary>
    /// Picked by ReadTool whenever GeometryType is absent or has any value other than 1.
    /// </summary>
    RadiusAtCenterHeight = 0,
    /// <summary>
    /// Picked by ReadTool only when GeometryType is exactly 1; the raw number is kept in
    /// SourceGeometryType either way.
    /// </summary>
    RadiusLessHalfLength = 1
}

/// <summary>从 woodWOP ArrayOfTool 目录共同解析出的现行刀具几何。</summary>
public sealed record MprTool(
    string Number,
    double Radius,
    double? EffectiveLength,
    MprToolGeometryInterpretation GeometryInterpretation,
    string? Comment = null,
    int? SourceGeometryType = null)
{
    /// <summary>Both catalog interpretations describe a cylindrical cutter of one radius.</summary>
    public MprToolGeometryKind GeometryKind => MprToolGeometryKind.Cylindrical;
}

/// <summary>按刀具号索引的 woodWOP Tool；载入时完成有限值和唯一性校验。</summary>
public sealed class MprToolCatalog
{
    /// <summary>
    /// Keys are trimmed numbers compared ordinally without case, so "T1" and " t1 " find the same
    /// tool.
    /// </summary>
    private readonly IReadOnlyDictionary<string, MprTool> _byNumber;

    public MprToolCatalog(IEnumerable<MprTool> tools)
    {
        ArgumentNullException.ThrowIfNull(tools);
        var list = new List<MprTool>();
        var map = new Dictionary<string, MprTool>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in tools)
        {
            ArgumentNullException.ThrowIfNull(source);
            // A null, empty or whitespace-only number throws here, before any trimming.
            ArgumentException.ThrowIfNullOrWhiteSpace(source.Number);
            var normalized = source.Number.Trim();
            if (normalized.Length == 0)
                throw new ArgumentException("刀具号不能为空。", nameof(tools));
            // Radius must be greater than zero and not NaN or infinity, so 0, -2 and NaN all
            // throw.
            if (!double.IsFinite(source.Radius) || source.Radius <= 0)
                throw new ArgumentException($"刀具 {normalized} 的半径必须是正有限数值。", nameof(tools));
            // EffectiveLength may be absent, but when it is present it must meet the same positive
            // finite rule as Radius.
            if (source.EffectiveLength is { } length && (!double.IsFinite(length) || length <= 0))
                throw new ArgumentException($"刀具 {normalized} 的有效刃长必须是正有限数值。", nameof(tools));
            // The stored record carries the trimmed number, so Tools and TryGet return the same
            // instances.
            var tool = source with { Number = normalized };
            // Duplicates are detected after trimming and ignoring case, so "T1" followed by "t1 "
            // throws.
            if (!map.TryAdd(normalized, tool))
                throw new ArgumentException($"刀具号 {normalized} 重复。", nameof(tools));
            list.Add(tool);
        }
        // Tools keeps input order; the first failing tool aborts construction, so no partial
        // catalogue is ever built.
        Tools = list.AsReadOnly();
        _byNumber = new System.Collections.ObjectModel.ReadOnlyDictionary<string, MprTool>(map);
    }

    public IReadOnlyList<MprTool> Tools { get; }
    public bool TryGet(string number, out MprTool tool)
    {
        // Null or blank queries return false with a null tool rather than throwing.
        if (string.IsNullOrWhiteSpace(number))
        {
            tool = null!;
            return false;
        }
        // The query is trimmed to match the way the keys were stored.
        return _byNumber.TryGetValue(number.Trim(), out tool!);
    }

    public static MprToolCatalog LoadWoodWopXml(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The using disposes the file once reading ends, because ReadWoodWopXml leaves its stream
        // open.
        using var stream = File.OpenRead(path);
        return ReadWoodWopXml(stream);
    }

    public static MprToolCatalog ReadWoodWopXml(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // DTDs are refused, external resources cannot be resolved and the document is capped at
        // four million characters; CloseInput false leaves disposing the stream to the caller.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 4_000_000,
            CloseInput = false
        });
        var document = XDocument.Load(reader, LoadOptions.None);
        // Only the local name is compared, so the root may carry any XML namespace.
        if (document.Root?.Name.LocalName != "ArrayOfTool")
            throw new InvalidDataException("woodWOP 刀具目录根元素必须是 ArrayOfTool。");
        // Only direct children whose local name is Tool are read and other elements are skipped;
        // ToArray makes the first bad Tool throw before any catalogue exists.
        return new MprToolCatalog(document.Root.Elements()
            .Where(element => element.Name.LocalName == "Tool")
            .Select(ReadTool)
            .ToArray());
    }

    private static MprTool ReadTool(XElement element)
    {
        var number = RequiredValue(element, "Number");
        var radiusText = RequiredValue(element, "Radius");
        // Radius is parsed with the invariant culture, so "3.5" works but "3,5" fails; its sign
        // and finiteness are checked later by the constructor.
        if (!double.TryParse(radiusText, NumberStyles.Float, CultureInfo.InvariantCulture, out var radius))
            throw new InvalidDataException($"刀具 {number} 的 Radius '{radiusText}' 不是有效数值。");
        var comment = Value(element, "Comment");
        var length = OptionalDouble(element, "EffectiveLength", number);
        var geometry = OptionalInt(element, "GeometryType", number);
        var kind = geometry == 1 ? MprToolGeometryInterpretation.RadiusLessHalfLength : MprToolGeometryInterpretation.RadiusAtCenterHeight;
        // A blank or missing comment is stored as null.
        return new MprTool(number, radius, length, kind, string.IsNullOrWhiteSpace(comment) ? null : comment, geometry);
    }
    private static double? OptionalDouble(XElement e, string name, string number)
    {
        var text = Value(e, name);
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Text such as "NaN" parses here and is rejected afterwards by the constructor.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            throw new InvalidDataException($"刀具 {number} 的 {name} '{text}' 不是有效数值。");
        return value;
    }
    private static int? OptionalInt(XElement e, string name, string number)
    {
        var text = Value(e, name);
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            throw new InvalidDataException($"刀具 {number} 的 {name} '{text}' 不是有效整数。");
        return value;
    }
    private static string RequiredValue(XElement e, string name)
    {
        var value = Value(e, name);
        // Value has already trimmed the text, so a missing element and one holding only whitespace
        // both count as absent.
        if (string.IsNullOrEmpty(value)) throw new InvalidDataException($"woodWOP Tool 缺少 {name}。");
        return value;
    }
    private static string? Value(XElement e, string name)
        => e.Elements().FirstOrDefault(child => child.Name.LocalName == name)?.Value.Trim();
}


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
                var toolAxis = frame.ZAxis.Normalize();
                var direction = processingSide switch
                {
                    MprTrimmingProcessingSide.Left => 1,
                    MprTrimmingProcessingSide.Right => -1,
                    _ => 0
                };
                // With Left in a right-handed frame the normal equals the axis, Right gives its
                // negative, and a mirrored frame flips both; any other side leaves the normal
                // null.
                return new MprToolPathSegment(segment.Curve, toolAxis,
                    direction == 0 ? null : toolAxis * (direction * Handedness(frame)));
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
