/*
 * Builds small MPR programs for the tests by joining a fixed header and workpiece block, the given
 * parts and a closing "!" line, then parses the text as UTF-8 bytes under a default identity. Each
 * part begins with its own CRLF, so parts can be joined in any order. Reports collects progress
 * values so tests can inspect them afterwards.
 */
using System.Text;

namespace EvdeRa.Tests;

/// <summary>Small MPR programs for the tests, built from a header, a workpiece and the given parts.</summary>
internal static class Mpr
{
    /// <summary>
    /// The workpiece block refers to the variables L, B and D by name, so tests expect a 600 by 400
    /// by 19 workpiece and can use L or D inside expressions.
    /// </summary>
    private const string Head = "[H\r\nVERSION=\"4.0\"\r\n\r\n[001\r\nL=\"600\"\r\nKM=\"length\"\r\nB=\"400\"\r\nD=\"19\"\r\n\r\n<100\r\nLA=\"L\"\r\nBR=\"B\"\r\nDI=\"D\"\r\n";

    /// <summary>
    /// Start point (100,100), line to (300,100), then an arc to (300,300) about (300,200) with
    /// radius 100; the geometry and compensation tests depend on these numbers.
    /// </summary>
    internal const string Contour = "\r\n]1\r\n$E0\r\nKP\r\nX=100\r\nY=100\r\nZ=0\r\n\r\n$E1\r\nKL\r\nX=300\r\nY=100\r\nZ=0\r\n\r\n$E2\r\nKA\r\nX=300\r\nY=300\r\nZ=0\r\nI=300\r\nJ=200\r\nDS=1\r\nR=100\r\n";

    /// <summary>
    /// Values go into the quotes verbatim, so expressions such as "D-9" reach the parser
    /// unevaluated; extra must end with its own CRLF.
    /// </summary>
    internal static string Drill(string x, string y, string depth, string diameter = "8", string extra = "")
        => $"\r\n<102\r\nXA=\"{x}\"\r\nYA=\"{y}\"\r\nTI=\"{depth}\"\r\nDU=\"{diameter}\"\r\nAN=\"1\"\r\nBM=\"LS\"\r\n{extra}";

    /// <summary>
    /// Tool 101 matches the single tool in the default Tools catalog, whose radius is 6.
    /// </summary>
    internal static string Milling(string side) => $"\r\n<105\r\nEA=\"1:0\"\r\nEE=\"1:2\"\r\nRK=\"{side}\"\r\nZA=\"5\"\r\nTNO=\"101\"\r\n";

    internal static string Program(params string[] parts) => Head + string.Concat(parts) + "!\r\n";

    internal static MprDocument Read(string text, string identity = "board.mpr") => MprFile.Read(Encoding.UTF8.GetBytes(text), identity);

    /// <summary>
    /// Each call creates a new uniquely named temporary folder; nothing here deletes it.
    /// </summary>
    internal static string Folder() => Directory.CreateTempSubdirectory("evdera-tests-").FullName;

    internal static MprToolCatalog Tools(string xml = "<ArrayOfTool><Tool><Number>101</Number><Radius>6</Radius></Tool></ArrayOfTool>")
        => MprToolCatalog.ReadWoodWopXml(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
}

/// <summary>Collects progress reports synchronously, in the order they arrive.</summary>
internal sealed class Reports<T> : IProgress<T>
{
    internal List<T> Items { get; } = [];
    /// <summary>
    /// The lock on the list keeps reports arriving on several threads from corrupting it.
    /// </summary>
    public void Report(T value) { lock (Items) Items.Add(value); }
}
