/*
 * Collects ids of element instances in the exported MEP categories that the given view shows,
 * using a view-scoped collector with an OR of category filters and then dropping elements hidden
 * in the view.
 */
using Autodesk.Revit.DB;

namespace RvtToCAD.Export;

internal static class MepElementCollector
{
    internal static ICollection<ElementId> CollectMepElementIds(Document doc, View view)
    {
        List<ElementFilter> filters = MepExportCategories.BuiltInCategories()
            .Select(bic => (ElementFilter)new ElementCategoryFilter(bic))
            .ToList();
        // No categories means an empty result rather than an OR filter over nothing.
        if (filters.Count == 0)
            return new List<ElementId>();

        var combined = new LogicalOrFilter(filters);
        var ids = new List<ElementId>();
        foreach (Element el in new FilteredElementCollector(doc, view.Id)
                     .WherePasses(combined)
                     .WhereElementIsNotElementType())
        {
            if (!el.IsHidden(view))
                ids.Add(el.Id);
        }

        return ids;
    }
}
