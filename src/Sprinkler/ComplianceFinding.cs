// A single human-readable result of a compliance check: severity, code and
// message.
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
