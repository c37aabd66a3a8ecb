// Aggregated output of a sprinkler placement run: the number of heads placed,
// the number that failed, and the per-candidate attempts.
namespace RvtToCAD.Sprinkler
{
    using System.Collections.Generic;

    /// <summary>
    /// Immutable summary of a placement run - successes, failures, and the
    /// per-candidate trail.
    /// </summary>
    internal sealed class PlacementExecutionResult
    {
        /// <summary>Gets the number of heads placed.</summary>
        internal required int Placed { get; init; }

        /// <summary>Gets the number of heads that could not be placed.</summary>
        internal required int Failed { get; init; }

        /// <summary>Gets the per-candidate outcomes.</summary>
        internal required IReadOnlyList<PlacementAttempt> Attempts { get; init; }
    }
}
