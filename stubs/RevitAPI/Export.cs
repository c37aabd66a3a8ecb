// Stand-in for the Autodesk Revit API: DWG export options and Document.Export, which writes the
// drawing through the ACadSharp stand-in (its own JSON form, not a real DWG).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.IO.DWG;
using ACadSharp.Tables;
using ACadSharp.XData;
using Autodesk.Revit.DB.Plumbing;
using CadXYZ = CSMath.XYZ;

namespace Autodesk.Revit.DB
{
    public sealed class ExportLayerKey : IDisposable, IEquatable<ExportLayerKey>
    {
        public ExportLayerKey(string categoryName, string subCategoryName, SpecialType specialType)
        {
            CategoryName = categoryName;
            SubCategoryName = subCategoryName;
            SpecialType = specialType;
        }

        public string CategoryName { get; }
        public string SubCategoryName { get; }
        public SpecialType SpecialType { get; }

        public bool Equals(ExportLayerKey? o) =>
            o is not null && o.CategoryName == CategoryName && o.SubCategoryName == SubCategoryName && o.SpecialType == SpecialType;
        public override bool Equals(object? obj) => Equals(obj as ExportLayerKey);
        public override int GetHashCode() => (CategoryName, SubCategoryName, SpecialType).GetHashCode();
        public void Dispose() { }
    }

    public sealed class ExportLayerInfo : IDisposable
    {
        public string LayerName { get; set; } = "";
        public void Dispose() { }
    }

    /// <summary>Category layer names; a copy is handed out and written back, as in Revit.</summary>
    public sealed class ExportLayerTable
    {
        private readonly Dictionary<ExportLayerKey, string> _layers;

        internal ExportLayerTable(Dictionary<ExportLayerKey, string> layers) { _layers = new Dictionary<ExportLayerKey, string>(layers); }

        public int Count => _layers.Count;

        public void Add(ExportLayerKey key, ExportLayerInfo info) => _layers.Add(key, info.LayerName);

        public IList<ExportLayerKey> GetKeys() => _layers.Keys.ToList();

        public ExportLayerInfo this[ExportLayerKey key]
        {
            get => new ExportLayerInfo { LayerName = _layers[key] };
            set => _layers[key] = value.LayerName;
        }

        internal Dictionary<ExportLayerKey, string> Copy() => new Dictionary<ExportLayerKey, string>(_layers);
    }

    public class BaseExportOptions : IDisposable
    {
        public static IList<string> GetPredefinedSetupNames(Document doc) => doc.ExportSetups.ToList();

        public void Dispose() { }
    }

    public sealed class DWGExportOptions : BaseExportOptions
    {
        private Dictionary<ExportLayerKey, string> _layers;

        /// <summary>The default layer table has a key for every category, named after it.</summary>
        public DWGExportOptions()
        {
            // Only one key per category, with an empty subcategory, is made here; Revit's default
            // table also has entries for subcategories and special types.
            _layers = Category.All.ToDictionary(c => new ExportLayerKey(c.Name, "", SpecialType.NoSpecialType), c => c.Name);
        }

        public DWGExportOptions(DWGExportOptions other)
        {
            _layers = new Dictionary<ExportLayerKey, string>(other._layers);
            ExportOfSolids = other.ExportOfSolids;
            MergedViews = other.MergedViews;
            PreserveCoincidentLines = other.PreserveCoincidentLines;
        }

        /// <summary>
        /// These three options are copied by the copy constructor but Export never reads them,
        /// whereas Revit uses them to shape the written DWG.
        /// </summary>
        public SolidGeometry ExportOfSolids { get; set; }
        public bool MergedViews { get; set; }
        public bool PreserveCoincidentLines { get; set; }

        /// <summary>
        /// Any existing setup name gives fresh default options with none of that setup's saved
        /// settings, unlike Revit, which returns the options stored in the setup.
        /// </summary>
        public static DWGExportOptions GetPredefinedOptions(Document doc, string setupName) =>
            doc.ExportSetups.Contains(setupName) ? new DWGExportOptions() : throw new Autodesk.Revit.Exceptions.ArgumentException("No such setup: " + setupName);

        public ExportLayerTable GetExportLayerTable() => new ExportLayerTable(_layers);

        public void SetExportLayerTable(ExportLayerTable table) => _layers = table.Copy();

        internal string LayerFor(Category category) =>
            _layers.TryGetValue(new ExportLayerKey(category.Name, "", SpecialType.NoSpecialType), out var layer) ? layer : "0";
    }

    public sealed partial class Document
    {
        internal const string TemporaryViewModesDialogId = "TaskDialog_Really_Print_Or_Export_Temp_View_Modes";

        /// <summary>
        /// Writes one drawing, folder/name.dwg, of what the views show. A view in temporary isolation
        /// first asks the temporary-view-modes question: command link 1 turns the mode off and exports
        /// everything, 2 keeps it on; no answer cancels the export.
        /// </summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            if (OpenTransaction is not null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Export is not allowed while a transaction is open.");

            var cad = new CadDocument();
            var revitApp = cad.AppIds.GetOrAdd("REVIT", n => new AppId(n));
            var blocks = new Dictionary<ElementId, BlockRecord>();
            foreach (var viewId in views)
            {
                if (GetElement(viewId) is not View view || !view.CanBePrinted)
                    return false;
                var isolation = view.TemporaryIsolation;
                if (isolation is not null)
                {
                    var answer = Application.ShowDialog(TemporaryViewModesDialogId);
                    if (answer == (int)Autodesk.Revit.UI.TaskDialogResult.CommandLink1) view.TemporaryIsolation = null;
                    else if (answer != (int)Autodesk.Revit.UI.TaskDialogResult.CommandLink2) return false;
                }

                try
                {
                    foreach (var e in AllElements.Where(view.Shows).Where(e => e is not Autodesk.Revit.DB.Architecture.Room))
                    {
                        var layer = cad.Layers.GetOrAdd(options.LayerFor(e.Category!), n => new Layer(n));
                        foreach (var entity in Draw(cad, e, blocks))
                        {
                            entity.Layer = layer;
                            entity.ExtendedData.Add(revitApp, new ExtendedData(new[]
                            {
                                new ExtendedDataRecord((short)1), new ExtendedDataRecord((int)e.Id.Value),
                            }));
                            cad.Entities.Add(entity);
                        }
                    }
                }
                finally
                {
                    view.TemporaryIsolation = isolation;
                }
            }

            DwgWriter.Write(Path.Combine(folder, name + ".dwg"), cad, new DwgWriterConfiguration { WriteXData = true });
            return true;
        }

        /// <summary>Pipes as lines, family instances as an insert of one block per type, the rest as box outlines.</summary>
        private static IEnumerable<Entity> Draw(CadDocument cad, Element e, Dictionary<ElementId, BlockRecord> blocks)
        {
            static CadXYZ C(XYZ p) => new CadXYZ(p.X, p.Y, p.Z);
            switch (e)
            {
                case Pipe { Location: LocationCurve lc } when lc.Curve is Line line:
                    yield return new ACadSharp.Entities.Line { StartPoint = C(line.GetEndPoint(0)), EndPoint = C(line.GetEndPoint(1)) };
                    break;
                case FamilyInstance fi when fi.Location is LocationPoint lp:
                    if (!blocks.TryGetValue(fi.Symbol.Id, out var block))
                    {
                        block = new BlockRecord($"{fi.Symbol.FamilyName}-{fi.Symbol.Name}-{fi.Symbol.Id}");
                        foreach (var edge in Outline(new CadXYZ(-0.25, -0.25, 0), new CadXYZ(0.25, 0.25, 0)))
                            block.Entities.Add(edge);
                        cad.BlockRecords.Add(block);
                        blocks[fi.Symbol.Id] = block;
                    }

                    yield return new Insert(block) { InsertPoint = C(lp.Point) };
                    break;
                default:
                    if (e.get_BoundingBox(null) is { } box)
                        foreach (var edge in Outline(C(box.Min), C(box.Max)))
                            yield return edge;
                    break;
            }
        }

        private static IEnumerable<ACadSharp.Entities.Line> Outline(CadXYZ min, CadXYZ max)
        {
            var corners = new[]
            {
                new CadXYZ(min.X, min.Y, min.Z), new CadXYZ(max.X, min.Y, min.Z),
                new CadXYZ(max.X, max.Y, min.Z), new CadXYZ(min.X, max.Y, min.Z),
            };
            for (var i = 0; i < 4; i++)
                yield return new ACadSharp.Entities.Line { StartPoint = corners[i], EndPoint = corners[(i + 1) % 4] };
        }
    }
}
