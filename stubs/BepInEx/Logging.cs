// Stand-in for the BepInEx mod loader (not available here): log sources, writing to standard output.
using System;

namespace BepInEx.Logging
{
    /// <summary>A named log source. Each call writes one line "[Level  :Source] message" to standard output.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
