using UnityEngine;

namespace Beldenix
{
    internal static class SafeToMeasureExtensions
    {
        /// <summary>
        /// Parses an "application/beldenix-content+json" answer. Invalid JSON throws.
        /// </summary>
        internal static SafeToMeasure ToSafeToMeasure(this string json)
        {
            return JsonUtility.FromJson<SafeToMeasure>(json);
        }
    }
}
