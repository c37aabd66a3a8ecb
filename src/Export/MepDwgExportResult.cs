/*
 * Outcome of one DWG export: success flag, target path, summary, error text and background count.
 */
namespace RvtToCAD.Export;

internal sealed class MepDwgExportResult
{
    internal required bool Success { get; init; }
    internal required string DwgPath { get; init; }
    internal string Summary { get; init; } = "";
    internal string? Error { get; init; }
    internal int BackgroundCount { get; init; }
}
