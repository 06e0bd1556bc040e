using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// Appends an int after the fixed part of the frame (the header, the type tags and their
    /// marker), which EncoderPushInt fills in place.
    /// </summary>
    internal static unsafe void EncoderAppendInt(ipc.Encoder* self, uint v)
    {
        PtrVectorPushBack((std.ax*)self, (void**)&v);
    }

    /// <summary>
    /// Places a UTF-16 unit at bit offset*16, so offsets 0 and 1 fill an int from the low half up.
    /// </summary>
    internal static unsafe uint EncoderPackWideChar(ipc.Encoder* self, ushort c, int offset)
    {
        return (uint)c << (offset * 16);
    }

    /// <summary>
    /// Constructs an empty MultiType: scalar 0, two empty strings, type id 0.
    /// </summary>
    internal static unsafe ipc.MultiType* MultiTypeInit(ipc.MultiType* self)
    {
        *(int*)self = 0;
        StringTidy((std.NarrowString*)((nint)self + 4), false, 0);
        WideStringTidy((std.WideString*)((nint)self + 32), false, 0);
        MultiTypeSetId(self, 0);
        return self;
    }

    internal static unsafe void MultiTypeAssign(ipc.MultiType* self, ipc.MultiType* other)
    {
        *(int*)self = *(int*)other;
        StringAssignAll((std.NarrowString*)((nint)self + 4), (std.NarrowString*)((nint)other + 4));
        WideStringAssignAll((std.WideString*)((nint)self + 32), (std.WideString*)((nint)other + 32));
        MultiTypeSetId(self, MultiTypeGetId(other));
    }

    internal static unsafe void MultiTypeRelease(ipc.MultiType* self)
    {
        StringTidy((std.NarrowString*)((nint)self + 4), true, 0);
        WideStringTidy((std.WideString*)((nint)self + 32), true, 0);
    }

    internal static unsafe ipc.Channel.RxHandler* RxHandlerInit(ipc.Channel.RxHandler* self)
    {
        ArgListInit((ipc.ArgList*)self);
        *(int*)((nint)self + 708) = -1;
        return self;
    }

    /// <summary>
    /// Constructs the next argument slot with the given type id and counts it.
    /// </summary>
    internal static unsafe ipc.WireType* RxHandlerNextArgument(ipc.Channel.RxHandler* self, int type)
    {
        ipc.WireType* slot = ArgListSlot((ipc.ArgList*)self, ArgListCount((ipc.ArgList*)self));
        MultiTypeInit((ipc.MultiType*)slot);
        MultiTypeSetId((ipc.MultiType*)slot, type);
        *(int*)self = *(int*)self + 1;
        return slot;
    }

    /// <summary>
    /// Stores a scalar argument, one int on the wire. Only the scalar type ids (int to null byte
    /// array) are accepted; any other tag is an error in the frame.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool RxHandlerAddScalar(ipc.Channel.RxHandler* self, void* data, int type)
    {
        if (type < (int)ipc.ArgType.Int || (int)ipc.ArgType.NullByteArray < type)
        {
            return false;
        }
        WireTypeSet(RxHandlerNextArgument(self, type), *(int*)data);
        return true;
    }

    /// <summary>
    /// Reads a string argument's length (bytes for a narrow string, UTF-16 units for a wide one)
    /// and steps over its data, which is padded to whole ints. Returns the data.
    /// </summary>
    internal static unsafe sbyte* DecoderReadData(ipc.Decoder* self, int bytes)
    {
        int ints = DecoderIntsForBytes(self, bytes);
        sbyte* data = ByteVectorAt((std.ay*)((nint)self + 4), (uint)(*(int*)((nint)self + 48)));
        *(int*)((nint)self + 48) = *(int*)((nint)self + 48) + ints * 4;
        // The length int and the data ints.
        *(int*)((nint)self + 44) = *(int*)((nint)self + 44) - (ints + 1);
        return data;
    }

    internal static unsafe void DecoderReadString(ipc.Decoder* self, int type)
    {
        int size = DecoderReadInt(self);
        sbyte* data = DecoderReadData(self, size);
        StringAssign((std.NarrowString*)((nint)RxHandlerNextArgument((ipc.Channel.RxHandler*)*(int*)self, type) + 4), data, (uint)size);
    }

    internal static unsafe void DecoderReadWideString(ipc.Decoder* self, int type)
    {
        int size = DecoderReadInt(self);
        ushort* data = (ushort*)DecoderReadData(self, size * 2);
        WideStringAssign((std.WideString*)((nint)RxHandlerNextArgument((ipc.Channel.RxHandler*)*(int*)self, type) + 32), data, (uint)size);
    }

    internal static unsafe void IntVectorClear(std.da* self)
    {
        *(int*)((nint)self + 4) = *(int*)self;
    }

    /// <summary>
    /// State 1: the argument count's type tags, then the marker that closes them. Waits until all
    /// of them are there.
    /// </summary>
    internal static unsafe ipc.Decoder.Result DecoderReadTypes(ipc.Decoder* self)
    {
        int count = *(int*)((nint)self + 40);
        if (!DecoderHasInts(self, count + 1))
        {
            return ipc.Decoder.Result.NeedData;
        }
        for (int index = 0; index != count; index++)
        {
            int type = DecoderReadInt(self);
            IntVectorPushBack((std.da*)((nint)self + 20), &type);
        }
        if (DecoderReadInt(self) != 1263685453)
        {
            return ipc.Decoder.Result.Error;
        }
        *(int*)((nint)self + 44) = *(int*)((nint)self + 44) - (count + 1);
        *(int*)((nint)self + 36) = 2;
        if (DecoderHasInts(self, 1))
        {
            return ipc.Decoder.Result.Continue;
        }
        return ipc.Decoder.Result.NeedData;
    }

    /// <summary>
    /// State 3: the trailing marker; after it the message is complete.
    /// </summary>
    internal static unsafe ipc.Decoder.Result DecoderReadTrailer(ipc.Decoder* self)
    {
        if (!DecoderHasInts(self, 1))
        {
            return ipc.Decoder.Result.NeedData;
        }
        if (DecoderReadInt(self) != 1196310850)
        {
            return ipc.Decoder.Result.Error;
        }
        *(int*)((nint)self + 44) = *(int*)((nint)self + 44) - 1;
        return ipc.Decoder.Result.Complete;
    }

    internal static unsafe ipc.Decoder* DecoderInit(ipc.Decoder* self, ipc.Channel.RxHandler* handler)
    {
        *(int*)self = (int)handler;
        ByteVectorValInit((std.cl*)((nint)self + 4), null);
        IntVectorValInit((std.dd*)((nint)self + 20), null);
        DecoderReset(self);
        return self;
    }

    internal static unsafe void DecoderRelease(ipc.Decoder* self)
    {
        ByteVectorTidy((std.ay*)((nint)self + 4));
        IntVectorTidy((std.da*)((nint)self + 20));
    }

    /// <summary>
    /// Appends received bytes to the buffer, moving it to larger storage when it is full.
    /// </summary>
    internal static unsafe void DecoderAppend(ipc.Decoder* self, sbyte* data, uint size)
    {
        std.ay* buffer = (std.ay*)((nint)self + 4);
        uint used = ByteVectorSize(buffer);
        if (ByteVectorCapacity(buffer) < used + size)
        {
            uint capacity = ByteVectorGrowTo(buffer, used + size);
            sbyte* storage = CharAllocatorAllocate((std.cd*)((nint)buffer + 12), capacity);
            ByteVectorUninitMove(buffer, (sbyte*)*(int*)buffer, (sbyte*)*(int*)((nint)buffer + 4), storage);
            ByteVectorTidy(buffer);
            *(int*)buffer = (int)storage;
            *(int*)((nint)buffer + 8) = (int)storage + (int)capacity;
        }
        ByteVectorUninitCopy(buffer, data, (sbyte*)((nint)data + (int)size), (sbyte*)(*(int*)buffer + (int)used));
        *(int*)((nint)buffer + 4) = *(int*)buffer + (int)(used + size);
    }

    /// <summary>
    /// Drops the bytes of the message just read, keeping any that follow it, and makes the
    /// decoder ready for the next message.
    /// </summary>
    internal static unsafe void DecoderConsume(ipc.Decoder* self)
    {
        std.ay* buffer = (std.ay*)((nint)self + 4);
        int read = *(int*)((nint)self + 48);
        NarrowMove((sbyte*)*(int*)buffer, ByteVectorAt(buffer, (uint)read), ByteVectorSize(buffer) - (uint)read);
        *(int*)((nint)buffer + 4) = *(int*)((nint)buffer + 4) - read;
        DecoderReset(self);
    }
}
