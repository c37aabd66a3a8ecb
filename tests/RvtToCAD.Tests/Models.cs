using System.Text.Json.Nodes;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace RvtToCAD.Tests;

/// <summary>Writes models in the Revit stand-in's JSON form into a fresh folder and opens them.</summary>
internal static class Models
{
    internal static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rvttocad-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>The README's sample model, edited by the test first when it needs to.</summary>
    internal static Document Sample(Action<JsonObject>? edit = null)
    {
        var model = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-model.json")))!.AsObject();
        edit?.Invoke(model);
        return Open(model, "sample-model");
    }

    /// <summary>One level at 0 with an active plan, two phases and an inactive sprinkler type (id 30).</summary>
    internal static Document Rooms(string elements) => Open(JsonNode.Parse($$"""
        {
          "levels": [ { "id": 1, "name": "Level 1", "elevation": 0 } ],
          "phases": [ { "id": 5, "name": "Existing" }, { "id": 6, "name": "New Construction" } ],
          "views": [ { "id": 10, "name": "Level 1", "level": 1, "active": true } ],
          "symbols": [ { "id": 30, "category": "OST_Sprinklers", "family": "Pendent", "name": "K5.6" } ],
          "elements": [ {{elements}} ]
        }
        """)!.AsObject(), "rooms");

    internal static T Get<T>(Document doc, long id) where T : Element => (T)doc.GetElement(new ElementId(id))!;

    private static Document Open(JsonObject model, string name)
    {
        var path = Path.Combine(NewFolder(), name + ".json");
        File.WriteAllText(path, model.ToJsonString());
        return new Application().OpenDocumentFile(path);
    }
}
