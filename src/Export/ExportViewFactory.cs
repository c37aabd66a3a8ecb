using Autodesk.Revit.DB;

namespace RvtToCAD.Export;

/// <summary>
/// Creates the temporary Revit views used to drive MEP DWG export.
/// The caller owns the Transaction; these methods only create/modify the model.
/// </summary>
internal static class ExportViewFactory
{
    /// <summary>
    /// Creates an isometric 3D view and duplicates the selected plan (with detailing).
    /// Both are temporarily isolated to the provided element set. Requires an open Transaction.
    /// </summary>
    internal static (View3D View3d, ViewPlan ViewPlan) CreateIsolatedExportViews(
        Document doc,
        ViewPlan contextView,
        ICollection<ElementId> ids)
    {
        // An empty set is refused so the export views are never left without isolation.
        if (ids.Count == 0)
            throw new InvalidOperationException("No elements to show in export views.");

        // First throws when the document has no 3D view family type.
        ViewFamilyType vft = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .First(v => v.ViewFamily == ViewFamily.ThreeDimensional);
        View3D viewIso = View3D.CreateIsometric(doc, vft.Id);
        viewIso.Name = NextUniqueViewName(doc, "BrariTro 3D Export");

        // WithDetailing keeps the plan's annotations in the duplicate.
        ElementId dupId = contextView.Duplicate(ViewDuplicateOption.WithDetailing);
        ViewPlan viewPlan = (ViewPlan)doc.GetElement(dupId);
        viewPlan.Name = NextUniqueViewName(doc, "BrariTro 2D Export");

        // Temporary isolation makes Revit ask about hide/isolate mode during export; the
        // coordinator's dialog handler answers that prompt.
        viewIso.IsolateElementsTemporary(ids);
        viewPlan.IsolateElementsTemporary(ids);

        return (viewIso, viewPlan);
    }

    /// <summary>
    /// Returns baseName if free, else "baseName (n)" for n from 1 to 9999, else a GUID suffix. With
    /// "X" and "X (1)" taken, the result is "X (2)". Names are compared case-sensitively.
    /// </summary>
    private static string NextUniqueViewName(Document doc, string baseName)
    {
        var used = new HashSet<string>(
            new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Select(v => v.Name),
            StringComparer.Ordinal);
        if (!used.Contains(baseName))
            return baseName;
        for (int n = 1; n < 10000; n++)
        {
            string candidate = $"{baseName} ({n})";
            if (!used.Contains(candidate))
                return candidate;
        }
        return $"{baseName} {Guid.NewGuid():N}";
    }
}
