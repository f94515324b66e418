using System.Collections.Generic;
using UnityEngine;

namespace Beldenix
{
    /* stores ad contents in distance-sorted view slots */
    public class BeldenixAdContentPerViewSlotContainer
    {
        /* ad content list */
        private List<T3c8711f_3> adContents;

        public BeldenixAdContentPerViewSlotContainer()
        {
            adContents = new List<T3c8711f_3>();
        }

        public int Count
        {
            get { return adContents.Count; }
        }

        public bool IsEmpty()
        {
            return adContents.Count == 0;
        }

        public void Add(T3c8711f_3 adContent)
        {
            // Contains keeps each content at most once; the check is linear in the list size.
            if (!adContents.Contains(adContent))
            {
                adContents.Add(adContent);
            }
        }

        public void Remove(T3c8711f_3 adContent)
        {
            adContents.Remove(adContent);
        }

        public T3c8711f_3 FindNearest(Vector3 position, int maxDistance = 0, bool onlyEnabled = false, bool reserved = false)
        {
            return Comparisons.FindNearest(adContents, position, maxDistance, onlyEnabled, reserved);
        }
        
        public T3c8711f_3 TakeNearest(Vector3 position, int maxDistance = 0, bool onlyEnabled = false, bool reserved = false)
        {
            T3c8711f_3 content = FindNearest(position, maxDistance, onlyEnabled, reserved);
            // When nothing matches, Remove(null) removes nothing unless the list holds a null
            // entry.
            adContents.Remove(content);
            return content;
        }
    }

    /*
     * sorting helpers
     */
    internal static class Comparisons
    {
        private static T3c8711f_6 distanceComparer = null;
        private static BeldenixComparatorAdContentByPriority priorityComparer = null;

        internal static void SortByViewSlotDistance(List<T3c8711f_3> adContents, Vector3 position)
        {
            if (distanceComparer == null)
            {
                distanceComparer = new T3c8711f_6();
            }

            // The comparer is shared, so its F106 is set just before each sort.
            distanceComparer.F106 = position;
            adContents.Sort(distanceComparer);
        }

        internal static void SortByPriority(List<T3c8711f_3> adContents)
        {
            if (priorityComparer == null)
            {
                priorityComparer = new BeldenixComparatorAdContentByPriority();
            }
            
            adContents.Sort(priorityComparer);
        }
        
        internal static T3c8711f_3 FindNearest(IEnumerable<T3c8711f_3> adContents, Vector3 position, int maxDistance = 0, bool onlyEnabled = false, bool reserved = false)
        {
            /* closest candidates first (lower values indicates nearest) */
            float minDistance = float.MaxValue;
            T3c8711f_3 ret = null;

            foreach (T3c8711f_3 content in adContents)
            {
                // onlyEnabled skips contents whose F64 is false.
                if (onlyEnabled && !content.F64)
                {
                    continue;
                }

                float dist = content.M44(position);
                if (dist < minDistance)
                {
                    ret = content;
                    minDistance = dist;
                }
                else
                {
                    // Reached with ret still null only when dist is not below float.MaxValue, e.g.
                    // infinity or NaN. An F69 content is then kept, and minDistance is set just
                    // under maxDistance so the final cutoff keeps it.
                    if (content.F69 && ret == null)
                    {
                        ret = content;
                        minDistance = maxDistance - 1; /* no more than nearClip */
                    }
                }
            }

            // A maxDistance of 0 or less disables the cutoff.
            return (maxDistance > 0 && minDistance > maxDistance) ? null : ret;
        }

        internal static T3c8711f_3 FindFarthest(IEnumerable<T3c8711f_3> adContents, Vector3 position, int maxDistance = 0, bool onlyEnabled = false)
        {
            /* farthest candidate (higher values indicates farthest) */
            float minDistance = -1f;
            T3c8711f_3 ret = null;

            foreach (T3c8711f_3 content in adContents)
            {
                if (onlyEnabled && !content.F64)
                {
                    continue;
                }

                float dist = content.M44(position);
                // Starting at -1 lets the first non-negative distance win; the strict > keeps the
                // first of equal distances. A positive maxDistance skips contents beyond it.
                if (dist > minDistance && (maxDistance <= 0 || dist <= maxDistance))
                {
                    ret = content;
                    minDistance = dist;
                }
            }

            return (maxDistance > 0 && minDistance > maxDistance) ? null : ret;
        }
    }
}
