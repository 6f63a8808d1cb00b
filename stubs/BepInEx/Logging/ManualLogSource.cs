// Stand-in for the BepInEx loader: a named log source that writes to the console and keeps each line.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        private void Log(string level, object data)
        {
            // The level is padded to the width of the longest one, "Warning", as the loader's console shows it.
            Logger.Write($"[{level,-7}:{SourceName}] {data}");
        }
    }

    /// <summary>
    /// Every line logged so far (stand-in only): the host and tests read what the plug-ins reported.
    /// </summary>
    public static class Logger
    {
        public static List<string> Lines { get; } = new List<string>();

        public static void Clear()
        {
            lock (Lines)
                Lines.Clear();
        }

        internal static void Write(string line)
        {
            lock (Lines)
            {
                Lines.Add(line);
                Console.WriteLine(line);
            }
        }
    }
}
