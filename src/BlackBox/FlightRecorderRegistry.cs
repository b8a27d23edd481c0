using System.Collections.Generic;

namespace ValheimAviation.BlackBox
{
    /// <summary>
    /// Every aircraft that can hold an open flight recorder, so a plug-in unload can close all
    /// their files with a proper end record.
    /// </summary>
    internal static class FlightRecorderRegistry
    {
        private static readonly HashSet<AviationController> s_controllers = new HashSet<AviationController>();

        public static void Register(AviationController controller)
        {
            if (controller != null)
            {
                s_controllers.Add(controller);
            }
        }

        public static void Unregister(AviationController controller)
        {
            s_controllers.Remove(controller);
        }

        /// <summary>Closes the recorder of every aircraft still alive, then forgets them all.</summary>
        public static void CloseAllForUnload()
        {
            // A copy, in case a close reaches back into the registry.
            foreach (AviationController controller in new List<AviationController>(s_controllers))
            {
                // Unity's null check skips aircraft already destroyed.
                if (controller != null)
                {
                    controller.CloseRecorderForPluginUnload();
                }
            }
            s_controllers.Clear();
        }
    }
}
