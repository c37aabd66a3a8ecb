/*
 * Sets the DWG layer for each exported MEP category on a DWGExportOptions layer table. Apply
 * resolves each category's name in the document, then either fills an empty table with one entry
 * per category or rewrites matching entries of an existing table, moving unmatched link, import
 * and special-type keys to BACKGROUND. The edited table is written back to the options at the end.
 */
using Autodesk.Revit.DB;

namespace RvtToCAD.Export;

/// <summary>
/// Maps Revit categories to DWG layer names. Link/import keys go to "BACKGROUND".
/// </summary>
internal static class DwgLayerConfigurator
{
    internal const string BackgroundLayerName = "BACKGROUND";

    internal static void Apply(Document doc, DWGExportOptions options)
    {
        // Keys are category names as this document reports them; categories the document lacks
        // resolve to null or empty and are dropped.
        var categoryToLayer = MepExportCategories.Entries
            .Select(e => (RevitName: MepExportCategories.RevitCategoryName(doc, e.Bic), e.Layer))
            .Where(x => !string.IsNullOrEmpty(x.RevitName))
            .ToDictionary(x => x.RevitName!, x => x.Layer, StringComparer.Ordinal);

        ExportLayerTable table = options.GetExportLayerTable();
        if (table.Count == 0)
        {
            foreach (var (revitName, layerName) in categoryToLayer)
            {
                using var key = new ExportLayerKey(revitName, "", SpecialType.NoSpecialType);
                using var info = new ExportLayerInfo { LayerName = layerName };
                table.Add(key, info);
            }
        }
        else
        {
            // Snapshot of the keys, since entries are reassigned inside the loop.
            foreach (ExportLayerKey key in table.GetKeys().ToList())
            {
                if (categoryToLayer.TryGetValue(key.CategoryName, out var layerName))
                {
                    var info = table[key];
                    info.LayerName = layerName;
                    table[key] = info;
                    continue;
                }

                // Not a managed MEP category — assign background where applicable.
                if (IsBackgroundExportKey(key))
                {
                    var info = table[key];
                    info.LayerName = BackgroundLayerName;
                    table[key] = info;
                }
            }
        }

        options.SetExportLayerTable(table);
    }

    /// <summary>
    /// Any key whose special type is not NoSpecialType counts, whatever its name.
    /// </summary>
    private static bool IsBackgroundExportKey(ExportLayerKey key)
    {
        var name = key.CategoryName ?? "";
        return name.Contains("Link", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Import", StringComparison.OrdinalIgnoreCase)
            || key.SpecialType != SpecialType.NoSpecialType;
    }
}
