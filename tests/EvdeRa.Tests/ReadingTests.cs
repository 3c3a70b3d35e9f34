/*
 * Checks the MPR reading path end to end: reading from paths, bytes and text, restoring exact
 * source bytes, rebinding runtime variables, the semantic model of workpiece, drillings and
 * contours, geometry projection, pairing of front and back board files, tool catalogs and contour
 * milling compensation, and the macro catalog. Programs come from Mpr's builders, and expected
 * values are traced from the numbers written into them.
 */
using System.Text;
using EvdeRa.Collision;
using Xunit;

namespace EvdeRa.Tests;

public class ReadingTests
{
    /// <summary>
    /// Two vertical drillings: the first has depth D-9, which is 19-9 = 10; the second, 4 to the
    /// right, has depth 12.
    /// </summary>
    private static readonly string Board = Mpr.Program(Mpr.Contour, Mpr.Drill("50", "50", "D-9"), Mpr.Drill("54", "50", "12"));

    [Fact]
    public async Task ReadsFromPathBytesAndTextAndRefusesBlankPath()
    {
        var path = Path.Combine(Mpr.Folder(), "board.mpr");
        File.WriteAllText(path, Board);

        var fromPath = MprFile.Read(path);
        var fromTask = await MprFile.ReadAsync(path);
        var fromText = MprFile.Parse(MprFile.ReadSource(Encoding.UTF8.GetBytes(Board), "text.mpr"));

        // A program read from a path takes the full path as its document id.
        Assert.Equal(path, fromPath.Id.Value);
        Assert.Equal(2, fromPath.DrillingOperations.Count);
        // Reading the same unchanged file twice, once synchronously and once asynchronously,
        // yields the same snapshot id.
        Assert.Equal(fromPath.SnapshotId, fromTask.SnapshotId);
        // The fingerprint depends only on the content, so the file and the in-memory text, which
        // hold the same bytes, match despite different identities.
        Assert.Equal(fromPath.Source.ContentFingerprint, fromText.Source.ContentFingerprint);
        Assert.Throws<ArgumentException>(() => MprFile.Read(" "));
        // An identity in the options that differs from the identity argument is rejected.
        Assert.Throws<ArgumentException>(() => MprFile.ReadSource(Encoding.UTF8.GetBytes(Board), "a.mpr", new MprReadOptions { SourceIdentity = "b.mpr" }));
    }

    [Fact]
    public void RestoreSourceGivesTheExactBytesBack()
    {
        // Adds spaces around the "=" and after the value, and swaps one CRLF for a lone LF;
        // restoring must keep all of this byte for byte, while parsing still reads the depth as
        // 12.
        var odd = Board.Replace("TI=\"12\"", "TI =  \"12\"   ").Replace("\r\n<100", "\n<100");
        var source = MprFile.ReadSource(Encoding.UTF8.GetBytes(odd), "odd.mpr");

        var restored = MprFile.RestoreSource(source.Bytes, "odd.mpr", source.Decoding);

        Assert.Equal(odd, restored.GetText());
        Assert.Equal(Encoding.UTF8.GetBytes(odd), restored.Bytes.ToArray());
        Assert.Equal(12, MprFile.Parse(restored).DrillingOperations[1].Depth.Value);
    }

    [Fact]
    public void RebindEvaluatesRuntimeVariablesOfTheSameTree()
    {
        // X uses the runtime variable _mirror, so without a context its state is ContextRequired
        // rather than a number.
        var document = Mpr.Read(Mpr.Program(Mpr.Drill("100*_mirror+50", "50", "10")));

        // Rebinding reuses the same Source instance and only re-evaluates values: mirror true
        // gives 100*1+50 = 150, false gives 100*0+50 = 50.
        var mirrored = MprFile.Rebind(document, MprRuntimeContext.ForMirror(true, false));
        var plain = MprFile.Rebind(document, MprRuntimeContext.ForMirror(false, false));

        Assert.Same(document.Source, mirrored.Source);
        Assert.Equal(MprFieldState.ContextRequired, document.DrillingOperations[0].X.State);
        Assert.Equal(150, mirrored.DrillingOperations[0].X.Value);
        Assert.Equal(50, plain.DrillingOperations[0].X.Value);
        Assert.Throws<ArgumentNullException>(() => MprFile.Rebind(document, null!));
    }

    [Fact]
    public void SemanticModelBindsVariablesExpressionsAndMacros()
    {
        // "L/0" divides by zero; the field becomes Invalid and the read does not throw.
        var document = Mpr.Read(Mpr.Program(Mpr.Drill("50", "50", "D-9"), Mpr.Drill("1", "2", "L/0")));

        Assert.Equal(600, document.Workpiece!.Length.Value);
        Assert.Equal(19, document.Workpiece.Thickness.Value);
        Assert.Equal(10, document.DrillingOperations[0].Depth.Value);
        Assert.Equal(MprFieldState.Invalid, document.DrillingOperations[1].Depth.State);
        Assert.All(document.Operations, operation => Assert.IsType<MprVerticalDrillingOperation>(operation));
        Assert.Empty(document.UninterpretedMacros);
    }

    [Fact]
    public void ContoursMapElementsAndProjectLineAndArc()
    {
        var document = Mpr.Read(Mpr.Program(Mpr.Contour));
        var contour = Assert.Single(document.Contours);

        // The start point produces no segment of its own, so three elements project to two
        // segments.
        var geometry = MprGeometry.Project(document).Contours[0];

        Assert.Equal([MprContourCommand.StartPoint, MprContourCommand.Line, MprContourCommand.Arc], contour.Elements.Select(item => item.PrimaryCommand));
        Assert.Equal(100, contour.Elements[2].Radius.Value);
        Assert.Equal([MprContourSegmentKind.Line, MprContourSegmentKind.Arc], geometry.Segments.Select(item => item.Kind));
        // The arc's side centre comes from its I, J and Z values, (300, 200, 0).
        Assert.Equal(new Point3(300, 200, 0), geometry.Segments[1].SideArcCenter);
        Assert.Equal(MprProjectionState.Complete, geometry.State);
    }

    [Fact]
    public void CoordinateSystemPlacesDrillingsInItsFrame()
    {
        // Coordinate system number 1 with its origin at X 600 and D1 of 90; the drilling opts into
        // it through KO="1".
        const string frame = "\r\n[K\r\n<00\r\nNR=\"1\"\r\nXP=\"600\"\r\nYP=\"0\"\r\nZP=\"0\"\r\nD1=\"90\"\r\nKI=\"0\"\r\nD2=\"0\"\r\nMI=\"0\"\r\n";
        var document = Mpr.Read(Mpr.Program(frame, Mpr.Drill("10", "0", "5", extra: "KO=\"1\"\r\n")));

        var system = Assert.Single(document.CoordinateSystems);
        // The local point (10, 0) lands at (600, 10), so the frame's X axis runs along the board's
        // Y axis from its origin.
        var entry = MprGeometry.Project(document).Drillings[0].Entry;

        // The number "1" normalizes to "01".
        Assert.Equal("01", system.Id.Value.NormalizedValue);
        Assert.Equal(600, entry.X, 6);
        Assert.Equal(10, entry.Y, 6);
    }

    [Fact]
    public void GeometryProjectsDrillingAxesIntoTheBoard()
    {
        // A horizontal drilling at the left edge, 9.5 high and 30 deep; it ends at X 30, so it
        // runs in +X.
        var horizontal = "\r\n<103\r\nXA=\"0\"\r\nYA=\"200\"\r\nZA=\"9.5\"\r\nTI=\"30\"\r\nDU=\"8\"\r\nAN=\"1\"\r\nBM=\"XP\"\r\n";
        // With AN="2" and AB="32" this produces two holes; the test checks they are 32 apart and
        // that the step is perpendicular to the hole axis in XY.
        var angled = "\r\n<104\r\nXA=\"100\"\r\nYA=\"100\"\r\nZA=\"19\"\r\nTI=\"10\"\r\nDU=\"8\"\r\nAN=\"2\"\r\nAB=\"32\"\r\nWI=\"90\"\r\nCA=\"45\"\r\n";
        // The horizontal drilling is inserted before the terminator, giving three drillings with
        // it last.
        var geometry = MprGeometry.Project(Mpr.Read(Board.Replace("!\r\n", horizontal + "!\r\n")));
        var series = MprGeometry.Project(Mpr.Read(Mpr.Program(angled))).Drillings;
        var (step, axis) = (series[1].Entry - series[0].Entry, series[0].End - series[0].Entry);

        Assert.Equal(3, geometry.Drillings.Count);
        // Vertical drillings enter at the top face, Z 19, and go 10 deep to Z 9.
        Assert.Equal(new Point3(50, 50, 19), geometry.Drillings[0].Entry);
        Assert.Equal(new Point3(50, 50, 9), geometry.Drillings[0].End);
        Assert.Equal(new Point3(30, 200, 9.5), geometry.Drillings[2].End);
        Assert.Equal(new MprSize3(600, 400, 19), geometry.Workpiece.Size);
        Assert.Equal(32, step.Length, 9);
        Assert.Equal(0, (step.X * axis.X) + (step.Y * axis.Y), 9);
        // MaxPathSegments of 0 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => MprGeometry.Project(geometry.Document, new MprGeometryOptions { MaxPathSegments = 0 }));
    }

    [Fact]
    public async Task BoardProgramPairsFrontAndBackFiles()
    {
        var folder = Mpr.Folder();
        File.WriteAllText(Path.Combine(folder, "panel1007.mpr"), Board);
        File.WriteAllText(Path.Combine(folder, "panel2007.mpr"), Mpr.Program(Mpr.Drill("300", "200", "5")));

        // The second digit after "panel" is dropped from the key and chooses the side: 2007 gives
        // key "panel007" on the Back side, and "panel7" has too few digits to match.
        Assert.True(MprBoardProgram.TryIdentifyFile("panel2007.mpr", out var key, out var side));
        // Loading the front file also finds its partner in the folder, so both files are loaded.
        var loaded = await MprBoardProgram.LoadForFileAsync(Path.Combine(folder, "panel1007.mpr"), new MprBoardReadOptions { Arrangement = MprBoardArrangement.LeftRight });
        var board = MprBoardGeometry.Project(loaded.Program);
        var unspecified = MprBoardGeometry.Project(MprBoardProgram.FromDocuments(loaded.Program.Front, loaded.Program.Back));

        Assert.Equal(("panel007", MprBoardSide.Back), (key, side));
        Assert.False(MprBoardProgram.TryIdentifyFile("panel7.mpr", out _, out _));
        Assert.Equal(2, loaded.Files.Count);
        Assert.Equal(MprBoardPairStatus.Complete, loaded.Program.PairStatus);
        // Two front drillings plus one back drilling give three in the board projection.
        Assert.Equal(3, board.Drillings.Count);
        Assert.True(board.HasUnifiedCoordinates);
        // FromDocuments without an arrangement projects no drillings, unlike the LeftRight load
        // above.
        Assert.Empty(unspecified.Drillings);
        // A missing pair and a document paired with itself are both refused.
        Assert.Throws<ArgumentException>(() => MprBoardProgram.FromDocuments(null!, null!));
        Assert.Throws<ArgumentException>(() => MprBoardProgram.FromDocuments(loaded.Program.Front, loaded.Program.Front));
    }

    [Fact]
    public void ToolCatalogReadsToolsAndResolvesTheSectionTool()
    {
        var catalog = Mpr.Tools("<ArrayOfTool><Tool><Number> T1 </Number><Radius>3.5</Radius><GeometryType>1</GeometryType></Tool><Tool><Number>101</Number><Radius>6</Radius></Tool></ArrayOfTool>");

        var milling = MprGeometry.Project(Mpr.Read(Mpr.Program(Mpr.Contour, Mpr.Milling("WRKL"))), new MprGeometryOptions { ToolCatalog = catalog }).ContourMillings[0];

        // Numbers are trimmed and matched case-insensitively, so " T1 " is found as "t1";
        // GeometryType 1 maps to RadiusLessHalfLength.
        Assert.True(catalog.TryGet("t1", out var tool));
        Assert.Equal((3.5, MprToolGeometryInterpretation.RadiusLessHalfLength), (tool.Radius, tool.GeometryInterpretation));
        Assert.Equal(6, milling.Compensation.Tool!.Radius);
        // "a" and "A " clash once trimmed and compared without case, a radius of 0 is refused, and
        // a wrong root element is invalid data.
        Assert.Throws<ArgumentException>(() => Mpr.Tools("<ArrayOfTool><Tool><Number>a</Number><Radius>1</Radius></Tool><Tool><Number>A </Number><Radius>2</Radius></Tool></ArrayOfTool>"));
        Assert.Throws<ArgumentException>(() => Mpr.Tools("<ArrayOfTool><Tool><Number>a</Number><Radius>0</Radius></Tool></ArrayOfTool>"));
        Assert.Throws<InvalidDataException>(() => Mpr.Tools("<Tools />"));
    }

    [Fact]
    public void CompensationOffsetsThePathByTheToolRadiusLeftOrRight()
    {
        MprContourMillingCompensation Compensate(string side, MprToolCatalog? tools) => MprGeometry.Project(
            Mpr.Read(Mpr.Program(Mpr.Contour, Mpr.Milling(side))), new MprGeometryOptions { ToolCatalog = tools }).ContourMillings[0].Compensation;

        var left = Compensate("WRKL", Mpr.Tools());
        var right = Compensate("WRKR", Mpr.Tools());
        // Replaces the arc with a line to (300,104) and a line back to (100,104), a strip 4 wide,
        // narrower than the 12 wide tool; EE becomes "1:3" to cover the fourth element, and
        // compensation reports Unsupported.
        var shortInsideCorner = MprGeometry.Project(Mpr.Read(Mpr.Program(Mpr.Contour[..Mpr.Contour.IndexOf("KA")] + "KL\r\nX=300\r\nY=104\r\nZ=0\r\n\r\n$E3\r\nKL\r\nX=100\r\nY=104\r\nZ=0\r\n",
            Mpr.Milling("WRKL").Replace("1:2", "1:3"))), new MprGeometryOptions { ToolCatalog = Mpr.Tools() }).ContourMillings[0].Compensation;

        Assert.Equal(MprContourMillingCompensationState.Resolved, left.State);
        // The first line runs in +X from (100,100): left offsets by the radius 6 to Y 106, right
        // to Y 94, and Z 5 comes from ZA.
        Assert.Equal(new Point3(100, 106, 5), left.ToolCenterPathSegments[0].SideStart);
        Assert.Equal(new Point3(100, 94, 5), right.ToolCenterPathSegments[0].SideStart);
        // On the right side the arc of radius 100 is offset outward to 106.
        Assert.Equal(106, right.ToolCenterPathSegments[1].Radius!.Value, 6);
        // Without a tool catalog the radius is unknown, so compensation is not evaluated.
        Assert.Equal(MprContourMillingCompensationState.NotEvaluated, Compensate("WRKL", null).State);
        Assert.Equal(MprContourMillingCompensationState.Unsupported, shortInsideCorner.State);
    }

    [Fact]
    public void DefinitionsDescribeKnownMacrosAndDrillingModes()
    {
        // Code 102 is listed as the vertical drilling macro, with a BM field.
        var vertical = MprMacroCatalog.Find(new MprMacroCode(102));

        Assert.Equal(MprStandardMacroId.DrillingVertical, vertical!.StandardId);
        Assert.Contains(vertical.Fields, field => field.RawKey == "BM");
        Assert.Contains(MprMacroCatalog.All, macro => macro.StandardId == MprStandardMacroId.Workpiece);
        // Parsing trims and ignores case, so " bmr " parses; FromCode rejects the unknown code
        // "AB", and macro code 99 is out of range.
        Assert.True(MprVerticalDrillingMode.TryParse(" bmr ", out var mode));
        Assert.Equal(MprVerticalDrillingModeKind.DrillingWithReturn, mode.Kind);
        Assert.Throws<ArgumentException>(() => MprVerticalDrillingMode.FromCode("AB"));
        Assert.Throws<ArgumentOutOfRangeException>(() => new MprMacroCode(99));
    }
}
