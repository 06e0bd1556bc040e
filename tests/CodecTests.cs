/*
 * Tests the message codec in-process, without a broker. MixedFrame writes one frame with the
 * Encoder calls. NewDecoder and Feed push bytes into a Decoder and report its Result. Argument
 * reads each typed slot back from the receive handler that the decoder holds. The tests cover a
 * full round trip, a frame split across two appends, corrupted markers, size or tags, and an
 * argument list that is too long.
 */
using System.Runtime.InteropServices;
using Xunit;

public unsafe class CodecTests
{
    /// <summary>
    /// A frame with an int, a narrow string, a wide string of odd length, a byte array holding a
    /// zero byte and a null string, as the Encoder writes it.
    /// </summary>
    private static byte[] MixedFrame()
    {
        ipc.Encoder encoder = default;
        std.NarrowString narrow;
        std.WideString wide;
        uint size;
        // Five arguments follow, and the round-trip test expects RxHandlerArgumentCount to report
        // 5.
        Module1.EncoderInit(&encoder, 5);
        // Each int argument takes two steps: its type tag is pushed, then its value is appended.
        // The tags end up together at the front, at ints 4 to 8, and the marker follows them at
        // int 9.
        Module1.EncoderPushInt(&encoder, (int)ipc.ArgType.Int);
        Module1.EncoderAppendInt(&encoder, 42);
        // StringTidy with false sets up an empty string before the first assign. The matching
        // StringTidy with true at the end releases it.
        Module1.StringTidy(&narrow, false, 0);
        fixed (byte* text = System.Text.Encoding.ASCII.GetBytes("narrow"))
        {
            Module1.StringAssign(&narrow, (sbyte*)text, 6);
        }
        Module1.EncoderAddString(&encoder, &narrow, (int)ipc.ArgType.String);
        Module1.WideStringTidy(&wide, false, 0);
        // Five chars, so the length is odd, and the last is non-ASCII. This checks that wide
        // strings keep their full 16-bit chars and are not padded.
        fixed (char* text = "wide\u00e9")
        {
            Module1.WideStringAssign(&wide, (ushort*)text, 5);
        }
        Module1.EncoderAddWideString(&encoder, &wide, (int)ipc.ArgType.WideString);
        // The zero in the middle shows that byte arrays are counted by length and not cut at a
        // terminator. The same narrow string is reused for them.
        fixed (byte* bytes = new byte[] { 1, 0, 2 })
        {
            Module1.StringAssign(&narrow, (sbyte*)bytes, 3);
        }
        Module1.EncoderAddString(&encoder, &narrow, (int)ipc.ArgType.ByteArray);
        Module1.EncoderPushInt(&encoder, (int)ipc.ArgType.NullString);
        // A null string has a tag and the value uint.MaxValue, which the round trip reads back as
        // -1.
        Module1.EncoderAppendInt(&encoder, uint.MaxValue);
        Module1.EncoderSetMessageId(&encoder, 7);
        Module1.EncoderFinish(&encoder);
        byte* buffer = (byte*)Module1.EncoderGetBuffer(&encoder, &size);
        byte[] frame = new byte[size];
        // The bytes are copied into a managed array before EncoderRelease, so the returned frame
        // does not depend on the encoder's buffer afterwards.
        Marshal.Copy((System.IntPtr)buffer, frame, 0, (int)size);
        Module1.EncoderRelease(&encoder);
        Module1.StringTidy(&narrow, true, 0);
        Module1.WideStringTidy(&wide, true, 0);
        return frame;
    }

    private static ipc.Decoder* NewDecoder()
    {
        ipc.Channel.RxHandler* handler = Module1.RxHandlerInit((ipc.Channel.RxHandler*)Module1.@new(712));
        // DecoderInit takes the handler, and the decoder keeps it in its first field. Argument and
        // the round-trip test read that field back through *(int*)decoder.
        return Module1.DecoderInit((ipc.Decoder*)Module1.@new(56), handler);
    }

    private static ipc.Decoder.Result Feed(ipc.Decoder* decoder, byte[] frame, int from, int count)
    {
        fixed (byte* bytes = frame)
        {
            // DecoderAppend only buffers the bytes, and DecoderProcess then reports NeedData,
            // Complete or Error for everything buffered so far.
            Module1.DecoderAppend(decoder, (sbyte*)(bytes + from), (uint)count);
        }
        return Module1.DecoderProcess(decoder);
    }

    private static ipc.WireType* Argument(ipc.Decoder* decoder, uint index, int type)
    {
        ipc.WireType* slot = Module1.RxHandlerArgument((ipc.Channel.RxHandler*)*(int*)decoder, index);
        // The slot's type id is checked before its value is read at a type-specific offset, so a
        // wrong tag fails here rather than as a garbled value.
        Assert.Equal(type, Module1.MultiTypeGetId((ipc.MultiType*)slot));
        return slot;
    }

    [Fact]
    public void EncodedFrameDecodesToTheSameValuesAndTypes()
    {
        byte[] frame = MixedFrame();
        ipc.Decoder* decoder = NewDecoder();
        Assert.Equal(ipc.Decoder.Result.Complete, Feed(decoder, frame, 0, frame.Length));
        ipc.Channel.RxHandler* handler = (ipc.Channel.RxHandler*)*(int*)decoder;
        Assert.Equal(7, Module1.RxHandlerMessageId(handler));
        Assert.Equal(5u, Module1.RxHandlerArgumentCount(handler));
        Assert.Equal(42, *(int*)Argument(decoder, 0, (int)ipc.ArgType.Int));
        std.NarrowString* narrow = (std.NarrowString*)((nint)Argument(decoder, 1, (int)ipc.ArgType.String) + 4);
        Assert.Equal("narrow", new string(Module1.StringCStr(narrow), 0, (int)Module1.StringSize(narrow)));
        std.WideString* wide = (std.WideString*)((nint)Argument(decoder, 2, (int)ipc.ArgType.WideString) + 32);
        Assert.Equal("wide\u00e9", new string((char*)Module1.WideStringCStr(wide), 0, (int)Module1.WideStringSize(wide)));
        std.NarrowString* bytes = (std.NarrowString*)((nint)Argument(decoder, 3, (int)ipc.ArgType.ByteArray) + 4);
        Assert.Equal(3u, Module1.StringSize(bytes));
        Assert.Equal(new sbyte[] { 1, 0, 2 }, new[] { *Module1.StringAt(bytes, 0), *Module1.StringAt(bytes, 1), *Module1.StringAt(bytes, 2) });
        Assert.Equal(-1, *(int*)Argument(decoder, 4, (int)ipc.ArgType.NullString));
        // Consuming the completed frame empties the decoder's byte buffer, the field just after
        // the handler pointer, so the next frame starts clean.
        Module1.DecoderConsume(decoder);
        Assert.Equal(0u, Module1.ByteVectorSize((std.ay*)((nint)decoder + 4)));
    }

    [Fact]
    public void FrameSplitInTwoAsksForMoreDataThenCompletes()
    {
        byte[] frame = MixedFrame();
        ipc.Decoder* decoder = NewDecoder();
        // Thirty bytes is part of the frame only, so the decoder waits. The second append adds the
        // remaining bytes, and the buffered data then completes.
        Assert.Equal(ipc.Decoder.Result.NeedData, Feed(decoder, frame, 0, 30));
        Assert.True(Module1.DecoderNeedsData(decoder));
        Assert.Equal(ipc.Decoder.Result.Complete, Feed(decoder, frame, 30, frame.Length - 30));
    }

    /// <summary>
    /// Ints of the mixed frame: 0 the header marker, 3 the size, 4 the first type tag, 9 the
    /// marker after the tags; the last is the trailing marker.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(3, 4)]
    [InlineData(3, 8388609)]
    [InlineData(4, 99)]
    [InlineData(9, 0)]
    [InlineData(-1, 0)]
    public void DecoderRefusesAWrongMarkerSizeOrTag(int index, int value)
    {
        byte[] frame = MixedFrame();
        // An index of -1 overwrites the last int, the trailing marker. The cases are a zeroed
        // marker, a size far below the frame's length, a size far above it, and the unknown tag
        // 99.
        System.BitConverter.GetBytes(value).CopyTo(frame, index < 0 ? frame.Length - 4 : index * 4);
        Assert.Equal(ipc.Decoder.Result.Error, Feed(NewDecoder(), frame, 0, frame.Length));
    }

    [Fact]
    public void DecoderRefusesMoreThanTenArguments()
    {
        // Eleven int arguments, one more than the ten the decoder allows.
        byte[] frame = Client.Frame(100, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11);
        Assert.Equal(ipc.Decoder.Result.Error, Feed(NewDecoder(), frame, 0, frame.Length));
    }
}
