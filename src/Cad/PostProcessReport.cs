/*
 * Holds plain counters that DWG post-processing code increments while scanning entities. Every
 * counter starts at zero, and the class has no logic of its own.
 */
namespace RvtToCAD.Cad
{
    /// <summary>Counters of what the DWG post-processing did.</summary>
    internal sealed class PostProcessReport
    {
        public int EntitiesScanned;
        public int EntitiesWithXData;
        public int EntitiesWithRevitXData;
        public int RevitIdsFound;
        public int MatchedToExportSet;
        public int InsertsReplaced;
        public int LooseGroupsWrapped;
        public int BackgroundXDataStripped;
        public int Failures;
        public int ReaderNotifications;
    }
}
