// Obstruction zones that sprinkler heads must stay out of, and the result of
// an obstruction scan. The containment test is horizontal only; Z is ignored.
namespace RvtToCAD.Sprinkler
{
    using System;
    using System.Collections.Generic;
    using Autodesk.Revit.DB;

    /// <summary>
    /// Immutable geometric zone that must not be entered by a sprinkler head.
    /// </summary>
    internal sealed class ObstructionZone
    {
        /// <summary>
        /// Gets the source element type label.
        /// </summary>
        internal required string SourceType { get; init; }

        /// <summary>
        /// Gets the axis-aligned bounding box of the obstruction.
        /// </summary>
        internal required Outline Bounds { get; init; }

        /// <summary>
        /// Returns true if the given point lies within the obstruction bounding
        /// box in X and Y; Z is ignored.
        /// </summary>
        internal bool Contains2D(XYZ p) =>
            p.X >= this.Bounds.MinimumPoint.X && p.X <= this.Bounds.MaximumPoint.X &&
            p.Y >= this.Bounds.MinimumPoint.Y && p.Y <= this.Bounds.MaximumPoint.Y;
    }

    /// <summary>
    /// Result of an obstruction scan.
    /// </summary>
    internal sealed class ObstructionAnalysisResult
    {
        /// <summary>
        /// Gets the obstruction zones found.
        /// </summary>
        internal IReadOnlyList<ObstructionZone> Zones { get; init; } = Array.Empty<ObstructionZone>();

        /// <summary>
        /// Gets the findings emitted during the scan.
        /// </summary>
        internal IReadOnlyList<ComplianceFinding> Findings { get; init; } = Array.Empty<ComplianceFinding>();
    }
}
