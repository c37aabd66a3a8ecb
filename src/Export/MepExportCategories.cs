/*
 * Holds the MEP categories to export and the DWG layer each maps to; several categories may share
 * a layer, as both pipe categories use PIPE.
 */
using Autodesk.Revit.DB;

namespace RvtToCAD.Export;

/// <summary>
/// MEP categories exported to CAD and their DWG layer names.
/// </summary>
internal static class MepExportCategories
{
    internal static readonly IReadOnlyList<(BuiltInCategory Bic, string Layer)> Entries = new[]
    {
        (BuiltInCategory.OST_PipeCurves, "PIPE"),
        (BuiltInCategory.OST_PipeFitting, "PIPE"),
        (BuiltInCategory.OST_Sprinklers, "SPRINKLERS"),
        (BuiltInCategory.OST_PlumbingFixtures, "PLUMBING"),
    };

    /// <summary>
    /// Built once from Entries; listing the same category twice would make this throw.
    /// </summary>
    private static readonly Dictionary<BuiltInCategory, string> LayerByBic =
        Entries.ToDictionary(e => e.Bic, e => e.Layer);

    internal static IEnumerable<BuiltInCategory> BuiltInCategories() => Entries.Select(e => e.Bic);

    /// <summary>
    /// Unknown categories give an empty string.
    /// </summary>
    internal static string LayerFor(BuiltInCategory bic) =>
        LayerByBic.GetValueOrDefault(bic, string.Empty);

    internal static string? RevitCategoryName(Document doc, BuiltInCategory bic) =>
        Category.GetCategory(doc, bic)?.Name;
}
