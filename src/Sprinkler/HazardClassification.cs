namespace RvtToCAD.Sprinkler
{
    /// <summary>NFPA 13 occupancy hazard classes that the layout rules cover.</summary>
    internal enum HazardClassification
    {
        Light,
        OrdinaryGroup1,
        OrdinaryGroup2,
        ExtraGroup1,
        ExtraGroup2,
    }
}
