using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Beldenix
{
    /// <summary>
    /// Orders placements by their place in the world, so the pool's order does not depend on the
    /// order they registered in.
    /// </summary>
    internal static class PlacementSorter
    {
        /// <summary>
        /// Stable sort by distance to origin, then x, y, z and rotation; nulls go last.
        /// </summary>
        internal static void SortByWorldPosition(List<BeldenixPlacement> placements, Vector3 origin)
        {
            List<BeldenixPlacement> sorted = placements
                .OrderBy(p => p == null)
                .ThenBy(p => p == null ? 0f : Vector3.Distance(p.transform.position, origin))
                .ThenBy(p => p == null ? 0f : p.transform.position.x)
                .ThenBy(p => p == null ? 0f : p.transform.position.y)
                .ThenBy(p => p == null ? 0f : p.transform.position.z)
                .ThenBy(p => p == null ? 0f : p.transform.rotation.y)
                .ToList();
            placements.Clear();
            placements.AddRange(sorted);
        }
    }
}
