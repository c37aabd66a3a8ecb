#nullable enable
// Sprinkler/ComplianceFinding.cs
//
// A single human-readable result of a compliance check: severity, code and
// message.
#pragma warning disable SA1636
namespace RvtToCAD.Sprinkler
{
    /// <summary>
    /// Findings with the same severity, code and message compare equal.
    /// </summary>
    internal readonly record struct ComplianceFinding(
        ComplianceSeverity Severity,
        string Code,
        string Message);
}
#pragma warning restore SA1636
