// Stand-in for BepInEx's log sources; not BepInEx.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        /// <summary>
        /// Writes straight to standard output; BepInEx instead raises LogEvent for its listeners.
        /// </summary>
        void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogFatal(object data) => Write("Fatal", data);
        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogMessage(object data) => Write("Message", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogDebug(object data) => Write("Debug", data);
    }
}
