// Collects the point (LocationPoint or bounding box center) of every
// sprinkler FamilyInstance already present inside a room. Only heads in the
// main model or a primary design option are counted and, when the room has a
// phase, only heads that exist or are new in that phase.
namespace RvtToCAD.Sprinkler
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;

    /// <summary>
    /// Locates pre-existing sprinkler FamilyInstances inside a room.
    /// </summary>
    internal static class ExistingSprinklerLocator
    {
        /// <summary>
        /// Revit internal units are feet, so heads up to 3 ft above or 1 ft below the room's box
        /// still count.
        /// </summary>
        private const double AboveRoomToleranceFt = 3.0;
        private const double BelowRoomToleranceFt = 1.0;

        /// <summary>
        /// Returns the locations of sprinklers whose point lies inside the room
        /// in plan and within the room's height band, widened by the tolerances.
        /// </summary>
        internal static IReadOnlyList<XYZ> GetLocationsInRoom(Room room)
        {
            var doc = room.Document;

            // A room with no bounding box yields an empty list, never null.
            var bbox = room.get_BoundingBox(null);
            if (bbox is null)
            {
                return Array.Empty<XYZ>();
            }

            var minZ = bbox.Min.Z - BelowRoomToleranceFt;
            var maxZ = bbox.Max.Z + AboveRoomToleranceFt;
            var searchBox = new Outline(
                new XYZ(bbox.Min.X, bbox.Min.Y, minZ),
                new XYZ(bbox.Max.X, bbox.Max.Y, maxZ));

            // The box filter only narrows the candidates; the Z band and IsPointInRoom checks
            // below decide membership.
            var collector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Sprinklers)
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(searchBox));

            // Without a valid room phase, heads of every phase pass.
            var phaseId = GetRoomPhaseId(room);
            if (phaseId is not null)
            {
                var statuses = new List<ElementOnPhaseStatus>
                {
                    ElementOnPhaseStatus.Existing,
                    ElementOnPhaseStatus.New,
                };
                collector = collector.WherePasses(new ElementPhaseStatusFilter(phaseId, statuses));
            }

            // A head's own Z may sit above the room volume, so the plan test runs at the room's
            // mid-height instead.
            var testZ = (bbox.Min.Z + bbox.Max.Z) / 2;
            var locations = new List<XYZ>();
            foreach (var instance in collector.OfType<FamilyInstance>())
            {
                if (!IsInMainModelOrPrimaryOption(instance))
                {
                    continue;
                }

                var location = GetLocation(instance);
                // An element box that intersects the band does not put its point inside it, so Z
                // is checked again.
                if (location is null || location.Z < minZ || location.Z > maxZ)
                {
                    continue;
                }

                if (room.IsPointInRoom(new XYZ(location.X, location.Y, testZ)))
                {
                    locations.Add(location);
                }
            }

            return locations;
        }

        /// <summary>
        /// Null means no phase filtering; a missing parameter and InvalidElementId are treated the
        /// same.
        /// </summary>
        private static ElementId? GetRoomPhaseId(Room room)
        {
            var phaseId = room.get_Parameter(BuiltInParameter.ROOM_PHASE_ID)?.AsElementId();
            if (phaseId is null || phaseId == ElementId.InvalidElementId)
            {
                return null;
            }

            return phaseId;
        }

        private static bool IsInMainModelOrPrimaryOption(Element element) =>
            element.DesignOption is null || element.DesignOption.IsPrimary;

        /// <summary>
        /// Falls back to the bounding-box centre when there is no LocationPoint; returns null when
        /// neither exists, and the caller skips such heads.
        /// </summary>
        private static XYZ? GetLocation(FamilyInstance instance)
        {
            if (instance.Location is LocationPoint locationPoint)
            {
                return locationPoint.Point;
            }

            var bbox = instance.get_BoundingBox(null);
            if (bbox is null)
            {
                return null;
            }

            return new XYZ(
                (bbox.Min.X + bbox.Max.X) / 2,
                (bbox.Min.Y + bbox.Max.Y) / 2,
                (bbox.Min.Z + bbox.Max.Z) / 2);
        }
    }
}
