using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace RvtToCAD.Export;

/// <summary>
/// Exports the visible MEP elements of the active floor plan to a DWG the user names. Public, as
/// Revit creates external commands by reflection.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ExportMepDwgCommand : IExternalCommand
{
    private const string Title = "Export MEP DWG";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiDoc = commandData.Application.ActiveUIDocument!;
        var doc = uiDoc.Document;
        var refusal = MepDwgExportService.Validate(doc, uiDoc.ActiveView!, out var viewPlan, out var mepIds);
        if (refusal is not null)
        {
            TaskDialog.Show(Title, refusal);
            return Result.Cancelled;
        }

        using var dialog = new SaveFileDialog
        {
            Title = Title,
            Filter = "AutoCAD drawing (*.dwg)|*.dwg",
            DefaultExt = "dwg",
            FileName = MepDwgExportService.SanitizeFileBase(doc.Title) + ".dwg",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog() != DialogResult.OK)
            return Result.Cancelled;

        var result = MepDwgExportService.Export(doc, viewPlan!, mepIds, dialog.FileName);
        TaskDialog.Show(Title, result.Success ? "Exported " + result.DwgPath + result.Summary : result.Error!);
        return result.Success ? Result.Succeeded : Result.Failed;
    }
}
