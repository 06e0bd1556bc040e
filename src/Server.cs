using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* CreateThread(_SECURITY_ATTRIBUTES* p0, uint p1, void* p2, void* p3, uint p4, uint* p5);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ConnectNamedPipe(void* p0, _OVERLAPPED* p1);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ReadFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int WriteFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int GetOverlappedResult(void* p0, _OVERLAPPED* p1, uint* p2, int p3);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal unsafe delegate uint ThreadStartRoutine(void* p);

    /// <summary>
    /// ServerThreadProc as a native start routine; the field keeps it alive while the thread runs.
    /// </summary>
    internal static readonly unsafe ThreadStartRoutine ServerThreadStart = new ThreadStartRoutine(ServerThreadProc);

    internal static unsafe PipeTransportWithMessagePump* g_ipc_transport;

    internal static unsafe SandboxPIServiceManager* g_service_manager;

    /// <summary>
    /// The C runtime's part of the start: wWinMain gets the command line, and what it returns is
    /// the exit code.
    /// </summary>
    internal static unsafe int Main()
    {
        return wWinMain(null, null, GetCommandLineW(), 10);
    }

    /// <summary>
    /// Reads " --ipc=NAME" and " --proc=PID" from the command line and serves \\.\pipe\NAME for
    /// the host process PID. Returns 0 after serving, 1 when either switch is missing or the
    /// server could not start.
    /// </summary>
    internal static unsafe int StartSandboxPIServer(HINSTANCE__* instance, ushort* commandLine)
    {
        int exitCode = 1;
        std.WideString line;
        std.WideString name;
        std.WideString pipeName;
        WideStringTidy(&line, false, 0);
        WideStringTidy(&name, false, 0);
        WideStringTidy(&pipeName, false, 0);
        fixed (char* ipcSwitch = " --ipc=", procSwitch = " --proc=", space = " ", pipePrefix = "\\\\.\\pipe\\")
        {
            WideStringAssign(&line, commandLine);
            uint ipcAt = WideStringFind(&line, (ushort*)ipcSwitch, 0);
            uint procAt = WideStringFind(&line, (ushort*)procSwitch, 0);
            if (ipcAt != WideStringNpos && procAt != WideStringNpos)
            {
                // The name runs to the next space or the end of the line.
                uint start = ipcAt + 7;
                WideStringAssignRange(&name, &line, start, WideStringFind(&line, (ushort*)space, start) - start);
                WideStringAssign(&pipeName, (ushort*)pipePrefix);
                WideStringAppend(&pipeName, &name);
                if (WideStringSize(&name) != 0)
                {
                    SandboxPIServer* server = SandboxPIServerInit((SandboxPIServer*)@new(20));
                    exitCode = SandboxPIServerRun(server, instance, WideStringCStr(&pipeName), (uint)_wtol(WideStringAt(&line, procAt + 8)));
                    SandboxPIServerRelease(server);
                    delete((void*)server);
                }
            }
        }
        WideStringTidy(&line, true, 0);
        WideStringTidy(&name, true, 0);
        WideStringTidy(&pipeName, true, 0);
        return exitCode;
    }

    /// <summary>
    /// Watches the host process, creates the pipe, starts the service thread and pumps messages
    /// until the thread reports that it started or failed (or the host ends first), then waits
    /// until the host process or the service thread ends.
    /// </summary>
    internal static unsafe int SandboxPIServerRun(SandboxPIServer* self, HINSTANCE__* instance, ushort* pipeName, uint processId)
    {
        void** handles = stackalloc void*[3];
        uint started;
        void* thread;
        *(int*)self = (int)instance;
        // SYNCHRONIZE: the handle is only waited on.
        *(int*)((nint)self + 8) = (int)OpenProcess(1048576, 0, processId);
        if (*(int*)((nint)self + 8) == 0)
        {
            return 1;
        }
        // PIPE_ACCESS_DUPLEX | FILE_FLAG_OVERLAPPED, a byte pipe, one instance.
        void* pipe = CreateNamedPipeW(pipeName, 1073741827, 0, 1, 4096, 4096, 0, null);
        if (pipe == (void*)-1)
        {
            return 1;
        }
        *(int*)((nint)self + 4) = (int)pipe;
        SandboxPIServer.Context* context = ContextInit((SandboxPIServer.Context*)@new(8), self, pipe);
        thread = CreateThread(null, 0, (void*)Marshal.GetFunctionPointerForDelegate(ServerThreadStart), (void*)context, 0, null);
        handles[0] = (void*)*(int*)((nint)self + 12);
        handles[1] = (void*)*(int*)((nint)self + 16);
        handles[2] = (void*)*(int*)((nint)self + 8);
        started = WaitWithMessagePump(3, handles);
        if (started == 0)
        {
            handles[0] = (void*)*(int*)((nint)self + 8);
            handles[1] = thread;
            WaitForMultipleObjects(2, handles, 0, uint.MaxValue);
        }
        CloseHandle(thread);
        return started == 0 ? 0 : 1;
    }

    /// <summary>
    /// The service thread: connects the server end of the pipe, starts the service manager,
    /// signals whether it started, serves the channel until it ends, then stops the service
    /// manager. Returns the channel's status.
    /// </summary>
    internal static unsafe uint ServiceThreadRun(SandboxPIServer* self, SandboxPIServer.Context* context)
    {
        void* pipe = (void*)*(int*)((nint)context + 4);
        uint status = 1;
        delete((void*)context);
        CoInitializeEx(null, 2);
        g_ipc_transport = (PipeTransportWithMessagePump*)PipeWinInit((PipeWinWithMessagePump*)@new(4104));
        if (!PipeWinOpen((PipeWinWithMessagePump*)g_ipc_transport, pipe, true))
        {
            SignalInitEvent(self, (void*)*(int*)((nint)self + 16));
        }
        else
        {
            g_service_manager = ServiceManagerInit((SandboxPIServiceManager*)@new(20));
            SignalInitEvent(self, (void*)*(int*)((nint)self + 12));
            ipc.Channel* channel = ChannelInit((ipc.Channel*)@new(8), g_ipc_transport);
            MsgDispatch* dispatch = MsgDispatchInit((MsgDispatch*)@new(4));
            status = ChannelReceiveLoop(channel, dispatch);
            delete((void*)dispatch);
            delete((void*)channel);
        }
        ReleaseGlobals();
        CoUninitialize();
        return status;
    }

    /// <summary>
    /// Waits for any of the handles, dispatching window messages while it waits. Returns the
    /// index of the signalled handle.
    /// </summary>
    internal static unsafe uint WaitWithMessagePump(uint count, void** handles)
    {
        uint result;
        tagMSG message;
        // QS_ALLINPUT: any message wakes the wait; PM_REMOVE takes it off the queue.
        while ((result = MsgWaitForMultipleObjects(count, handles, 0, uint.MaxValue, 1279)) == count)
        {
            while (PeekMessageW(&message, null, 0, 0, 1) != 0)
            {
                TranslateMessage(&message);
                DispatchMessage(&message);
            }
        }
        return result;
    }

    /// <summary>
    /// No pipe (INVALID_HANDLE_VALUE) and no message pump yet.
    /// </summary>
    internal static unsafe PipeWinWithMessagePump* PipeWinInit(PipeWinWithMessagePump* self)
    {
        *(int*)self = -1;
        *(int*)((nint)self + 4) = 0;
        return self;
    }

    /// <summary>
    /// The server owns the pipe handle and closes it, so the pipe is only forgotten here.
    /// </summary>
    internal static unsafe void PipeWinRelease(PipeWinWithMessagePump* self)
    {
        *(int*)self = -1;
    }

    /// <summary>
    /// An OVERLAPPED with its own manual-reset event.
    /// </summary>
    internal static unsafe _OVERLAPPED* OverlappedInit(_OVERLAPPED* overlapped)
    {
        *(int*)((nint)overlapped + 16) = (int)CreateEventW(null, 1, 0, null);
        return overlapped;
    }

    /// <summary>
    /// Finishes an overlapped call on the pipe: unless it failed outright, waits for its event
    /// (pumping messages when the pipe was opened so) and reads its byte count. Closes the
    /// event.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool PipeWinComplete(PipeWinWithMessagePump* self, int started, _OVERLAPPED* overlapped, uint* count)
    {
        void* @event = (void*)*(int*)((nint)overlapped + 16);
        // ERROR_IO_PENDING: the call goes on, and its event tells when it is done.
        bool done = started != 0 || Marshal.GetLastWin32Error() == 997;
        if (done)
        {
            if (*(int*)((nint)self + 4) != 0)
            {
                WaitWithMessagePump(1, &@event);
            }
            else
            {
                WaitForMultipleObjects(1, &@event, 0, uint.MaxValue);
            }
            done = GetOverlappedResult((void*)*(int*)self, overlapped, count, 0) != 0;
        }
        CloseHandle(@event);
        return done;
    }

    /// <summary>
    /// Takes the server end of the pipe and waits until the plug-in connects. A client that
    /// connected before the call (ERROR_PIPE_CONNECTED) counts as connected.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool PipeWinOpen(PipeWinWithMessagePump* self, void* pipe, [MarshalAs(UnmanagedType.U1)] bool pump)
    {
        _OVERLAPPED overlapped = default;
        uint count;
        *(int*)self = (int)pipe;
        *(int*)((nint)self + 4) = pump ? 1 : 0;
        _OVERLAPPED* connect = OverlappedInit(&overlapped);
        int started = ConnectNamedPipe(pipe, connect);
        if (started == 0 && Marshal.GetLastWin32Error() == 535)
        {
            CloseHandle((void*)*(int*)((nint)connect + 16));
            return true;
        }
        return PipeWinComplete(self, started, connect, &count);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool PipeWinWrite(PipeWinWithMessagePump* self, void* buf, uint sz)
    {
        _OVERLAPPED overlapped = default;
        uint count;
        int started = WriteFile((void*)*(int*)self, buf, sz, null, OverlappedInit(&overlapped));
        return PipeWinComplete(self, started, &overlapped, &count) && count == sz;
    }

    /// <summary>
    /// Reads what the pipe holds, up to the 4096-byte buffer after the pipe. Returns the buffer,
    /// or null when the pipe is closed.
    /// </summary>
    internal static unsafe sbyte* TransportReceive(PipeTransportWithMessagePump* self, uint* sz)
    {
        _OVERLAPPED overlapped = default;
        sbyte* buffer = (sbyte*)((nint)self + 8);
        int started = ReadFile((void*)*(int*)self, (void*)buffer, 4096, null, OverlappedInit(&overlapped));
        if (!PipeWinComplete((PipeWinWithMessagePump*)self, started, &overlapped, sz) || *sz == 0)
        {
            return null;
        }
        return buffer;
    }

    internal static unsafe void TransportRelease(PipeTransportWithMessagePump* self)
    {
        PipeWinRelease((PipeWinWithMessagePump*)self);
    }

    /// <summary>
    /// The channel's receive loop: feeds what the transport reads to the decoder and hands each
    /// complete message to the handler that dispatch finds for its id. It ends when the pipe
    /// closes (status 0), on a malformed frame (uint.MaxValue), or when a handler answers with a
    /// failure status, which it returns.
    /// </summary>
    internal static unsafe uint ChannelReceiveLoop(ipc.Channel* self, MsgDispatch* dispatch)
    {
        ipc.Channel.RxHandler* handler = RxHandlerInit((ipc.Channel.RxHandler*)@new(712));
        ipc.Decoder* decoder = DecoderInit((ipc.Decoder*)@new(56), handler);
        ipc.WireType** args = stackalloc ipc.WireType*[10];
        uint status = 0;
        uint size;
        while (status == 0)
        {
            if (DecoderNeedsData(decoder))
            {
                sbyte* data = TransportReceive((PipeTransportWithMessagePump*)*(int*)self, &size);
                if (data == null)
                {
                    break;
                }
                DecoderAppend(decoder, data, size);
            }
            ipc.Decoder.Result result = DecoderProcess(decoder);
            if (result == ipc.Decoder.Result.Error)
            {
                status = uint.MaxValue;
            }
            else if (result == ipc.Decoder.Result.Complete)
            {
                int id = RxHandlerMessageId(handler);
                int count = (int)RxHandlerArgumentCount(handler);
                for (int index = 0; index != count; index++)
                {
                    args[index] = RxHandlerArgument(handler, (uint)index);
                }
                status = HandlerOnMessage(MsgDispatchFindHandler(dispatch, id), id, self, args, count);
                RxHandlerReset(handler);
                DecoderConsume(decoder);
            }
        }
        DecoderRelease(decoder);
        RxHandlerRelease(handler);
        delete((void*)decoder);
        delete((void*)handler);
        return status;
    }

    /// <summary>
    /// Sends a message whose one argument is an int.
    /// </summary>
    internal static unsafe uint ChannelSend(ipc.Channel* self, int msg_id, int value)
    {
        ipc.Encoder encoder = default;
        uint size;
        EncoderInit(&encoder, 1);
        EncoderPushInt(&encoder, (int)ipc.ArgType.Int);
        EncoderAppendInt(&encoder, (uint)value);
        EncoderSetMessageId(&encoder, msg_id);
        EncoderFinish(&encoder);
        void* buffer = EncoderGetBuffer(&encoder, &size);
        uint status = TransportSend((PipeTransportWithMessagePump*)*(int*)self, buffer, size);
        EncoderRelease(&encoder);
        return status;
    }
}
