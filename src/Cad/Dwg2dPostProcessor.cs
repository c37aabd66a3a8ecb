/*
 * Rewrites an exported DWG in place so that geometry belonging to Revit elements carries
 * element-id and pipe-length attributes. Process reads the drawing and tallies XData statistics
 * into a report. It then swaps each matched Insert for an Insert of an enriched copy of its block,
 * and wraps the loose entities of matched elements that had no family Insert into new blocks.
 * Finally it clears XData from background-layer entities and writes the result back over the same
 * path. Errors on individual inserts or groups are counted as failures instead of aborting the
 * pass.
 */
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.IO.DWG;
using ACadSharp.Tables;
using RvtToCAD.Export;

namespace RvtToCAD.Cad;

internal static class Dwg2dPostProcessor
{
    /// <summary>
    /// Mode None returns an empty report without reading or writing the file. Any other mode runs
    /// the same full pass, and a blank or missing path throws before anything is read.
    /// </summary>
    internal static PostProcessReport Process(
        string dwgPath,
        IReadOnlyDictionary<long, DwgElementMetadata> metadata,
        MepDwgPostProcessMode mode = MepDwgPostProcessMode.EnrichInstances)
    {
        var report = new PostProcessReport();

        if (mode == MepDwgPostProcessMode.None)
            return report;

        if (string.IsNullOrWhiteSpace(dwgPath) || !File.Exists(dwgPath))
            throw new FileNotFoundException("DWG not found.", dwgPath);

        // Reader notifications are only counted; their content is discarded.
        var doc = DwgReader.Read(dwgPath, (_, _) => report.ReaderNotifications++);
        var knownIds = new HashSet<long>(metadata.Keys);

        // The entity list is copied up front because the replacement step adds to and removes from
        // doc.Entities while it walks these entities.
        var originalEntities = doc.Entities.ToList();

        foreach (var entity in originalEntities)
        {
            report.EntitiesScanned++;

            if (RevitElementIdScanner.HasExtendedData(entity))
                report.EntitiesWithXData++;

            if (RevitElementIdScanner.HasRevitXData(entity))
                report.EntitiesWithRevitXData++;

            var rawId = RevitElementIdScanner.TryGetRevitElementIdRaw(entity);
            if (rawId.HasValue)
                report.RevitIdsFound++;

            var id = RevitElementIdScanner.TryGetRevitElementId(entity, knownIds);
            if (id.HasValue)
                report.MatchedToExportSet++;
        }

        // Ids are recorded before any replacement happens. This lets the wrapping step skip loose
        // geometry of an element that already has a family Insert. It uses the same non-blank
        // CadInstanceInsertName test as the wrapping filter.
        var elementIdsWithFamilyInsert = new HashSet<long>();
        foreach (var insert in originalEntities.OfType<Insert>())
        {
            if (IsOnBackgroundLayer(insert))
                continue;

            var id = RevitElementIdScanner.TryGetRevitElementId(insert, knownIds);
            if (id.HasValue
                && metadata.TryGetValue(id.Value, out var row)
                && !string.IsNullOrWhiteSpace(row.CadInstanceInsertName))
            {
                elementIdsWithFamilyInsert.Add(id.Value);
            }
        }

        var textStyle = ResolveTextStyle(doc);

        report.InsertsReplaced =
            ReplaceFamilyInserts(doc, originalEntities, metadata, knownIds, textStyle, report);

        report.LooseGroupsWrapped = WrapLooseFamilyGeometry(
            doc, metadata, knownIds, textStyle, elementIdsWithFamilyInsert, report);

        // Stripping runs last. Background entities were skipped by both earlier steps, so clearing
        // them sooner would change nothing there.
        report.BackgroundXDataStripped = StripBackgroundXData(doc);

        // WriteXData is enabled so XData still on entities survives the rewrite; writer
        // notifications are ignored.
        var config = new DwgWriterConfiguration { WriteXData = true };
        DwgWriter.Write(dwgPath, doc, config, (_, _) => { });

        return report;
    }

    /// <summary>
    /// For each non-background Insert whose id has a metadata row, this builds a new Insert on an
    /// enriched block. The new Insert copies the original's point, rotation, normal, scales and
    /// layer, gets its attribute values filled, and takes the original's place. It returns the
    /// number of swaps.
    /// </summary>
    private static int ReplaceFamilyInserts(
        CadDocument doc,
        IReadOnlyList<Entity> originalEntities,
        IReadOnlyDictionary<long, DwgElementMetadata> metadata,
        HashSet<long> knownIds,
        TextStyle textStyle,
        PostProcessReport report)
    {
        var replaced = 0;
        // This cache is keyed by source block, so all inserts of one block share a single enriched
        // definition.
        var enrichedBySourceBlock = new Dictionary<BlockRecord, BlockRecord>();

        foreach (var insert in originalEntities.OfType<Insert>())
        {
            try
            {
                if (IsOnBackgroundLayer(insert))
                    continue;

                var elementId = RevitElementIdScanner.TryGetRevitElementId(insert, knownIds);
                if (!elementId.HasValue || !metadata.TryGetValue(elementId.Value, out var row))
                    continue;

                var sourceBlock = insert.Block;
                if (sourceBlock == null)
                    continue;

                var attrLayer = ResolveAttributeLayer(doc, insert, sourceBlock);
                var enrichedBlock = GetOrCreateEnrichedBlock(
                    doc, sourceBlock, attrLayer, row, textStyle, enrichedBySourceBlock);
                // A null result means the clone lost modeler geometry; the original insert is then
                // left in place.
                if (enrichedBlock == null)
                    continue;

                var newInsert = new Insert(enrichedBlock)
                {
                    InsertPoint = insert.InsertPoint,
                    Rotation = insert.Rotation,
                    Normal = insert.Normal,
                    XScale = insert.XScale,
                    YScale = insert.YScale,
                    ZScale = insert.ZScale,
                    Layer = insert.Layer
                };

                // Attributes are built from the enriched block's definitions first, so
                // ApplyAttributeValues has entries to match by tag.
                newInsert.UpdateAttributes();
                ApplyAttributeValues(newInsert, row);

                // The new insert is added before the original is removed. Any exception in this
                // iteration only increments Failures and the loop continues.
                doc.Entities.Add(newInsert);
                doc.Entities.Remove(insert);
                replaced++;
            }
            catch
            {
                report.Failures++;
            }
        }

        return replaced;
    }

    /// <summary>
    /// Definition defaults come from the first instance's row. For example, the first "Valve"
    /// insert for element 101 creates "Valve_RVTMETA" with RVT_ELEM_ID preset to "101". Later
    /// "Valve" inserts reuse that block and overwrite the values on their own attributes.
    /// </summary>
    private static BlockRecord? GetOrCreateEnrichedBlock(
        CadDocument doc,
        BlockRecord sourceBlock,
        Layer attrLayer,
        DwgElementMetadata sampleMetadata,
        TextStyle textStyle,
        Dictionary<BlockRecord, BlockRecord> enrichedBySourceBlock)
    {
        if (enrichedBySourceBlock.TryGetValue(sourceBlock, out var existing))
            return existing;

        // The modeler-geometry count of the source is compared with the clone's. Any difference
        // rejects the clone with null rather than adding a block with missing solids.
        var modelerCount = sourceBlock.Entities.OfType<ModelerGeometry>().Count();

        var clone = (BlockRecord)sourceBlock.Clone();
        if (clone.Entities.OfType<ModelerGeometry>().Count() != modelerCount)
            return null;

        const string enrichedSuffix = "_RVTMETA";
        // A blank source name becomes "RVTMETA_BLOCK"; otherwise "_RVTMETA" is appended, and
        // either result is made unique.
        var baseName = string.IsNullOrWhiteSpace(sourceBlock.Name)
            ? "RVTMETA_BLOCK"
            : sourceBlock.Name + enrichedSuffix;
        clone.Name = EnsureUniqueBlockName(doc, baseName);

        // Existing attribute definitions are removed so only the two added below remain. ToList
        // avoids modifying the collection while it is being enumerated.
        foreach (var attDef in clone.Entities.OfType<AttributeDefinition>().ToList())
            clone.Entities.Remove(attDef);

        AddAttributeDefinitions(clone, textStyle, attrLayer, sampleMetadata);
        doc.BlockRecords.Add(clone);

        enrichedBySourceBlock[sourceBlock] = clone;
        return clone;
    }

    /// <summary>
    /// Groups non-Insert, non-background entities by matched element id. An entity is kept only if
    /// its row has an insert name and the element had no family Insert. Each group is then wrapped
    /// into one block instance. It returns the number of groups processed without an exception.
    /// </summary>
    private static int WrapLooseFamilyGeometry(
        CadDocument doc,
        IReadOnlyDictionary<long, DwgElementMetadata> metadata,
        HashSet<long> knownIds,
        TextStyle textStyle,
        HashSet<long> elementIdsWithFamilyInsert,
        PostProcessReport report)
    {
        var byElement = new Dictionary<long, List<Entity>>();

        foreach (var entity in doc.Entities.ToList())
        {
            if (entity is Insert)
                continue;

            if (IsOnBackgroundLayer(entity))
                continue;

            var id = RevitElementIdScanner.TryGetRevitElementId(entity, knownIds);
            if (!id.HasValue)
                continue;

            if (!metadata.TryGetValue(id.Value, out var row))
                continue;

            if (string.IsNullOrWhiteSpace(row.CadInstanceInsertName))
                continue;

            if (elementIdsWithFamilyInsert.Contains(id.Value))
                continue;

            if (!byElement.TryGetValue(id.Value, out var list))
            {
                list = new List<Entity>();
                byElement[id.Value] = list;
            }

            list.Add(entity);
        }

        var wrapped = 0;
        // An exception while wrapping one group counts a failure and leaves the other groups
        // unaffected.
        foreach (var (revitId, group) in byElement)
        {
            if (group.Count == 0)
                continue;

            try
            {
                WrapEntityGroupIntoNewBlock(doc, metadata[revitId], group, textStyle);
                wrapped++;
            }
            catch
            {
                report.Failures++;
            }
        }

        return wrapped;
    }

    /// <summary>
    /// Clones the group, shifts the clones so the base point becomes the block origin, and builds a
    /// block named after the row's insert name. The block is placed with an untransformed Insert at
    /// the base point, so geometry lands where it was. For example, a base point of (10,5,0) shifts
    /// clones by (-10,-5,0) and inserts at (10,5,0). The world entities are removed last.
    /// </summary>
    private static void WrapEntityGroupIntoNewBlock(
        CadDocument doc,
        DwgElementMetadata row,
        List<Entity> worldEntities,
        TextStyle textStyle)
    {
        var baseName = row.CadInstanceInsertName.Trim();
        var blockName = EnsureUniqueBlockName(doc, baseName);

        var basePoint = ComputeGroupBasePoint(worldEntities);
        var toLocal = CSMath.Transform.CreateTranslation(-basePoint);

        var locals = new List<Entity>(worldEntities.Count);
        foreach (var entity in worldEntities)
        {
            // If any entity fails to clone as an Entity, the method returns before adding
            // anything, so the whole group stays unchanged.
            if (entity.Clone() is not Entity clone)
                return;

            clone.ApplyTransform(toLocal);
            locals.Add(clone);
        }

        var newBlock = new BlockRecord(blockName);
        foreach (var local in locals)
            newBlock.Entities.Add(local);

        if (newBlock.Entities.Count == 0)
            return;

        doc.BlockRecords.Add(newBlock);

        var attrLayer = ResolveAttributeLayerFromEntities(doc, worldEntities, newBlock);
        AddAttributeDefinitions(newBlock, textStyle, attrLayer, row);

        // The instance layer is the first group entity's layer, else layer "0", else the
        // document's first layer.
        var firstWithLayer = worldEntities.FirstOrDefault(e => e.Layer != null);
        var instanceLayer = firstWithLayer?.Layer
            ?? (doc.Layers.TryGetValue("0", out var zero) ? zero : doc.Layers.First());

        var insert = new Insert(newBlock)
        {
            InsertPoint = basePoint,
            Rotation = 0,
            Normal = CSMath.XYZ.AxisZ,
            XScale = 1,
            YScale = 1,
            ZScale = 1,
            Layer = instanceLayer
        };

        insert.UpdateAttributes();
        ApplyAttributeValues(insert, row);
        doc.Entities.Add(insert);

        foreach (var entity in worldEntities)
            doc.Entities.Remove(entity);
    }

    /// <summary>
    /// Returns the minimum corner of the merged bounding boxes, skipping Null and Infinite boxes;
    /// with no usable box it returns the origin. For example, boxes (0,0)-(2,2) and (1,-1)-(3,1)
    /// give (0,-1).
    /// </summary>
    private static CSMath.XYZ ComputeGroupBasePoint(IReadOnlyList<Entity> entities)
    {
        CSMath.BoundingBox? bounds = null;

        foreach (var entity in entities)
        {
            var boundingBox = entity.GetBoundingBox();
            if (boundingBox.Equals(CSMath.BoundingBox.Null)
                || boundingBox.Equals(CSMath.BoundingBox.Infinite))
            {
                continue;
            }

            bounds = bounds.HasValue ? bounds.Value.Merge(boundingBox) : boundingBox;
        }

        return bounds?.Min ?? CSMath.XYZ.Zero;
    }

    /// <summary>
    /// Takes the first layer found among the block's entities, then among the group, then layer
    /// "0", then the first layer.
    /// </summary>
    private static Layer ResolveAttributeLayerFromEntities(
        CadDocument doc,
        IReadOnlyList<Entity> worldEntities,
        BlockRecord newBlock)
    {
        var fromBlock = newBlock.Entities.FirstOrDefault(e => e.Layer != null);
        if (fromBlock?.Layer != null)
            return fromBlock.Layer;

        var fromGroup = worldEntities.FirstOrDefault(e => e.Layer != null);
        if (fromGroup?.Layer != null)
            return fromGroup.Layer;

        return doc.Layers.TryGetValue("0", out var zero) ? zero : doc.Layers.First();
    }

    /// <summary>
    /// Matches "Standard" case-insensitively; otherwise it falls back to the first style in the
    /// table.
    /// </summary>
    private static TextStyle ResolveTextStyle(CadDocument doc)
    {
        foreach (var style in doc.TextStyles)
        {
            if (string.Equals(style.Name, "Standard", StringComparison.OrdinalIgnoreCase))
                return style;
        }

        return doc.TextStyles.First();
    }

    /// <summary>
    /// Prefers a layer from the block's own entities over the insert's layer, with layer "0" or the
    /// first layer as the last fallback.
    /// </summary>
    private static Layer ResolveAttributeLayer(CadDocument doc, Insert insert, BlockRecord block)
    {
        var fromBlock = block.Entities.FirstOrDefault(e => e.Layer != null);
        if (fromBlock?.Layer != null)
            return fromBlock.Layer;

        if (insert.Layer != null)
            return insert.Layer;

        return doc.Layers.TryGetValue("0", out var zero) ? zero : doc.Layers.First();
    }

    /// <summary>
    /// Adds two preset definitions stacked downward. RVT_ELEM_ID sits at y=0 and Length at y=-0.12,
    /// both 0.08 high on the given layer and style.
    /// </summary>
    private static void AddAttributeDefinitions(
        BlockRecord block,
        TextStyle textStyle,
        Layer attrLayer,
        DwgElementMetadata m)
    {
        var y = 0.0;

        void add(string tag, string prompt, string value)
        {
            var attDef = new AttributeDefinition
            {
                Tag = tag,
                Prompt = prompt,
                Value = TruncateAttr(value),
                Height = 0.08,
                InsertPoint = new CSMath.XYZ(0, y, 0),
                Flags = AttributeFlags.Preset,
                Layer = attrLayer,
                Style = textStyle
            };
            block.Entities.Add(attDef);
            y -= 0.12;
        }

        add("RVT_ELEM_ID", "Revit element id", m.ElementId.ToString(CultureInfo.InvariantCulture));
        add("Length", "Pipe length (Revit format)", m.PipeLengthRevit);
    }

    private static void ApplyAttributeValues(Insert insert, DwgElementMetadata m)
    {
        // Tags match case-insensitively, and attributes with any other tag keep their values.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["RVT_ELEM_ID"] = m.ElementId.ToString(CultureInfo.InvariantCulture),
            ["Length"] = m.PipeLengthRevit
        };

        foreach (var att in insert.Attributes)
        {
            if (map.TryGetValue(att.Tag, out var v))
                att.Value = TruncateAttr(v);
        }
    }

    /// <summary>
    /// Null or empty input becomes empty; longer text is cut to its first 256 characters.
    /// </summary>
    private static string TruncateAttr(string? s)
    {
        if (string.IsNullOrEmpty(s))
            return string.Empty;
        return s.Length <= 256 ? s : s[..256];
    }

    /// <summary>
    /// Returns the desired name if it is free. Otherwise it tries desired_2, desired_3 and so on up
    /// to desired_99999, comparing case-insensitively. For example, with "Pipe" and "Pipe_2" taken
    /// it returns "Pipe_3". Past that range it appends 8 hex characters from a new GUID.
    /// </summary>
    private static string EnsureUniqueBlockName(CadDocument doc, string desired)
    {
        if (!BlockNameExists(doc, desired))
            return desired;

        for (var n = 2; n < 100000; n++)
        {
            var candidate = $"{desired}_{n}";
            if (!BlockNameExists(doc, candidate))
                return candidate;
        }

        return desired + "_" + Guid.NewGuid().ToString("N")[..8];
    }

    private static bool BlockNameExists(CadDocument doc, string name)
    {
        return doc.BlockRecords.Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The layer name is compared case-insensitively, and an entity without a layer is not on the
    /// background layer.
    /// </summary>
    private static bool IsOnBackgroundLayer(Entity entity)
    {
        return entity.Layer?.Name.Equals(DwgLayerConfigurator.BackgroundLayerName, StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// All XData is cleared on background entities, not only the REVIT application's. The return
    /// value counts the entities that had any.
    /// </summary>
    private static int StripBackgroundXData(CadDocument doc)
    {
        var stripped = 0;
        foreach (var entity in doc.Entities)
        {
            if (!IsOnBackgroundLayer(entity))
                continue;
            if (!RevitElementIdScanner.HasExtendedData(entity))
                continue;
            entity.ExtendedData.Clear();
            stripped++;
        }

        return stripped;
    }
}
