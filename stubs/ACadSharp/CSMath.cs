// Stand-in for the CSMath types RvtToCAD calls (ACadSharp's geometry library): plain vector,
// translation and box arithmetic.
using System;

namespace CSMath
{
    public readonly struct XYZ : IEquatable<XYZ>
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ AxisZ = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public bool Equals(XYZ other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        public override bool Equals(object? obj) => obj is XYZ o && Equals(o);
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
        public override string ToString() => $"{X},{Y},{Z}";
    }

    /// <summary>An affine transform; the stand-in needs translations only.</summary>
    public sealed class Transform
    {
        private Transform(XYZ translation) { Translation = translation; }

        public XYZ Translation { get; }

        public static Transform CreateTranslation(XYZ offset) => new Transform(offset);

        public XYZ ApplyTransform(XYZ p) => p + Translation;
    }

    public readonly struct BoundingBox : IEquatable<BoundingBox>
    {
        public static readonly BoundingBox Null = new BoundingBox(XYZ.Zero, XYZ.Zero, 1);
        public static readonly BoundingBox Infinite = new BoundingBox(
            new XYZ(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity),
            new XYZ(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity), 2);

        private readonly int _kind;

        public BoundingBox(XYZ a, XYZ b) : this(
            new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
            new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)), 0)
        {
        }

        private BoundingBox(XYZ min, XYZ max, int kind) { Min = min; Max = max; _kind = kind; }

        public XYZ Min { get; }
        public XYZ Max { get; }

        public BoundingBox Merge(BoundingBox other)
        {
            if (_kind == 1) return other;
            if (other._kind == 1) return this;
            return new BoundingBox(
                new XYZ(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z)),
                new XYZ(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z)));
        }

        public bool Equals(BoundingBox other) => _kind == other._kind && Min.Equals(other.Min) && Max.Equals(other.Max);
        public override bool Equals(object? obj) => obj is BoundingBox o && Equals(o);
        public override int GetHashCode() => (Min, Max, _kind).GetHashCode();
    }
}
