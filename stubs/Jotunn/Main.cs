// Stand-in for the Jotunn modding library (not available here): the library's identity and a host reset.
using Jotunn.Managers;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        /// <summary>The library version this stand-in answers for (also the assembly's version).</summary>
        public const string Version = "2.30.2";

        /// <summary>
        /// Stand-in only: forgets every registered prefab, item, recipe and piece, every event
        /// subscriber and the hidden prefab container, as a fresh process would start. The host and
        /// tests call it between boots.
        /// </summary>
        public static void Reset()
        {
            PrefabManager.ResetState();
            ItemManager.ResetState();
            PieceManager.ResetState();
            GUIManager.InputBlocked = false;
        }
    }
}
