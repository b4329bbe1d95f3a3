/*
 * Null-tolerant checks on a collection's Count, in which a null collection always yields false,
 * even for a min of zero or below.
 */
using System.Collections;
using System.Collections.Generic;

namespace SupportLibrary.List
{
    public static class cListArrayCheck
    {
        public static bool ContainsAtLeastOneElement(ICollection list)
        {
            return ContainsMoreThanElements(list, 0);
        }

        public static bool ContainsMoreThanElements(ICollection list, int min)
        {
            if (list != null)
            {
                // The comparison is strict here, so an empty list with min 0 is false, while
                // ContainsMinimumElements(empty, 0) is true.
                return list.Count > min;
            }
            return false;
        }

        public static bool ContainsMinimumElements(ICollection list, int min)
        {
            if (list != null)
            {
                return list.Count >= min;
            }
            return false;
        } 
    }
}
