using UnityEngine;
using UnityEngine.EventSystems;

namespace Beldenix
{
    /// <summary>
    /// Default input backend over the engine's Input: the left mouse button or first touch.
    /// </summary>
    internal class BeldenixInputBackend : IBeldenixInputBackend
    {
        public bool PointerJustPressed()
        {
            return Input.GetMouseButtonDown(0);
        }

        public bool PointerJustReleased()
        {
            return Input.GetMouseButtonUp(0);
        }

        public Vector2 PointerPosition()
        {
            return Input.mousePosition;
        }

        public GameObject CreateEventSystem()
        {
            GameObject eventSystem = new GameObject("Beldenix EventSystem");
            eventSystem.AddComponent<EventSystem>();
            return eventSystem;
        }

        public void Update()
        {
        }
    }
}
