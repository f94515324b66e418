// Stand-in for the Unity engine's UI (canvas, uGUI, event system, immediate-mode GUI): Unity is not
// rebuilt; only what the SDK and its example host call. GraphicRaycaster really hit-tests the
// graphics' rectangles; GUI calls draw nothing.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public enum FontStyle { Bold = 1 }

    public enum TextAnchor { UpperRight = 2, MiddleCenter = 4 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; } = RenderMode.ScreenSpaceOverlay;
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }

        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment { get; set; }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box { get; } = new GUIStyle();
    }

    /// <summary>Immediate-mode GUI: there is no screen to draw on, so the calls draw nothing.</summary>
    public static class GUI
    {
        private static GUISkin s_skin;

        public static GUISkin skin { get { return s_skin ?? (s_skin = new GUISkin { name = "GameSkin" }); } }

        public static void Box(Rect position, string text) { }

        public static void Box(Rect position, string text, GUIStyle style) { }

        public static void Label(Rect position, string text, GUIStyle style) { }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public RectTransform rectTransform { get { return transform as RectTransform; } }

        public bool raycastTarget { get; } = true;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class GraphicRaycaster : Behaviour
    {
        /// <summary>
        /// Appends the canvas's graphics under the pointer, topmost first (later siblings and deeper
        /// children are drawn on top). Graphics under a nested canvas belong to that canvas.
        /// </summary>
        public void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null || !isActiveAndEnabled) return;
            var graphics = new List<Graphic>();
            Collect(canvas.transform, true, graphics);
            for (int i = graphics.Count - 1; i >= 0; i--)
            {
                Graphic g = graphics[i];
                if (g.raycastTarget && g.isActiveAndEnabled && Contains(canvas, g.rectTransform, eventData.position))
                {
                    resultAppendList.Add(new RaycastResult { gameObject = g.gameObject });
                }
            }
        }

        private static void Collect(Transform t, bool root, List<Graphic> graphics)
        {
            if (!root && t.gameObject.GetComponent<Canvas>() != null) return;
            foreach (Component c in t.gameObject.m_components)
            {
                if (c is Graphic g && !g.m_destroyed) graphics.Add(g);
            }
            foreach (Transform child in t.m_children) Collect(child, false, graphics);
        }

        // Overlay: the RectTransform's world position is in screen pixels and its rect is scaled by
        // the lossy scale (rotation ignored). Other modes: the world corners seen by Camera.main.
        private static bool Contains(Canvas canvas, RectTransform rt, Vector2 point)
        {
            if (rt == null) return false;
            Rect r = rt.rect;
            if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                Vector3 p = rt.position, s = rt.lossyScale;
                var screen = new Rect(p.x + r.x * s.x, p.y + r.y * s.y, r.width * s.x, r.height * s.y);
                return screen.Contains(point);
            }
            Camera cam = Camera.main;
            if (cam == null) return false;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                var corner = new Vector3(i % 2 == 0 ? r.xMin : r.xMax, i < 2 ? r.yMin : r.yMax, 0f);
                Vector3 sp = cam.WorldToScreenPoint(rt.TransformPoint(corner));
                if (sp.z <= 0f) return false;
                minX = Mathf.Min(minX, sp.x);
                maxX = Mathf.Max(maxX, sp.x);
                minY = Mathf.Min(minY, sp.y);
                maxY = Mathf.Max(maxY, sp.y);
            }
            return new Rect(minX, minY, maxX - minX, maxY - minY).Contains(point);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        /// <summary>The most recently enabled event system; cleared when that one is disabled.</summary>
        public static EventSystem current { get; set; }

        internal override void Message(Msg msg)
        {
            if (msg == Msg.OnEnable) current = this;
            else if (msg == Msg.OnDisable && current == this) current = null;
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}
