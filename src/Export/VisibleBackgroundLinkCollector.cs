/*
 * Gathers ids of Revit links and imports that the view displays, for export on the background
 * layer. Links count only when their link type is loaded and they are not hidden in the view;
 * imports count when not hidden and, if view-specific, owned by this view.
 */
using Autodesk.Revit.DB;

namespace RvtToCAD.Export;

/// <summary>
/// Collects visible loaded Revit links and imports in the active host view.
/// </summary>
internal static class VisibleBackgroundLinkCollector
{
    internal static ICollection<ElementId> Collect(Document doc, View view)
    {
        var ids = new List<ElementId>();

        foreach (RevitLinkInstance link in new FilteredElementCollector(doc, view.Id)
                     .OfClass(typeof(RevitLinkInstance))
                     .Cast<RevitLinkInstance>())
        {
            if (!IsLoadedLink(doc, link))
                continue;
            if (link.IsHidden(view))
                continue;
            ids.Add(link.Id);
        }

        foreach (ImportInstance import in new FilteredElementCollector(doc, view.Id)
                     .OfClass(typeof(ImportInstance))
                     .Cast<ImportInstance>())
        {
            if (import.ViewSpecific)
            {
                ElementId owner = import.OwnerViewId;
                // A view-specific import with no owner id is still kept.
                if (owner != ElementId.InvalidElementId && owner != view.Id)
                    continue;
            }

            if (import.IsHidden(view))
                continue;
            ids.Add(import.Id);
        }

        return ids;
    }

    private static bool IsLoadedLink(Document doc, RevitLinkInstance link)
    {
        // A type that is not a RevitLinkType counts as not loaded.
        if (doc.GetElement(link.GetTypeId()) is not RevitLinkType type)
            return false;
        return type.GetLinkedFileStatus() == LinkedFileStatus.Loaded;
    }
}
