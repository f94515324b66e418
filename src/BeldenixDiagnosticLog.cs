/*
 * Keeps a rolling in-memory list of tagged messages, newest last. Info, Warning and Error build
 * each line as the bracketed tag, an optional severity word and the message, then pass it to Add,
 * which caps the list at MaxLines.
 */
using System.Collections.Generic;

namespace Beldenix
{
    /// <summary>
    /// Tagged diagnostic log kept while the debug mode is on (IsEnabled); BeldenixDebugModeWindow shows
    /// its last lines.
    /// </summary>
    internal static class BeldenixDiagnosticLog
    {
        internal const int MaxLines = 50;
        internal static readonly List<string> lines = new List<string>();

        internal static bool IsEnabled => BeldenixDebugModeWindow.showDebugMode;

        internal static void Info(string tag, string message)
        {
            Add("[" + tag + "] " + message);
        }

        internal static void Warning(string tag, string message)
        {
            Add("[" + tag + "] WARNING " + message);
        }

        internal static void Error(string tag, string message)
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
