/*
 * Turns a coordinate-system reference on a program section into a transform trace, or into a
 * warning diagnostic when it cannot. Custom systems from the document are checked first. Failing
 * that, a two-character predefined id is built from a panel face and one of its corners. The panel
 * dimensions and the custom table are captured once in the constructor, so later changes to the
 * document are not seen by Resolve.
 */
using EvdeRa.Collision;

namespace EvdeRa;

internal readonly record struct MprCoordinateResolution(
    MprTransformTrace? Trace,
    MprDiagnostic? Diagnostic)
{
    /// <summary>
    /// Exactly one of Trace or Diagnostic is set by Resolve, so a missing trace means a diagnostic
    /// explains why.
    /// </summary>
    public bool IsResolved => Trace is not null;
}

// 解析坐标系引用到运行时变换
internal sealed class MprCoordinateResolver
{
    private readonly MprDocument _document;
    /// <summary>
    /// Duplicates are kept grouped rather than collapsed, so Resolve can report an ambiguous id
    /// instead of silently picking one.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<MprCoordinateSystem>> _custom;
    private readonly double? _length;
    private readonly double? _width;
    private readonly double? _thickness;

    public MprCoordinateResolver(MprDocument document)
    {
        _document = document;
        // Missing, unparseable, zero or negative dimensions all become null, and the predefined
        // builders treat null as unknown.
        _length = Value(document.Workpiece?.Length);
        _width = Value(document.Workpiece?.Width);
        _thickness = Value(document.Workpiece?.Thickness);
        _custom = document.CoordinateSystems
            .Where(item => item.Id is not null)
            .GroupBy(item => item.Id!.Value.NormalizedValue, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<MprCoordinateSystem>)group.ToArray(), StringComparer.OrdinalIgnoreCase);
    }

    public MprCoordinateResolution Resolve(MprOperation operation, MprField<MprCoordinateSystemId>? reference) => Resolve(operation.Source, reference);

    public MprCoordinateResolution Resolve(MprSection section, MprField<MprCoordinateSystemId>? reference)
    {
        // A reference that is written but cannot be evaluated is an error, not a request for the
        // default system.
        if (reference?.IsPresent == true && !reference.TryGetValue(out _))
        {
            return Failure(section, reference, "MPR_GEOMETRY_COORDINATE_REFERENCE_INVALID",
                $"坐标系引用 '{reference.Text}' 无法求值；不会回退到默认坐标系。");
        }

        // Only an absent reference defaults to "00"; the trace records this flag so callers can
        // tell an implicit choice from an explicit one.
        bool defaulted = reference is null || !reference.IsPresent;
        MprCoordinateSystemId id = reference is not null && reference.TryGetValue(out MprCoordinateSystemId parsed)
            ? parsed
            : ParseId("00");
        string key = id.NormalizedValue;

        // A custom definition shadows a predefined system with the same id.
        if (_custom.TryGetValue(key, out IReadOnlyList<MprCoordinateSystem>? definitions))
        {
            if (definitions.Count != 1)
            {
                return Failure(section, reference, "MPR_GEOMETRY_COORDINATE_DUPLICATE",
                    $"坐标系 '{key}' 存在 {definitions.Count} 个定义，无法确定引用目标。");
            }

            MprCoordinateSystem definition = definitions[0];
            if (definition.LocalToSide is not MprTransform3 external)
            {
                return Failure(section, reference, "MPR_GEOMETRY_COORDINATE_DEFINITION_INVALID",
                    $"坐标系 '{key}' 没有可用变换；状态为 {definition.State}。");
            }

            return new MprCoordinateResolution(
                new MprTransformTrace(id, MprCoordinateSystemKind.Custom, defaulted, reference, definition, external),
                null);
        }

        // A true result with a null transform means the id has predefined form but the needed
        // dimensions are missing, which differs from an unknown id.
        if (TryBuildPredefined(id, out MprTransform3? predefined, out string? dimensionFailure))
        {
            if (predefined is not MprTransform3 external)
            {
                return Failure(section, reference, "MPR_GEOMETRY_COORDINATE_DIMENSIONS_REQUIRED", dimensionFailure!);
            }

            return new MprCoordinateResolution(
                new MprTransformTrace(id, MprCoordinateSystemKind.Predefined, defaulted, reference, null, external),
                null);
        }

        return Failure(section, reference, "MPR_GEOMETRY_COORDINATE_NOT_FOUND", $"坐标系 '{key}' 未定义，也不是受支持的预定义坐标系。");
    }

    private bool TryBuildPredefined(MprCoordinateSystemId id, out MprTransform3? transform, out string? failure)
    {
        transform = null;
        failure = null;
        string value = id.NormalizedValue;
        // Ids are a face character (0 or A to E) followed by a corner level from 0 to 3.
        if (value.Length != 2 || value[1] is < '0' or > '3')
        {
            return false;
        }

        int level = value[1] - '0';
        if (value[0] is not ('0' or 'A' or 'B' or 'C' or 'D' or 'E'))
        {
            return false;
        }

        // Each guard requires only the dimensions that the face origin depends on; the extents
        // used for corner shifts are checked below.
        PlaneDefinition? candidate = value[0] switch
        {
            '0' => new PlaneDefinition(new Point3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1), _length, _width),
            'A' => new PlaneDefinition(new Point3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 0, 1), new Vector3(0, -1, 0), _length, _thickness),
            'B' when _length is double L => new PlaneDefinition(new Point3(L, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1), new Vector3(1, 0, 0), _width, _thickness),
            'C' when _length is double L && _width is double W => new PlaneDefinition(new Point3(L, W, 0), new Vector3(-1, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 1, 0), _length, _thickness),
            'D' when _width is double W => new PlaneDefinition(new Point3(0, W, 0), new Vector3(0, -1, 0), new Vector3(0, 0, 1), new Vector3(-1, 0, 0), _width, _thickness),
            'E' when _thickness is double T => new PlaneDefinition(new Point3(0, 0, T), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1), _length, _width),
            _ => null,
        };
        // Returning true with a failure makes Resolve report missing dimensions rather than an
        // undefined system.
        if (candidate is not PlaneDefinition surface)
        {
            failure = $"解析预定义坐标系 '{value}' 需要有效的板件 LA/BR/DI 尺寸。";
            return true;
        }

        // Level 1 needs the X extent, level 3 the Y extent and level 2 both. Level 0 needs
        // neither, so "00" resolves with no dimensions at all.
        if (((level is 1 or 2) && surface.XLength is null) || ((level is 2 or 3) && surface.YLength is null))
        {
            failure = $"解析预定义坐标系 '{value}' 需要有效的板件 LA/BR/DI 尺寸。";
            return true;
        }

        // Example: "B2" with length 800, width 600 and thickness 18 gives origin
        // (800,0,0)+(0,600,0)+(0,0,18) = (800,600,18), X axis (0,-1,0), Y axis (0,0,-1) and Z axis
        // (1,0,0).
        Point3 origin = surface.Origin;
        if (level is 1 or 2)
        {
            origin += surface.XAxis * surface.XLength!.Value;
        }

        if (level is 2 or 3)
        {
            origin += surface.YAxis * surface.YLength!.Value;
        }

        // Moving to the far edge reverses that axis so it still points back across the face. The Z
        // axis is never changed.
        Vector3 xAxis = level is 1 or 2 ? surface.XAxis * -1 : surface.XAxis;
        Vector3 yAxis = level is 2 or 3 ? surface.YAxis * -1 : surface.YAxis;
        transform = new MprTransform3(origin, xAxis, yAxis, surface.ZAxis);
        return true;
    }

    /// <summary>
    /// Every failure is a geometry-stage warning with no trace. Both the source and the definition
    /// id come from the reference and are null when it is absent.
    /// </summary>
    private static MprCoordinateResolution Failure(MprSection section, MprField<MprCoordinateSystemId>? reference, string code, string message) =>
        new(null, new MprDiagnostic(code, MprDiagnosticSeverity.Warning, MprDiagnosticStage.Geometry, message, reference?.Source, section.Id, reference?.Definition?.Id));

    /// <summary>
    /// Throws only if a literal id written in this class fails to parse.
    /// </summary>
    private static MprCoordinateSystemId ParseId(string text) => MprCoordinateSystemId.TryParse(text, out MprCoordinateSystemId id)
        ? id
        : throw new InvalidOperationException($"内部坐标系 ID '{text}' 无效。");

    private static double? Value(MprField<double>? field) => field is not null && field.TryGetValue(out double value) && value > 0 ? value : null;

    /// <summary>
    /// Origin is the face's level-0 corner. XLength and YLength are the face extents along XAxis
    /// and YAxis, and each is null when that panel dimension is unknown.
    /// </summary>
    private readonly record struct PlaneDefinition(
        Point3 Origin,
        Vector3 XAxis,
        Vector3 YAxis,
        Vector3 ZAxis,
        double? XLength,
        double? YLength);
}
