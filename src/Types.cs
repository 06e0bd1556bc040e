using System.Runtime.InteropServices;

// The native types of the 32-bit build. Each is raw memory of the size that build gives it, read and
// written at the byte offsets the code uses; the comments give those offsets.

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct _Container_base0 { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct _Iterator_base0 { }

    /// <summary>
    /// vtable 0, message 4, owns-message flag 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct exception { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct _Scalar_ptr_iterator_tag { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct random_access_iterator_tag { }

    /// <summary>
    /// Narrow string: characters inline (capacity under 16) or a heap pointer at 0, size 16,
    /// capacity 20, allocator 24.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 28)]
    internal struct NarrowString { }

    /// <summary>
    /// Wide string: the same layout, inline while the capacity is under 8 UTF-16 units.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 28)]
    internal struct WideString { }

    [StructLayout(LayoutKind.Sequential, Size = 28)]
    internal struct NarrowStringVal
    {
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        internal struct _Bxty { }
    }

    [StructLayout(LayoutKind.Sequential, Size = 28)]
    internal struct WideStringVal
    {
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        internal struct _Bxty { }
    }

    /// <summary>
    /// Vectors: first 0, last 4, end of storage 8, allocator 12. ax holds 4-byte slots, ay bytes,
    /// da ints; ck, cl and dd are their value parts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct ax { }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct ay { }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct da { }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct ck { }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct cl { }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct dd { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct cf { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct cd { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct ce { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct de { }

    /// <summary>
    /// Iterators: the element or node pointer at 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct ad { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct ah { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct ai { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct cj { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct dc { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct df { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct ae { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct cb { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct cq { }

    /// <summary>
    /// The map of int to handler: compare 0, head node 4, size 8, node allocator 12, pair
    /// allocator 13. aw is the map, ca its tree, cn and co the tree's node and value parts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct aw { }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct ca { }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct cn { }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct co
    {
        /// <summary>
        /// left 0, parent 4, right 8, the pair 12 (key 12, handler 16), color 20 (0 red, 1
        /// black), is-nil 21.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 24)]
        internal struct _Node { }

        /// <summary>
        /// A link field of a node: 4 bytes, so reading and writing it through a pointer moves 4
        /// bytes in the 64-bit process too.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        internal unsafe struct _Nodeptr
        {
            private int node;

            public static implicit operator _Node*(_Nodeptr link)
            {
                return (_Node*)link.node;
            }

            public static implicit operator _Nodeptr(_Node* node)
            {
                _Nodeptr link;
                link.node = (int)node;
                return link;
            }

            public static bool operator ==(_Nodeptr left, _Nodeptr right)
            {
                return left.node == right.node;
            }

            public static bool operator !=(_Nodeptr left, _Nodeptr right)
            {
                return left.node != right.node;
            }

            public override bool Equals(object other)
            {
                return other is _Nodeptr link && link == this;
            }

            public override int GetHashCode()
            {
                return node;
            }
        }
    }

    /// <summary>
    /// The pairs: key 0, handler 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct cc { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct cr { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ct { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct dg { }

    /// <summary>
    /// The pairs of an iterator (0) and an inserted flag (4).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct IteratorBoolPair { }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct IteratorBoolPairBase { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct cm { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct cs { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct cv { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct af { }
}

namespace ipc
{
    /// <summary>
    /// The type ids of arguments: the tag a frame carries for each one, and the id at byte 60 of
    /// the slot that holds it. Strings set bit 30 (narrow) or bit 31 (wide) of the tag on the wire.
    /// </summary>
    internal enum ArgType
    {
        Int = 1,
        UInt = 2,
        Long = 3,
        ULong = 4,
        Char = 5,
        WideChar = 6,
        Pointer = 7,
        NullString = 8,
        NullWideString = 9,
        NullByteArray = 10,
        String = 11,
        WideString = 12,
        ByteArray = 13
    }

    /// <summary>
    /// Byte count 0, data pointer 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ByteArray { }

    /// <summary>
    /// Scalar 0, narrow string 4, wide string 32, type id 60.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    internal struct MultiType { }

    [StructLayout(LayoutKind.Sequential, Size = 64)]
    internal struct WireType { }

    /// <summary>
    /// The frame's ints in a vector of 4-byte slots at 0, the write index at 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 20)]
    internal struct Encoder { }

    /// <summary>
    /// The decoder: receive handler 0, byte buffer 4, type list 20, state 36, argument count 40,
    /// ints left 44, read offset 48, last result 52.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 56)]
    internal struct Decoder
    {
        internal enum Result
        {
            Continue,
            NeedData,
            Error,
            Complete
        }
    }

    /// <summary>
    /// The channel: transport 0, -1 at 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct Channel
    {
        /// <summary>
        /// The argument list at 0, the message id at 708.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 712)]
        internal struct RxHandler { }
    }

    /// <summary>
    /// The argument list: count 0, then eleven 64-byte WireType slots from 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 708)]
    internal struct ArgList { }

    /// <summary>
    /// The services' argument unpackers, each at byte 5 of its service.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct PluginCanRunArgs { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct ShowWelcomePageArgs { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct ShowAboutDialogArgs { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct SaveToSharePointArgs { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct UrlIsAValidSharePointLocationArgs { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct ThereIsALocalLocationArgs { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct OpenFromExplorerAppArgs { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct LaunchUrlArgs { }
}

namespace VelviZoCom
{
    /// <summary>
    /// The COM server's interface: the native vtable pointer at 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct IVelviZoComServer { }
}

/// <summary>
/// Message handlers (MessageHandler is the base, BadMessageRecv, MsgDispatch and the services)
/// hold the number of their class at 0, in place of a vtable.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct MessageHandler { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct BadMessageRecv { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct MsgDispatch { }

/// <summary>
/// The services: class number 0, argument unpacker 5.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct PluginCanRunSvc { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ShowWelcomePageSvc { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ShowAboutDialogSvc { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct SaveToSharePointSvc { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct UrlIsAValidSharePointLocationSvc { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ThereIsALocalLocationSvc { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct OpenFromExplorerAppSvc { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct LaunchUrlSvc { }

/// <summary>
/// Class number 0, the map of message id to handler 4.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct SandboxPIServiceManager { }

/// <summary>
/// One argument converter per service: the argument's slot at 0.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct PluginCanRunArgument { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ShowWelcomePageArgument { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ShowAboutDialogArgument { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct SaveToSharePointArgument { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct UrlIsAValidSharePointLocationArgument { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ThereIsALocalLocationArgument { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct OpenFromExplorerAppArgument { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct LaunchUrlArgument { }

/// <summary>
/// A COM pointer to IVelviZoComServer at 0.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct IVelviZoComServerPtr { }

[StructLayout(LayoutKind.Sequential, Size = 4096)]
internal struct PathBuffer { }

/// <summary>
/// The shared data block at 0.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct _bstr_t
{
    /// <summary>
    /// The BSTR 0, its narrow copy 4, the reference count 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct Data_t { }
}

/// <summary>
/// vtable 0, HRESULT 4, IErrorInfo 8, message 12.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _com_error { }

/// <summary>
/// Slot 0 (the instance), pipe 4, host process 8, init-passed event 12, init-failed event 16.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct SandboxPIServer
{
    /// <summary>
    /// The server 0, the pipe 4: what the service thread is started with.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct Context { }
}

/// <summary>
/// The pipe handle 0, the message pump flag 4.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct PipeWinWithMessagePump { }

/// <summary>
/// The pipe (8 bytes), then a 4096-byte receive buffer.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4104)]
internal struct PipeTransportWithMessagePump { }

[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct tagMSG { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HWND__ { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HINSTANCE__ { }

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct _SECURITY_ATTRIBUTES { }

/// <summary>
/// Internal 0, InternalHigh (the byte count) 4, offsets 8 and 12, the event 16.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct _OVERLAPPED { }

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct IUnknown { }

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _s__ThrowInfo { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _EXCEPTION_POINTERS { }
