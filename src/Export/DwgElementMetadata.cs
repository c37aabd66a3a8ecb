/*
 * Builds one metadata record per Revit element for DWG parameter and coordinate output, with
 * TryCreate as the only entry point. It rejects elements with no category, then fills the record
 * from private helpers that return empty strings, not null, when data is missing. Pipes get a
 * formatted length, a diameter and block names built from their pipe type. Family instances get
 * type and family names and block names built from their symbol. Other elements keep empty strings
 * for these fields. Block names come from CadNaming, so elements sharing a type id share a
 * definition name, while each element id gets its own insert name.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace RvtToCAD.Export;

/// <summary>Per-element metadata for DWG <c>RVT_PARAMS</c> / <c>RVT_COORDS</c> emission.</summary>
internal sealed class DwgElementMetadata
{
    internal long ElementId { get; init; }

    internal string UniqueId { get; init; } = string.Empty;

    internal string BuiltInCategory { get; init; } = string.Empty;

    internal string CategoryName { get; init; } = string.Empty;

    internal string DwgLayer { get; init; } = string.Empty;

    internal string CadSharedBlockDefinitionName { get; init; } = string.Empty;

    internal string CadInstanceInsertName { get; init; } = string.Empty;

    internal string PipeLengthRevit { get; init; } = string.Empty;

    internal string PipeDiameterIn { get; init; } = string.Empty;

    internal string TypeName { get; init; } = string.Empty;

    internal string FamilyName { get; init; } = string.Empty;

    internal string LevelName { get; init; } = string.Empty;

    internal static DwgElementMetadata? TryCreate(Document doc, Element e)
    {
        var cat = e.Category;
        // Uncategorized elements yield null rather than a partial record, so callers must skip
        // null results.
        if (cat is null)
            return null;

        var bic = cat.BuiltInCategory;
        // The DWG layer depends only on the built-in category, so every element of one category
        // lands on the same layer.
        var layer = MepExportCategories.LayerFor(bic);
        var (lenRev, diaIn, typN, famN) = GetTypedFields(doc, e);
        var (shared, inst) = GetCadBlockFields(e);

        return new DwgElementMetadata
        {
            ElementId = e.Id.Value,
            UniqueId = e.UniqueId,
            BuiltInCategory = bic.ToString(),
            CategoryName = cat.Name,
            DwgLayer = layer,
            CadSharedBlockDefinitionName = shared,
            CadInstanceInsertName = inst,
            PipeLengthRevit = lenRev,
            PipeDiameterIn = diaIn,
            TypeName = typN,
            FamilyName = famN,
            LevelName = GetLevelName(e, doc)
        };
    }

    /// <summary>
    /// Returns fields in the order length, diameter, type name, family name. A pipe leaves both
    /// names empty, so its type name appears only inside its shared block name.
    /// </summary>
    private static (string Len, string Dia, string TypeName, string FamilyName) GetTypedFields(Document doc, Element e)
    {
        if (e is Pipe)
        {
            var len = FormatPipeLengthRevit(doc, e, BuiltInParameter.CURVE_ELEM_LENGTH);
            var dia = FormatLengthIn(e, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            return (len, dia, string.Empty, string.Empty);
        }

        if (e is FamilyInstance fi)
            return (string.Empty, string.Empty, fi.Symbol?.Name ?? string.Empty, fi.Symbol?.FamilyName ?? string.Empty);

        return (string.Empty, string.Empty, string.Empty, string.Empty);
    }

    private static (string SharedBlock, string InstBlock) GetCadBlockFields(Element e)
    {
        if (e is Pipe pipe)
        {
            var pt = pipe.PipeType;
            var typeName = pt?.Name ?? "PipeType";
            // If PipeType is null, the id from GetTypeId still keeps the shared definition name
            // tied to the element's type.
            var typeId = pt?.Id.Value ?? pipe.GetTypeId().Value;
            return (CadNaming.SharedDefinitionName("Pipe", typeName, typeId), CadNaming.InstanceInsertName(e.Id.Value));
        }

        // Unlike pipes, a family instance without a symbol has no fallback and gets no block names
        // at all.
        if (e is FamilyInstance fam && fam.Symbol is not null)
        {
            var fn = fam.Symbol.FamilyName;
            var tn = fam.Symbol.Name;
            var tid = fam.Symbol.Id.Value;
            return (CadNaming.SharedDefinitionName(fn, tn, tid), CadNaming.InstanceInsertName(e.Id.Value));
        }

        return (string.Empty, string.Empty);
    }

    private static string GetLevelName(Element e, Document doc)
    {
        var levelParam = e.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
        // The storage type is checked before AsElementId, so a parameter holding another kind of
        // value yields an empty name.
        if (levelParam is null || levelParam.StorageType != StorageType.ElementId)
            return string.Empty;

        var levelId = levelParam.AsElementId();
        if (levelId == Autodesk.Revit.DB.ElementId.InvalidElementId)
            return string.Empty;

        // An id that resolves to something other than a Level also yields an empty name.
        return doc.GetElement(levelId) is Level level ? level.Name : string.Empty;
    }

    private static string FormatPipeLengthRevit(Document doc, Element e, BuiltInParameter bip)
    {
        var p = e.get_Parameter(bip);
        if (p is null || !p.HasValue || p.StorageType != StorageType.Double)
            return string.Empty;

        var internalFt = p.AsDouble();
        var units = doc.GetUnits();
        // Formats the internal length in the project's own length units. Inch marks are then
        // stripped and the spaced separator is tightened, so a result such as 10' - 6" becomes
        // 10'-6.
        var s = UnitFormatUtils.Format(units, SpecTypeId.Length, internalFt, false);
        return s.Replace("\"", string.Empty, StringComparison.Ordinal)
            .Replace("' - ", "'-", StringComparison.Ordinal);
    }

    private static string FormatLengthIn(Element e, BuiltInParameter bip)
    {
        var p = e.get_Parameter(bip);
        if (p is null || !p.HasValue || p.StorageType != StorageType.Double)
            return string.Empty;

        // The diameter is converted from internal units to inches and printed with at most three
        // decimals and no trailing zeros. A stored value of 0.125 ft gives 1.5, and 0.5 ft gives
        // 6.
        var inches = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Inches);
        return inches.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
