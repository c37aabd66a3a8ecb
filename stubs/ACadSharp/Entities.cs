// Stand-in for ACadSharp's entities: only the members RvtToCAD calls, with real geometry for
// bounding boxes and translations.
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.Entities
{
    [Flags]
    public enum AttributeFlags
    {
        None = 0,
        Hidden = 1,
        Constant = 2,
        Verify = 4,
        Preset = 8,
    }

    public abstract class Entity
    {
        public Layer? Layer { get; set; }

        public ExtendedDataDictionary ExtendedData { get; private set; } = new ExtendedDataDictionary();

        public virtual object Clone()
        {
            var copy = (Entity)MemberwiseClone();
            copy.ExtendedData = ExtendedData.Copy();
            return copy;
        }

        public abstract void ApplyTransform(Transform transform);

        public abstract BoundingBox GetBoundingBox();
    }

    public sealed class Line : Entity
    {
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }

        public override void ApplyTransform(Transform transform)
        {
            StartPoint = transform.ApplyTransform(StartPoint);
            EndPoint = transform.ApplyTransform(EndPoint);
        }

        public override BoundingBox GetBoundingBox() => new BoundingBox(StartPoint, EndPoint);
    }

    /// <summary>A solid body (ACIS data); the stand-in keeps only its extent.</summary>
    public class ModelerGeometry : Entity
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }

        public override void ApplyTransform(Transform transform)
        {
            Min = transform.ApplyTransform(Min);
            Max = transform.ApplyTransform(Max);
        }

        public override BoundingBox GetBoundingBox() => new BoundingBox(Min, Max);
    }

    public sealed class AttributeDefinition : Entity
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public string Value { get; set; } = "";
        public double Height { get; set; }
        public XYZ InsertPoint { get; set; }
        public AttributeFlags Flags { get; set; }
        public TextStyle? Style { get; set; }

        public override void ApplyTransform(Transform transform) => InsertPoint = transform.ApplyTransform(InsertPoint);

        public override BoundingBox GetBoundingBox() => BoundingBox.Null;
    }

    public sealed class AttributeEntity : Entity
    {
        public string Tag { get; set; } = "";
        public string Value { get; set; } = "";
        public XYZ InsertPoint { get; set; }

        public override void ApplyTransform(Transform transform) => InsertPoint = transform.ApplyTransform(InsertPoint);

        public override BoundingBox GetBoundingBox() => BoundingBox.Null;
    }

    public sealed class Insert : Entity
    {
        public Insert(BlockRecord block) { Block = block; }

        public BlockRecord Block { get; }
        public XYZ InsertPoint { get; set; }
        public double Rotation { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public double XScale { get; set; } = 1;
        public double YScale { get; set; } = 1;
        public double ZScale { get; set; } = 1;
        public List<AttributeEntity> Attributes { get; private set; } = new List<AttributeEntity>();

        /// <summary>Rebuilds the attributes from the block's attribute definitions, with their defaults.</summary>
        public void UpdateAttributes()
        {
            Attributes = Block.Entities.OfType<AttributeDefinition>()
                .Select(d => new AttributeEntity
                {
                    Tag = d.Tag,
                    Value = d.Value,
                    Layer = d.Layer,
                    InsertPoint = d.InsertPoint + InsertPoint,
                })
                .ToList();
        }

        public override object Clone()
        {
            var copy = (Insert)base.Clone();
            copy.Attributes = Attributes.Select(a => (AttributeEntity)a.Clone()).ToList();
            return copy;
        }

        public override void ApplyTransform(Transform transform)
        {
            InsertPoint = transform.ApplyTransform(InsertPoint);
            foreach (var a in Attributes) a.ApplyTransform(transform);
        }

        /// <summary>The block's extent, scaled and moved to the insert point (rotation is not applied).</summary>
        public override BoundingBox GetBoundingBox()
        {
            var box = BoundingBox.Null;
            foreach (var e in Block.Entities)
            {
                var b = e.GetBoundingBox();
                if (!b.Equals(BoundingBox.Null)) box = box.Merge(b);
            }

            if (box.Equals(BoundingBox.Null)) return box;
            XYZ Place(XYZ p) => new XYZ(p.X * XScale, p.Y * YScale, p.Z * ZScale) + InsertPoint;
            return new BoundingBox(Place(box.Min), Place(box.Max));
        }
    }
}
