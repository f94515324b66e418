/*
 * Editor-only overlay that draws a box above a BeldenixPlacement showing its size, visibility and
 * angle ratios, once the SDK has supplied an observer for that placement. Start only sets things
 * up when running in the editor and the placement exists. OnSDKReady and OnSDKStop swap
 * subscriptions so the observer is fetched again after each restart. OnGUI then draws rows through
 * a shared posX/posY cursor, and each Draw helper advances that cursor, so their call order
 * decides the layout.
 */
using UnityEngine;

namespace Beldenix
{
    /// <summary>
    /// Class that displays GUI on the Placement to see what factors are affecting the size rate
    /// Place this script along with the BeldenixPlacement that you want to see the values
    /// </summary>
    public class BeldenixVisibilityDebug : MonoBehaviour
    {
        /// <summary>
        /// Null until the SDK is ready and again after it stops; OnGUI draws nothing while it is
        /// null.
        /// </summary>
        private PlacementObserver<BeldenixPlacement> adBreak;

        /// <summary>
        /// OnGUI draws only while the camera is closer to this object than this distance, in world
        /// units.
        /// </summary>
        [Range(0, 100)]
        public float windowDistance = 20;

        [Range(-500, 500)]
        public float windowOffsetX;
        [Range(-500, 500)]
        public float windowOffsetY;

        private float posX;
        private float posY;

        private float cellSpacing;
        private float windowWidth;

        private GUIStyle labelStyle;
        private GUIStyle valueStyle;
        private GUIStyle barFullStyle;
        private GUIStyle barFillStyle;
        private GUIStyle barUnfillStyle;
        private Texture2D whiteTexture;
        private Texture2D transparentWhiteTexture;
        private Texture2D blueTexture;

        private bool hadLaunchDebug = false;

        /// <summary>
        /// When either early return is taken, Initialize never runs. The styles then stay null,
        /// which is harmless only because adBreak also stays null and OnGUI returns early.
        /// </summary>
        private void Start()
        {
            hadLaunchDebug = false;

            if (!Application.isEditor) return;

            BeldenixPlacement placement = GetComponent<BeldenixPlacement>();
            if (!placement.exists) return;

            hadLaunchDebug = true;

            Initialize();
        }

        private void Initialize()
        {
            // If the SDK is already up the observer is fetched at once; otherwise it is fetched
            // when ReadyEvent fires.
            if (BeldenixSDK.IsInitialized)
            {
                OnSDKReady();
            }
            else
            {
                BeldenixSDK.ReadyEvent += OnSDKReady;
            }

            cellSpacing = 20;

            labelStyle = new GUIStyle();
            labelStyle.fontSize = 24;
            labelStyle.normal.textColor = Color.white;
            labelStyle.alignment = TextAnchor.UpperRight;

            valueStyle = new GUIStyle();
            valueStyle.fontSize = 20;
            valueStyle.fontStyle = FontStyle.Bold;
            valueStyle.alignment = TextAnchor.MiddleCenter;

            // 1x1 textures filled with a single color serve as flat backgrounds for the bar
            // styles.
            whiteTexture = new Texture2D(1, 1);
            whiteTexture.SetPixel(0, 0, Color.white);
            whiteTexture.Apply();

            blueTexture = new Texture2D(1, 1);
            blueTexture.SetPixel(0, 0, new Color(0.27f, 0.19f, 0.92f));
            blueTexture.Apply();

            transparentWhiteTexture = new Texture2D(1, 1);
            transparentWhiteTexture.SetPixel(0, 0, new Color(1, 1, 1, 0.5f));
            transparentWhiteTexture.Apply();

            barFullStyle = new GUIStyle();
            barFullStyle.normal.background = whiteTexture;

            barFillStyle = new GUIStyle();
            barFillStyle.normal.background = blueTexture;

            barUnfillStyle = new GUIStyle();
            barUnfillStyle.normal.background = transparentWhiteTexture;
        }

        /// <summary>
        /// Swaps the Ready subscription for a Stop subscription, so the observer is requested once
        /// per SDK start.
        /// </summary>
        private void OnSDKReady()
        {
            BeldenixSDK.ReadyEvent -= OnSDKReady;
            BeldenixSDK.StopEvent += OnSDKStop;

            adBreak = BeldenixSDK.AdBreaks.GetPlacementObserver(GetComponent<BeldenixPlacement>());
        }

        /// <summary>
        /// Re-subscribes to ReadyEvent so a later SDK start fetches a new observer.
        /// </summary>
        private void OnSDKStop()
        {
            BeldenixSDK.ReadyEvent += OnSDKReady;
            BeldenixSDK.StopEvent -= OnSDKStop;

            adBreak = null;
        }

        /// <summary>
        /// Removes both handlers, whichever one is currently attached, so the SDK does not call
        /// back into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            BeldenixSDK.ReadyEvent -= OnSDKReady;
            BeldenixSDK.StopEvent -= OnSDKStop;
        }

        private void OnGUI()
        {
            if (!Application.isEditor) return;
            if (adBreak == null) return;

            Camera camera = BeldenixSDK.RenderingEngine.GetCamera();
            if (camera == null) return;

            float distance = Vector3.Distance(camera.transform.position, transform.position);
            var placement = GetComponent<BeldenixPlacement>();

            // Draws only while the placement is visible to the SDK camera and within
            // windowDistance of it.
            if (BeldenixFunctions.IsVisible(camera, placement.gameObject) && distance < windowDistance)
            {
                Vector2 screenPos = camera.WorldToScreenPoint (transform.position);
                // Screen.width / 5 is integer division. For example, 1920 gives 384, which is
                // raised to the 400 minimum.
                windowWidth = Mathf.Max(Screen.width / 5, 400);
                posX = screenPos.x - (windowWidth/2f) + windowOffsetX;
                // Screen Y grows upward while GUI Y grows downward, hence the subtraction from
                // Screen.height. Both axes are offset by half the width to place the box around
                // the projected point.
                posY = Screen.height - screenPos.y - (windowWidth/2f) + windowOffsetY;

                GUI.skin.box.fontSize = 30;
                GUI.Box (new Rect (posX, posY, windowWidth, 250), "Stats Infos");

                // Moves the cursor inside the box, past its margin and the title text.
                posX += cellSpacing;
                posY += cellSpacing + 30;

                // Each row turns red when its observer check fails. The Angle row shows the
                // visibility value and the Visibility row shows the viewability value.
                DrawTitle("Size", adBreak.square, adBreak.IsAdClicksNotTooSmall());
                DrawTitle("Visibility", adBreak.viewability, adBreak.IsAdClicksViewable());
                DrawTitle("Angle", adBreak.visibility, adBreak.IsAdClicksVisible());

                DrawLineSeparator();
                DrawBar(adBreak.square, Mathf.Round(adBreak.square * 100) + "%");
            }
        }

        /// <summary>
        /// Draws one labeled row: a translucent track, a fill proportional to the value, and the
        /// rounded percentage. For example, 0.456 shows as 46%.
        /// </summary>
        private void DrawTitle(string title, float value, bool condition = false)
        {
            float rowHeight = labelStyle.fontSize + cellSpacing;
            float textWidth = 80;
            // With a 400-wide window, this leaves 400 - 80 - 60 = 260 for the bar. Each row is 24
            // + 20 = 44 tall.
            float barWidth = windowWidth - textWidth - cellSpacing * 3;
            float barHeight = rowHeight - cellSpacing;

            labelStyle.normal.textColor = condition ? Color.white : Color.red;
            GUI.Label(new Rect(posX, posY, textWidth, rowHeight), title, labelStyle);
            GUI.Box(new Rect(posX + textWidth + cellSpacing, posY, barWidth, barHeight), string.Empty, barUnfillStyle);
            // When the condition fails, the fill uses the same translucent style as the track.
            GUI.Box(new Rect(posX + textWidth + cellSpacing, posY, barWidth * Mathf.Clamp01(value), barHeight), string.Empty, condition ? barFullStyle : barUnfillStyle);

            valueStyle.normal.textColor = condition ? new Color(0.5f, 0.5f, 0.5f) : Color.red;
            GUI.Label(new Rect(posX + textWidth + cellSpacing, posY, barWidth, barHeight), Mathf.Round(value * 100) + "%", valueStyle);

            posY += rowHeight;
        }

        /// <summary>
        /// Draws a full-width blue bar filled by the clamped value, with the caller's text centered
        /// on it.
        /// </summary>
        private void DrawBar(float filled, string title)
        {
            float barWidth = windowWidth - (cellSpacing * 2);
            float barHeight = labelStyle.fontSize;

            GUI.Box(new Rect(posX, posY, barWidth, barHeight), string.Empty, barUnfillStyle);
            GUI.Box(new Rect(posX, posY, barWidth * Mathf.Clamp01(filled), barHeight), string.Empty, barFillStyle);

            // Over half filled, the text is drawn light so it stays readable on the blue fill.
            valueStyle.normal.textColor = filled > 0.5f ? new Color(1, 1, 1, 0.8f) : new Color(0.5f, 0.5f, 0.5f);
            GUI.Label(new Rect(posX, posY, barWidth, barHeight), title, valueStyle);

            posY += barHeight + cellSpacing;
        }
        

        /// <summary>
        /// A 1-pixel translucent line across the inner width, followed by one cell of spacing.
        /// </summary>
        private void DrawLineSeparator()
        {
            GUI.Box(new Rect(posX, posY, windowWidth - (2 * cellSpacing), 1), string.Empty, barUnfillStyle);

            posY += cellSpacing;
        }
    }
}
