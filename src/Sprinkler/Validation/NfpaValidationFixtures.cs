/*
 * Defines three fixed room scenarios for checking sprinkler placement. Each scenario gives a
 * hazard class, a room width and height in feet, flags for an L-shaped cutout and an obstruction
 * zone, and the expected bounds on head count and on uncovered samples.
 */
namespace RvtToCAD.Sprinkler.Validation;

internal readonly record struct ExpectedFixtureOutcome(
    int MinHeads,
    int MaxHeads,
    int MaxUncoveredSamples);

internal readonly record struct ValidationFixture(
    string Name,
    HazardClassification Hazard,
    double WidthFt,
    double HeightFt,
    bool HasLShapeCutout,
    bool HasObstructionZone,
    ExpectedFixtureOutcome Expected);

internal static class NfpaValidationFixtures
{
    /// <summary>
    /// Arguments are positional in record order. For example, the first scenario is a 30 by 20 ft
    /// light-hazard room expecting 3 to 8 heads and at most 2 uncovered samples.
    /// </summary>
    internal static readonly ValidationFixture[] Fixtures =
    {
        new(
            "Rectangular_Light_NoObstruction",
            HazardClassification.Light,
            30,
            20,
            false,
            false,
            new ExpectedFixtureOutcome(3, 8, 2)),

        new(
            "LShape_OH1_WithObstruction",
            HazardClassification.OrdinaryGroup1,
            36,
            28,
            true,
            true,
            new ExpectedFixtureOutcome(6, 18, 10)),

        new(
            "Corridor_Extra1_NoObstruction",
            HazardClassification.ExtraGroup1,
            60,
            8,
            false,
            false,
            new ExpectedFixtureOutcome(5, 15, 3))
    };
}
