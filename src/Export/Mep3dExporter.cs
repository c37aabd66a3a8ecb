using Autodesk.Revit.DB;

namespace RvtToCAD.Export;

/// <summary>
/// Runs one Revit <see cref="Document.Export(string, string, ICollection{ElementId}, DWGExportOptions)"/> for the MEP 3D companion file.
/// </summary>
internal static class Mep3dExporter
{
    /// <summary>
    /// Writes "&lt;fileBase&gt;_MEP_3D" into outputFolder and returns Revit's export result
    /// unchanged.
    /// </summary>
    internal static bool Export(
        Document doc,
        string outputFolder,
        string fileBase,
        ICollection<ElementId> views3d,
        DWGExportOptions options)
    {
        return doc.Export(outputFolder, $"{fileBase}_MEP_3D", views3d, options);
    }
}
