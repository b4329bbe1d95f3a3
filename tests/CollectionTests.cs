/*
 * Exercises cRingbuffer with a capacity of three: overwriting the oldest element, zero-based and
 * absolute indexing, and clearing. It also covers the cList and cListArrayCheck helpers that
 * build, copy, clean and count lists, including their empty, null and out-of-range cases.
 */
using SupportLibrary.List;
using SupportLibrary.Ringbuffer;
using System.Collections.Generic;
using Xunit;

namespace Tests
{
    public class CollectionTests
    {
        [Fact]
        public void RingbufferKeepsTheNewestAndHandsBackWhatItOverwrote()
        {
            cRingbuffer<int> ring = new cRingbuffer<int>(3);
            bool cleared = false;
            int cleared_element = 0;
            for (int i = 10; i < 13; i++)
            {
                ring.AddElement(i, ref cleared, ref cleared_element);
            }
            Assert.False(cleared);
            // The fourth element overwrites the oldest, 10, and hands it back through the ref
            // arguments.
            ring.AddElement(13, ref cleared, ref cleared_element);
            Assert.True(cleared);
            Assert.Equal(10, cleared_element);

            int element = 0;
            Assert.True(ring.GetElementByZeroIndex(0, ref element));
            Assert.Equal(11, element);
            Assert.True(ring.GetLastElement(ref element));
            Assert.Equal(13, element);
            // Absolute indexes count every element ever added from 0, so after 10 is gone the held
            // 11, 12 and 13 are 1 to 3, and index 0 is no longer held.
            Assert.Equal(1, ring.GetFirstElementAbsoluteIndex());
            Assert.Equal(3, ring.GetLastElementAbsoluteIndex());
            Assert.False(ring.GetElementByAbsoluteIndex(0, ref element));
            Assert.True(ring.GetElementByAbsoluteIndex(2, ref element));
            Assert.Equal(12, element);

            // Asking to clear 4 of 3 elements fails and removes none, since clearing 2 afterwards
            // leaves one.
            Assert.False(ring.ClearFirstElements(4));
            Assert.True(ring.ClearFirstElements(2));
            Assert.Equal(1, ring.GetLength());
            Assert.True(ring.GetFirstElement(ref element));
            Assert.Equal(13, element);
            ring.Clear();
            Assert.False(ring.GetLastElement(ref element));
            Assert.Equal(-1, ring.GetFirstElementAbsoluteIndex());
        }

        [Fact]
        public void ListsAreCreatedCopiedCleanedAndCounted()
        {
            // sElement(2, "a") adds two copies, and a null argument adds nothing.
            List<string> list = cList<string>.CreateList(new cList<string>.sElement(2, "a"), null, new cList<string>.sElement(1, "b"));
            Assert.Equal(new[] { "a", "a", "b" }, list);
            List<int> numbers = cList<int>.CreateList(0, 1, 2, 3, 4, 5);
            Assert.Equal(new[] { 2, 3, 4 }, cList<int>.CopyList(numbers, 2, 3));
            // Copies stop at the list's end, and a start equal to the length gives an empty list.
            Assert.Equal(new[] { 4, 5 }, cList<int>.CopyList(numbers, 4, 9));
            Assert.Equal(new[] { 3, 4, 5 }, cList<int>.CopyList(numbers, 3));
            Assert.Empty(cList<int>.CopyList(numbers, 6));
            List<int> result = new List<int> { 9 };
            // The result list is emptied first, dropping 9, and start -1 is read from 0 while the
            // count of 2 stays.
            Assert.True(cList<int>.CopyList(numbers, -1, 2, result));
            Assert.Equal(new[] { 0, 1 }, result);
            Assert.False(cList<int>.CopyList(null, result));

            List<string> with_nulls = new List<string> { "x", null, "y", "x", null };
            // Every entry equal to the value is removed, and null removes the nulls.
            cList<string>.CleanUpList(ref with_nulls, "x");
            Assert.Equal(new[] { null, "y", null }, with_nulls);
            cList<string>.CleanUpList(ref with_nulls, null);
            Assert.Equal(new[] { "y" }, with_nulls);

            Assert.True(cListArrayCheck.ContainsAtLeastOneElement(with_nulls));
            Assert.False(cListArrayCheck.ContainsMoreThanElements(with_nulls, 1));
            Assert.True(cListArrayCheck.ContainsMinimumElements(with_nulls, 1));
            // A null list fails even a minimum of zero.
            Assert.False(cListArrayCheck.ContainsMinimumElements(null, 0));
        }
    }
}
