// Stand-in for BepInEx.Logging's ManualLogSource: prints "[Level:Source] text" to standard output.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// BepInEx's ManualLogSource raises a log event for its listeners; this stub prints each
        /// line straight to standard output.
        /// </summary>
        private void Write(string level, object data)
        {
            Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}
