using UnityEngine;

namespace Beldenix
{
    /// <summary>
    /// While the debug mode is on (the 20-tap gesture toggles it), shows the last lines of the
    /// diagnostic log over the game.
    /// </summary>
    internal class BeldenixDebugModeWindow : MonoBehaviour
    {
        internal static bool showDebugMode;

        private void OnGUI()
        {
            if (!showDebugMode)
            {
                return;
            }

            GUI.Box(new Rect(0, 0, Screen.width, Screen.height / 2f), "Beldenix debug mode");
            float y = 24f;
            foreach (string line in BeldenixDiagnosticLog.lines)
            {
                GUI.Label(new Rect(8f, y, Screen.width - 16f, 20f), line, GUI.skin.box);
                y += 20f;
            }
        }
    }
}
