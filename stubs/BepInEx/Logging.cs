// Stand-in for the BepInEx mod loader, written from this plug-in's calls; not the real loader.
// Log lines go to the console and to ManualLogSource.Lines, which a run can read back.

using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Driver: every line logged by any source in this process, as written to the console.
        public static readonly List<string> Lines = new List<string>();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);

        void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            System.Console.WriteLine(line);
        }
    }
}
