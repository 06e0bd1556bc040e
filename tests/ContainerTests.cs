/*
 * Tests the container code directly: a red-black tree map from int keys to MessageHandler
 * pointers, and narrow and wide strings with inline storage. The map test inserts at each key's
 * lower bound, finds every key again, walks the tree with the begin, end and increment iterator
 * calls, and measures its height with Depth. The string test crosses the inline-to-heap boundary
 * and checks erase, copy, range assign, find and append on both kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public unsafe class ContainerTests
{
    private static int Depth(std.co._Node* node)
    {
        // A nil node counts 0, so a lone node has depth 1 and each level takes the deeper of its
        // two subtrees.
        return *Module1.NodeIsNil(node) != 0 ? 0 : 1 + Math.Max(Depth(*Module1.NodeLeft(node)), Depth(*Module1.NodeRight(node)));
    }

    /// <summary>
    /// Keys inserted at their lower bound, as the service manager inserts services, in rising,
    /// falling and mixed order: every key is found, iteration is in order, and the red-black
    /// rebalancing keeps the depth within 2 log2(n + 1).
    /// </summary>
    [Theory]
    [InlineData(1)]
    [InlineData(-1)]
    [InlineData(0)]
    public void MapHoldsAndFindsEveryKeyInAnyInsertOrder(int order)
    {
        // Order 1 gives 0 to 199, and -1 gives 0 down to -199. Order 0 multiplies by 7919, which
        // shares no factor with 200, so it gives a shuffled permutation of 0 to 199. For example,
        // i=1 gives 119 and i=2 gives 38.
        int[] keys = Enumerable.Range(0, 200).Select(i => order == 0 ? i * 7919 % 200 : order * i).ToArray();
        std.ca* map = Module1.MapInit((std.ca*)Module1.@new(16));
        std.cb where;
        std.cr pair;
        foreach (int key in keys)
        {
            int k = key;
            // The pointer is never dereferenced. It only encodes 1000 + key, so a lookup can check
            // that the right value stayed with its key.
            MessageHandler* handler = (MessageHandler*)(1000 + key);
            Module1.MapLowerBound(map, &where, &k);
            Module1.PairInit(&pair, &k, &handler);
            // The lower bound of an absent key is where it belongs, so inserting at that iterator
            // keeps the tree ordered.
            Module1.MapInsertAt(map, &where, *(std.ae*)&where, &pair);
        }
        Assert.Equal(200u, Module1.MapSize(map));
        foreach (int key in keys)
        {
            int k = key;
            Module1.MapLowerBound(map, &where, &k);
            Assert.Equal(key, *Module1.PairKey(Module1.MapIteratorArrow(&where)));
            // In each pair the value is stored 4 bytes after the key.
            Assert.Equal(1000 + key, *(int*)((nint)Module1.MapIteratorArrow(&where) + 4));
        }
        List<int> walked = new List<int>();
        std.cb end;
        Module1.MapEnd(map, &end);
        for (Module1.MapBegin(map, &where); Module1.TreeIteratorNotEqual((std.ae*)&where, (std.ae*)&end); Module1.TreeIteratorIncrement((std.ae*)&where))
        {
            walked.Add(*Module1.PairKey(Module1.MapIteratorArrow(&where)));
        }
        Assert.Equal(keys.OrderBy(k => k), walked);
        // A binary tree of 200 nodes needs at least 8 levels, since 2^7 - 1 = 127 is less than
        // 200. Red-black balance caps it at 2·log2(201), about 15.3.
        Assert.InRange(Depth(*Module1.TreeRoot(map)), 8, 2 * Math.Log(201, 2));
        Module1.TreeRelease(map);
    }

    private static string Text(std.NarrowString* s)
    {
        return new string(Module1.StringCStr(s), 0, (int)Module1.StringSize(s));
    }

    private static string Text(std.WideString* s)
    {
        return new string((char*)Module1.WideStringCStr(s), 0, (int)Module1.WideStringSize(s));
    }

    /// <summary>
    /// 15 narrow or 7 wide chars stay in the object; one more moves them to the heap, keeping the
    /// chars; erasing, finding and reassigning work on either side.
    /// </summary>
    [Fact]
    public void StringsCrossTheInlineHeapBoundary()
    {
        std.NarrowString narrow;
        std.NarrowString copy;
        Module1.StringTidy(&narrow, false, 0);
        fixed (byte* chars = System.Text.Encoding.ASCII.GetBytes("0123456789abcdef"))
        {
            Module1.StringAssign(&narrow, (sbyte*)chars, 15);
            // At 15 chars, c_str points into the object itself, so the chars are stored inline.
            Assert.True(Module1.StringCStr(&narrow) == (sbyte*)&narrow);
            Module1.StringAssign(&narrow, (sbyte*)chars, 16);
        }
        Assert.False(Module1.StringCStr(&narrow) == (sbyte*)&narrow);
        Assert.Equal("0123456789abcdef", Text(&narrow));
        // Erasing 2 chars at position 3 removes "34".
        Module1.StringErase(&narrow, 3, 2);
        Assert.Equal("01256789abcdef", Text(&narrow));
        Module1.StringCopyInit(&copy, &narrow);
        Assert.Equal("01256789abcdef", Text(&copy));
        // Assigning a range of the string to itself: 3 chars from position 2 of "01256789abcdef"
        // gives "256".
        Module1.StringAssignRange(&narrow, &narrow, 2, 3);
        Assert.Equal("256", Text(&narrow));
        std.NarrowString* copied = &copy;
        // The copy holds 14 chars, so position 15 is past the end and the erase throws instead of
        // touching memory.
        Assert.Throws<ArgumentOutOfRangeException>(() => Module1.StringErase(copied, 15, 1));

        std.WideString wide;
        std.WideString tail;
        Module1.WideStringTidy(&wide, false, 0);
        Module1.WideStringTidy(&tail, false, 0);
        fixed (char* chars = "abcdefgh")
        {
            Module1.WideStringAssign(&wide, (ushort*)chars, 7);
            // The eighth char, "h", goes into its own string so that appending it pushes the 7
            // inline wide chars over the limit.
            Module1.WideStringAssign(&tail, (ushort*)chars + 7, 1);
            Assert.True(Module1.WideStringCStr(&wide) == (ushort*)&wide);
            Module1.WideStringAppend(&wide, &tail);
            Assert.False(Module1.WideStringCStr(&wide) == (ushort*)&wide);
            Assert.Equal("abcdefgh", Text(&wide));
            Assert.Equal(7u, Module1.WideStringFind(&wide, (ushort*)chars + 7, 0));
            // "h" is found at index 7. "a" occurs only at 0, so a search that starts at 1 returns
            // uint.MaxValue, meaning not found.
            Assert.Equal(uint.MaxValue, Module1.WideStringFind(&wide, (ushort*)chars, 1));
        }
        Module1.WideStringErase(&wide, 0, 6);
        Assert.Equal("gh", Text(&wide));
        // Tidy with true frees any heap storage. Without it, the strings that moved to the heap
        // would leak.
        Module1.StringTidy(&narrow, true, 0);
        Module1.StringTidy(&copy, true, 0);
        Module1.WideStringTidy(&wide, true, 0);
        Module1.WideStringTidy(&tail, true, 0);
    }
}
