/*
 * Supplies fixed sprinkler layout limits per hazard classification for standard spray heads on
 * flat ceilings, along with a descriptive profile stating the scope the rules cover. Callers read
 * Profile or SupportedHazards to learn which hazards are handled, then call GetRule with one of
 * them to get its limits. The data is static and held in read-only fields and record structs, so
 * calls need no set-up or ordering.
 */
using System;
using System.Collections.Generic;

namespace RvtToCAD.Sprinkler
{
    /// <summary>
    /// Limits for one hazard, with distances in feet and coverage area in square feet as the member
    /// names state. Being a record struct, two rules compare equal when every member matches.
    /// </summary>
    internal readonly record struct SprinklerLayoutRule(
        HazardClassification Hazard,
        string DisplayName,
        double MaxCoverageAreaSqFt,
        double MaxSpacingFt,
        double MaxDistanceToWallFt,
        double MinSpacingFt,
        bool RequiresFlatCeiling,
        bool SupportsStandardSpray);

    /// <summary>
    /// Describes the scope of the rule set rather than any limit. The flags and hazard list are
    /// data only, and nothing in this class reads them.
    /// </summary>
    internal readonly record struct Nfpa13ComplianceProfile(
        string Edition,
        string Scope,
        bool AdvisoryMode,
        bool SupportsStorageOccupancies,
        bool SupportsSlopedCeilings,
        IReadOnlyList<HazardClassification> SupportedHazards);

    internal static class Nfpa13_2019Rules
    {
        /// <summary>
        /// The SupportedHazards list here and the SupportedHazards array below hold the same five
        /// hazards in the same order but are separate instances, so a change to one must be copied
        /// to the other.
        /// </summary>
        internal static readonly Nfpa13ComplianceProfile Profile = new(
            Edition: "NFPA 13 (2019)",
            Scope: "Standard spray sprinklers on flat ceilings in non-storage occupancies.",
            AdvisoryMode: true,
            SupportsStorageOccupancies: false,
            SupportsSlopedCeilings: false,
            SupportedHazards: new[]
            {
                HazardClassification.Light,
                HazardClassification.OrdinaryGroup1,
                HazardClassification.OrdinaryGroup2,
                HazardClassification.ExtraGroup1,
                HazardClassification.ExtraGroup2,
            });

        /// <summary>
        /// The same five hazards GetRule maps to a rule, so any value taken from this array is safe
        /// to pass to GetRule.
        /// </summary>
        internal static readonly HazardClassification[] SupportedHazards =
        {
            HazardClassification.Light,
            HazardClassification.OrdinaryGroup1,
            HazardClassification.OrdinaryGroup2,
            HazardClassification.ExtraGroup1,
            HazardClassification.ExtraGroup2,
        };

        /// <summary>
        /// Baseline layout targets for standard spray heads on flat ceilings.
        /// This is an advisory profile and not a full code implementation.
        /// </summary>
        internal static SprinklerLayoutRule GetRule(HazardClassification hazard)
        {
            // Spacing and area limit a head together: for Light hazard, 15 ft by 15 ft gives
            // exactly 225 sq ft, but for Ordinary hazard 15 by 15 is 225, more than 130, so area
            // governs and a 15 ft run allows only about 8.7 ft across. Wall distance is always
            // half the max spacing (7.5 = 15/2, 6 = 12/2). Every rule uses a 6 ft minimum spacing
            // and requires a flat ceiling. Any other enum value throws
            // ArgumentOutOfRangeException.
            return hazard switch
            {
                HazardClassification.Light => new SprinklerLayoutRule(
                    Hazard: hazard,
                    DisplayName: "Light Hazard",
                    MaxCoverageAreaSqFt: 225,
                    MaxSpacingFt: 15,
                    MaxDistanceToWallFt: 7.5,
                    MinSpacingFt: 6,
                    RequiresFlatCeiling: true,
                    SupportsStandardSpray: true),
                HazardClassification.OrdinaryGroup1 => new SprinklerLayoutRule(
                    Hazard: hazard,
                    DisplayName: "Ordinary Hazard Group 1",
                    MaxCoverageAreaSqFt: 130,
                    MaxSpacingFt: 15,
                    MaxDistanceToWallFt: 7.5,
                    MinSpacingFt: 6,
                    RequiresFlatCeiling: true,
                    SupportsStandardSpray: true),
                HazardClassification.OrdinaryGroup2 => new SprinklerLayoutRule(
                    Hazard: hazard,
                    DisplayName: "Ordinary Hazard Group 2",
                    MaxCoverageAreaSqFt: 130,
                    MaxSpacingFt: 15,
                    MaxDistanceToWallFt: 7.5,
                    MinSpacingFt: 6,
                    RequiresFlatCeiling: true,
                    SupportsStandardSpray: true),
                HazardClassification.ExtraGroup1 => new SprinklerLayoutRule(
                    Hazard: hazard,
                    DisplayName: "Extra Hazard Group 1",
                    MaxCoverageAreaSqFt: 100,
                    MaxSpacingFt: 12,
                    MaxDistanceToWallFt: 6,
                    MinSpacingFt: 6,
                    RequiresFlatCeiling: true,
                    SupportsStandardSpray: true),
                HazardClassification.ExtraGroup2 => new SprinklerLayoutRule(
                    Hazard: hazard,
                    DisplayName: "Extra Hazard Group 2",
                    MaxCoverageAreaSqFt: 100,
                    MaxSpacingFt: 12,
                    MaxDistanceToWallFt: 6,
                    MinSpacingFt: 6,
                    RequiresFlatCeiling: true,
                    SupportsStandardSpray: true),
                _ => throw new ArgumentOutOfRangeException(nameof(hazard), hazard, "Unsupported hazard classification."),
            };
        }
    }
}
