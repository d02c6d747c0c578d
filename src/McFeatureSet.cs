namespace McRoomLauncher
{
    /// <summary>
    /// The launch's feature flags that rules with "features" test; all off by default.
    /// </summary>
    public class McFeatureSet
    {
        public bool IsDemoUser;
        public bool HasCustomResolution;
        public bool HasQuickPlaysSupport;
        public bool IsQuickPlaySingleplayer;
        public bool IsQuickPlayMultiplayer;
        public bool IsQuickPlayRealms;
    }
}
