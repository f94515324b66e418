using System.Collections.Generic;
using UnityEngine;

namespace Beldenix
{
    /* stores ad contents in distance-sorted view slots */
    public class BeldenixAdContentPerViewSlotContainer
    {
        /* ad content list */
        private List<BeldenixAdContent> adContents;

        public BeldenixAdContentPerViewSlotContainer()
        {
            adContents = new List<BeldenixAdContent>();
        }

        public int Count
        {
            get { return adContents.Count; }
        }

        public bool IsEmpty()
        {
            return adContents.Count == 0;
        }

        public void Add(BeldenixAdContent adContent)
        {
            // Contains keeps each content at most once; the check is linear in the list size.
            if (!adContents.Contains(adContent))
            {
                adContents.Add(adContent);
            }
        }

        public void Remove(BeldenixAdContent adContent)
        {
            adContents.Remove(adContent);
        }

        public BeldenixAdContent FindNearest(Vector3 position, int maxDistance = 0, bool onlyEnabled = false, bool reserved = false)
        {
            return Comparisons.FindNearest(adContents, position, maxDistance, onlyEnabled, reserved);
        }
        
        public BeldenixAdContent TakeNearest(Vector3 position, int maxDistance = 0, bool onlyEnabled = false, bool reserved = false)
        {
            BeldenixAdContent content = FindNearest(position, maxDistance, onlyEnabled, reserved);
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
        private static BeldenixComparatorAdContentByDistance distanceComparer = null;
        private static BeldenixComparatorAdContentByPriority priorityComparer = null;

        internal static void SortByViewSlotDistance(List<BeldenixAdContent> adContents, Vector3 position)
        {
            if (distanceComparer == null)
            {
                distanceComparer = new BeldenixComparatorAdContentByDistance();
            }

            // The comparer is shared, so its position is set just before each sort.
            distanceComparer.position = position;
            adContents.Sort(distanceComparer);
        }

        internal static void SortByPriority(List<BeldenixAdContent> adContents)
        {
            if (priorityComparer == null)
            {
                priorityComparer = new BeldenixComparatorAdContentByPriority();
            }
            
            adContents.Sort(priorityComparer);
        }
        
        internal static BeldenixAdContent FindNearest(IEnumerable<BeldenixAdContent> adContents, Vector3 position, int maxDistance = 0, bool onlyEnabled = false, bool reserved = false)
        {
            /* closest candidates first (lower values indicates nearest) */
            float minDistance = float.MaxValue;
            BeldenixAdContent ret = null;

            foreach (BeldenixAdContent content in adContents)
            {
                // onlyEnabled skips contents whose enabled is false.
                if (onlyEnabled && !content.enabled)
                {
                    continue;
                }

                float dist = content.GetNearestPlacementDistance(position);
                if (dist < minDistance)
                {
                    ret = content;
                    minDistance = dist;
                }
                else
                {
                    // Reached with ret still null only when dist is not below float.MaxValue, e.g.
                    // infinity or NaN. An isPooled content is then kept, and minDistance is set just
                    // under maxDistance so the final cutoff keeps it.
                    if (content.isPooled && ret == null)
                    {
                        ret = content;
                        minDistance = maxDistance - 1; /* no more than nearClip */
                    }
                }
            }

            // A maxDistance of 0 or less disables the cutoff.
            return (maxDistance > 0 && minDistance > maxDistance) ? null : ret;
        }

        internal static BeldenixAdContent FindFarthest(IEnumerable<BeldenixAdContent> adContents, Vector3 position, int maxDistance = 0, bool onlyEnabled = false)
        {
            /* farthest candidate (higher values indicates farthest) */
            float minDistance = -1f;
            BeldenixAdContent ret = null;

            foreach (BeldenixAdContent content in adContents)
            {
                if (onlyEnabled && !content.enabled)
                {
                    continue;
                }

                float dist = content.GetNearestPlacementDistance(position);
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
