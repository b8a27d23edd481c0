// Stand-in for the BepInEx mod loader (not available here): the loader's folders, under the working folder.
using System.IO;

namespace BepInEx
{
    /// <summary>
    /// Folders of the loader. By default BepInExRootPath is ./BepInEx under the working folder
    /// (resolved to a full path when first read); ConfigPath lies inside it.
    /// </summary>
    public static class Paths
    {
        private static string s_root;

        public static string BepInExRootPath => s_root ?? (s_root = Path.GetFullPath("BepInEx"));
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>Stand-in only: moves the BepInEx root folder (the host and tests point it elsewhere).</summary>
        public static void SetRoot(string bepInExRootPath)
        {
            s_root = Path.GetFullPath(bepInExRootPath);
        }
    }
}
