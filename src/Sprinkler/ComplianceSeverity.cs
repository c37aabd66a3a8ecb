namespace RvtToCAD.Sprinkler
{
    /// <summary>Error findings make a layout a hard failure; the others are advisory.</summary>
    internal enum ComplianceSeverity
    {
        Info,
        Warning,
        Error,
    }
}
