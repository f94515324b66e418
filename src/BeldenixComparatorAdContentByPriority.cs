/*
 * Orders ad contents by priority, highest first, so the pool's priority sort leaves the
 * lowest-priority content at the list end.
 */
using System.Collections.Generic;

namespace Beldenix
{
    internal class BeldenixComparatorAdContentByPriority : IComparer<BeldenixAdContent>
    {
        public BeldenixComparatorAdContentByPriority()
        {
        }

        /// <summary>
        /// Sorts by descending priority, higher priority first; equal values compare as 0.
        /// </summary>
        public int Compare(BeldenixAdContent content1, BeldenixAdContent content2)
        {
            float priority1 = content1.priority;
            float priority2 = content2.priority;
            // The returns are inverted for descending order: with priorities 3 and 5, content1=3
            // gives 1, so 5 sorts first.
            if (priority1 < priority2)
            {
                return 1;
            }

            if (priority1 > priority2)
            {
                return -1;
            }

            return 0;
        }
    }
}
