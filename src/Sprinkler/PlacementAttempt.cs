// Per-candidate record of a sprinkler placement attempt.
namespace RvtToCAD.Sprinkler
{
    using Autodesk.Revit.DB;

    /// <summary>
    /// Result of attempting a single sprinkler insertion: the candidate point,
    /// whether it succeeded, and the human-readable reason.
    /// </summary>
    internal readonly record struct PlacementAttempt(
        XYZ Point,
        bool Success,
        string Reason);
}
