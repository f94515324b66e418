/*
 * Abstracts pointer input: press and release edges, the pointer position, event-system creation
 * and an update call.
 */
using UnityEngine;

namespace Beldenix
{
    public interface IBeldenixInputBackend
    {
        bool PointerJustPressed();
        bool PointerJustReleased();
        Vector2 PointerPosition();

        GameObject CreateEventSystem();
        void Update();
    }
}
