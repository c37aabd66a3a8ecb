/*
 * Creates two temporary views isolated to the given elements, exports the 3D view and the plan to
 * DWG, then deletes both views. View creation commits in its own transaction before export;
 * deletion runs in a finally block in a second transaction, so it also follows early returns and
 * thrown export errors. A temporary dialog handler answers the hide/isolate export prompt while
 * the exports run.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RvtToCAD.Export;

/// <summary>
/// Orchestrates isolated-view creation and DWG export; the temporary views are deleted afterwards.
/// </summary>
internal static class MepDwgExportCoordinator
{
    internal static bool Run(
        Document doc,
        string outputFolder,
        string exportBaseName,
        ViewPlan contextView,
        ICollection<ElementId> isolateIds)
    {
        View3D? view3d = null;
        ViewPlan? viewPlan = null;

        using (Transaction t = new Transaction(doc, "BrariTro export views"))
        {
            t.Start();
            var views = ExportViewFactory.CreateIsolatedExportViews(doc, contextView, isolateIds);
            view3d = views.View3d;
            viewPlan = views.ViewPlan;
            t.Commit();
        }

        if (view3d is null || viewPlan is null)
            return false;

        try
        {
            // Unprintable views end the run here, but the finally block still deletes them.
            if (!view3d.CanBePrinted || !viewPlan.CanBePrinted)
                return false;

            using DWGExportOptions templateOptions = CreateTemplateOptions(doc);
            // Both option sets start from the template, so the layer mapping applied in
            // CreateTemplateOptions reaches both exports; solid output differs, ACIS for 3D and
            // polymesh for the plan.
            using var options3d = new DWGExportOptions(templateOptions);
            options3d.ExportOfSolids = SolidGeometry.ACIS;
            options3d.MergedViews = false;
            options3d.PreserveCoincidentLines = true;

            using var planOptions = new DWGExportOptions(templateOptions);
            planOptions.ExportOfSolids = SolidGeometry.Polymesh;
            planOptions.MergedViews = false;
            planOptions.PreserveCoincidentLines = true;

            var views3d = new List<ElementId> { view3d.Id };
            var planViews = new List<ElementId> { viewPlan.Id };

            var uiApp = new UIApplication(doc.Application);
            EventHandler<Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs> onDialog = OnExportTemporaryViewModesDialog;
            uiApp.DialogBoxShowing += onDialog;
            try
            {
                // The exports run as separate statements, so the plan is exported even when the 3D
                // export reports failure; the result is true only if both succeed.
                bool export3dOk = Mep3dExporter.Export(doc, outputFolder, exportBaseName, views3d, options3d);
                bool planOk = doc.Export(outputFolder, exportBaseName, planViews, planOptions);
                return export3dOk & planOk;
            }
            finally
            {
                // Removed in finally so the handler is detached even if an export throws.
                uiApp.DialogBoxShowing -= onDialog;
            }
        }
        finally
        {
            using Transaction del = new Transaction(doc, "BrariTro delete export views");
            // Deletion is skipped if the transaction cannot start; IsValidObject filters out views
            // that no longer exist.
            if (del.Start() == TransactionStatus.Started)
            {
                var toDelete = new List<ElementId>();
                if (view3d is not null && view3d.IsValidObject)
                    toDelete.Add(view3d.Id);
                if (viewPlan is not null && viewPlan.IsValidObject)
                    toDelete.Add(viewPlan.Id);
                if (toDelete.Count > 0)
                    doc.Delete(toDelete);
                del.Commit();
            }
        }
    }

    private static DWGExportOptions CreateTemplateOptions(Document doc)
    {
        var setupNames = BaseExportOptions.GetPredefinedSetupNames(doc);
        // Uses the first predefined export setup when the document has one, otherwise default
        // options.
        DWGExportOptions options = setupNames is { Count: > 0 }
            ? DWGExportOptions.GetPredefinedOptions(doc, setupNames[0])
            : new DWGExportOptions();
        DwgLayerConfigurator.Apply(doc, options);
        return options;
    }

    /// <summary>Dialog asking whether to export with the current temporary hide/isolate mode.</summary>
    private const string ExportWithTemporaryHideIsolateDialogId = "TaskDialog_Really_Print_Or_Export_Temp_View_Modes";

    private static void OnExportTemporaryViewModesDialog(
        object? sender,
        Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs e)
    {
        if (!string.Equals(e.DialogId, ExportWithTemporaryHideIsolateDialogId, StringComparison.Ordinal))
            return;

        // Only the temporary hide/isolate prompt is answered, with the second command link; other
        // dialogs pass through unchanged.
        e.OverrideResult((int)TaskDialogResult.CommandLink2);
    }
}
