namespace RvtToCAD.Export;

/// <summary>What Dwg2dPostProcessor does to an exported drawing; None leaves the file alone.</summary>
internal enum MepDwgPostProcessMode
{
    None,
    EnrichInstances,
}
