using System.Collections.Generic;

namespace Beldenix
{
    internal class BeldenixComparatorAdContentByPriority : IComparer<T3c8711f_3>
    {
        public BeldenixComparatorAdContentByPriority()
        {
        }

        /// <summary>
        /// Sorts by descending F71, higher priority first; equal values compare as 0.
        /// </summary>
        public int Compare(T3c8711f_3 content1, T3c8711f_3 content2)
        {
            float w = content1.F71;
            float w1 = content2.F71;
            if (w < w1)
            {
                return 1;
            }

            if (w > w1)
            {
                return -1;
            }

            return 0;
        }
    }
}
