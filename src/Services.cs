/*
 * Routes IPC requests to services that each call one method of an out-of-process COM server. A
 * request id reaches the service manager, which finds or lazily creates a small handler object.
 * The class number at byte 0 of that object stands in for a vtable, and HandlerOnMessage switches
 * on it. The unpackers accept exactly one argument of the right type: a window pointer, or a wide
 * string that is turned into a BSTR. ServiceCall then creates the server object, calls one vtable
 * slot through ServerInvoke and sends the int result back under the request id plus one. Helpers
 * manage the COM reference counts and build the server's class and interface ids once in native
 * memory.
 */
using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// BadMessageRecv's constructor: class number 1.
    /// </summary>
    internal static unsafe BadMessageRecv* BadMessageRecvInit(BadMessageRecv* self)
    {
        *(int*)self = 1;
        // Class number 1 has no case in HandlerOnMessage, so such an object falls to its default
        // branch, BadMessageOnMessage.
        return self;
    }

    /// <summary>
    /// The running service manager's handler for an id, or null.
    /// </summary>
    internal static unsafe MessageHandler* ServiceManagerFindHandler(int msg_id)
    {
        // Before a manager is set, every id yields null instead of a lookup on a missing map.
        if (g_service_manager == null)
        {
            return null;
        }
        return FindServiceHandler(g_service_manager, msg_id);
    }

    /// <summary>
    /// The service manager: class number 10 and an empty map of message id to handler.
    /// </summary>
    internal static unsafe SandboxPIServiceManager* ServiceManagerInit(SandboxPIServiceManager* self)
    {
        *(int*)self = 10;
        // The map sits at byte 4, right after the class number, which is the offset
        // FindServiceHandler reads it from.
        MapInit((std.ca*)((nint)self + 4));
        return self;
    }

    /// <summary>
    /// The handler for a message id: found in the map or, the first time a service's request id
    /// is asked for, created and added at the lower bound. Ids with no service give null.
    /// </summary>
    internal static unsafe MessageHandler* FindServiceHandler(SandboxPIServiceManager* self, int msg_id)
    {
        std.ca* map = (std.ca*)((nint)self + 4);
        std.cb where;
        std.cb end;
        std.cr pair;
        // The lower bound is the first node whose key is not less than msg_id, or the end.
        MapLowerBound(map, &where, &msg_id);
        // The id is absent when the lower bound is the end or holds a greater key. For example,
        // asking for 106 when only 104 and 110 are stored lands on 110, and 106 < 110 means not
        // found.
        if (TreeIteratorEqual((std.ae*)&where, (std.ae*)MapEnd(map, &end)) || KeyLess((std.af*)map, &msg_id, PairKey(MapIteratorArrow(&where))))
        {
            MessageHandler* handler = ServiceCreate(msg_id);
            // Ids with no service are never stored, so each later lookup for them runs
            // ServiceCreate again and gets null again.
            if (handler == null)
            {
                return null;
            }
            PairInit(&pair, &msg_id, &handler);
            // where serves as the insertion hint and is also passed by address; the read below
            // takes the handler from the pair where points at.
            MapInsertAt(map, &where, *(std.ae*)&where, &pair);
        }
        // The handler is at byte 4 of the pair, after its int key, and is read as a 32-bit
        // pointer. Once an id is stored, every lookup returns the same handler object.
        return (MessageHandler*)*(int*)((nint)MapIteratorArrow(&where) + 4);
    }

    /// <summary>
    /// Constructs the service for a request id: its class number (2 to 9) at 0. Each reply id is
    /// its request id + 1.
    /// </summary>
    internal static unsafe MessageHandler* ServiceCreate(int msg_id)
    {
        int classNumber;
        // Only the even ids 100 to 114 are requests. For example, 108 gives class 6, while 101 or
        // any other id gives null with nothing allocated.
        switch (msg_id)
        {
        case 100: classNumber = 2; break;
        case 102: classNumber = 3; break;
        case 104: classNumber = 4; break;
        case 106: classNumber = 5; break;
        case 108: classNumber = 6; break;
        case 110: classNumber = 7; break;
        case 112: classNumber = 8; break;
        case 114: classNumber = 9; break;
        default: return null;
        }
        // Eight bytes: the class number at 0 and the argument unpacker at byte 5. The unpackers
        // step back 5 bytes from the unpacker to reach the service.
        MessageHandler* service = (MessageHandler*)@new(8);
        *(int*)service = classNumber;
        return service;
    }

    /// <summary>
    /// The message handlers' OnMessage: the class number picks the class's method.
    /// </summary>
    internal static unsafe uint HandlerOnMessage(MessageHandler* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        // Numbers 2 to 9 are the services ServiceCreate makes. Number 1 and any other number,
        // including the manager's 10, take the default branch.
        switch (*(int*)self)
        {
        case 2: return ServiceOnMessage((PluginCanRunSvc*)self, msg_id, ch, args, count);
        case 3: return ServiceOnMessage((ShowWelcomePageSvc*)self, msg_id, ch, args, count);
        case 4: return ServiceOnMessage((ShowAboutDialogSvc*)self, msg_id, ch, args, count);
        case 5: return ServiceOnMessage((SaveToSharePointSvc*)self, msg_id, ch, args, count);
        case 6: return ServiceOnMessage((UrlIsAValidSharePointLocationSvc*)self, msg_id, ch, args, count);
        case 7: return ServiceOnMessage((ThereIsALocalLocationSvc*)self, msg_id, ch, args, count);
        case 8: return ServiceOnMessage((OpenFromExplorerAppSvc*)self, msg_id, ch, args, count);
        case 9: return ServiceOnMessage((LaunchUrlSvc*)self, msg_id, ch, args, count);
        default: return BadMessageOnMessage((BadMessageRecv*)self, msg_id, ch, args, count);
        }
    }

    /// <summary>
    /// The window handle a call carries: a pointer argument.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ArgumentGetPointer(ipc.WireType* wt, void** value)
    {
        // The type id is read at byte 60 of the slot. A pointer argument must carry id 7; any
        // other id, even a string, is a mismatch.
        if (MultiTypeGetId((ipc.MultiType*)wt) != (int)ipc.ArgType.Pointer)
        {
            return false;
        }
        *value = WireTypeGetPointer(wt);
        return true;
    }

    /// <summary>
    /// A URL or path: a wide string argument, constructed into value.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ArgumentGetWideString(ipc.WireType* wt, std.WideString* value)
    {
        if (MultiTypeGetId((ipc.MultiType*)wt) != (int)ipc.ArgType.WideString)
        {
            return false;
        }
        // Only id 12 passes, so a narrow string (11) or a null wide string (9) is refused, and
        // value is constructed only when true is returned.
        WireTypeGetWideString(wt, value);
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ArgumentGet(PluginCanRunArgument* self, void** value)
    {
        // The converter holds the argument's slot address as a 32-bit int at byte 0, which is
        // widened back to a pointer here.
        return ArgumentGetPointer((ipc.WireType*)*(int*)self, value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ArgumentGet(ShowWelcomePageArgument* self, void** value)
    {
        return ArgumentGetPointer((ipc.WireType*)*(int*)self, value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ArgumentGet(ShowAboutDialogArgument* self, void** value)
    {
        return ArgumentGetPointer((ipc.WireType*)*(int*)self, value);
    }

    /// <summary>
    /// The string overloads differ from the window ones only in the type they check; the caller
    /// owns the string they construct.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ArgumentGet(SaveToSharePointArgument* self, std.WideString* value)
    {
        return ArgumentGetWideString((ipc.WireType*)*(int*)self, value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ArgumentGet(UrlIsAValidSharePointLocationArgument* self, std.WideString* value)
    {
        return ArgumentGetWideString((ipc.WireType*)*(int*)self, value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ArgumentGet(ThereIsALocalLocationArgument* self, std.WideString* value)
    {
        return ArgumentGetWideString((ipc.WireType*)*(int*)self, value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ArgumentGet(OpenFromExplorerAppArgument* self, std.WideString* value)
    {
        return ArgumentGetWideString((ipc.WireType*)*(int*)self, value);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ArgumentGet(LaunchUrlArgument* self, std.WideString* value)
    {
        return ArgumentGetWideString((ipc.WireType*)*(int*)self, value);
    }

    /// <summary>
    /// Each call takes one argument. A wrong count goes to HandlerAcceptsMessage and a wrong type
    /// to HandlerAcceptsReply; unless the handler accepts the message anyway, the answer is the
    /// not-handled status, which ends the channel.
    /// </summary>
    internal static unsafe uint ArgumentsRejected(MessageHandler* service, int msg_id, int count)
    {
        // The count picks the question. Two arguments ask whether the handler accepts the message,
        // while one argument of the wrong type asks about the reply.
        bool accepted = count != 1 ? HandlerAcceptsMessage(service, msg_id) : HandlerAcceptsReply(service, msg_id);
        // No reply is sent on this path, whichever value is returned.
        return accepted ? 0 : uint.MaxValue;
    }

    internal static unsafe uint UnpackArguments(ipc.PluginCanRunArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        PluginCanRunArgument argument;
        void* window;
        // The count is tested first, so args[0] is never read when no argument came. ArgumentInit
        // stores the slot for ArgumentGet to read.
        if (count != 1 || !ArgumentGet(ArgumentInit(&argument, args[0]), &window))
        {
            // The unpacker lives at byte 5 of its service, so subtracting 5 recovers the service
            // that ArgumentsRejected queries.
            return ArgumentsRejected((MessageHandler*)((nint)self - 5), msg_id, count);
        }
        // The window pointer goes to the server as it arrived, with no conversion.
        return ServiceCall(ch, msg_id, &PluginCanRun, window);
    }

    internal static unsafe uint UnpackArguments(ipc.ShowWelcomePageArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        ShowWelcomePageArgument argument;
        void* window;
        if (count != 1 || !ArgumentGet(ArgumentInit(&argument, args[0]), &window))
        {
            return ArgumentsRejected((MessageHandler*)((nint)self - 5), msg_id, count);
        }
        return ServiceCall(ch, msg_id, &ShowWelcomePage, window);
    }

    internal static unsafe uint UnpackArguments(ipc.ShowAboutDialogArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        ShowAboutDialogArgument argument;
        void* window;
        if (count != 1 || !ArgumentGet(ArgumentInit(&argument, args[0]), &window))
        {
            return ArgumentsRejected((MessageHandler*)((nint)self - 5), msg_id, count);
        }
        return ServiceCall(ch, msg_id, &ShowAboutDialog, window);
    }

    internal static unsafe uint UnpackArguments(ipc.SaveToSharePointArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        SaveToSharePointArgument argument;
        std.WideString path;
        if (count != 1 || !ArgumentGet(ArgumentInit(&argument, args[0]), &path))
        {
            return ArgumentsRejected((MessageHandler*)((nint)self - 5), msg_id, count);
        }
        // ArgumentGet constructed path and ServiceCallText frees it, so nothing here destroys it.
        // On the rejected branch it was never constructed.
        return ServiceCallText(ch, msg_id, &SaveToSharePoint, &path);
    }

    internal static unsafe uint UnpackArguments(ipc.UrlIsAValidSharePointLocationArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        UrlIsAValidSharePointLocationArgument argument;
        std.WideString url;
        if (count != 1 || !ArgumentGet(ArgumentInit(&argument, args[0]), &url))
        {
            return ArgumentsRejected((MessageHandler*)((nint)self - 5), msg_id, count);
        }
        return ServiceCallText(ch, msg_id, &UrlIsAValidSharePointLocation, &url);
    }

    internal static unsafe uint UnpackArguments(ipc.ThereIsALocalLocationArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        ThereIsALocalLocationArgument argument;
        std.WideString url;
        if (count != 1 || !ArgumentGet(ArgumentInit(&argument, args[0]), &url))
        {
            return ArgumentsRejected((MessageHandler*)((nint)self - 5), msg_id, count);
        }
        return ServiceCallText(ch, msg_id, &ThereIsALocalLocation, &url);
    }

    internal static unsafe uint UnpackArguments(ipc.OpenFromExplorerAppArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        OpenFromExplorerAppArgument argument;
        std.WideString path;
        if (count != 1 || !ArgumentGet(ArgumentInit(&argument, args[0]), &path))
        {
            return ArgumentsRejected((MessageHandler*)((nint)self - 5), msg_id, count);
        }
        return ServiceCallText(ch, msg_id, &OpenFromExplorerApp, &path);
    }

    internal static unsafe uint UnpackArguments(ipc.LaunchUrlArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        LaunchUrlArgument argument;
        std.WideString url;
        if (count != 1 || !ArgumentGet(ArgumentInit(&argument, args[0]), &url))
        {
            return ArgumentsRejected((MessageHandler*)((nint)self - 5), msg_id, count);
        }
        return ServiceCallText(ch, msg_id, &LaunchUrl, &url);
    }

    /// <summary>
    /// Passes a URL or path to the server as a BSTR. The string is released here.
    /// </summary>
    internal static unsafe uint ServiceCallText(ipc.Channel* ch, int msg_id, delegate*<global::VelviZoCom.IVelviZoComServer*, void*, int> method, std.WideString* text)
    {
        _bstr_t bstr;
        // The byte length is the size in UTF-16 units times two; a 3-character path gives 6 bytes,
        // which the new BSTR receives as its own copy.
        ushort* wide = SysAllocStringByteLen((sbyte*)WideStringCStr(text), WideStringSize(text) * 2);
        *(int*)&bstr = (int)BstrDataInit((_bstr_t.Data_t*)BstrDataAllocate(12), wide, false);
        // The source string is freed once the BSTR holds its copy, before the server is reached.
        // From here on only the BSTR carries the text.
        WideStringTidy(text, true, 0);
        // The raw BSTR is passed while bstr still holds it, so it stays valid for the whole server
        // call and the reply.
        uint status = ServiceCall(ch, msg_id, method, (void*)BstrGetWide(&bstr));
        BstrRelease(&bstr);
        return status;
    }

    /// <summary>
    /// Calls one IVelviZoComServer method on a new instance of the server and answers with the
    /// reply id (msg_id + 1) and one int: the method's result, or the code of the COM error it
    /// raised.
    /// </summary>
    internal static unsafe uint ServiceCall(ipc.Channel* ch, int msg_id, delegate*<global::VelviZoCom.IVelviZoComServer*, void*, int> method, void* argument)
    {
        IVelviZoComServerPtr server;
        int result;
        // The server pointer is released in finally whether the call returns or throws. Only a
        // ComErrorException is turned into a reply; any other exception leaves without one.
        try
        {
            // CLSCTX_LOCAL_SERVER: the server is a program of its own.
            ComPtrInit(&server, ServerClassId(), null, 4);
            result = method(ComPtrGet(&server), argument);
        }
        catch (ComErrorException error)
        {
            fixed (_com_error* code = &error.Error)
            {
                // The error's HRESULT takes the place of the result, so a failing call still gets
                // a reply carrying that code.
                result = ComErrorGetCode(code);
            }
        }
        finally
        {
            ComPtrRelease(&server);
        }
        // The reply is the odd id after the request, for example 110 answered by 111, with result
        // as its one int.
        return ChannelSend(ch, msg_id + 1, result);
    }

    /// <summary>
    /// Creates the object and makes sure its server runs.
    /// </summary>
    internal static unsafe int ComPtrCreateInstance(IVelviZoComServerPtr* self, _GUID* clsid, IUnknown* pOuter, uint dwClsContext)
    {
        void* server = null;
        // The object is asked directly for the server interface, using the id stored after the
        // class id.
        int hr = CoCreateInstance(clsid, pOuter, dwClsContext, ServerInterfaceId(), &server);
        // A non-negative hr is success. On failure self is left untouched and the creation hr is
        // returned.
        if (hr >= 0)
        {
            *(int*)self = (int)server;
            // The returned hr becomes OleRun's, so a created object whose server fails to run
            // still reports failure, even though its pointer is already stored in self.
            hr = OleRun((IUnknown*)server);
        }
        return hr;
    }

    internal static unsafe IVelviZoComServerPtr* ComPtrAttach(IVelviZoComServerPtr* self, int p)
    {
        // Slot 1 is AddRef. The new pointer gains its reference before the old one is released, so
        // attaching the pointer already held never drops its count to zero: at count 1 it goes to
        // 2, then back to 1.
        if (p != 0)
        {
            ((delegate* unmanaged[Stdcall]<void*, uint>)(*(void***)p)[1])((void*)p);
        }
        ComPtrReleaseInterface(self);
        *(int*)self = p;
        return self;
    }

    internal static unsafe void ComPtrReleaseInterface(IVelviZoComServerPtr* self)
    {
        // The field is cleared before Release at slot 2 is called, so it never holds a pointer
        // that has already been released.
        void* server = (void*)*(int*)self;
        if (server != null)
        {
            *(int*)self = 0;
            ((delegate* unmanaged[Stdcall]<void*, uint>)(*(void***)server)[2])(server);
        }
    }

    /// <summary>
    /// A 32-byte native block holding two 16-byte GUIDs, filled on the first call to ServerClassId
    /// and kept from then on.
    /// </summary>
    internal static unsafe _GUID* s_serverGuids;

    /// <summary>
    /// The server's class id and, after it, IVelviZoComServer's interface id, in native memory.
    /// </summary>
    internal static unsafe _GUID* ServerClassId()
    {
        if (s_serverGuids == null)
        {
            // @new gives native memory, so callers get stable _GUID pointers to hand to COM.
            _GUID* guids = (_GUID*)@new(32);
            *(global::System.Guid*)guids = new global::System.Guid("e80285fc-09f5-46dc-ba1a-6b87520f2062");
            *(global::System.Guid*)(guids + 1) = new global::System.Guid("8bff6425-405a-4d3d-9389-93f3f89744dc");
            s_serverGuids = guids;
        }
        return s_serverGuids;
    }

    internal static unsafe _GUID* ServerInterfaceId()
    {
        // One _GUID past the class id, that is, byte 16 of the block.
        return ServerClassId() + 1;
    }

    /// <summary>
    /// Calls a method of the form HRESULT Method(argument, int* result) through the object's
    /// native vtable. A failed HRESULT raises the COM error.
    /// </summary>
    internal static unsafe int ServerInvoke(global::VelviZoCom.IVelviZoComServer* self, int slot, void* argument)
    {
        int result = 0;
        // The call passes the object, the argument and the address of result. result starts at 0
        // and is returned as is if the method leaves it unset.
        int hr = ((delegate* unmanaged[Stdcall]<void*, void*, int*, int>)(*(void***)self)[slot])(self, argument, &result);
        if (hr < 0)
        {
            // Only a negative HRESULT counts as failure; success codes such as S_FALSE still
            // return result.
            _com_issue_errorex(hr, (IUnknown*)self, ServerInterfaceId());
        }
        return result;
    }

    /// <summary>
    /// IVelviZoComServer's methods follow IUnknown's three. PluginCanRun is the product's licence
    /// check: whether the plug-in may run.
    /// </summary>
    internal static unsafe int PluginCanRun(global::VelviZoCom.IVelviZoComServer* self, void* window)
    {
        // Slot 3 is the first after IUnknown's; the window pointer is its argument.
        return ServerInvoke(self, 3, window);
    }

    internal static unsafe int ShowWelcomePage(global::VelviZoCom.IVelviZoComServer* self, void* window)
    {
        return ServerInvoke(self, 4, window);
    }

    internal static unsafe int ShowAboutDialog(global::VelviZoCom.IVelviZoComServer* self, void* window)
    {
        return ServerInvoke(self, 5, window);
    }

    internal static unsafe int SaveToSharePoint(global::VelviZoCom.IVelviZoComServer* self, void* path)
    {
        // The string methods, slots 6 to 10, receive the BSTR from ServiceCallText as their
        // argument.
        return ServerInvoke(self, 6, path);
    }

    internal static unsafe int UrlIsAValidSharePointLocation(global::VelviZoCom.IVelviZoComServer* self, void* url)
    {
        return ServerInvoke(self, 7, url);
    }

    internal static unsafe int ThereIsALocalLocation(global::VelviZoCom.IVelviZoComServer* self, void* url)
    {
        return ServerInvoke(self, 8, url);
    }

    internal static unsafe int OpenFromExplorerApp(global::VelviZoCom.IVelviZoComServer* self, void* path)
    {
        return ServerInvoke(self, 9, path);
    }

    internal static unsafe int LaunchUrl(global::VelviZoCom.IVelviZoComServer* self, void* url)
    {
        // Slot 10 is the last method called here.
        return ServerInvoke(self, 10, url);
    }
}
