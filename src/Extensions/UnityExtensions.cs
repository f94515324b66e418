/*
 * Adds SafeInvoke, which calls an Action only when it is non-null, such as an event that has no
 * subscribers.
 */
using UnityEngine;

namespace Beldenix.Extensions {

    internal static class UnityExtensions {
        internal static void SafeInvoke(this System.Action action) {
            if (action != null)
            {
                action();
            }
        }
    }
}
