/*
 * Builds a small DWG with ACadSharp whose entities carry REVIT extended data, runs
 * Dwg2dPostProcessor over it with per-element metadata, and reads the file back. The checks cover
 * the re-pointed and attributed inserts, wrapping of loose geometry and the clearing of background
 * XData. It also covers mode None, a missing file, and how RevitElementIdScanner picks an element
 * id from XData records.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.IO.DWG;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using RvtToCAD.Cad;
using RvtToCAD.Export;

namespace RvtToCAD.Tests;

public class DwgPostProcessTests
{
    /// <summary>
    /// Keyed by element id: 100 brings an insert name and a pipe length, while 101 has neither, so
    /// its Length attribute comes out empty.
    /// </summary>
    private static readonly Dictionary<long, DwgElementMetadata> Metadata = new()
    {
        [100] = new DwgElementMetadata { ElementId = 100, CadInstanceInsertName = "RVTI_100", PipeLengthRevit = "10'-0" },
        [101] = new DwgElementMetadata { ElementId = 101, CadInstanceInsertName = "RVTI_101" },
    };

    [Fact]
    public void ProcessTagsInsertsWrapsLooseGeometryAndClearsBackground()
    {
        var path = WriteDrawing();

        var report = Dwg2dPostProcessor.Process(path, Metadata);

        // The four scanned entities are the head, the run, the rise and the background link. The
        // head (101) is the replaced insert, the run and rise (both 100) form the wrapped group,
        // and the link is the stripped background entity.
        Assert.Equal((4, 1, 1, 1), (report.EntitiesScanned, report.InsertsReplaced, report.LooseGroupsWrapped, report.BackgroundXDataStripped));
        var doc = DwgReader.Read(path);
        var inserts = doc.Entities.OfType<Insert>().ToDictionary(i => i.Block.Name);
        Assert.Equal(2, inserts.Count);
        // The head now points at a block named after its own block plus "_RVTMETA" and keeps its
        // insert point.
        var head = inserts["Pendent-K5.6_RVTMETA"];
        Assert.Equal(new XYZ(3, 4, 0), head.InsertPoint);
        Assert.Equal(("101", ""), (Attr(head, "RVT_ELEM_ID"), Attr(head, "Length")));
        var pipe = inserts["RVTI_100"];
        Assert.Equal(new XYZ(10, 5, 0), pipe.InsertPoint);
        Assert.Equal(("100", "10'-0"), (Attr(pipe, "RVT_ELEM_ID"), Attr(pipe, "Length")));
        // The group's insert sits at the run's start (10,5). The block's lines are therefore
        // stored relative to it: run (10,5) minus (10,5) gives (0,0), and rise (20,5) minus (10,5)
        // gives (10,0).
        Assert.Equal(new[] { new XYZ(0, 0, 0), new XYZ(10, 0, 0) },
            pipe.Block.Entities.OfType<Line>().Select(l => l.StartPoint).OrderBy(p => p.X));
        Assert.Empty(doc.Entities.Single(e => e.Layer?.Name == "BACKGROUND").ExtendedData);
    }

    [Fact]
    public void ProcessLeavesTheFileAloneInModeNoneAndThrowsForAMissingFile()
    {
        var path = WriteDrawing();
        var before = File.ReadAllText(path);

        // Mode None returns an empty report and leaves the file contents untouched.
        Assert.Equal(0, Dwg2dPostProcessor.Process(path, Metadata, MepDwgPostProcessMode.None).EntitiesScanned);
        Assert.Equal(before, File.ReadAllText(path));
        Assert.Throws<FileNotFoundException>(() => Dwg2dPostProcessor.Process(path + ".missing", Metadata));
    }

    [Fact]
    public void ScannerPrefersTheMarkedIdAndTrustsOtherRecordsOnlyForKnownIds()
    {
        var known = new HashSet<long> { 12345 };

        // A short 1 marks the next record as the id, so 42 wins over the earlier 7; without a
        // marker the first integer, 7, is taken.
        Assert.Equal(42, RevitElementIdScanner.TryGetRevitElementIdRaw(Tagged("REVIT", 7, (short)1, 42)));
        Assert.Equal(7, RevitElementIdScanner.TryGetRevitElementIdRaw(Tagged("REVIT", 7, 9)));
        // Under another application id an id is accepted only if it is in the known set. Its
        // leading digits are read from "12345_x", and 555 is unknown, so it gives null.
        Assert.Equal(12345, RevitElementIdScanner.TryGetRevitElementId(Tagged("OTHER", "12345_x"), known));
        Assert.Null(RevitElementIdScanner.TryGetRevitElementId(Tagged("OTHER", "555"), known));
        Assert.False(RevitElementIdScanner.HasRevitXData(Tagged("OTHER", "555")));
    }

    private static string Attr(Insert insert, string tag) => insert.Attributes.Single(a => a.Tag == tag).Value;

    private static Line Tagged(string app, params object[] records)
    {
        var line = new Line();
        // All records go into a single ExtendedData entry under the given application id, in
        // order.
        line.ExtendedData.Add(new AppId(app), new ExtendedData(records.Select(r => new ExtendedDataRecord(r))));
        return line;
    }

    /// <summary>A sprinkler insert (101), a pipe drawn as two loose lines (100) and a background line.</summary>
    private static string WriteDrawing()
    {
        var doc = new CadDocument();
        var pipes = new Layer("PIPE");
        var background = new Layer("BACKGROUND");
        doc.Layers.Add(pipes);
        doc.Layers.Add(background);
        var block = new BlockRecord("Pendent-K5.6");
        block.Entities.Add(new Line { StartPoint = new XYZ(-0.25, 0, 0), EndPoint = new XYZ(0.25, 0, 0), Layer = pipes });
        doc.BlockRecords.Add(block);

        var head = new Insert(block) { InsertPoint = new XYZ(3, 4, 0), Layer = pipes };
        // The run and the rise share element id 100, which makes them one loose group to wrap.
        var run = Tagged("REVIT", (short)1, 100);
        (run.StartPoint, run.EndPoint, run.Layer) = (new XYZ(10, 5, 0), new XYZ(20, 5, 0), pipes);
        var rise = Tagged("REVIT", (short)1, 100);
        (rise.StartPoint, rise.EndPoint, rise.Layer) = (new XYZ(20, 5, 0), new XYZ(20, 8, 0), pipes);
        // Id 400 has no metadata, and the line sits on the BACKGROUND layer.
        var link = Tagged("REVIT", (short)1, 400);
        link.Layer = background;
        head.ExtendedData.Add(new AppId("REVIT"), new ExtendedData(new[] { new ExtendedDataRecord((short)1), new ExtendedDataRecord(101) }));
        doc.Entities.AddRange(new Entity[] { head, run, rise, link });

        var path = Path.Combine(Models.NewFolder(), "plan.dwg");
        DwgWriter.Write(path, doc, new DwgWriterConfiguration());
        return path;
    }
}
