// Stand-in for the Autodesk Revit API: ids, geometry, categories, parameters and units, as far as
// RvtToCAD calls them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_PipeCurves = -2008044,
        OST_PipeFitting = -2008049,
        OST_Sprinklers = -2008099,
        OST_PlumbingFixtures = -2001160,
        OST_DuctCurves = -2008000,
        OST_CableTray = -2008130,
        OST_ElectricalFixtures = -2001060,
        OST_LightingFixtures = -2001120,
        OST_StructuralFraming = -2001320,
        OST_Rooms = -2000160,
        OST_RvtLinks = -2001352,
        OST_ImportObjectStyles = -2000067,
        OST_Views = -2000279,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        CURVE_ELEM_LENGTH = -1004005,
        RBS_PIPE_DIAMETER_PARAM = -1140228,
        INSTANCE_REFERENCE_LEVEL_PARAM = -1001364,
        ROOM_PHASE_ID = -1006324,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum ViewFamily { Invalid, FloorPlan, ThreeDimensional }

    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Error }

    public enum ElementOnPhaseStatus { None, Past, Existing, Demolished, New, Temporary, Future }

    public enum LinkedFileStatus { Invalid, Loaded, Unloaded, NotFound }

    public enum SolidGeometry { Polymesh, ACIS }

    public enum SpecialType { NoSpecialType, ExtensionLines, CenterMarks, CenterLines, Dimensions }

    public sealed class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) { Value = id; }

        public long Value { get; }

        public bool Equals(ElementId? other) => other is not null && other.Value == Value;
        public override bool Equals(object? obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
    }

    public sealed class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DistanceTo(XYZ o) => Math.Sqrt(((X - o.X) * (X - o.X)) + ((Y - o.Y) * (Y - o.Y)) + ((Z - o.Z) * (Z - o.Z)));

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", X, Y, Z);
    }

    public sealed class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
    }

    public sealed class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }

        public XYZ MinimumPoint { get; }
        public XYZ MaximumPoint { get; }

        internal bool Intersects(BoundingBoxXYZ b) =>
            b.Min.X <= MaximumPoint.X && b.Max.X >= MinimumPoint.X &&
            b.Min.Y <= MaximumPoint.Y && b.Max.Y >= MinimumPoint.Y &&
            b.Min.Z <= MaximumPoint.Z && b.Max.Z >= MinimumPoint.Z;
    }

    public abstract class Curve
    {
        public abstract IList<XYZ> Tessellate();

        public abstract double Length { get; }
    }

    public sealed class Line : Curve
    {
        private readonly XYZ _a;
        private readonly XYZ _b;

        private Line(XYZ a, XYZ b) { _a = a; _b = b; }

        public static Line CreateBound(XYZ a, XYZ b) => new Line(a, b);

        public XYZ GetEndPoint(int index) => index == 0 ? _a : _b;

        public override IList<XYZ> Tessellate() => new List<XYZ> { _a, _b };

        public override double Length => _a.DistanceTo(_b);
    }

    public abstract class Location { }

    public sealed class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }

        public XYZ Point { get; }
    }

    public sealed class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }

        public Curve Curve { get; }
    }

    public sealed class Category
    {
        private static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
        {
            [BuiltInCategory.OST_PipeCurves] = "Pipes",
            [BuiltInCategory.OST_PipeFitting] = "Pipe Fittings",
            [BuiltInCategory.OST_Sprinklers] = "Sprinklers",
            [BuiltInCategory.OST_PlumbingFixtures] = "Plumbing Fixtures",
            [BuiltInCategory.OST_DuctCurves] = "Ducts",
            [BuiltInCategory.OST_CableTray] = "Cable Trays",
            [BuiltInCategory.OST_ElectricalFixtures] = "Electrical Fixtures",
            [BuiltInCategory.OST_LightingFixtures] = "Lighting Fixtures",
            [BuiltInCategory.OST_StructuralFraming] = "Structural Framing",
            [BuiltInCategory.OST_Rooms] = "Rooms",
            [BuiltInCategory.OST_RvtLinks] = "RVT Links",
            [BuiltInCategory.OST_ImportObjectStyles] = "Imports in Families",
            [BuiltInCategory.OST_Views] = "Views",
        };

        private Category(BuiltInCategory bic) { BuiltInCategory = bic; }

        public BuiltInCategory BuiltInCategory { get; }

        public string Name => Names[BuiltInCategory];

        internal static IEnumerable<Category> All => Names.Keys.Select(k => new Category(k));

        internal static Category From(BuiltInCategory bic) => new Category(bic);

        /// <summary>Built-in categories exist in every document, as in Revit.</summary>
        public static Category? GetCategory(Document doc, BuiltInCategory bic) =>
            Names.ContainsKey(bic) ? new Category(bic) : null;
    }

    public sealed class Parameter
    {
        private readonly object _value;

        internal Parameter(double value) { _value = value; StorageType = StorageType.Double; }

        internal Parameter(ElementId value) { _value = value; StorageType = StorageType.ElementId; }

        public StorageType StorageType { get; }

        /// <summary>
        /// This is always true here, unlike Revit, where HasValue is false for a parameter that has
        /// no value assigned.
        /// </summary>
        public bool HasValue => true;

        public double AsDouble() => _value is double d ? d : 0;

        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
    }

    public sealed class ForgeTypeId
    {
        internal ForgeTypeId(string id, double perFoot) { TypeId = id; PerFoot = perFoot; }

        public string TypeId { get; }

        internal double PerFoot { get; }
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0", 1);
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1", 1);
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("autodesk.unit.unit:inches-1.0.1", 12);
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1", 304.8);
    }

    /// <summary>Project units: lengths in feet and fractional inches (to 1/256"), Revit's imperial default.</summary>
    public sealed class Units { }

    public static class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * unit.PerFoot;
    }

    public static class UnitFormatUtils
    {
        /// <summary>Formats a length as feet and inches, such as <c>10' - 6"</c> or <c>2' - 3 1/2"</c>.</summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            var sign = value < 0 ? "-" : "";
            var sixteenths = (long)Math.Round(Math.Abs(value) * 12 * 256);
            var feet = sixteenths / (12 * 256);
            var rest = sixteenths % (12 * 256);
            var inches = rest / 256;
            var frac = rest % 256;
            var text = $"{sign}{feet}' - {inches}";
            if (frac > 0)
            {
                var den = 256L;
                while (frac % 2 == 0) { frac /= 2; den /= 2; }
                text += $" {frac}/{den}";
            }

            return text + "\"";
        }
    }
}
