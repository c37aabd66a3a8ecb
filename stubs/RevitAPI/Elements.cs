// Stand-in for the Autodesk Revit API: the element classes RvtToCAD reads, with the data the
// stand-in's model file gives them.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public class Element
    {
        internal Element(Document doc, long id, string name, BuiltInCategory bic = BuiltInCategory.INVALID)
        {
            Document = doc;
            Id = new ElementId(id);
            RawName = name;
            Category = bic == BuiltInCategory.INVALID ? null : Category.From(bic);
        }

        public ElementId Id { get; }
        public Document Document { get; }
        public Category? Category { get; }
        /// <summary>
        /// UniqueId here is a fixed prefix plus the id in eight hex digits, so it only follows the
        /// element id; in Revit it is a GUID-based string.
        /// </summary>
        public string UniqueId => "rvt-stand-in-" + Id.Value.ToString("x8");
        public virtual string Name { get => RawName; set => RawName = value; }
        public virtual Location? Location => null;
        public DesignOption? DesignOption { get; internal set; }
        public bool IsValidObject => !Deleted;
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;

        internal string RawName;
        internal bool Deleted;
        internal ElementId TypeId = ElementId.InvalidElementId;
        internal BoundingBoxXYZ? Box;
        internal HashSet<ElementId> HiddenIn = new HashSet<ElementId>();
        internal ElementId PhaseCreated = ElementId.InvalidElementId;
        internal ElementId PhaseDemolished = ElementId.InvalidElementId;

        /// <summary>Drawn in views: false for views, types, levels and phases.</summary>
        internal virtual bool IsModelElement => false;

        internal double LevelElevation => (Document.GetElement(LevelId) as Level)?.Elevation ?? 0;

        public ElementId GetTypeId() => TypeId;

        /// <summary>Hidden permanently in the view (temporary hide and isolation are not counted).</summary>
        public bool IsHidden(View view) => HiddenIn.Contains(view.Id);

        /// <summary>
        /// The view argument is ignored here and the stored box is returned for any view, whereas
        /// Revit measures the box for the given view when one is passed.
        /// </summary>
        public virtual BoundingBoxXYZ? get_BoundingBox(View? view) => Box;

        /// <summary>
        /// Every built-in parameter gives null on a plain element here, so only the few that the
        /// subclasses below supply exist; Revit elements carry many built-in parameters, such as
        /// category and name.
        /// </summary>
        public virtual Parameter? get_Parameter(BuiltInParameter parameter) => null;

        internal ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId)
        {
            if (PhaseCreated == ElementId.InvalidElementId) return ElementOnPhaseStatus.None;
            int Seq(ElementId id) => Document.Phases.FindIndex(p => p.Id == id);
            var phase = Seq(phaseId);
            var created = Seq(PhaseCreated);
            if (created > phase) return ElementOnPhaseStatus.Future;
            if (PhaseDemolished != ElementId.InvalidElementId)
            {
                var demolished = Seq(PhaseDemolished);
                if (demolished < phase) return ElementOnPhaseStatus.Past;
                if (demolished == phase) return ElementOnPhaseStatus.Demolished;
            }

            return created == phase ? ElementOnPhaseStatus.New : ElementOnPhaseStatus.Existing;
        }
    }

    public class ElementType : Element
    {
        internal ElementType(Document doc, long id, string name, BuiltInCategory bic = BuiltInCategory.INVALID)
            : base(doc, id, name, bic) { }
    }

    public sealed class Level : Element
    {
        internal Level(Document doc, long id, string name, double elevation) : base(doc, id, name) { Elevation = elevation; }

        public double Elevation { get; }
    }

    public sealed class Phase : Element
    {
        internal Phase(Document doc, long id, string name) : base(doc, id, name) { }
    }

    public sealed class DesignOption : Element
    {
        internal DesignOption(Document doc, long id, bool isPrimary) : base(doc, id, "Option") { IsPrimary = isPrimary; }

        public bool IsPrimary { get; }
    }

    public sealed class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document doc, long id, string name, ViewFamily family) : base(doc, id, name) { ViewFamily = family; }

        public ViewFamily ViewFamily { get; }
    }

    public class FamilySymbol : ElementType
    {
        internal FamilySymbol(Document doc, long id, string family, string name, BuiltInCategory bic, bool active)
            : base(doc, id, name, bic)
        {
            FamilyName = family;
            IsActive = active;
        }

        public string FamilyName { get; }
        public bool IsActive { get; private set; }

        /// <summary>Needs an open transaction, as every model change does.</summary>
        public void Activate()
        {
            if (IsActive) return;
            Document.Change(() => IsActive = true, () => IsActive = false);
        }
    }

    public class FamilyInstance : Element
    {
        private readonly XYZ _point;

        internal FamilyInstance(Document doc, long id, FamilySymbol symbol, XYZ point, ElementId levelId)
            : base(doc, id, symbol.Name, symbol.Category!.BuiltInCategory)
        {
            Symbol = symbol;
            TypeId = symbol.Id;
            _point = point;
            LevelId = levelId;
        }

        public FamilySymbol Symbol { get; }
        public override Location? Location => new LocationPoint(_point);
        internal override bool IsModelElement => true;

        /// <summary>A 1 ft body centred on the point.</summary>
        public override BoundingBoxXYZ? get_BoundingBox(View? view) => Box ?? new BoundingBoxXYZ
        {
            Min = new XYZ(_point.X - 0.5, _point.Y - 0.5, _point.Z - 0.5),
            Max = new XYZ(_point.X + 0.5, _point.Y + 0.5, _point.Z + 0.5),
        };

        /// <summary>
        /// Only the reference level answers and every other built-in parameter gives null, unlike
        /// Revit, where a family instance has many more.
        /// </summary>
        public override Parameter? get_Parameter(BuiltInParameter parameter) =>
            parameter == BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM ? new Parameter(LevelId) : null;
    }

    /// <summary>A model element known only by its category and box (ducts, trays, framing, lights...).</summary>
    internal sealed class BoxElement : Element
    {
        internal BoxElement(Document doc, long id, string name, BuiltInCategory bic) : base(doc, id, name, bic) { }

        internal override bool IsModelElement => true;
    }

    public sealed class RevitLinkType : ElementType
    {
        private readonly LinkedFileStatus _status;

        internal RevitLinkType(Document doc, long id, string name, bool loaded) : base(doc, id, name)
        {
            _status = loaded ? LinkedFileStatus.Loaded : LinkedFileStatus.Unloaded;
        }

        public LinkedFileStatus GetLinkedFileStatus() => _status;
    }

    public sealed class RevitLinkInstance : Element
    {
        internal RevitLinkInstance(Document doc, long id, string name) : base(doc, id, name, BuiltInCategory.OST_RvtLinks) { }

        internal override bool IsModelElement => true;
    }

    public sealed class ImportInstance : Element
    {
        internal ImportInstance(Document doc, long id, string name, ElementId ownerView)
            : base(doc, id, name, BuiltInCategory.OST_ImportObjectStyles)
        {
            OwnerViewId = ownerView;
        }

        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; }
        internal override bool IsModelElement => true;
    }

    public sealed class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }

        public ElementId ElementId { get; }
    }

    /// <summary>
    /// An empty options class: Revit's version lets callers choose the boundary location, such as
    /// finish face or centre, which cannot be set in this stub.
    /// </summary>
    public class SpatialElementBoundaryOptions { }

    /// <summary>
    /// Holds only the curve; Revit's boundary segment also reports the element that forms it.
    /// </summary>
    public sealed class BoundarySegment
    {
        private readonly Curve _curve;

        internal BoundarySegment(Curve curve) { _curve = curve; }

        public Curve GetCurve() => _curve;
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public sealed class PipeType : ElementType
    {
        internal PipeType(Document doc, long id, string name) : base(doc, id, name) { }
    }

    public sealed class Pipe : Element
    {
        private readonly Line _curve;
        private readonly double _diameter;

        internal Pipe(Document doc, long id, PipeType? type, XYZ start, XYZ end, double diameter, ElementId levelId)
            : base(doc, id, type?.Name ?? "Pipe", BuiltInCategory.OST_PipeCurves)
        {
            PipeType = type;
            TypeId = type?.Id ?? ElementId.InvalidElementId;
            _curve = Line.CreateBound(start, end);
            _diameter = diameter;
            LevelId = levelId;
        }

        public PipeType? PipeType { get; }
        public override Location? Location => new LocationCurve(_curve);
        internal override bool IsModelElement => true;

        public override BoundingBoxXYZ? get_BoundingBox(View? view)
        {
            var (a, b, r) = (_curve.GetEndPoint(0), _curve.GetEndPoint(1), _diameter / 2);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(a.X, b.X) - r, Math.Min(a.Y, b.Y) - r, Math.Min(a.Z, b.Z) - r),
                Max = new XYZ(Math.Max(a.X, b.X) + r, Math.Max(a.Y, b.Y) + r, Math.Max(a.Z, b.Z) + r),
            };
        }

        /// <summary>
        /// Only length and diameter are supplied; other pipe parameters Revit has, such as slope,
        /// give null here.
        /// </summary>
        public override Parameter? get_Parameter(BuiltInParameter parameter) => parameter switch
        {
            BuiltInParameter.CURVE_ELEM_LENGTH => new Parameter(_curve.Length),
            BuiltInParameter.RBS_PIPE_DIAMETER_PARAM => new Parameter(_diameter),
            _ => null,
        };
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public sealed class Room : Element
    {
        /// <summary>Outer loop first, then the holes (columns, shafts) cut out of it.</summary>
        private readonly List<List<XYZ>> _loops;
        private readonly XYZ? _point;
        private readonly ElementId _phase;

        internal Room(Document doc, long id, string name, ElementId levelId, double height,
            List<List<XYZ>> loops, XYZ? point, ElementId phase)
            : base(doc, id, name, BuiltInCategory.OST_Rooms)
        {
            LevelId = levelId;
            UnboundedHeight = height;
            _loops = loops;
            _point = point;
            _phase = phase;
        }

        public double UnboundedHeight { get; }

        internal override bool IsModelElement => true;

        public override Location? Location =>
            _point is not null ? new LocationPoint(_point)
            : get_BoundingBox(null) is { } b ? new LocationPoint(new XYZ((b.Min.X + b.Max.X) / 2, (b.Min.Y + b.Max.Y) / 2, b.Min.Z))
            : null;

        /// <summary>An unplaced or unbounded room has no box.</summary>
        public override BoundingBoxXYZ? get_BoundingBox(View? view)
        {
            if (_loops.Count == 0 || _loops[0].Count < 3) return null;
            var outer = _loops[0];
            return new BoundingBoxXYZ
            {
                Min = new XYZ(outer.Min(p => p.X), outer.Min(p => p.Y), LevelElevation),
                Max = new XYZ(outer.Max(p => p.X), outer.Max(p => p.Y), LevelElevation + UnboundedHeight),
            };
        }

        public override Parameter? get_Parameter(BuiltInParameter parameter) =>
            parameter == BuiltInParameter.ROOM_PHASE_ID ? new Parameter(_phase) : null;

        /// <summary>
        /// The options are ignored; segments always run along the stored loops at the level's
        /// elevation, each closing back to the loop's first point.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
            _loops.Select(loop => (IList<BoundarySegment>)loop
                    .Select((p, i) => new BoundarySegment(Line.CreateBound(
                        new XYZ(p.X, p.Y, LevelElevation),
                        new XYZ(loop[(i + 1) % loop.Count].X, loop[(i + 1) % loop.Count].Y, LevelElevation))))
                    .ToList())
                .ToList();

        /// <summary>Inside the outer loop and outside every hole, between the level and the room's top.</summary>
        public bool IsPointInRoom(XYZ point)
        {
            if (_loops.Count == 0) return false;
            if (point.Z < LevelElevation || point.Z > LevelElevation + UnboundedHeight) return false;
            return Inside(point, _loops[0]) && !_loops.Skip(1).Any(hole => Inside(point, hole));
        }

        private static bool Inside(XYZ p, List<XYZ> poly)
        {
            var inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                    && p.X < ((poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y)) + poly[i].X)
                    inside = !inside;
            }

            return inside;
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}
