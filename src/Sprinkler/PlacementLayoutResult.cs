// Result of a sprinkler layout pass: the validated head positions, the
// findings, and the coverage sample counts.
namespace RvtToCAD.Sprinkler
{
    using System.Collections.Generic;
    using Autodesk.Revit.DB;

    /// <summary>
    /// Immutable sprinkler placement plan: the head positions, the findings
    /// emitted during validation, a hard-failure flag and coverage counts.
    /// </summary>
    internal sealed class PlacementLayoutResult
    {
        /// <summary>
        /// Gets the validated head positions.
        /// </summary>
        internal required IReadOnlyList<XYZ> Points { get; init; }

        /// <summary>Gets the findings emitted during validation.</summary>
        internal required IReadOnlyList<ComplianceFinding> Findings { get; init; }

        /// <summary>Gets a value indicating whether the layout has a hard failure.</summary>
        internal required bool HasHardFailure { get; init; }

        /// <summary>Gets the number of coverage samples inside the area.</summary>
        internal required int InteriorSampleCount { get; init; }

        /// <summary>Gets the number of interior samples not covered by any head.</summary>
        internal required int UncoveredSampleCount { get; init; }

        /// <summary>Gets the number of sprinklers already present in the area.</summary>
        internal required int ExistingSprinklerCount { get; init; }
    }
}
