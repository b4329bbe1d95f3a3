/*
 * Generic static helpers that build List<T> instances, copy whole lists or ranges of them, and
 * remove every element equal to a given value. The copy methods clamp out-of-range start and count
 * values rather than throwing, and either return a new list or refill a caller-supplied one.
 * Copies are shallow: for reference types both lists hold the same objects. TrimExcess after each
 * copy shrinks the capacity to the element count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SupportLibrary.List
{
    public static class cList<T>
    {
        #region class sElement
        /// <summary>
        /// Pairs a value with a repeat count for CreateList, so new sElement(3, x) and new
        /// sElement(1, y) build [x, x, x, y].
        /// </summary>
        public class sElement
        {
            public int m_num;
            public T m_value;
            public sElement(int num, T value)
            {
                this.m_num = num;
                this.m_value = value;
            }
        }
        #endregion

        #region CreateList

        public static List<T> CreateList()
        {
            return new List<T>();
        }
        public static List<T> CreateList(params sElement[] elements)
        {
            List<T> list = new List<T>();
            if(elements != null)
            {
                for(int i = 0; i < elements.Length; i++)
                {
                    if(elements[i] != null)
                    {
                        // A zero or negative m_num adds nothing, and null entries are skipped.
                        for(int j = 0; j < elements[i].m_num; j++)
                        {
                            list.Add(elements[i].m_value);
                        }
                    }
                }
            }
            return list;
        }

        public static List<T> CreateList(params T[] elements)
        {
            List<T> list = new List<T>();
            if (elements != null)
            {
                for(int i = 0; i < elements.Length; i++)
                {
                    list.Add(elements[i]);
                }
            }
            return list;
        }

        #endregion

        #region CopyList

        /// <summary>
        /// This function copies the list completely.
        /// </summary>
        public static List<T> CopyList(List<T> origin_list)
        {
            // A null origin yields an empty list instead of null.
            List<T> new_list = new List<T>();
            if(origin_list != null)
            {
                new_list.AddRange(origin_list);
            }
            new_list.TrimExcess();
            return new_list;
        }

        /// <summary>
        /// This function copies the list from a start index till the end.
        /// </summary>
        public static List<T> CopyList(List<T> origin_list, int start_index)
        {
            List<T> new_list = new List<T>();
            if (origin_list != null)
            {
                // A negative start counts as 0, and a start at or past Count yields an empty list.
                if (start_index < 0)
                {
                    start_index = 0;
                }
                if (origin_list.Count > 0 && start_index < origin_list.Count)
                {
                    if (start_index == 0)
                    {
                        new_list.AddRange(origin_list);
                    }
                    else
                    {
                        new_list.AddRange(origin_list.GetRange(start_index, origin_list.Count - start_index));
                    }

                }
                new_list.TrimExcess();
            }
            return new_list;
        }

        /// <summary>
        /// This function copies the list from a start index with a count.
        /// </summary>
        public static List<T> CopyList(List<T> origin_list, int start_index, int count)
        {
            List<T> new_list = new List<T>();
            if (origin_list != null)
            {
                // count is capped at Count and a range running past the end is cut there: with
                // Count 5, start 3 and count 4, only indices 3 and 4 are copied. A zero or
                // negative count yields an empty list.
                if(count > origin_list.Count)
                {
                    count = origin_list.Count;
                }
                if (start_index < 0)
                {
                    start_index = 0;
                }
                if (count > 0 && start_index < origin_list.Count)
                {
                    if (start_index == 0 && count == origin_list.Count)
                    {
                        new_list.AddRange(origin_list);
                    }
                    else if (start_index + count >= origin_list.Count)
                    {
                        new_list.AddRange(origin_list.GetRange(start_index, origin_list.Count - start_index));
                    }
                    else
                    {
                        new_list.AddRange(origin_list.GetRange(start_index, count));
                    }
                }
                new_list.TrimExcess();
            }
            return new_list;
        }

        /// <summary>
        /// This function copies the list completely to the result list.
        /// </summary>
        public static bool CopyList(List<T> origin_list, List<T> result)
        {
            // origin_list and result must be different lists, since result is cleared before
            // copying. On false, result is left untouched.
            if (origin_list != null && result != null)
            {
                result.Clear();
                result.AddRange(origin_list);
                result.TrimExcess();
                return true;
            }
            return false;
        }

        /// <summary>
        /// This function copies the list from a start index till the end to the result list.
        /// </summary>
        public static bool CopyList(List<T> origin_list, int start_index, List<T> result)
        {
            if (origin_list != null && result != null)
            {
                result.Clear();
                if (start_index < 0)
                {
                    start_index = 0;
                }
                if (origin_list.Count > 0 && start_index < origin_list.Count)
                {
                    if (start_index == 0)
                    {
                        result.AddRange(origin_list);
                    }
                    else
                    {
                        result.AddRange(origin_list.GetRange(start_index, origin_list.Count - start_index));
                    }
                }
                result.TrimExcess();
                return true;
            }
            return false;
        }

        /// <summary>
        /// This function copies the list from a start index with a count to the result list.
        /// </summary>
        public static bool CopyList(List<T> origin_list, int start_index, int count, List<T> result)
        {
            if(origin_list != null && result != null)
            {
                result.Clear();
                if (count > origin_list.Count)
                {
                    count = origin_list.Count;
                }
                if (start_index < 0)
                {
                    start_index = 0;
                }
                if (count > 0 && start_index < origin_list.Count)
                {
                    if (start_index == 0 && count == origin_list.Count)
                    {
                        result.AddRange(origin_list);
                    }
                    else if (start_index + count >= origin_list.Count)
                    {
                        result.AddRange(origin_list.GetRange(start_index, origin_list.Count - start_index));
                    }
                    else
                    {
                        result.AddRange(origin_list.GetRange(start_index, count));
                    }
                }
                result.TrimExcess();
                return true;
            }
            return false;
        }


        #endregion

        #region CleanUp

        public static void CleanUpList(ref List<T> origin_list, T clean_up_value)
        {
            // After each removal i is moved back so that the element shifted into slot i is
            // checked too: in [a, b, b, c], removing b removes both copies. A null list throws.
            for (int i = 0; i < origin_list.Count; i++)
            {
                // Equals is called on the element, so a null element is removed only when
                // clean_up_value is itself null.
                if(origin_list[i] != null)
                {
                    if (origin_list[i].Equals(clean_up_value))
                    {
                        origin_list.RemoveAt(i);
                        i--;
                    }
                }
                else
                {
                    if(clean_up_value == null)
                    {
                        origin_list.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        #endregion
    }
}
