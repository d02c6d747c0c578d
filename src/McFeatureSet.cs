namespace McRoomLauncher
{
    /// <summary>
    /// version.json 规则里的 features 开关（McRules.Allow 按名字对照）；默认全部关闭。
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
