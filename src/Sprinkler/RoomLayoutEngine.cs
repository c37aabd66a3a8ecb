/*
 * Computes sprinkler head positions for one Revit room and collects compliance findings about
 * them. BuildComplianceLayout takes the room's largest boundary loop and sizes a uniform grid from
 * the area-based minimum head count less the existing heads. It drops grid points inside
 * obstructions or too close to existing heads, then greedily adds heads until the sampled interior
 * is covered and the minimum count is reached. Every stage appends to one findings list, and any
 * Error finding or an empty head set marks a hard failure. All distance and containment helpers
 * work in plan (X and Y only) and ignore Z.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RvtToCAD.Sprinkler;

internal static class RoomLayoutEngine
{
    /// <summary>
    /// Tolerance added to limit comparisons so that a distance exactly at a limit passes. It is
    /// also the threshold for dropping repeated tessellation points.
    /// </summary>
    private const double Epsilon = 1e-6;
    /// <summary>
    /// Supplemental candidates must be at least this many feet from every boundary edge.
    /// </summary>
    private const double MinWallClearanceFt = 1.0;
    /// <summary>
    /// Caps SupplementHeads iterations, so the greedy loop ends even when gaps can never be closed.
    /// </summary>
    private const int MaxSupplementalHeads = 200;

    /// <summary>
    /// Existing sprinklers seed coverage and the count checks but are never returned in Points.
    /// Obstructions are analyzed before the grid is built because their zones filter both grid
    /// points and coverage samples.
    /// </summary>
    internal static PlacementLayoutResult BuildComplianceLayout(Room room, SprinklerLayoutRule rule)
    {
        var findings = new List<ComplianceFinding>();
        var boundary = GetPrimaryBoundaryPolygon(room);
        // GetPrimaryBoundaryPolygon returns an empty list when no loop has three or more points.
        // Returning here skips every later check and reports a hard failure with zero counts.
        if (boundary.Count < 3)
        {
            findings.Add(new ComplianceFinding(
                ComplianceSeverity.Error,
                "invalid_room_boundary",
                "Room boundary polygon is invalid."));

            return new PlacementLayoutResult
            {
                Points = Array.Empty<XYZ>(),
                Findings = findings,
                HasHardFailure = true,
                InteriorSampleCount = 0,
                UncoveredSampleCount = 0,
                ExistingSprinklerCount = 0
            };
        }

        // An unsupported_system Error added here lets layout continue but still makes the final
        // result a hard failure.
        findings.AddRange(RunApplicabilityChecks(room, rule));

        // Existing sprinklers within this room's boundary are valid placements:
        // they already protect their circle of coverage. They count toward the
        // area-based minimum head count and seed the coverage solve (pass-1 fill),
        // but an exact grid position may not be achievable next to one, so new
        // heads keep at least MinSpacingFt clearance from every existing head.
        var existingSprinklers = ExistingSprinklerLocator.GetLocationsInRoom(room);
        if (existingSprinklers.Count > 0)
        {
            findings.Add(new ComplianceFinding(
                ComplianceSeverity.Info,
                "existing_sprinklers",
                $"{existingSprinklers.Count} existing sprinkler(s) found in the room; they count toward coverage and new heads are kept at least {rule.MinSpacingFt:F1} ft from them."));
        }

        var minX = boundary.Min(p => p.X);
        var minY = boundary.Min(p => p.Y);
        var maxX = boundary.Max(p => p.X);
        var maxY = boundary.Max(p => p.Y);
        // Clamped to 0.1 so that a degenerate extent never yields a zero grid step.
        var width = Math.Max(0.1, maxX - minX);
        var height = Math.Max(0.1, maxY - minY);

        // Absolute value because the sign of the shoelace sum depends on whether the loop runs
        // clockwise or counterclockwise.
        var area = Math.Abs(SignedArea2D(boundary));
        var minHeadCount = GridSizing.MinimumHeadCount(area, rule);

        // Computed once and reused as the obstruction-analysis height and as Z for every new head.
        var elevation = EstimatePlacementElevation(room);

        var obstructionAnalysis = ObstructionAnalyzer.Analyze(room, elevation);
        findings.AddRange(obstructionAnalysis.Findings);

        // Existing heads reduce the requested grid size. For example, a minimum of 6 with 2
        // existing asks the grid for 4. BuildUniformGrid returns nothing when either count is not
        // positive.
        var (cols, rows) = GridSizing.ComputeGridCounts(width, height, minHeadCount - existingSprinklers.Count, rule);
        var points = BuildUniformGrid(boundary, minX, minY, width, height, cols, rows, elevation, obstructionAnalysis.Zones)
            .Where(p => HasMinClearance(p, existingSprinklers, rule.MinSpacingFt))
            .ToList();

        // --- Coverage supplementation ---
        // Sample the room interior on a fine grid. Any sample farther than the
        // coverage radius from every head is a coverage gap.
        var sampleStep = GridSizing.SpacingLimitFt(rule);

        // Takes the smaller of half the maximum spacing and the radius of a circle with the
        // maximum coverage area. For example, spacing 15 and area 225 give min(7.5, sqrt(225/π) ≈
        // 8.46) = 7.5 ft.
        var coverageRadius = Math.Min(
            rule.MaxSpacingFt / 2.0,
            Math.Sqrt(rule.MaxCoverageAreaSqFt / Math.PI));
        coverageRadius = Math.Max(3.0, coverageRadius);  // Minimum radius of 3 ft for meaningful coverage

        // The halved step is clamped to 1.5–4 ft inside BuildInteriorSamples. For example, a 15 ft
        // limit gives 7.5, which is clamped to 4 ft.
        var interior = BuildInteriorSamples(boundary, obstructionAnalysis.Zones, sampleStep / 2.0);

        // Full set of existing (anchored as-is) plus new grid heads; supplementation
        // extends both lists in place.
        var allHeads = new List<XYZ>(existingSprinklers.Count + points.Count);
        // Existing heads must come first: RunComplianceChecks treats indexes below existingCount
        // as existing heads when it checks spacing.
        allHeads.AddRange(existingSprinklers);
        allHeads.AddRange(points);
        // Mutates both lists: each supplemental head goes into allHeads and into points.
        var supplemented = SupplementHeads(
            interior, boundary, allHeads, points, minHeadCount, coverageRadius, rule, elevation);
        if (supplemented > 0)
        {
            findings.Add(new ComplianceFinding(
                ComplianceSeverity.Info,
                "supplemental_heads",
                $"{supplemented} supplemental head(s) added to close coverage gaps left by the room shape, obstructions, or existing heads."));
        }

        // Fallback when neither the grid nor supplementation produced any head.
        if (allHeads.Count == 0)
        {
            findings.Add(new ComplianceFinding(
                ComplianceSeverity.Warning,
                "no_candidates",
                "No compliant grid candidates were found; attempting centroid fallback."));

            // Prefers the room's location point and falls back to the polygon centroid. The point
            // is kept only if it is inside the boundary and outside every obstruction. Otherwise
            // no head is added, and the no_points Error follows.
            var basePoint = GetRoomLocationPoint(room) ?? GetPolygonCentroid2D(boundary);
            if (!IsInsideAnyObstruction(basePoint, obstructionAnalysis.Zones) &&
                IsInsidePolygon2D(basePoint, boundary))
            {
                // Z is replaced with the placement elevation, whatever Z the base point carried.
                var fallback = new XYZ(basePoint.X, basePoint.Y, elevation);
                points.Add(fallback);
                allHeads.Add(fallback);
            }
        }

        // Recomputed after the fallback so that the count reflects the final head set. The same
        // count drives both the coverage_gap warning and the coverage_ok check.
        var uncoveredAfter = FindUncoveredSamples(interior, allHeads, coverageRadius).Count;
        if (uncoveredAfter > 0)
        {
            findings.Add(new ComplianceFinding(
                ComplianceSeverity.Warning,
                "coverage_gap",
                $"{uncoveredAfter} interior sample point(s) remain outside coverage radius after solving."));
        }

        findings.AddRange(RunComplianceChecks(
            allHeads, existingSprinklers.Count, boundary, rule, uncoveredAfter));

        // Any Error from the applicability, obstruction or compliance stages fails the layout,
        // even when heads exist.
        var hasHardFailure = allHeads.Count == 0 ||
                             findings.Any(f => f.Severity == ComplianceSeverity.Error);

        // Points holds only new heads (grid, supplemental or fallback); existing sprinklers appear
        // only as ExistingSprinklerCount.
        return new PlacementLayoutResult
        {
            Points = points,
            Findings = findings,
            HasHardFailure = hasHardFailure,
            InteriorSampleCount = interior.Count,
            UncoveredSampleCount = uncoveredAfter,
            ExistingSprinklerCount = existingSprinklers.Count
        };
    }

    /// <summary>
    /// Places one point at the centre of each cell of a columns × rows split of the bounding box.
    /// For example, width 20 with 2 columns gives step 10, so x = minX+5 and minX+15. Cells whose
    /// centre lies outside the polygon or inside an obstruction are skipped, so the result can hold
    /// fewer than columns × rows points.
    /// </summary>
    private static List<XYZ> BuildUniformGrid(IReadOnlyList<XYZ> polygon, double minX, double minY,
        double width, double height, int columns, int rows, double z,
        IReadOnlyList<ObstructionZone> zones)
    {
        if (columns <= 0 || rows <= 0)
        {
            return new();
        }

        var points = new List<XYZ>(columns * rows);
        var stepX = width / columns;
        var stepY = height / rows;

        for (var row = 0; row < rows; row++)
        {
            var y = minY + (stepY * (row + 0.5));
            for (var col = 0; col < columns; col++)
            {
                var x = minX + (stepX * (col + 0.5));
                var p = new XYZ(x, y, z);
                if (IsInsidePolygon2D(p, polygon) && !IsInsideAnyObstruction(p, zones))
                {
                    points.Add(p);
                }
            }
        }

        return points;
    }

    // Grows the head set `allHeads` in-place (which already contains existing
    // sprinklers, anchored as-is). Pass 1: while interior samples remain farther
    // than coverageRadius from every head (existing or new), add the candidate
    // location covering the most uncovered samples. Pass 2: if the target head
    // count still is not met, keep adding heads at the candidate farthest from
    // all heads. New heads are appended to `newHeads` so the caller sees
    // points.Count == grid heads + supplemented.
    private static int SupplementHeads(
        IReadOnlyList<XYZ> samples,
        IReadOnlyList<XYZ> polygon,
        List<XYZ> allHeads,
        List<XYZ> newHeads,
        int minHeads,
        double coverageRadius,
        SprinklerLayoutRule rule,
        double z)
    {
        // Candidates are interior samples at least MinWallClearanceFt from the boundary. They are
        // computed once because the boundary never changes, so supplemental heads always land on
        // sample positions.
        var wallCandidates = samples
            .Where(s => DistanceToPolygonEdges2D(s, polygon) + Epsilon >= MinWallClearanceFt)
            .ToList();

        var added = 0;
        while (added < MaxSupplementalHeads)
        {
            // Recomputed on every iteration against the growing head set, so each chosen head
            // shrinks the next uncovered list.
            var uncovered = FindUncoveredSamples(samples, allHeads, coverageRadius);
            XYZ? chosen = null;

            if (uncovered.Count > 0)
            {
                // Starts at zero, so a candidate that covers no uncovered sample is never chosen.
                // If no candidate helps, chosen stays null and the loop ends with gaps left. Ties
                // keep the earliest candidate because the comparison is strict.
                var bestCount = 0;
                foreach (var candidate in wallCandidates)
                {
                    if (!HasMinClearance(candidate, allHeads, rule.MinSpacingFt))
                    {
                        continue;
                    }

                    var count = 0;
                    foreach (var s in uncovered)
                    {
                        if (Distance2D(s, candidate) <= coverageRadius + Epsilon)
                        {
                            count++;
                        }
                    }

                    if (count > bestCount)
                    {
                        bestCount = count;
                        chosen = candidate;
                    }
                }
            }
            else
            {
                // Pass 2 runs only once every sample is covered. It stops when the total count,
                // existing heads included, reaches minHeads.
                if (allHeads.Count >= minHeads)
                {
                    break;
                }

                // Pass 2: add a head farthest from all heads.
                var bestNearestDistance = 0.0;
                // Picks the clear candidate whose nearest head is farthest away (farthest-point
                // insertion). A candidate that sits exactly on a head scores zero and is never
                // picked.
                foreach (var candidate in wallCandidates)
                {
                    if (!HasMinClearance(candidate, allHeads, rule.MinSpacingFt))
                    {
                        continue;
                    }

                    var nearestDistance = NearestDistanceToHeads2D(candidate, allHeads);
                    if (nearestDistance > bestNearestDistance)
                    {
                        bestNearestDistance = nearestDistance;
                        chosen = candidate;
                    }
                }

            }

            // Null when no candidate both keeps minimum clearance and improves its pass's score.
            // This ends supplementation.
            if (chosen is null)
            {
                break;
            }

            // Candidates come from samples built at Z 0, so the placement elevation is applied
            // here.
            var placed = new XYZ(chosen.X, chosen.Y, z);
            allHeads.Add(placed);
            newHeads.Add(placed);
            added++;
        }

        return added;
    }

    /// <summary>
    /// Returns true for an empty head list. The Epsilon lets a point exactly minSpacing away pass.
    /// </summary>
    private static bool HasMinClearance(XYZ point, IReadOnlyList<XYZ> heads, double minSpacing)
    {
        foreach (var head in heads)
        {
            if (Distance2D(point, head) + Epsilon < minSpacing)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Uses level elevation plus room height minus 0.5 ft, never less than 7 ft above the level.
    /// Height defaults to 9 ft when the unbounded height is 0.1 or less. For example, a 10 ft room
    /// gives level+9.5, and a 6 ft room gives level+7. A missing level counts as elevation 0.
    /// </summary>
    private static double EstimatePlacementElevation(Room room)
    {
        var level = room.Document.GetElement(room.LevelId) as Level;
        var levelElevation = level?.Elevation ?? 0.0;

        var height = room.UnboundedHeight > 0.1 ? room.UnboundedHeight : 9.0;
        return levelElevation + Math.Max(7.0, height - 0.5);
    }

    /// <summary>
    /// Returns null when the room's location is not a LocationPoint.
    /// </summary>
    private static XYZ? GetRoomLocationPoint(Room room)
    {
        var locationPoint = room.Location as LocationPoint;
        return locationPoint?.Point;
    }

    private static IReadOnlyList<ComplianceFinding> RunApplicabilityChecks(Room room, SprinklerLayoutRule rule)
    {
        var findings = new List<ComplianceFinding>();
        if (rule.RequiresFlatCeiling)
        {
            findings.Add(new ComplianceFinding(
                ComplianceSeverity.Warning,
                "flat_ceiling_assumed",
                "Flat ceiling assumption is advisory; review sloped/stepped ceiling conditions manually."));
        }

        // Case-insensitive substring match on the room name, so any name containing "storage"
        // triggers the warning.
        if (room.Name.Contains("storage", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new ComplianceFinding(
                ComplianceSeverity.Warning,
                "storage_occupancy_name_detected",
                "Room name suggests storage occupancy. Storage occupancies are outside this compliance scope."));
        }

        if (!rule.SupportsStandardSpray)
        {
            findings.Add(new ComplianceFinding(
                ComplianceSeverity.Error,
                "unsupported_system",
                "Selected hazard does not support standard spray placement in this solver."));
        }

        return findings;
    }

    /// <summary>
    /// points holds existing heads first, then new heads. existingCount marks the split.
    /// </summary>
    private static IReadOnlyList<ComplianceFinding> RunComplianceChecks(
        IReadOnlyList<XYZ> points,
        int existingCount,
        IReadOnlyList<XYZ> polygon,
        SprinklerLayoutRule rule,
        int uncoveredCount)
    {
        var findings = new List<ComplianceFinding>();
        if (points.Count == 0)
        {
            findings.Add(new ComplianceFinding(
                ComplianceSeverity.Error,
                "no_points",
                "No sprinkler points were produced."));
            return findings;
        }

        // Max area per sprinkler constraint
        var area = Math.Abs(SignedArea2D(polygon));
        // Uses the total head count, existing heads included. For example, 900 sq ft with 4 heads
        // gives 225 sq ft each.
        var avgAreaPerSprinkler = area / points.Count;

        if (avgAreaPerSprinkler > rule.MaxCoverageAreaSqFt + Epsilon)
        {
            findings.Add(new ComplianceFinding(
                ComplianceSeverity.Error,
                "max_area_exceeded",
                $"Average area per sprinkler ({avgAreaPerSprinkler:F1} sq ft) exceeds max {rule.MaxCoverageAreaSqFt:F1} sq ft."));
        }

        // Spacing compliance: check only the newly placed heads. Existing heads
        // keep their positions; their mutual proximity is reported as a warning,
        // not a placement error.
        for (var i = existingCount; i < points.Count; i++)
        {
            // The nearest neighbour is searched among all heads, existing ones included. It is
            // null only when fewer than two heads exist in total.
            var nearest = NearestNeighborSpacingFt(i, points);
            if (!nearest.HasValue)
            {
                continue;
            }

            var spacing = nearest.Value;

            if (spacing > rule.MaxSpacingFt + Epsilon)
            {
                findings.Add(new ComplianceFinding(
                    ComplianceSeverity.Error,
                    "max_spacing_exceeded",
                    $"Nearest head spacing {spacing:F2} ft exceeds maximum {rule.MaxSpacingFt:F2} ft."));
                // Both breaks leave the loop, so at most one spacing Error is reported in all,
                // whichever limit fails first.
                break;
            }

            if (spacing + Epsilon < rule.MinSpacingFt)
            {
                findings.Add(new ComplianceFinding(
                    ComplianceSeverity.Error,
                    "min_spacing_violated",
                    $"Nearest head spacing {spacing:F2} ft is below minimum {rule.MinSpacingFt:F2} ft."));
                break;
            }
        }

        // Looks only at the first existingCount entries, so it measures the closest pair among
        // existing heads.
        var existingClosest = ClosestPairSpacingFt(points, existingCount);
        if (existingClosest.HasValue && existingClosest.Value + Epsilon < rule.MinSpacingFt)
        {
            findings.Add(new ComplianceFinding(
                ComplianceSeverity.Warning,
                "existing_min_spacing",
                $"Existing heads are {existingClosest.Value:F2} ft apart, below minimum {rule.MinSpacingFt:F2} ft. Review the existing layout."));
        }

        // Samples every edge at most 2 ft apart. A wall sample counts as a violation when its
        // nearest head is farther than the rule's maximum distance to wall.
        var wallSamples = BuildEdgeSamples(polygon, 2.0);
        var wallViolations = wallSamples.Count(s => NearestDistanceToHeads2D(s, points) > rule.MaxDistanceToWallFt + Epsilon);
        if (wallViolations > 0)
        {
            findings.Add(new ComplianceFinding(
                ComplianceSeverity.Warning,
                "wall_distance_sample_violation",
                $"{wallViolations} wall sample point(s) exceed max distance-to-wall {rule.MaxDistanceToWallFt:F2} ft."));
        }

        // An empty interior sample set also yields zero uncovered samples and so reports
        // coverage_ok.
        if (uncoveredCount == 0)
        {
            findings.Add(new ComplianceFinding(
                ComplianceSeverity.Info,
                "coverage_ok",
                "Interior coverage continuity checks passed on sampling grid."));
        }

        return findings;
    }

    private static bool IsInsideAnyObstruction(XYZ p, IReadOnlyList<ObstructionZone> zones)
    {
        return zones.Any(z => z.Contains2D(p));
    }

    /// <summary>
    /// Builds a row-major lattice from the bounding box's minimum corner, with the step clamped to
    /// 1.5–4 ft. It keeps lattice points inside the polygon and outside obstructions, all with Z 0.
    /// </summary>
    private static List<XYZ> BuildInteriorSamples(IReadOnlyList<XYZ> polygon, IReadOnlyList<ObstructionZone> zones,
        double sampleStep)
    {
        sampleStep = Math.Max(1.5, Math.Min(4.0, sampleStep));
        var minX = polygon.Min(p => p.X);
        var minY = polygon.Min(p => p.Y);
        var maxX = polygon.Max(p => p.X);
        var maxY = polygon.Max(p => p.Y);
        var samples = new List<XYZ>();

        for (var y = minY; y <= maxY; y += sampleStep)
        {
            for (var x = minX; x <= maxX; x += sampleStep)
            {
                var p = new XYZ(x, y, 0.0);
                if (IsInsidePolygon2D(p, polygon) && !IsInsideAnyObstruction(p, zones))
                {
                    samples.Add(p);
                }
            }
        }

        return samples;
    }

    /// <summary>
    /// Each edge, including the closing edge from the last vertex to the first, is split into
    /// ceil(length/step) parts, with at least one. For example, a 5 ft edge with step 2 gives 3
    /// parts and points at t = 0, 1/3, 2/3 and 1. Shared vertices therefore appear twice.
    /// </summary>
    private static List<XYZ> BuildEdgeSamples(IReadOnlyList<XYZ> polygon, double step)
    {
        var samples = new List<XYZ>();
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            var dist = Distance2D(a, b);
            var steps = Math.Max(1, (int)Math.Ceiling(dist / step));
            for (var s = 0; s <= steps; s++)
            {
                var t = steps == 0 ? 0 : (double)s / steps;
                samples.Add(new XYZ(
                    a.X + ((b.X - a.X) * t),
                    a.Y + ((b.Y - a.Y) * t),
                    0.0));
            }
        }

        return samples;
    }

    /// <summary>
    /// With no heads, every sample is uncovered. Otherwise a sample is uncovered when its nearest
    /// head is beyond the radius plus Epsilon.
    /// </summary>
    private static List<XYZ> FindUncoveredSamples(IReadOnlyList<XYZ> samples, IReadOnlyList<XYZ> points, double coverageRadius)
    {
        if (points.Count == 0)
        {
            return samples.ToList();
        }

        return samples.Where(s => NearestDistanceToHeads2D(s, points) > coverageRadius + Epsilon).ToList();
    }

    /// <summary>
    /// Returns double.MaxValue for an empty list, which callers read as infinitely far.
    /// </summary>
    private static double NearestDistanceToHeads2D(XYZ p, IReadOnlyList<XYZ> points)
    {
        var nearest = double.MaxValue;
        foreach (var point in points)
        {
            nearest = Math.Min(nearest, Distance2D(p, point));
        }

        return nearest;
    }

    /// <summary>
    /// index must be valid for points. The point at that index is excluded from its own search.
    /// </summary>
    private static double? NearestNeighborSpacingFt(int index, IReadOnlyList<XYZ> points)
    {
        if (points.Count < 2)
        {
            return null;
        }

        var current = points[index];
        var nearest = double.MaxValue;
        for (var i = 0; i < points.Count; i++)
        {
            if (i == index)
            {
                continue;
            }

            nearest = Math.Min(nearest, Distance2D(current, points[i]));
        }

        return nearest;
    }

    /// <summary>
    /// Brute-force pairwise minimum over the first count points only. Null when fewer than two
    /// points are given.
    /// </summary>
    private static double? ClosestPairSpacingFt(IReadOnlyList<XYZ> points, int count)
    {
        if (count < 2)
        {
            return null;
        }

        var closest = double.MaxValue;
        for (var i = 0; i < count; i++)
        {
            for (var j = i + 1; j < count; j++)
            {
                closest = Math.Min(closest, Distance2D(points[i], points[j]));
            }
        }

        return closest;
    }

    private static double Distance2D(XYZ a, XYZ b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Tessellates every boundary segment of every loop and drops points within Epsilon of the
    /// previous one, which removes the endpoint each segment shares with the next. Loops with fewer
    /// than three points are discarded.
    /// </summary>
    private static List<XYZ> GetPrimaryBoundaryPolygon(Room room)
    {
        var options = new SpatialElementBoundaryOptions();
        var loops = room.GetBoundarySegments(options);
        if (loops is null || loops.Count == 0)
        {
            return new();
        }

        var sampledLoops = new List<List<XYZ>>();
        foreach (var loop in loops)
        {
            var points = new List<XYZ>();
            foreach (var seg in loop)
            {
                foreach (var p in seg.GetCurve().Tessellate())
                {
                    if (points.Count == 0 || points[^1].DistanceTo(p) > Epsilon)
                    {
                        points.Add(p);
                    }
                }
            }

            if (points.Count >= 3)
            {
                sampledLoops.Add(points);
            }
        }

        if (sampledLoops.Count == 0)
        {
            return new();
        }

        // The room's own boundary is the outer loop. Columns enclosed by the
        // room surface here as interior loops, so the primary loop is the one
        // with the largest |signed area|.
        return sampledLoops
            .OrderByDescending(loop => Math.Abs(SignedArea2D(loop)))
            .First();
    }

    /// <summary>
    /// Even-odd ray casting: toggles for each edge that straddles the point's Y and crosses to its
    /// right. The 1e-12 guards against division by zero. Points exactly on an edge may fall either
    /// way.
    /// </summary>
    private static bool IsInsidePolygon2D(XYZ point, IReadOnlyList<XYZ> polygon)
    {
        var inside = false;
        for (var i = 0; i < polygon.Count; i++)
        {
            var j = (i + polygon.Count - 1) % polygon.Count;
            var pi = polygon[i];
            var pj = polygon[j];

            var intersects = ((pi.Y > point.Y) != (pj.Y > point.Y)) &&
                             (point.X < (((pj.X - pi.X) * (point.Y - pi.Y)) / ((pj.Y - pi.Y) + 1e-12)) + pi.X);
            if (intersects)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Includes the closing edge from the last vertex back to the first.
    /// </summary>
    private static double DistanceToPolygonEdges2D(XYZ point, IReadOnlyList<XYZ> polygon)
    {
        var nearest = double.MaxValue;
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            nearest = Math.Min(nearest, DistancePointToSegment2D(point, a, b));
        }

        return nearest;
    }

    /// <summary>
    /// Projects p onto the segment and clamps the parameter to [0,1], so distances beyond an end
    /// are measured to that endpoint. A zero-length segment falls back to the distance to a.
    /// </summary>
    private static double DistancePointToSegment2D(XYZ p, XYZ a, XYZ b)
    {
        var vx = b.X - a.X;
        var vy = b.Y - a.Y;
        var wx = p.X - a.X;
        var wy = p.Y - a.Y;
        var vv = (vx * vx) + (vy * vy);
        if (vv < 1e-12)
        {
            return Math.Sqrt((wx * wx) + (wy * wy));
        }

        var t = ((wx * vx) + (wy * vy)) / vv;
        t = Math.Max(0.0, Math.Min(1.0, t));
        var cx = a.X + (vx * t);
        var cy = a.Y + (vy * t);
        var dx = p.X - cx;
        var dy = p.Y - cy;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Area-weighted centroid formula. The sign of the area cancels because both sums and the
    /// factor use the signed value. A near-zero area returns the first vertex.
    /// </summary>
    private static XYZ GetPolygonCentroid2D(IReadOnlyList<XYZ> polygon)
    {
        var area = SignedArea2D(polygon);
        if (Math.Abs(area) < 1e-9)
        {
            return polygon[0];
        }

        double cx = 0;
        double cy = 0;
        for (var i = 0; i < polygon.Count; i++)
        {
            var j = (i + 1) % polygon.Count;
            var cross = (polygon[i].X * polygon[j].Y) - (polygon[j].X * polygon[i].Y);
            cx += (polygon[i].X + polygon[j].X) * cross;
            cy += (polygon[i].Y + polygon[j].Y) * cross;
        }

        var factor = 1.0 / (6.0 * area);
        return new XYZ(cx * factor, cy * factor, 0.0);
    }

    /// <summary>
    /// Shoelace formula over all edges, including the closing one. The result is positive for
    /// counterclockwise loops.
    /// </summary>
    private static double SignedArea2D(IReadOnlyList<XYZ> polygon)
    {
        double sum = 0;
        for (var i = 0; i < polygon.Count; i++)
        {
            var j = (i + 1) % polygon.Count;
            sum += (polygon[i].X * polygon[j].Y) - (polygon[j].X * polygon[i].Y);
        }

        return sum / 2.0;
    }
}

/// <summary>
/// Selection filter that accepts Room elements only and rejects every reference, so a pick can only
/// return whole rooms.
/// </summary>
internal sealed class RoomSelectionFilter : Autodesk.Revit.UI.Selection.ISelectionFilter
{
    public bool AllowElement(Element? elem)
    {
        return elem is Room;
    }

    public bool AllowReference(Reference? reference, XYZ? position)
    {
        return false;
    }
}
