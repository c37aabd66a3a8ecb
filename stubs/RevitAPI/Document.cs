// Stand-in for the Autodesk Revit API: the document, loaded from the stand-in's own JSON model
// file, with transactions that undo, collectors and filters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public sealed partial class Document
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private long _nextId = 1_000_000;
        internal Transaction? OpenTransaction;
        internal readonly List<Phase> Phases = new List<Phase>();
        internal readonly List<string> ExportSetups = new List<string>();

        internal Document(Autodesk.Revit.ApplicationServices.Application app, string path)
        {
            Application = app;
            PathName = path;
            Title = Path.GetFileNameWithoutExtension(path);
            Create = new Autodesk.Revit.Creation.Document(this);
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public string Title { get; }
        public string PathName { get; }
        public View? ActiveView { get; internal set; }
        public Autodesk.Revit.Creation.Document Create { get; }

        internal IEnumerable<Element> AllElements => _elements.Values.Where(e => !e.Deleted);
        internal IEnumerable<View> Views => AllElements.OfType<View>();

        public Element? GetElement(ElementId id) => _elements.TryGetValue(id.Value, out var e) && !e.Deleted ? e : null;

        public Element? GetElement(Reference reference) => GetElement(reference.ElementId);

        public Units GetUnits() => new Units();

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            // Only the given elements are marked deleted. Revit also deletes the elements that
            // depend on them and returns those ids as well.
            var gone = ids.Select(GetElement).Where(e => e is not null).ToList();
            Change(() => gone.ForEach(e => e!.Deleted = true), () => gone.ForEach(e => e!.Deleted = false));
            return gone.Select(e => e!.Id).ToList();
        }

        internal long NextId() => _nextId++;

        internal void Add(Element e)
        {
            Change(() => _elements[e.Id.Value] = e, () => _elements.Remove(e.Id.Value));
        }

        /// <summary>Every model change runs inside a started transaction and is undone when it is not committed.</summary>
        internal void Change(Action apply, Action undo)
        {
            if (OpenTransaction is null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Attempt to modify the model outside of transaction.");
            apply();
            OpenTransaction.Undo.Add(undo);
        }

        internal string UniqueViewName(string baseName)
        {
            for (var n = 1; ; n++)
            {
                var name = $"{baseName} {n}";
                if (!Views.Any(v => v.RawName == name)) return name;
            }
        }

        /// <summary>Reads the stand-in's JSON model: ids are the file's own.</summary>
        internal static Document Load(Autodesk.Revit.ApplicationServices.Application app, string path)
        {
            var doc = new Document(app, path);
            var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            JsonArray List(string key) => root[key]?.AsArray() ?? new JsonArray();
            long Id(JsonNode n, string key = "id") => n[key]!.GetValue<long>();
            ElementId Ref(JsonNode n, string key) => n[key] is JsonNode v ? new ElementId(v.GetValue<long>()) : ElementId.InvalidElementId;
            XYZ P(JsonNode? n) => new XYZ(n![0]!.GetValue<double>(), n[1]!.GetValue<double>(), n.AsArray().Count > 2 ? n[2]!.GetValue<double>() : 0);
            string S(JsonNode n, string key, string fallback = "") => n[key]?.GetValue<string>() ?? fallback;
            bool B(JsonNode n, string key) => n[key]?.GetValue<bool>() ?? false;
            void Put(Element e) => doc._elements[e.Id.Value] = e;

            foreach (var n in List("levels")) Put(new Level(doc, Id(n!), S(n!, "name"), n!["elevation"]?.GetValue<double>() ?? 0));
            foreach (var n in List("phases")) { var p = new Phase(doc, Id(n!), S(n!, "name")); Put(p); doc.Phases.Add(p); }
            foreach (var n in List("exportSetups")) doc.ExportSetups.Add(n!.GetValue<string>());
            foreach (var n in List("viewFamilyTypes"))
                Put(new ViewFamilyType(doc, Id(n!), S(n!, "name"), (ViewFamily)Enum.Parse(typeof(ViewFamily), S(n!, "family"))));
            foreach (var n in List("symbols"))
                Put(new FamilySymbol(doc, Id(n!), S(n!, "family"), S(n!, "name"), Bic(S(n!, "category")), B(n!, "active")));
            foreach (var n in List("pipeTypes")) Put(new PipeType(doc, Id(n!), S(n!, "name")));
            foreach (var n in List("linkTypes")) Put(new RevitLinkType(doc, Id(n!), S(n!, "name"), B(n!, "loaded")));
            foreach (var n in List("views"))
            {
                View v = S(n!, "kind", "plan") == "3d"
                    ? new View3D(doc, Id(n!), S(n!, "name"))
                    : new ViewPlan(doc, Id(n!), S(n!, "name"), Ref(n!, "level"), B(n!, "template"));
                Put(v);
                if (B(n!, "active")) doc.ActiveView = v;
            }

            foreach (var n in List("elements"))
            {
                var id = Id(n!);
                var level = Ref(n!, "level");
                Element e = S(n!, "kind") switch
                {
                    "pipe" => new Pipe(doc, id, doc.GetElement(Ref(n!, "pipeType")) as PipeType, P(n!["start"]), P(n!["end"]),
                        n!["diameter"]!.GetValue<double>(), level),
                    "instance" => new FamilyInstance(doc, id, (FamilySymbol)doc.GetElement(Ref(n!, "symbol"))!, P(n!["point"]), level),
                    "room" => new Room(doc, id, S(n!, "name"), level, n!["height"]?.GetValue<double>() ?? 0,
                        (n!["boundary"]?.AsArray() ?? new JsonArray()).Select(loop => loop!.AsArray().Select(P).ToList()).ToList(),
                        n!["point"] is JsonNode pt ? P(pt) : null, Ref(n!, "phase")),
                    "link" => new RevitLinkInstance(doc, id, S(n!, "name")) { TypeId = Ref(n!, "type") },
                    "import" => new ImportInstance(doc, id, S(n!, "name"), Ref(n!, "ownerView")),
                    "box" => new BoxElement(doc, id, S(n!, "name"), Bic(S(n!, "category"))),
                    var kind => throw new InvalidDataException($"Element {id}: unknown kind {kind}."),
                };
                if (n!["min"] is JsonNode min) e.Box = new BoundingBoxXYZ { Min = P(min), Max = P(n!["max"]) };
                if (e is not Room) e.LevelId = level;
                foreach (var v in n!["hiddenIn"]?.AsArray() ?? new JsonArray()) e.HiddenIn.Add(new ElementId(v!.GetValue<long>()));
                if (n!["designOption"] is JsonNode opt) e.DesignOption = new DesignOption(doc, doc.NextId(), B(opt, "primary"));
                e.PhaseCreated = n!["phaseCreated"] is JsonNode pc ? new ElementId(pc.GetValue<long>())
                    : doc.Phases.Count > 0 ? doc.Phases[0].Id : ElementId.InvalidElementId;
                e.PhaseDemolished = Ref(n!, "phaseDemolished");
                Put(e);
            }

            return doc;
        }

        private static BuiltInCategory Bic(string name) => (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), name);
    }

    public sealed class Transaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        internal readonly List<Action> Undo = new List<Action>();

        public Transaction(Document doc, string name) { _doc = doc; Name = name; }

        public string Name { get; }

        public TransactionStatus Start()
        {
            if (_doc.OpenTransaction is not null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is already open in this document.");
            _doc.OpenTransaction = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _doc.OpenTransaction = null;
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            for (var i = Undo.Count - 1; i >= 0; i--) Undo[i]();
            Undo.Clear();
            _doc.OpenTransaction = null;
            return _status = TransactionStatus.RolledBack;
        }

        /// <summary>Disposing a started transaction that was not committed rolls it back.</summary>
        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element e);
    }

    public sealed class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory _bic;

        public ElementCategoryFilter(BuiltInCategory bic) { _bic = bic; }

        internal override bool Passes(Element e) => e.Category?.BuiltInCategory == _bic;
    }

    public sealed class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;

        public LogicalOrFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }

        internal override bool Passes(Element e) => _filters.Any(f => f.Passes(e));
    }

    public sealed class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _outline;

        public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }

        internal override bool Passes(Element e) => e.get_BoundingBox(null) is { } box && _outline.Intersects(box);
    }

    public sealed class ElementPhaseStatusFilter : ElementFilter
    {
        private readonly ElementId _phase;
        private readonly HashSet<ElementOnPhaseStatus> _statuses;

        public ElementPhaseStatusFilter(ElementId phaseId, ICollection<ElementOnPhaseStatus> statuses)
        {
            _phase = phaseId;
            _statuses = new HashSet<ElementOnPhaseStatus>(statuses);
        }

        internal override bool Passes(Element e) => _statuses.Contains(e.GetPhaseStatus(_phase));
    }

    public sealed class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;

        /// <summary>
        /// This collector can be enumerated with no filter applied, and it then yields every
        /// element, types included. Revit throws when a collector without any filter is iterated or
        /// extracted.
        /// </summary>
        public FilteredElementCollector(Document doc) { _items = doc.AllElements.ToList(); }

        /// <summary>Only what the view shows.</summary>
        public FilteredElementCollector(Document doc, ElementId viewId)
        {
            var view = doc.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            _items = doc.AllElements.Where(view.Shows).ToList();
        }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory bic) => Where(e => e.Category?.BuiltInCategory == bic);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public IList<Element> ToElements() => _items.ToList();
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();

        private FilteredElementCollector Where(Func<Element, bool> predicate)
        {
            _items = _items.Where(predicate).ToList();
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    public sealed class Document
    {
        private readonly DB.Document _doc;

        internal Document(DB.Document doc) { _doc = doc; }

        /// <summary>
        /// The structuralType argument is ignored in both overloads, whereas Revit uses it to set
        /// the instance's structural usage.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(location, symbol, level.Id);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            Place(location, symbol, ElementId.InvalidElementId);

        private FamilyInstance Place(XYZ location, FamilySymbol symbol, ElementId levelId)
        {
            if (location is null)
                throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(location));
            if (!symbol.IsActive)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var instance = new FamilyInstance(_doc, _doc.NextId(), symbol, location, levelId)
            {
                PhaseCreated = _doc.Phases.Count > 0 ? _doc.Phases[_doc.Phases.Count - 1].Id : ElementId.InvalidElementId,
            };
            _doc.Add(instance);
            return instance;
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public sealed class Application
    {
        internal Document? ActiveDocument;

        internal event EventHandler<Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs>? DialogBoxShowing;

        public Document OpenDocumentFile(string path) => ActiveDocument = Document.Load(this, path);

        /// <summary>Raises the dialog event; returns the result a handler chose, or -1 when none did.</summary>
        internal int ShowDialog(string dialogId)
        {
            var args = new Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs(dialogId);
            DialogBoxShowing?.Invoke(this, args);
            return args.Result;
        }
    }
}
