using System.Collections.Generic;

namespace Beldenix
{
    /// <summary>
    /// Tagged diagnostic log kept while the debug mode is on (P24); BeldenixDebugModeWindow shows
    /// its last lines.
    /// </summary>
    internal static class T3c8711f_37
    {
        internal const int MaxLines = 50;
        internal static readonly List<string> lines = new List<string>();

        internal static bool P24 => BeldenixDebugModeWindow.showDebugMode;

        internal static void M366(string tag, string message)
        {
            Add("[" + tag + "] " + message);
        }

        internal static void M367(string tag, string message)
        {
            Add("[" + tag + "] WARNING " + message);
        }

        internal static void M368(string tag, string message)
        {
            Add("[" + tag + "] ERROR " + message);
        }

        private static void Add(string line)
        {
            lines.Add(line);
            if (lines.Count > MaxLines)
            {
                lines.RemoveAt(0);
            }
        }
    }
}
