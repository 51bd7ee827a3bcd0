namespace BONECAP
{
    internal static class BuildInfo
    {
        public const string Name = "BONECAP";
        public const string Description = "BONECAP is a Motion capture CodeMod allowing you to export your avatar's motion into Blender";
        public const string Author = "IxsaVo";
        public const string Company = "IxsaVo.BONECAP";
        public const string Version = "1.6.9";
        public const string DownloadLink = null;
    }
    /// <summary>
    /// Output file choices: the mod's own format, BVH, or both.
    /// </summary>
    internal enum SaveFormat { Both, BoneCap, Bvh }
}
