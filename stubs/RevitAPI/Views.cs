// Stand-in for the Autodesk Revit API: views, their names, duplication and temporary isolation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        internal View(Document doc, long id, string name, bool isTemplate) : base(doc, id, name, BuiltInCategory.OST_Views)
        {
            IsTemplate = isTemplate;
        }

        public bool IsTemplate { get; }

        public bool CanBePrinted => !IsTemplate;

        /// <summary>Elements isolated by the temporary hide/isolate mode; null when it is off.</summary>
        internal HashSet<ElementId>? TemporaryIsolation;

        /// <summary>A view name is unique in the document; renaming needs a transaction.</summary>
        public override string Name
        {
            get => RawName;
            set
            {
                if (Document.Views.Any(v => v != this && v.RawName == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{value}\" is already in use.");
                var old = RawName;
                Document.Change(() => RawName = value, () => RawName = old);
            }
        }

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds) =>
            TemporaryIsolation = new HashSet<ElementId>(elementIds);

        /// <summary>What the view draws: its level's model elements and level-less ones, not hidden, isolation respected.</summary>
        internal virtual bool Shows(Element e)
        {
            if (!e.IsModelElement || e.IsHidden(this) || e.DesignOption is { IsPrimary: false })
                return false;
            if (e is ImportInstance { ViewSpecific: true } import && import.OwnerViewId != Id)
                return false;
            return TemporaryIsolation is null || TemporaryIsolation.Contains(e.Id);
        }

        /// <summary>
        /// The option argument is ignored in this stub, so every option gives the same plain copy
        /// with the source's hidden elements. Revit instead makes a dependent view for AsDependent
        /// and copies view-specific detailing only for WithDetailing.
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            var copy = CreateCopy(Document.NextId());
            Document.Add(copy);
            copy.RawName = Document.UniqueViewName(RawName + " Copy");
            foreach (var e in Document.AllElements.Where(e => e.HiddenIn.Contains(Id)))
                e.HiddenIn.Add(copy.Id);
            return copy.Id;
        }

        internal virtual View CreateCopy(long id) => throw new Autodesk.Revit.Exceptions.InvalidOperationException("This view cannot be duplicated.");
    }

    public sealed class ViewPlan : View
    {
        internal ViewPlan(Document doc, long id, string name, ElementId levelId, bool isTemplate) : base(doc, id, name, isTemplate)
        {
            LevelId = levelId;
        }

        public Level? GenLevel => Document.GetElement(LevelId) as Level;

        internal override bool Shows(Element e) =>
            base.Shows(e) && (e.LevelId == ElementId.InvalidElementId || e.LevelId == LevelId);

        internal override View CreateCopy(long id) => new ViewPlan(Document, id, RawName, LevelId, false);
    }

    public sealed class View3D : View
    {
        internal View3D(Document doc, long id, string name) : base(doc, id, name, false) { }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional })
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            var view = new View3D(document, document.NextId(), document.UniqueViewName("3D View"));
            document.Add(view);
            return view;
        }

        internal override View CreateCopy(long id) => new View3D(Document, id, RawName);
    }
}
