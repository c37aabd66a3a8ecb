/*
 * Finds ductwork, pipes, cable trays, electrical and lighting fixtures and structural framing near
 * a planned sprinkler elevation inside a room's plan extent. Each match becomes a thin obstruction
 * zone, and the result carries the zones plus one summary finding.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RvtToCAD.Sprinkler
{
    internal static class ObstructionAnalyzer
    {
        /// <summary>
        /// Only elements in these categories are counted as obstructions.
        /// </summary>
        private static readonly BuiltInCategory[] CandidateCategories =
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_StructuralFraming,
        };

        /// <summary>
        /// Offsets added to placementElevation are in Revit internal length units, which are feet.
        /// </summary>
        internal static ObstructionAnalysisResult Analyze(Room room, double placementElevation)
        {
            Document doc = room.Document;
            // When Revit has no bounding box for the room, the method returns a single warning
            // finding and leaves Zones unset.
            BoundingBoxXYZ? roomBox = room.get_BoundingBox(null);
            if (roomBox is null)
            {
                return new ObstructionAnalysisResult
                {
                    Findings = new[]
                    {
                        new ComplianceFinding(
                            ComplianceSeverity.Warning,
                            "room_bbox_missing",
                            "Room bounding box unavailable; obstruction checks skipped."),
                    }
                };
            }

            XYZ min = roomBox.Min;
            XYZ max = roomBox.Max;
            // Search volume covers the room's plan rectangle and one foot above and below the
            // sprinkler plane.
            var bounds = new Outline(
                new XYZ(min.X, min.Y, placementElevation - 1.0),
                new XYZ(max.X, max.Y, placementElevation + 1.0));

            var outlineFilter = new BoundingBoxIntersectsFilter(bounds);
            var categoryFilter = new LogicalOrFilter(
                CandidateCategories.Select(c => (ElementFilter)new ElementCategoryFilter(c)).ToList());

            // Category and bounding-box filters both apply, and element types are excluded, so
            // only placed instances are returned.
            IList<Element> elements = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(categoryFilter)
                .WherePasses(outlineFilter)
                .ToElements();

            var sourceZones = new List<ObstructionZone>();
            var findings = new List<ComplianceFinding>();

            foreach (Element element in elements)
            {
                BoundingBoxXYZ? box = element.get_BoundingBox(null);
                if (box is null)
                {
                    continue;
                }

                // Keeps elements whose vertical extent touches the band from 2 ft below to 1 ft
                // above the plane; with elevation 10, an element from 9.5 to 10.5 passes.
                if (box.Max.Z < placementElevation - 2.0 || box.Min.Z > placementElevation + 1.0)
                {
                    continue;
                }

                XYZ elementMin = box.Min;
                XYZ elementMax = box.Max;

                // Lightweight projected overlap check in plan for advisory first pass.
                bool overlaps =
                    !(elementMax.X <= min.X || elementMin.X >= max.X ||
                      elementMax.Y <= min.Y || elementMin.Y >= max.Y);

                if (!overlaps)
                {
                    continue;
                }

                // The zone keeps the element's plan footprint but is flattened to 0.1 ft either
                // side of the plane. Its label is the category name, or the element's .NET type
                // name when it has no category.
                sourceZones.Add(new ObstructionZone
                {
                    SourceType = element.Category?.Name ?? element.GetType().Name,
                    Bounds = new Outline(
                        new XYZ(elementMin.X, elementMin.Y, placementElevation - 0.1),
                        new XYZ(elementMax.X, elementMax.Y, placementElevation + 0.1)),
                });
            }

            // Exactly one summary finding is added, either the zone count or a none-found notice.
            if (sourceZones.Count > 0)
            {
                findings.Add(new ComplianceFinding(
                    ComplianceSeverity.Info,
                    "obstructions_detected",
                    $"Detected {sourceZones.Count} obstruction zone(s) near sprinkler elevation."));
            }
            else
            {
                findings.Add(new ComplianceFinding(
                    ComplianceSeverity.Info,
                    "obstructions_none",
                    "No near-plane obstructions were detected from configured categories."));
            }

            return new ObstructionAnalysisResult
            {
                Zones = sourceZones,
                Findings = findings,
            };
        }
    }
}
