using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// npos of narrow strings: as a count it means "to the end", as a result "not found".
    /// </summary>
    internal static readonly uint StringNpos = uint.MaxValue;

    /// <summary>
    /// npos of wide strings.
    /// </summary>
    internal static readonly uint WideStringNpos = uint.MaxValue;

    /// <summary>
    /// The characters: the heap block at 0 once the capacity at 20 reaches 16, else the buffer
    /// inside the object.
    /// </summary>
    internal static unsafe sbyte* StringPtr(std.NarrowString* self)
    {
        if (16 <= (uint)(*(int*)((nint)self + 20)))
        {
            return (sbyte*)*(int*)self;
        }
        return (sbyte*)self;
    }

    /// <summary>
    /// Wide characters: inline while the capacity is under 8.
    /// </summary>
    internal static unsafe ushort* WideStringPtr(std.WideString* self)
    {
        if (8 <= (uint)(*(int*)((nint)self + 20)))
        {
            return (ushort*)*(int*)self;
        }
        return (ushort*)self;
    }

    /// <summary>
    /// Sets the size and writes the terminating zero after it.
    /// </summary>
    internal static unsafe void StringSetSize(std.NarrowString* self, uint _Newsize)
    {
        *(int*)((nint)self + 16) = (int)_Newsize;
        StringPtr(self)[_Newsize] = 0;
    }

    internal static unsafe void WideStringSetSize(std.WideString* self, uint _Newsize)
    {
        *(int*)((nint)self + 16) = (int)_Newsize;
        WideStringPtr(self)[_Newsize] = 0;
    }

    /// <summary>
    /// Assigns _Count chars from _Ptr, zero bytes included. A pointer into this string's own
    /// characters goes through StringAssignRange, which handles the overlap.
    /// </summary>
    internal static unsafe std.NarrowString* StringAssign(std.NarrowString* self, sbyte* _Ptr, uint _Count)
    {
        if (StringInside(self, _Ptr))
        {
            return StringAssignRange(self, self, (uint)((nint)_Ptr - (nint)StringPtr(self)), _Count);
        }
        if (StringGrow(self, _Count, false))
        {
            NarrowCopy(StringPtr(self), _Ptr, _Count);
            StringSetSize(self, _Count);
        }
        return self;
    }

    internal static unsafe std.WideString* WideStringAssign(std.WideString* self, ushort* _Ptr, uint _Count)
    {
        if (WideStringInside(self, _Ptr))
        {
            return WideStringAssignRange(self, self, (uint)(((nint)_Ptr - (nint)WideStringPtr(self)) >> 1), _Count);
        }
        if (WideStringGrow(self, _Count, false))
        {
            WideCopy(WideStringPtr(self), _Ptr, _Count);
            WideStringSetSize(self, _Count);
        }
        return self;
    }

    /// <summary>
    /// Constructs the string at self as a copy of _Right.
    /// </summary>
    internal static unsafe std.NarrowString* StringCopyInit(std.NarrowString* self, std.NarrowString* _Right)
    {
        StringTidy(self, false, 0);
        return StringAssignAll(self, _Right);
    }

    internal static unsafe std.WideString* WideStringCopyInit(std.WideString* self, std.WideString* _Right)
    {
        WideStringTidy(self, false, 0);
        return WideStringAssignAll(self, _Right);
    }

    /// <summary>
    /// Moves the characters to a heap block for at least _Newsize chars, rounded up to 16n - 1,
    /// keeping the first _Oldlen of them.
    /// </summary>
    internal static unsafe void StringReallocate(std.NarrowString* self, uint _Newsize, uint _Oldlen)
    {
        uint capacity = _Newsize | 15;
        sbyte* buffer = CharAllocatorAllocate((std.cd*)((nint)self + 24), capacity + 1);
        if (0 < _Oldlen)
        {
            NarrowCopy(buffer, StringPtr(self), _Oldlen);
        }
        StringTidy(self, true, 0);
        *(int*)self = (int)buffer;
        *(int*)((nint)self + 20) = (int)capacity;
        StringSetSize(self, _Oldlen);
    }

    /// <summary>
    /// Wide counterpart of StringReallocate; capacities are 8n - 1.
    /// </summary>
    internal static unsafe void WideStringReallocate(std.WideString* self, uint _Newsize, uint _Oldlen)
    {
        uint capacity = _Newsize | 7;
        ushort* buffer = WideCharAllocatorAllocate((std.ce*)((nint)self + 24), capacity + 1);
        if (0 < _Oldlen)
        {
            WideCopy(buffer, WideStringPtr(self), _Oldlen);
        }
        WideStringTidy(self, true, 0);
        *(int*)self = (int)buffer;
        *(int*)((nint)self + 20) = (int)capacity;
        WideStringSetSize(self, _Oldlen);
    }

    /// <summary>
    /// The string and vector length and range errors are raised as managed exceptions.
    /// </summary>
    internal static unsafe void StringLengthError(std.NarrowString* self)
    {
        throw new global::System.ArgumentException("string too long");
    }

    internal static unsafe void WideStringLengthError(std.WideString* self)
    {
        throw new global::System.ArgumentException("string too long");
    }

    internal static unsafe void StringRangeError(std.NarrowString* self)
    {
        throw new global::System.ArgumentOutOfRangeException("_Off", "invalid string position");
    }

    internal static unsafe void WideStringRangeError(std.WideString* self)
    {
        throw new global::System.ArgumentOutOfRangeException("_Off", "invalid string position");
    }

    internal static unsafe void PtrVectorLengthError(std.ax* self)
    {
        throw new global::System.ArgumentException("vector<T> too long");
    }

    internal static unsafe void IntVectorLengthError(std.da* self)
    {
        throw new global::System.ArgumentException("vector<T> too long");
    }

    /// <summary>
    /// Empties the vector and keeps its storage.
    /// </summary>
    internal static unsafe void PtrVectorClear(std.ax* self)
    {
        PtrVectorOrphanRange(self, (void**)*(int*)self, (void**)*(int*)((nint)self + 4));
        PtrVectorDestroyRange(self, (void**)*(int*)self, (void**)*(int*)((nint)self + 4));
        *(int*)((nint)self + 4) = *(int*)self;
    }

    /// <summary>
    /// Moves the elements to new storage of exactly _Count slots and frees the old storage.
    /// </summary>
    internal static unsafe void PtrVectorReallocate(std.ax* self, uint _Count)
    {
        void** storage = PtrAllocatorAllocate((std.cf*)((nint)self + 12), _Count);
        uint size = PtrVectorSize(self);
        PtrVectorUninitCopy(self, (void**)*(int*)self, (void**)*(int*)((nint)self + 4), storage);
        PtrVectorTidy(self);
        *(int*)self = (int)storage;
        *(int*)((nint)self + 4) = (int)storage + (int)(size * 4);
        *(int*)((nint)self + 8) = (int)storage + (int)(_Count * 4);
    }

    /// <summary>
    /// Resizes to _Newsize slots; new slots are zero.
    /// </summary>
    internal static unsafe void PtrVectorResize(std.ax* self, uint _Newsize)
    {
        uint size = PtrVectorSize(self);
        if (size < _Newsize)
        {
            void* zero = null;
            PtrVectorReserve(self, _Newsize - size);
            PtrUninitFill((void**)*(int*)((nint)self + 4), _Newsize - size, &zero, (std.cf*)((nint)self + 12));
        }
        *(int*)((nint)self + 4) = *(int*)self + (int)(_Newsize * 4);
    }

    internal static unsafe void PtrVectorRelease(std.ax* self)
    {
        PtrVectorTidy(self);
    }

    internal static unsafe void IntVectorReallocate(std.da* self, uint _Count)
    {
        int* storage = IntAllocatorAllocate((std.de*)((nint)self + 12), _Count);
        uint size = IntVectorSize(self);
        IntVectorUninitCopy(self, (int*)*(int*)self, (int*)*(int*)((nint)self + 4), storage);
        IntVectorTidy(self);
        *(int*)self = (int)storage;
        *(int*)((nint)self + 4) = (int)storage + (int)(size * 4);
        *(int*)((nint)self + 8) = (int)storage + (int)(_Count * 4);
    }

    /// <summary>
    /// The allocators take their memory from the native heap, below 2 GiB.
    /// </summary>
    internal static unsafe void** PtrAllocate(uint _Count, int tag)
    {
        return (void**)@new(_Count * 4);
    }

    internal static unsafe int* IntAllocate(uint _Count, int tag)
    {
        return (int*)@new(_Count * 4);
    }

    internal static unsafe sbyte* CharAllocate(uint _Count, int tag)
    {
        return (sbyte*)@new(_Count);
    }

    internal static unsafe ushort* WideCharAllocate(uint _Count, int tag)
    {
        return (ushort*)@new(_Count * 2);
    }

    internal static unsafe std.co._Node* NodeAllocate(uint _Count, int tag)
    {
        return (std.co._Node*)@new(_Count * 24);
    }

    internal static unsafe void PtrConstructInPlace(void** _Ptr, void** _Val)
    {
        *(int*)_Ptr = *(int*)_Val;
    }

    internal static unsafe void IntAllocatorConstruct(std.de* self, int* _Ptr, int* _Val)
    {
        *_Ptr = *_Val;
    }

    internal static unsafe void PtrUninitFillScalar(void** _First, uint _Count, void** _Val, std.cf* _Al, void** valueTag, std._Scalar_ptr_iterator_tag category)
    {
        PtrFillN(_First, _Count, _Val);
    }

    internal static unsafe void PairConstruct(std.cm* self, std.cc* _Ptr, std.cr* _Val)
    {
        PairValueInit(_Ptr, _Val);
    }

    internal static unsafe void CharSwap(sbyte* _Left, sbyte* _Right)
    {
        sbyte value = *_Left;
        *_Left = *_Right;
        *_Right = value;
    }

    /// <summary>
    /// An empty map: a black nil head node whose links all point at itself.
    /// </summary>
    internal static unsafe std.ca* MapInit(std.ca* self)
    {
        std.af compare;
        std.cm allocator;
        std.co._Node* head;
        TreeValInit((std.co*)self, &compare, &allocator);
        *(int*)((nint)self + 4) = 0;
        head = TreeBuyHeadNode((std.cn*)self);
        *(int*)((nint)self + 4) = (int)head;
        *NodeLeft(head) = head;
        *NodeParent(head) = head;
        *NodeRight(head) = head;
        *(int*)((nint)self + 8) = 0;
        return self;
    }

    internal static unsafe void TreeRelease(std.ca* self)
    {
        TreeErase(self, *TreeRoot(self));
        TreeFreeHead((std.cn*)self);
    }

    /// <summary>
    /// A new red node holding the pair, its links at the head.
    /// </summary>
    internal static unsafe std.co._Node* TreeBuyNode(std.cn* self, std.cr* _Val)
    {
        std.co._Node* node = TreeBuyHeadNode(self);
        *NodeColor(node) = 0;
        *NodeIsNil(node) = 0;
        PairAllocatorConstruct((std.cm*)((nint)self + 13), NodeValue(node), _Val);
        return node;
    }

    /// <summary>
    /// Links _Newnode just before _Where, which must be the lower bound of its key so the order
    /// holds, restores the red-black rules, counts the node and points s at it.
    /// </summary>
    internal static unsafe std.cb* TreeInsertAt(std.ca* self, std.cb* s, std.ae _Where, std.co._Node* _Newnode)
    {
        std.co._Node* head = (std.co._Node*)*(int*)((nint)self + 4);
        std.co._Node* where = TreeIteratorNode((std.cq*)&_Where);
        std.co._Node* parent;
        std.co._Node* node = _Newnode;
        if (MapSize(self) == 0)
        {
            parent = head;
        }
        else if (where == head)
        {
            parent = *TreeRightmost(self);
            *NodeRight(parent) = _Newnode;
        }
        else if (*NodeIsNil(*NodeLeft(where)) != 0)
        {
            parent = where;
            *NodeLeft(parent) = _Newnode;
        }
        else
        {
            parent = TreeMax(*NodeLeft(where));
            *NodeRight(parent) = _Newnode;
        }
        *NodeParent(_Newnode) = parent;
        if (parent == head)
        {
            *TreeRoot(self) = _Newnode;
            *TreeLeftmost(self) = _Newnode;
            *TreeRightmost(self) = _Newnode;
        }
        else if (parent == *TreeLeftmost(self) && *NodeLeft(parent) == _Newnode)
        {
            *TreeLeftmost(self) = _Newnode;
        }
        else if (parent == *TreeRightmost(self) && *NodeRight(parent) == _Newnode)
        {
            *TreeRightmost(self) = _Newnode;
        }
        // A red node under a red parent: recolor while the uncle is red, else rotate once or
        // twice. The head is black, so the loop stops at the root.
        while (*NodeColor(*NodeParent(node)) == 0)
        {
            std.co._Node* grandparent = *NodeParent(*NodeParent(node));
            bool parentIsLeft = *NodeParent(node) == *NodeLeft(grandparent);
            std.co._Node* uncle = parentIsLeft ? *NodeRight(grandparent) : *NodeLeft(grandparent);
            if (*NodeColor(uncle) == 0)
            {
                *NodeColor(*NodeParent(node)) = 1;
                *NodeColor(uncle) = 1;
                *NodeColor(grandparent) = 0;
                node = grandparent;
                continue;
            }
            if (parentIsLeft && node == *NodeRight(*NodeParent(node)))
            {
                node = *NodeParent(node);
                TreeRotateLeft(self, node);
            }
            else if (!parentIsLeft && node == *NodeLeft(*NodeParent(node)))
            {
                node = *NodeParent(node);
                TreeRotateRight(self, node);
            }
            *NodeColor(*NodeParent(node)) = 1;
            *NodeColor(grandparent) = 0;
            if (parentIsLeft)
            {
                TreeRotateRight(self, grandparent);
            }
            else
            {
                TreeRotateLeft(self, grandparent);
            }
        }
        *NodeColor(*TreeRoot(self)) = 1;
        *(int*)((nint)self + 8) = *(int*)((nint)self + 8) + 1;
        MapIteratorInit(s, _Newnode, (std.cn*)self);
        return s;
    }

    internal static unsafe std.IteratorBoolPairBase* IteratorBoolPairBaseInit(std.IteratorBoolPairBase* self, std.cb* _Val1, bool* _Val2)
    {
        *(int*)self = *(int*)_Val1;
        *(bool*)((nint)self + 4) = *_Val2;
        return self;
    }

    internal static unsafe std.IteratorBoolPairBase* IteratorBoolPairBaseMoveInit(std.IteratorBoolPairBase* self, std.cb* _Val1, bool* _Val2)
    {
        return IteratorBoolPairBaseInit(self, _Val1, _Val2);
    }
}
