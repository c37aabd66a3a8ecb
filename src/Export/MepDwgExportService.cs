/*
 * Validates the active plan, then exports its visible MEP elements together with visible
 * background links and imports to DWG and post-processes the written file. Validate returns a
 * user-facing message or null, and on success supplies the plan and MEP ids that Export expects.
 * Export captures per-element metadata for MEP elements only, runs the coordinator, checks that
 * the DWG exists and appends a post-processing report to the summary. Failures it detects come
 * back as a MepDwgExportResult with Success false and an error message.
 */
using System.IO;
using Autodesk.Revit.DB;
using RvtToCAD.Cad;

namespace RvtToCAD.Export;

/// <summary>
/// DWG export of the visible MEP elements plus visible background links/imports, followed by post-processing.
/// </summary>
internal static class MepDwgExportService
{
    internal static string? Validate(Document doc, View activeView, out ViewPlan? viewPlan, out ICollection<ElementId> mepIds)
    {
        // Out values are set first, so every failure message comes with a null plan and an empty
        // list.
        viewPlan = null;
        mepIds = new List<ElementId>();

        if (activeView is not ViewPlan plan || plan.IsTemplate)
            return "Open a floor plan view that shows the architectural background you want to export, then try again.";

        ICollection<ElementId> ids =
            MepElementCollector.CollectMepElementIds(doc, plan);
        if (ids.Count == 0)
            return "No exportable MEP elements are visible in the active floor plan (pipes, pipe fittings, sprinklers, plumbing fixtures).";

        viewPlan = plan;
        mepIds = ids;
        return null;
    }

    internal static MepDwgExportResult Export(
        Document doc,
        ViewPlan viewPlan,
        ICollection<ElementId> mepIds,
        string dwgPath)
    {
        string outputFolder = Path.GetDirectoryName(dwgPath)!;
        string fileBase = Path.GetFileNameWithoutExtension(dwgPath);
        if (string.IsNullOrWhiteSpace(fileBase))
            return Failed(dwgPath, "Invalid file name.");

        ICollection<ElementId> backgroundIds = VisibleBackgroundLinkCollector.Collect(doc, viewPlan);
        // Distinct drops ids present in both sets, so each element is isolated once.
        var exportIds = mepIds.Concat(backgroundIds).Distinct().ToList();

        // Capture per-element metadata before export for use in post-processing.
        var metadata = new Dictionary<long, DwgElementMetadata>();
        // Background ids get no metadata; entries sharing an ElementId keep the last one written.
        foreach (ElementId id in mepIds)
        {
            Element? el = doc.GetElement(id);
            if (el is null) continue;
            DwgElementMetadata? m = DwgElementMetadata.TryCreate(doc, el);
            if (m is not null) metadata[m.ElementId] = m;
        }

        if (!MepDwgExportCoordinator.Run(
                doc,
                outputFolder,
                fileBase,
                viewPlan,
                exportIds))
        {
            return Failed(dwgPath, "Revit reported a failure during DWG export. Check export settings and view printability.");
        }

        // Only the plan file at dwgPath is checked; the 3D companion written under the _MEP_3D
        // name is not verified here.
        if (!File.Exists(dwgPath))
            return Failed(dwgPath, "Export did not create the expected file: " + dwgPath);

        string bgSummary = backgroundIds.Count > 0
            ? $"\nBackground: {backgroundIds.Count} visible link(s)/import(s) on layer BACKGROUND (reference only, no attributes)."
            : "\nBackground: no visible links/imports in the active view.";

        // Post-process the exported DWG with the captured element metadata.
        string post = BuildCadPostProcessSummary(dwgPath, metadata);

        return new MepDwgExportResult
        {
            Success = true,
            DwgPath = dwgPath,
            BackgroundCount = backgroundIds.Count,
            Summary = bgSummary + post,
        };
    }

    private static string BuildCadPostProcessSummary(string dwg2dPath, IReadOnlyDictionary<long, DwgElementMetadata> metadata)
    {
        // Post-processing errors are caught and reported in the summary text, so the export still
        // returns Success.
        try
        {
            PostProcessReport report = Dwg2dPostProcessor.Process(
                dwg2dPath, metadata, MepDwgPostProcessMode.EnrichInstances);
            var sb = new System.Text.StringBuilder();
            sb.Append("\n\nDWG post-process (ACadSharp):");
            sb.Append($"\n  Entities scanned: {report.EntitiesScanned}");
            sb.Append($"\n  With Revit XData: {report.EntitiesWithRevitXData} (any XData: {report.EntitiesWithXData})");
            sb.Append($"\n  Revit ids found: {report.RevitIdsFound}, matched to export set: {report.MatchedToExportSet}");
            sb.Append($"\n  Inserts enriched: {report.InsertsReplaced}, loose groups wrapped: {report.LooseGroupsWrapped}");
            sb.Append($"\n  Background XData stripped: {report.BackgroundXDataStripped}");
            if (report.Failures > 0)
                sb.Append($"\n  Failures (skipped): {report.Failures}");
            if (report.ReaderNotifications > 0)
                sb.Append($"\n  Reader notifications: {report.ReaderNotifications}");
            // When nothing was enriched or wrapped, a note distinguishes missing Revit XData from
            // ids that matched nothing.
            if (report.InsertsReplaced + report.LooseGroupsWrapped == 0)
            {
                sb.Append(report.EntitiesWithRevitXData == 0
                    ? "\n  NOTE: No Revit XData found on any entity — the DWG export did not embed element ids, so geometry cannot be matched to blocks/attributes."
                    : "\n  NOTE: Revit XData present but no ids matched the exported element set (likely an element-id format mismatch).");
            }
            return sb.ToString();
        }
        catch (Exception ex)
        {
            return "\n\nDWG post-process failed: " + ex.Message;
        }
    }

    internal static string SanitizeFileBase(string title)
    {
        // Replaces characters invalid in file names with '_' and trims; for example "Tower:A "
        // becomes "Tower_A". Blank input, or text that trims to empty, yields RevitProject.
        if (string.IsNullOrWhiteSpace(title))
            return "RevitProject";
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(title.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrEmpty(sanitized) ? "RevitProject" : sanitized;
    }

    /// <summary>
    /// Summary keeps its empty default and BackgroundCount stays zero on failure.
    /// </summary>
    private static MepDwgExportResult Failed(string dwgPath, string error) => new()
    {
        Success = false,
        DwgPath = dwgPath,
        Error = error,
    };
}
