/*
 * Exports the sample model's active plan through MepDwgExportService and reads the DWG back with
 * ACadSharp. The first test checks the result summary, the companion 3D file, the removal of the
 * temporary views, and the element-id and length tags on inserts. The second test checks that
 * Validate refuses a view other than the active plan, a new 3D view and a model stripped of pipes
 * and instances.
 */
using System.Text.Json.Nodes;
using ACadSharp.Entities;
using ACadSharp.IO;
using Autodesk.Revit.DB;
using RvtToCAD.Export;

namespace RvtToCAD.Tests;

public class ExportTests
{
    [Fact]
    public void ExportWritesTaggedBlocksAndBackgroundAndRemovesTheTemporaryViews()
    {
        var doc = Models.Sample();
        // Validate returns null on success and hands back the plan and the MEP element ids that
        // Export needs.
        Assert.Null(MepDwgExportService.Validate(doc, doc.ActiveView!, out var plan, out var mepIds));
        var path = Path.Combine(Models.NewFolder(), MepDwgExportService.SanitizeFileBase(doc.Title) + ".dwg");

        var result = MepDwgExportService.Export(doc, plan!, mepIds, path);

        Assert.True(result.Success, result.Error);
        Assert.Equal(2, result.BackgroundCount);
        Assert.Contains("Inserts enriched: 3, loose groups wrapped: 2", result.Summary);
        // A companion 3D drawing is written beside the target, named after its base plus
        // "_MEP_3D.dwg".
        Assert.True(File.Exists(Path.ChangeExtension(path, null) + "_MEP_3D.dwg"));
        // Views made during export are named with a "BrariTro" prefix and must all be deleted
        // afterwards.
        Assert.DoesNotContain(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>(), v => v.Name.StartsWith("BrariTro"));

        var dwg = DwgReader.Read(path);
        var tags = dwg.Entities.OfType<Insert>()
            .Select(i => (i.Block.Name, Id: i.Attributes.Single(a => a.Tag == "RVT_ELEM_ID").Value, Length: i.Attributes.Single(a => a.Tag == "Length").Value))
            .OrderBy(t => t.Id)
            .ToList();
        // Sorting the ids as strings matches numeric order here because all of them have three
        // digits.
        Assert.Equal(new[] { "100", "101", "110", "120", "130" }, tags.Select(t => t.Id));
        Assert.Equal(("RVTI_100", "26'-0"), (tags[0].Name, tags[0].Length));
        Assert.Equal(("RVTI_101", "16'-6"), (tags[1].Name, tags[1].Length));
        // Id 120 keeps its family block, renamed with the "_RVTMETA" suffix, while 100 and 101 get
        // RVTI_ blocks.
        Assert.EndsWith("_RVTMETA", tags[3].Name);
        var background = dwg.Entities.Where(e => e.Layer?.Name == "BACKGROUND").ToList();
        Assert.Equal(8, background.Count);
        Assert.All(background, e => Assert.Empty(e.ExtendedData));
        Assert.Equal("PIPE", dwg.Entities.OfType<Insert>().First(i => i.Block.Name == "RVTI_100").Layer!.Name);
    }

    [Fact]
    public void ValidateRefusesWhatIsNoFloorPlanWithMep()
    {
        var doc = Models.Sample();
        Assert.Equal(new long[] { 100, 101, 110, 120, 130 }, Ids(doc, doc.ActiveView!));
        Assert.NotNull(MepDwgExportService.Validate(doc, Models.Get<View>(doc, 12), out _, out _));

        View3D view3d;
        using (var t = new Transaction(doc, "3D"))
        {
            t.Start();
            // Id 20 must be a 3D ViewFamilyType in the sample model, or CreateIsometric throws.
            view3d = View3D.CreateIsometric(doc, new ElementId(20));
            t.Commit();
        }

        Assert.NotNull(MepDwgExportService.Validate(doc, view3d, out var none, out var empty));
        // On refusal the plan comes back null and the id list empty rather than null.
        Assert.Null(none);
        Assert.Empty(empty);

        // DeepClone is needed because a System.Text.Json node cannot be added to a second parent
        // while it still belongs to the first array.
        var bare = Models.Sample(m => m["elements"] = new JsonArray(m["elements"]!.AsArray()
            .Where(e => e!["kind"]!.GetValue<string>() is not ("pipe" or "instance")).Select(e => e!.DeepClone()).ToArray()));
        Assert.Contains("No exportable MEP elements", MepDwgExportService.Validate(bare, bare.ActiveView!, out _, out _));
    }

    private static IEnumerable<long> Ids(Document doc, View view)
    {
        MepDwgExportService.Validate(doc, view, out _, out var ids);
        return ids.Select(i => i.Value).OrderBy(v => v);
    }
}
