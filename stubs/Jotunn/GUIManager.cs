// Stand-in for the Jotunn modding library (not available here): the GUI manager's input-blocking flag.
namespace Jotunn.Managers
{
    public class GUIManager
    {
        /// <summary>True while a library window holds the keyboard; nothing here opens one, so it stays false.</summary>
        public static bool InputBlocked;
    }
}
