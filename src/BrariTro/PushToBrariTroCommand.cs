using System;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;
using RvtToCAD.Export;

namespace RvtToCAD.BrariTro;

/// <summary>
/// Exports the active floor plan's MEP DWG and publishes it to a BrariTro floor. Public, as Revit
/// creates external commands by reflection.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class PushToBrariTroCommand : IExternalCommand
{
    private const string Title = "Push to BrariTro";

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

        var levelName = viewPlan!.GenLevel?.Name ?? "";
        var modelKey = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
        var preferences = PushPreferences.Load();
        using var client = new BrariTroClient(BrariTroSession.Load());
        using var form = new PushToBrariTroForm(
            client, preferences.For(modelKey), levelName, MepDwgExportService.SanitizeFileBase(doc.Title) + ".dwg");
        if (form.ShowDialog() != DialogResult.OK)
            return Result.Cancelled;

        var project = form.SelectedProject!;
        var floor = form.SelectedFloor!;
        var destination = form.SelectedDestination;
        var folder = Path.Combine(Path.GetTempPath(), "RvtToCAD", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var export = MepDwgExportService.Export(doc, viewPlan, mepIds, Path.Combine(folder, form.SelectedFileName));
            if (!export.Success)
            {
                TaskDialog.Show(Title, export.Error!);
                return Result.Failed;
            }

            using var upload = new UploadProgressForm(
                $"Uploading {form.SelectedFileName} to {project.DisplayName} · {floor.Name}…",
                (progress, ct) => client.UploadDwgAsync(
                    export.DwgPath, form.SelectedFileName, project.Id, floor.Id, destination,
                    form.Notes.Length > 0 ? form.Notes : null, progress, ct));
            var outcome = upload.ShowDialog();
            if (outcome == DialogResult.Cancel)
                return Result.Cancelled;
            if (outcome != DialogResult.OK)
            {
                // A rejected session is dropped so the next push starts at sign-in.
                if (upload.Error is BrariTroException { IsUnauthorized: true })
                    client.Session.Clear();
                TaskDialog.Show(Title, "Push failed: " + upload.Error?.Message);
                return Result.Failed;
            }

            preferences.Remember(modelKey, project.Id, destination.TabKey, levelName, floor.Id);
            var done = new TaskDialog(Title)
            {
                MainInstruction = $"{form.SelectedFileName} is now on {project.DisplayName} · {floor.Name} ({destination.Label}).",
                CommonButtons = TaskDialogCommonButtons.Close,
            };
            done.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Open the floor in BrariTro");
            if (done.Show() == TaskDialogResult.CommandLink1)
                SignInForm.OpenUrl(BrariTroConfig.FloorTabUrl(project.Id, floor.Id, destination));
            return Result.Succeeded;
        }
        finally
        {
            try { Directory.Delete(folder, true); }
            catch { /* temp files only */ }
        }
    }
}
