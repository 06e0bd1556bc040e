/*
 * Starts a server process from wWinMain: it enables visual styles, sends failed assembly loads to
 * a folder read from the registry, and passes the process command line to the server start
 * routine. Beneath it sit helpers that work on raw memory: counted narrow and UTF-16 strings with
 * a small inline buffer, growable arrays of pointers, ints and bytes, a search tree with a
 * sentinel head that pairs int ids with MessageHandler pointers, and reference-counted BSTR
 * blocks. The Encoder functions build outgoing messages as 32-bit words and patch header words 1
 * and 3 in place. Incoming bytes go through the Decoder state machine (header, type words,
 * arguments, trailer) into an RxHandler argument list, and each service object forwards a received
 * message to its argument unpacker. Fields are reached through fixed byte offsets and pointers are
 * kept in 4-byte slots, so these layouts hold only where pointers are 32 bits.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Permissions;
using System.Resources;
using System.Reflection;
using System.Reflection.Emit;
using System.Diagnostics.CodeAnalysis;

#pragma warning disable 1591

internal partial class Module1
{
    /// <summary>
    /// Kernel32 DecodePointer reverses EncodePointer within the same process and returns the
    /// original pointer value.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [ReliabilityContract(global::System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, global::System.Runtime.ConstrainedExecution.Cer.Success)]
    public static extern unsafe void* DecodePointer(void* Ptr);

    /// <summary>
    /// Runtime export that returns the encoded form of a null pointer, so an encoded slot can be
    /// compared against it instead of against zero.
    /// </summary>
    [DllImport("MSVCR100.dll", EntryPoint = "_encoded_null", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [ReliabilityContract(global::System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, global::System.Runtime.ConstrainedExecution.Cer.Success)]
    public static extern unsafe void* _encoded_null();

    /// <summary>
    /// Kernel32 EncodePointer returns a process-specific encoding of the pointer, which
    /// DecodePointer in the same process turns back into the original.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [ReliabilityContract(global::System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, global::System.Runtime.ConstrainedExecution.Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    public static extern unsafe void* EncodePointer(void* Ptr);

    /// <summary>
    /// There is no DllImport here, and MethodImplOptions.Unmanaged marks the body as native code
    /// inside this module rather than an export of a named library.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint _wWinMainCRTStartup();

    /// <summary>
    /// Returns the whole command line, program name included, as a zero-terminated UTF-16 string
    /// owned by the system; wWinMain passes it on and does not free it.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe ushort* GetCommandLineW();

    /// <summary>
    /// Runs with the container object as its this pointer (ThisCall); the Tidy helpers call it on
    /// the container before they free its storage.
    /// </summary>
    [DllImport("MSVCP100.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void OrphanAll(std._Container_base0* p0);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* @new(uint p0);

    /// <summary>
    /// Frees a local memory block given its handle; LocalFree returns null when it succeeds.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* LocalFree(void* p0);

    /// <summary>
    /// Appends p1 to the zero-terminated p0 with no capacity limit; the bounded strcat_s takes an
    /// explicit size.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* strcat(sbyte* p0, sbyte* p1);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxDetectRethrow(void* p0);

    /// <summary>
    /// Closes a kernel handle and returns nonzero on success; SandboxPIServerRelease closes its
    /// event and pipe handles through this.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int CloseHandle(void* p0);

    /// <summary>
    /// p1 is the destination capacity in bytes, terminator included; AppendPathString passes 4096.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int strcat_s(sbyte* p0, uint p1, sbyte* p2);

    /// <summary>
    /// Parses a leading decimal integer from a UTF-16 string and returns 0 when no digits are
    /// found.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int _wtol(ushort* p0);

    /// <summary>
    /// p0 is reserved and must be null; p1 carries the COM concurrency-model flags for the calling
    /// thread.
    /// </summary>
    [DllImport("ole32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int CoInitializeEx(void* p0, uint p1);

    /// <summary>
    /// Frees a BSTR; BstrDataFree calls it for the string held in the first word of a data block.
    /// </summary>
    [DllImport("OLEAUT32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void SysFreeString(ushort* p0);

    /// <summary>
    /// Returns the byte length stored in the BSTR prefix, without the terminator; BstrDataInit uses
    /// it so that embedded zero characters are copied too.
    /// </summary>
    [DllImport("OLEAUT32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint SysStringByteLen(ushort* p0);

    /// <summary>
    /// Waits on p0 handles from the array p1. p2 nonzero waits for all of them, p3 is a timeout in
    /// milliseconds, and the return value identifies the signaled handle or the timeout.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint WaitForMultipleObjects(uint p0, void** p1, int p2, uint p3);

    /// <summary>
    /// Raises a native C++ exception from an object pointer and the throw metadata that describes
    /// its type.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    /// <summary>
    /// Works like WaitForMultipleObjects but also returns when input of the kinds in p4 arrives in
    /// the thread's queue, so a waiting thread can still handle window messages.
    /// </summary>
    [DllImport("USER32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint MsgWaitForMultipleObjects(uint p0, void** p1, int p2, uint p3, uint p4);

    /// <summary>
    /// Puts a COM object into the running state.
    /// </summary>
    [DllImport("ole32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int OleRun(IUnknown* p0);

    /// <summary>
    /// p1 nonzero requests manual reset and p2 nonzero starts the event signaled;
    /// SandboxPIServerInit passes zero for both, which gives unnamed auto-reset events that start
    /// unsignaled.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* CreateEventW(_SECURITY_ATTRIBUTES* p0, int p1, int p2, ushort* p3);

    /// <summary>
    /// Returns an event to the unsignaled state; this has no effect on an auto-reset event that is
    /// already unsignaled.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ResetEvent(void* p0);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* p0);

    /// <summary>
    /// p1 is the destination capacity in bytes; CopyPathString passes 4096.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int strcpy_s(sbyte* p0, uint p1, sbyte* p2);

    /// <summary>
    /// Ends the server side of a pipe connection; SandboxPIServerRelease calls it before it closes
    /// the same handle.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int DisconnectNamedPipe(void* p0);

    /// <summary>
    /// Turns virtual-key messages into character messages before DispatchMessageW delivers them.
    /// </summary>
    [DllImport("USER32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int TranslateMessage(tagMSG* p0);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    /// <summary>
    /// BstrDataFree releases the cached narrow copy of a BSTR through this call.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void FreeArray(void* p0);

    /// <summary>
    /// Shows a modal message box with narrow text and returns the identifier of the button that was
    /// pressed.
    /// </summary>
    [DllImport("USER32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int MessageBoxA(HWND__* p0, sbyte* p1, sbyte* p2, uint p3);

    /// <summary>
    /// Counts UTF-16 units up to the terminating zero; WideLength and, through it,
    /// WideStringAssignCString and WideStringFind rely on this count.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint wcslen(ushort* p0);

    /// <summary>
    /// Removes or peeks one message without blocking, as p4 directs, and returns nonzero when a
    /// message was retrieved.
    /// </summary>
    [DllImport("USER32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int PeekMessageW(tagMSG* p0, HWND__* p1, uint p2, uint p3, uint p4);

    /// <summary>
    /// Opens a handle to the process with id p2 and the access rights in p0; p1 controls whether
    /// child processes inherit the handle.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* OpenProcess(uint p0, int p1, uint p2);

    /// <summary>
    /// Runs a command string through the command interpreter and returns its status.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int system(sbyte* p0);

    /// <summary>
    /// Allocates a BSTR of p1 bytes copied from p0 and returns null on failure; BstrDataInit checks
    /// for that null.
    /// </summary>
    [DllImport("OLEAUT32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe ushort* SysAllocStringByteLen(sbyte* p0, uint p1);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    /// <summary>
    /// Creates one instance of a named pipe: p0 is the name, p1 the open mode, p2 the pipe mode, p3
    /// the instance limit, p4 and p5 the buffer sizes and p6 the default timeout.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* CreateNamedPipeW(ushort* p0, uint p1, uint p2, uint p3, uint p4, uint p5, uint p6, _SECURITY_ATTRIBUTES* p7);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* strcpy(sbyte* p0, sbyte* p1);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int SetEvent(void* p0);

    /// <summary>
    /// Counts bytes up to the first zero; NarrowLength forwards here, so narrow C strings end at
    /// their first zero byte.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint strlen(sbyte* p0);

    /// <summary>
    /// Atomically decrements and returns the new value; BstrDataRelease frees the block when that
    /// value reaches zero.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int InterlockedDecrement(int* p0);

    /// <summary>
    /// Atomically increments the reference count field of a BSTR data block.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int InterlockedIncrement(int* p0);

    [DllImport("ole32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void CoUninitialize();

    /// <summary>
    /// Copies p2 bytes and allows the two ranges to overlap; the erase and range-copy helpers
    /// depend on this when source and destination share one buffer.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* memmove(void* p0, void* p1, uint p2);

    /// <summary>
    /// Creates a COM object of class p0 and stores the interface p3 in *p4; ComPtrInit reaches it
    /// through ComPtrCreateInstance.
    /// </summary>
    [DllImport("ole32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int CoCreateInstance(_GUID* p0, IUnknown* p1, uint p2, _GUID* p3, void** p4);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void FreeAnsiBuffer(sbyte* p0);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void FreeAnsiString(sbyte* p0);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.exception* ExceptionInit(std.exception* p0, std.exception* p1);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe std.exception* ExceptionInit(std.exception* p0, sbyte** p1);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ExceptionRelease(std.exception* p0);

    [DllImport("USER32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int DispatchMessageW(tagMSG* p0);

    /// <summary>
    /// Byte copy for ranges that do not overlap; NarrowCopy and wmemcpy use it where source and
    /// destination are distinct buffers.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* memcpy(void* p0, void* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _amsg_exit(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    /// <summary>
    /// Suspends the calling thread for p0 milliseconds.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    /// <summary>
    /// Visual styles and the assembly resolver are both set up before the server starts. The full
    /// command line from GetCommandLineW goes to StartSandboxPIServer, and its return value becomes
    /// this function's exit code.
    /// </summary>
    internal static unsafe int wWinMain(HINSTANCE__* instance, HINSTANCE__* previousInstance, ushort* commandLineArgument, int showCommand)
    {
        // Visual styles apply only to windows created after this call, so it has to come first.
        System.Windows.Forms.Application.EnableVisualStyles();
        // The handler is attached before the server starts, so any failed assembly load during the
        // server's lifetime reaches ResolveAssembly.
        System.AppDomain.CurrentDomain.AssemblyResolve += new global::System.ResolveEventHandler(ResolveAssembly);
        int exitCode;
        ushort* commandLine = GetCommandLineW();
        exitCode = StartSandboxPIServer(instance, commandLine);
        return exitCode;
    }

    internal static global::System.Reflection.Assembly ResolveAssembly(object source, global::System.ResolveEventArgs e)
    {
        global::System.Reflection.AssemblyName requested = null;
        global::System.Reflection.Assembly result;
        string path;
        global::Microsoft.Win32.RegistryKey installKey = null;
        path = null;
        // AssemblyName parses the full display name, so only the simple name, without version,
        // culture or key token, goes into the file path.
        requested = new global::System.Reflection.AssemblyName(e.Name);
        // OpenSubKey with a single argument opens the key read-only under HKEY_LOCAL_MACHINE and
        // returns null when the key does not exist.
        installKey = global::Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\VelviZo Solutions\\InstallPath");
        if (installKey == null)
        {
            result = null;
        }
        else
        {
            // GetFullPath turns the stored value into an absolute path before the simple name plus
            // ".dll" is appended.
            path = global::System.IO.Path.Combine(global::System.IO.Path.GetFullPath(installKey.GetValue("Path", null).ToString()), string.Concat(requested.Name, ".dll"));
            // The key is closed before the file check, so it is not held open while the assembly
            // loads.
            installKey.Close();
            // The second test lowercases the name before it matches; the other three substrings
            // must match case exactly.
            if (requested.Name.Contains("ServiceProxyClass") || requested.Name.ToLower().Contains("telerik") || requested.Name.Contains("VelviZoCom") || requested.Name.Contains("XmlSerializers"))
            {
                global::System.Reflection.Assembly loaded;
                // File.Exists returns false for a missing or inaccessible file, so that case gives
                // null instead of a load exception.
                if (global::System.IO.File.Exists(path))
                    loaded = global::System.Reflection.Assembly.LoadFrom(path);
                else
                    loaded = null;
                result = loaded;
            }
            else
            {
                result = null;
            }
        }
        return result;
    }

    /// <summary>
    /// Placement form: it returns the caller's memory unchanged and allocates nothing, so an object
    /// is constructed in storage the caller already owns. size is not read.
    /// </summary>
    internal static unsafe void* @new(uint size, void* _Where)
    {
        return _Where;
    }

    internal static unsafe void delete(void* pointer, void* place)
    {
    }

    /// <summary>
    /// Scans at most _N UTF-16 units and returns a pointer to the first unit equal to _C, or null
    /// when none matches; _N of zero returns null without reading. Example: "abc" with _C 'c' and
    /// _N 3 returns _S + 2.
    /// </summary>
    internal static unsafe ushort* wmemchr(ushort* _S, ushort _C, uint _N)
    {
        for (;;)
        {
            if (0 >= _N)
            {
                return null;
            }
            if (_S[0] == _C)
            {
                break;
            }
            _S = _S + 1;
            _N--;
        }
        return _S;
    }

    /// <summary>
    /// Compares _N units in order and returns 0 when all are equal; otherwise it returns 1 or -1
    /// from the first differing pair, compared as unsigned 16-bit values. Example: {'a','c'}
    /// against {'a','b'} differs at index 1 and returns 1.
    /// </summary>
    internal static unsafe int wmemcmp(ushort* _S1, ushort* _S2, uint _N)
    {
        for (;;)
        {
            if (0 >= _N)
            {
                return 0;
            }
            if (_S1[0] != _S2[0])
            {
                break;
            }
            _S1 = _S1 + 1;
            _S2 = _S2 + 1;
            _N--;
        }
        // Only a mismatch reaches this line, because the loop exits early with 0 when every unit
        // matched, so the two values here are never equal.
        return _S1[0] >= _S2[0] ? 1 : -1;
    }

    /// <summary>
    /// Converts the unit count to bytes, two per UTF-16 unit, for memcpy; the ranges must not
    /// overlap.
    /// </summary>
    internal static unsafe ushort* wmemcpy(ushort* _S1, ushort* _S2, uint _N)
    {
        return (ushort*)memcpy((void*)_S1, (void*)_S2, _N * 2);
    }

    /// <summary>
    /// Converts units to bytes the same way as wmemcpy but uses memmove, so overlapping ranges are
    /// allowed; WideStringErase depends on this when it shifts a tail left.
    /// </summary>
    internal static unsafe ushort* wmemmove(ushort* _S1, ushort* _S2, uint _N)
    {
        return (ushort*)memmove((void*)_S1, (void*)_S2, _N * 2);
    }

    /// <summary>
    /// Traits-style compare that returns wmemcmp's 0, 1 or -1 rather than a difference of values.
    /// </summary>
    internal static unsafe int WideCompare(ushort* _First1, ushort* _First2, uint _Count)
    {
        return wmemcmp(_First1, _First2, _Count);
    }

    internal static unsafe uint WideLength(ushort* _First)
    {
        return wcslen(_First);
    }

    internal static unsafe ushort* WideCopy(ushort* _First1, ushort* _First2, uint _Count)
    {
        return wmemcpy(_First1, _First2, _Count);
    }

    /// <summary>
    /// Takes the unit to find by pointer and returns its first occurrence within _Count units, or
    /// null.
    /// </summary>
    internal static unsafe ushort* WideFind(ushort* _First, uint _Count, ushort* _Ch)
    {
        return wmemchr(_First, _Ch[0], _Count);
    }

    internal static unsafe ushort* WideMove(ushort* _First1, ushort* _First2, uint _Count)
    {
        return wmemmove(_First1, _First2, _Count);
    }

    /// <summary>
    /// Copies one UTF-16 unit from _Right into _Left.
    /// </summary>
    internal static unsafe void WideAssign(ushort* _Left, ushort* _Right)
    {
        _Left[0] = _Right[0];
    }

    internal static unsafe uint NarrowLength(sbyte* _First)
    {
        return strlen(_First);
    }

    /// <summary>
    /// Copies _Count bytes with memcpy; the ranges must not overlap, otherwise NarrowMove is the
    /// call to use.
    /// </summary>
    internal static unsafe sbyte* NarrowCopy(sbyte* _First1, sbyte* _First2, uint _Count)
    {
        return (sbyte*)memcpy((void*)_First1, (void*)_First2, _Count);
    }

    /// <summary>
    /// Copies _Count bytes with memmove, which allows overlapping ranges; StringErase shifts tails
    /// through this.
    /// </summary>
    internal static unsafe sbyte* NarrowMove(sbyte* _First1, sbyte* _First2, uint _Count)
    {
        return (sbyte*)memmove((void*)_First1, (void*)_First2, _Count);
    }

    internal static unsafe void NarrowAssign(sbyte* _Left, sbyte* _Right)
    {
        _Left[0] = _Right[0];
    }

    /// <summary>
    /// Iterators here keep no link to their container, so adopting one records nothing; the
    /// iterator init helpers still pass their container through it.
    /// </summary>
    internal static unsafe void AdoptIterator(std._Iterator_base0* iterator, void* container)
    {
    }

    /// <summary>
    /// Delivers the message to its window procedure through the wide-character API.
    /// </summary>
    internal static unsafe int DispatchMessage(tagMSG* lpMsg)
    {
        return DispatchMessageW(lpMsg);
    }

    /// <summary>
    /// Two 4-byte words: the size at offset 0 and the buffer pointer at offset 4. WireTypeSet for a
    /// ByteArray reads both back, and the buffer is referenced, not copied.
    /// </summary>
    internal static unsafe ipc.ByteArray* ByteArrayInit(ipc.ByteArray* self, uint sz, sbyte* buf)
    {
        *(int*)self = (int)sz;
        *(int*)((nint)self + 4) = (int)buf;
        return self;
    }

    /// <summary>
    /// The type id is the word at byte 60 of the object; MultiTypeSetId writes the same slot.
    /// </summary>
    internal static unsafe int MultiTypeGetId(ipc.MultiType* self)
    {
        return *(int*)((nint)self + 60);
    }

    internal static unsafe void MultiTypeSetId(ipc.MultiType* self, int id)
    {
        *(int*)((nint)self + 60) = id;
    }

    /// <summary>
    /// Returns the first word as a pointer; the scalar setters below all write this same word.
    /// </summary>
    internal static unsafe void* WireTypeGetPointer(ipc.WireType* self)
    {
        return (void*)*(int*)self;
    }

    internal static unsafe void WireTypeGetString(ipc.WireType* self, std.NarrowString* @out)
    {
        StringCopyInit(@out, (std.NarrowString*)((nint)self + 4));
    }

    /// <summary>
    /// The wide string member starts at byte 32, after the narrow one at byte 4.
    /// </summary>
    internal static unsafe void WireTypeGetWideString(ipc.WireType* self, std.WideString* @out)
    {
        WideStringCopyInit(@out, (std.WideString*)((nint)self + 32));
    }

    /// <summary>
    /// The int, uint, long and ulong setters all write the same first word with the bit pattern
    /// unchanged, so a uint above int.MaxValue reads back negative through an int view; for example
    /// 4294967295 becomes -1.
    /// </summary>
    internal static unsafe void WireTypeSet(ipc.WireType* self, int v)
    {
        *(int*)self = v;
    }

    internal static unsafe void WireTypeSet(ipc.WireType* self, uint v)
    {
        *(int*)self = (int)v;
    }

    internal static unsafe void WireTypeSetLong(ipc.WireType* self, int v)
    {
        *(int*)self = v;
    }

    internal static unsafe void WireTypeSetULong(ipc.WireType* self, uint v)
    {
        *(int*)self = (int)v;
    }

    /// <summary>
    /// The word is cleared first so that a later read of the whole word sees only this byte. On
    /// little-endian hardware, storing -1 leaves the word at 0x000000FF rather than keeping stale
    /// upper bytes.
    /// </summary>
    internal static unsafe void WireTypeSet(ipc.WireType* self, sbyte v)
    {
        *(int*)self = 0;
        *(sbyte*)self = v;
    }

    /// <summary>
    /// Clears the word before writing 16 bits, so the upper half reads as zero; for example 0xFFFF
    /// leaves 0x0000FFFF.
    /// </summary>
    internal static unsafe void WireTypeSet(ipc.WireType* self, ushort v)
    {
        *(int*)self = 0;
        *(ushort*)self = v;
    }

    /// <summary>
    /// The int cast truncates the pointer to 32 bits, which matches the 4-byte slot.
    /// </summary>
    internal static unsafe void WireTypeSet(ipc.WireType* self, void* v)
    {
        *(int*)self = (int)v;
    }

    /// <summary>
    /// A null C string becomes -1 in the value word with type id 8, which keeps null distinct from
    /// an empty string. Otherwise the text is copied into the narrow string at byte 4, up to its
    /// first zero byte, and the id is left as it was.
    /// </summary>
    internal static unsafe void WireTypeSet(ipc.WireType* self, sbyte* pc)
    {
        if (pc == null)
        {
            *(int*)self = -1;
            MultiTypeSetId((ipc.MultiType*)self, 8);
        }
        else
        {
            StringAssign((std.NarrowString*)((nint)self + 4), pc);
        }
    }

    /// <summary>
    /// Copies the whole of v into the narrow string member; v keeps its own storage.
    /// </summary>
    internal static unsafe void WireTypeSet(ipc.WireType* self, std.NarrowString* v)
    {
        StringAssignCopy((std.NarrowString*)((nint)self + 4), v);
    }

    /// <summary>
    /// The UTF-16 counterpart: null becomes -1 with type id 9, and other input is copied into the
    /// wide string member at byte 32.
    /// </summary>
    internal static unsafe void WireTypeSet(ipc.WireType* self, ushort* pc)
    {
        if (pc == null)
        {
            *(int*)self = -1;
            MultiTypeSetId((ipc.MultiType*)self, 9);
        }
        else
        {
            WideStringAssign((std.WideString*)((nint)self + 32), pc);
        }
    }

    internal static unsafe void WireTypeSet(ipc.WireType* self, std.WideString* v)
    {
        WideStringAssign((std.WideString*)((nint)self + 32), v);
    }

    /// <summary>
    /// A ByteArray whose buffer word at byte 4 is zero becomes -1 with type id 10. Otherwise size
    /// bytes are copied into the narrow string member with an explicit length, so embedded zero
    /// bytes survive. Example: size 3 with buffer {1,0,2} stores a 3-byte string.
    /// </summary>
    internal static unsafe void WireTypeSet(ipc.WireType* self, ipc.ByteArray* ba)
    {
        if (*(int*)((nint)ba + 4) == 0)
        {
            *(int*)self = -1;
            MultiTypeSetId((ipc.MultiType*)self, 10);
        }
        else
        {
            StringAssign((std.NarrowString*)((nint)self + 4), (sbyte*)*(int*)((nint)ba + 4), (uint)(*(int*)ba));
        }
    }

    /// <summary>
    /// Empties the word buffer and writes four header words: the constant DecoderReadHeader checks
    /// first, a message-id slot at word 1 for EncoderSetMessageId, the argument count, and a size
    /// slot at word 3 for EncoderSetSize. It returns true unconditionally.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool EncoderInit(ipc.Encoder* self, int count)
    {
        PtrVectorClear((std.ax*)self);
        // Reserves count * 5 words of capacity; three arguments, for example, reserve 15 words.
        PtrVectorReallocate((std.ax*)self, (uint)(count * 5));
        // Sizes the buffer to count + 5 words so that the cursor writes from EncoderPushInt fall
        // inside it: with count 2, the header takes words 0-3, the type words 4-5, and
        // EncoderFinish's first constant word 6.
        PtrVectorResize((std.ax*)self, (uint)(count + 5));
        *(int*)((nint)self + 16) = -1;
        // The cursor at byte 16 starts at -1, so the first EncoderPushInt pre-increments it to
        // index 0.
        EncoderPushInt(self, 1297044043);
        EncoderPushInt(self, 0);
        EncoderPushInt(self, count);
        EncoderPushInt(self, 0);
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool EncoderFinish(ipc.Encoder* self)
    {
        // Written through the cursor into the last reserved word, while the second constant goes
        // through EncoderAppendInt.
        EncoderPushInt(self, 1263685453);
        EncoderAppendInt(self, 1196310850);
        // Runs last, so the count stored in word 3 includes both closing words.
        EncoderSetSize(self);
        return true;
    }

    /// <summary>
    /// Emits a type word with bit 30 set to mark a narrow string, then the byte length, then the
    /// packed characters when there are any; an empty string adds only the type and length words.
    /// DecoderReadArguments tests the same bit to route the argument to DecoderReadString.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool EncoderAddString(ipc.Encoder* self, std.NarrowString* s, int tag)
    {
        EncoderPushInt(self, tag | 1073741824);
        EncoderAppendInt(self, StringSize(s));
        // The size check keeps an empty string from producing the single zero word that
        // EncoderPushString's do-while would emit.
        if (StringSize(s) != 0)
        {
            EncoderPushString(self, s);
        }
        return true;
    }

    /// <summary>
    /// Same as the narrow form, but the type word carries bit 31 and the length counts UTF-16
    /// units, not bytes; DecoderReadArguments routes this bit to DecoderReadWideString.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool EncoderAddWideString(ipc.Encoder* self, std.WideString* s, int tag)
    {
        EncoderPushInt(self, tag | int.MinValue);
        EncoderAppendInt(self, WideStringSize(s));
        if (WideStringSize(s) != 0)
        {
            EncoderPushWideString(self, s);
        }
        return true;
    }

    /// <summary>
    /// Returns the start of the word buffer and writes its length in bytes, four per word; 12 words
    /// give 48.
    /// </summary>
    internal static unsafe void* EncoderGetBuffer(ipc.Encoder* self, uint* sz)
    {
        *(int*)sz = (int)PtrVectorSize((std.ax*)self) * 4;
        return (void*)PtrVectorAt((std.ax*)self, 0);
    }

    /// <summary>
    /// Overwrites header word 1; the buffer must already be sized by EncoderInit, since PtrVectorAt
    /// does no bounds check.
    /// </summary>
    internal static unsafe void EncoderSetMessageId(ipc.Encoder* self, int id)
    {
        *(int*)PtrVectorAt((std.ax*)self, 1) = id;
    }

    /// <summary>
    /// Pre-increments the cursor at byte 16 and writes v at that index through PtrVectorAt, which
    /// checks no bounds. Callers must stay within the count + 5 words that EncoderInit sized.
    /// </summary>
    internal static unsafe void EncoderPushInt(ipc.Encoder* self, int v)
    {
        int index;
        index = *(int*)((nint)self + 16) + 1;
        *(int*)((nint)self + 16) = index;
        *(int*)PtrVectorAt((std.ax*)self, (uint)index) = v;
    }

    /// <summary>
    /// Stores the element count, in 4-byte words rather than bytes, into header word 3.
    /// </summary>
    internal static unsafe void EncoderSetSize(ipc.Encoder* self)
    {
        *(int*)PtrVectorAt((std.ax*)self, 3) = (int)PtrVectorSize((std.ax*)self);
    }

    /// <summary>
    /// Places the byte in lane offset of a 32-bit word. The byte cast zero-extends, so a negative
    /// char does not fill the high bits. Example: 'B' (0x42) at offset 2 gives 0x00420000.
    /// </summary>
    internal static unsafe uint EncoderPackChar(ipc.Encoder* self, sbyte c, int offset)
    {
        return (uint)(byte)c << (offset * 8);
    }

    /// <summary>
    /// The handle is the first word, and the test compares it with -1, the Win32 invalid-handle
    /// value.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool PipeIsValid(PipeWinWithMessagePump* self)
    {
        return -1 != *(int*)self;
    }

    /// <summary>
    /// Treats the transport as its pipe object at the same address and maps a successful write to 0
    /// and a failed one to -4. Returned as uint, the failure reads as 4294967292.
    /// </summary>
    internal static unsafe uint TransportSend(PipeTransportWithMessagePump* self, void* buf, uint sz)
    {
        int status;
        if (PipeWinWrite((PipeWinWithMessagePump*)self, buf, sz))
        {
            status = 0;
        }
        else
        {
            status = -4;
        }
        return (uint)status;
    }

    /// <summary>
    /// Frees the service manager and the transport, then resets both globals to null, so a second
    /// call finds nothing to free. The transport goes through TransportDelete with flag 1, so its
    /// members are released before its memory.
    /// </summary>
    internal static unsafe void ReleaseGlobals()
    {
        if (g_service_manager != null)
        {
            delete((void*)g_service_manager);
        }
        g_service_manager = null;
        if (g_ipc_transport != null)
        {
            PipeTransportWithMessagePump* transport;
            transport = g_ipc_transport;
            if (transport != null)
            {
                TransportDelete(transport, 1);
            }
        }
        g_ipc_transport = null;
    }

    /// <summary>
    /// Releases the members in every case and frees the object itself only when bit 0 of flags is
    /// set; it returns self either way, and the caller must not use that pointer after a freeing
    /// call.
    /// </summary>
    internal static unsafe void* TransportDelete(PipeTransportWithMessagePump* self, uint flags)
    {
        TransportRelease(self);
        if ((flags & 1) != 0)
        {
            delete((void*)self);
        }
        return (void*)self;
    }

    /// <summary>
    /// The base handler accepts no message id and returns false for every id.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool HandlerAcceptsMessage(MessageHandler* self, int id)
    {
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool HandlerAcceptsReply(MessageHandler* self, int id)
    {
        return false;
    }

    /// <summary>
    /// Returns uint.MaxValue for any message. MsgDispatchFindHandler hands out the dispatcher
    /// itself, initialized as this receiver, when no handler is registered for an id.
    /// </summary>
    internal static unsafe uint BadMessageOnMessage(BadMessageRecv* self, int messageId, ipc.Channel* channel, ipc.WireType** args, int count)
    {
        return uint.MaxValue;
    }

    /// <summary>
    /// Initializes the dispatcher's base as a bad-message receiver, which is why
    /// MsgDispatchFindHandler can return the dispatcher itself as the fallback handler.
    /// </summary>
    internal static unsafe MsgDispatch* MsgDispatchInit(MsgDispatch* self)
    {
        BadMessageRecvInit((BadMessageRecv*)self);
        return self;
    }

    /// <summary>
    /// Looks the id up in the service manager. When nothing is registered it returns the dispatcher
    /// cast to a handler, so the caller still gets a handler object, one whose OnMessage yields
    /// uint.MaxValue.
    /// </summary>
    internal static unsafe MessageHandler* MsgDispatchFindHandler(MsgDispatch* self, int msg_id)
    {
        MessageHandler* result;
        MessageHandler* handler;
        handler = ServiceManagerFindHandler(msg_id);
        if (handler != null)
        {
            result = handler;
        }
        else
        {
            result = (MessageHandler*)self;
        }
        return result;
    }

    /// <summary>
    /// This dispatcher carries no per-message context and returns null.
    /// </summary>
    internal static unsafe void* MsgDispatchGetContext(MsgDispatch* self)
    {
        return null;
    }

    /// <summary>
    /// Words 0, 1 and 2 start at zero; word 1 later holds the pipe handle and word 2 another handle
    /// that release closes. Words 3 and 4 hold two unnamed auto-reset events that start unsignaled.
    /// If CreateEventW fails, its null result is stored as zero.
    /// </summary>
    internal static unsafe SandboxPIServer* SandboxPIServerInit(SandboxPIServer* self)
    {
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
        *(int*)((nint)self + 12) = (int)CreateEventW(null, 0, 0, null);
        *(int*)((nint)self + 16) = (int)CreateEventW(null, 0, 0, null);
        return self;
    }

    /// <summary>
    /// The handle in word 2 is closed first. The pipe in word 1 is then disconnected before its
    /// handle is closed, so the connection ends before the handle goes away. Zero slots are
    /// skipped, while the two events at words 3 and 4 are closed unconditionally.
    /// </summary>
    internal static unsafe void SandboxPIServerRelease(SandboxPIServer* self)
    {
        if (*(int*)((nint)self + 8) != 0)
        {
            CloseHandle((void*)*(int*)((nint)self + 8));
            *(int*)((nint)self + 8) = 0;
        }
        if (*(int*)self != 0)
        {
            *(int*)self = 0;
        }
        if (*(int*)((nint)self + 4) != 0)
        {
            DisconnectNamedPipe((void*)*(int*)((nint)self + 4));
            CloseHandle((void*)*(int*)((nint)self + 4));
            *(int*)((nint)self + 4) = 0;
        }
        CloseHandle((void*)*(int*)((nint)self + 12));
        CloseHandle((void*)*(int*)((nint)self + 16));
    }

    /// <summary>
    /// Bundles the server pointer in word 0 with a pipe handle in word 1, so code that receives a
    /// single void* can recover both; ServerThreadProc reads word 0 back.
    /// </summary>
    internal static unsafe SandboxPIServer.Context* ContextInit(SandboxPIServer.Context* self, SandboxPIServer* ob, void* pipe)
    {
        *(int*)self = (int)ob;
        *(int*)((nint)self + 4) = (int)pipe;
        return self;
    }

    /// <summary>
    /// Sets the event the caller supplies, which releases one thread waiting on it; the server
    /// object itself is not read.
    /// </summary>
    internal static unsafe void SignalInitEvent(SandboxPIServer* self, void* pisdk_init_event)
    {
        SetEvent(pisdk_init_event);
    }

    /// <summary>
    /// Each argument wrapper holds one pointer to its WireType array in word 0. Nothing is copied,
    /// so the array must outlive the wrapper; the overloads below follow the same layout.
    /// </summary>
    internal static unsafe PluginCanRunArgument* ArgumentInit(PluginCanRunArgument* self, ipc.WireType* wt)
    {
        *(int*)self = (int)wt;
        return self;
    }

    internal static unsafe ShowWelcomePageArgument* ArgumentInit(ShowWelcomePageArgument* self, ipc.WireType* wt)
    {
        *(int*)self = (int)wt;
        return self;
    }

    internal static unsafe ShowAboutDialogArgument* ArgumentInit(ShowAboutDialogArgument* self, ipc.WireType* wt)
    {
        *(int*)self = (int)wt;
        return self;
    }

    internal static unsafe SaveToSharePointArgument* ArgumentInit(SaveToSharePointArgument* self, ipc.WireType* wt)
    {
        *(int*)self = (int)wt;
        return self;
    }

    internal static unsafe UrlIsAValidSharePointLocationArgument* ArgumentInit(UrlIsAValidSharePointLocationArgument* self, ipc.WireType* wt)
    {
        *(int*)self = (int)wt;
        return self;
    }

    internal static unsafe ThereIsALocalLocationArgument* ArgumentInit(ThereIsALocalLocationArgument* self, ipc.WireType* wt)
    {
        *(int*)self = (int)wt;
        return self;
    }

    internal static unsafe OpenFromExplorerAppArgument* ArgumentInit(OpenFromExplorerAppArgument* self, ipc.WireType* wt)
    {
        *(int*)self = (int)wt;
        return self;
    }

    internal static unsafe LaunchUrlArgument* ArgumentInit(LaunchUrlArgument* self, ipc.WireType* wt)
    {
        *(int*)self = (int)wt;
        return self;
    }

    /// <summary>
    /// Shares the other wrapper's data block and bumps its reference count, releasing the block it
    /// held; no string copy is made.
    /// </summary>
    [SpecialName]
    internal static unsafe _bstr_t* BstrAssign(_bstr_t* self, _bstr_t* s)
    {
        int data = *(int*)s;
        // The source's count is raised before the old block is released, so assigning a wrapper to
        // itself keeps the count above zero: a count of 1 goes to 2, then back to 1.
        BstrAddRef(s);
        BstrFree(self);
        *(int*)self = data;
        return self;
    }

    /// <summary>
    /// Drops this wrapper's reference to its data block and clears the wrapper's pointer.
    /// </summary>
    internal static unsafe void BstrRelease(_bstr_t* self)
    {
        BstrFree(self);
    }

    /// <summary>
    /// Returns the BSTR held in the data block's first word, or null when the wrapper holds no
    /// block; the block keeps ownership of the string.
    /// </summary>
    internal static unsafe ushort* BstrGetWide(_bstr_t* self)
    {
        int data;
        if (*(int*)self != 0)
        {
            data = *(int*)BstrDataGetWide((_bstr_t.Data_t*)*(int*)self);
        }
        else
        {
            data = 0;
        }
        return (ushort*)data;
    }

    /// <summary>
    /// Raises the reference count of the held block; a wrapper with no block is left unchanged.
    /// </summary>
    internal static unsafe void BstrAddRef(_bstr_t* self)
    {
        if (*(int*)self != 0)
        {
            BstrDataAddRef((_bstr_t.Data_t*)*(int*)self);
        }
    }

    /// <summary>
    /// Drops one reference and clears the wrapper's pointer, so a second free on the same wrapper
    /// does nothing.
    /// </summary>
    internal static unsafe void BstrFree(_bstr_t* self)
    {
        if (*(int*)self != 0)
        {
            BstrDataRelease((_bstr_t.Data_t*)*(int*)self);
            *(int*)self = 0;
        }
    }

    /// <summary>
    /// Data block layout: word 0 holds the BSTR, word 1 a narrow copy that starts null and is built
    /// on demand, and word 2 the reference count, which starts at 1. The narrow input is converted
    /// into a new BSTR.
    /// </summary>
    internal static unsafe _bstr_t.Data_t* BstrDataInit(_bstr_t.Data_t* self, sbyte* s)
    {
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 1;
        *(int*)self = (int)AnsiToBstr(s);
        return self;
    }

    /// <summary>
    /// With fCopy, the BSTR is duplicated byte for byte from its stored length, so embedded zeros
    /// are kept and the caller keeps its own string. Without fCopy, the block stores the given
    /// pointer and SysFreeString releases it in BstrDataFree. A null bstr is stored as null.
    /// </summary>
    internal static unsafe _bstr_t.Data_t* BstrDataInit(_bstr_t.Data_t* self, ushort* bstr, [MarshalAs(UnmanagedType.U1)] bool fCopy)
    {
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 1;
        if (fCopy && bstr != null)
        {
            *(int*)self = (int)SysAllocStringByteLen((sbyte*)bstr, SysStringByteLen(bstr));
            if (*(int*)self == 0)
            {
                // A failed allocation raises a COM error, so a live block is never left holding a
                // null copy.
                _com_issue_error(-2147024882);
            }
        }
        else
        {
            *(int*)self = (int)bstr;
        }
        return self;
    }

    /// <summary>
    /// Increments the count at byte 8 atomically, then returns the value read from that field.
    /// </summary>
    internal static unsafe uint BstrDataAddRef(_bstr_t.Data_t* self)
    {
        InterlockedIncrement((int*)((nint)self + 8));
        return (uint)(*(int*)((nint)self + 8));
    }

    /// <summary>
    /// Returns the count after decrementing it. At zero, the block frees its strings and its own
    /// memory, so self must not be used afterwards. Example: count 2 returns 1 and the block stays;
    /// count 1 returns 0 and the block is freed.
    /// </summary>
    internal static unsafe uint BstrDataRelease(_bstr_t.Data_t* self)
    {
        _bstr_t.Data_t* data;
        uint count = (uint)InterlockedDecrement((int*)((nint)self + 8));
        if (count == 0)
        {
            data = self;
            if (data != null)
            {
                BstrDataDelete(data, 1);
            }
        }
        return count;
    }

    /// <summary>
    /// The BSTR is the first word, so the block's address is also a pointer to that BSTR slot.
    /// </summary>
    internal static unsafe ushort** BstrDataGetWide(_bstr_t.Data_t* self)
    {
        return (ushort**)self;
    }

    /// <summary>
    /// Builds the narrow copy on the first request and caches it in word 1. Later calls return that
    /// same buffer, which BstrDataFree releases together with the block.
    /// </summary>
    internal static unsafe sbyte* BstrDataGetAnsi(_bstr_t.Data_t* self)
    {
        if (*(int*)((nint)self + 4) == 0)
        {
            *(int*)((nint)self + 4) = (int)BstrToAnsi((ushort*)*(int*)self);
        }
        return (sbyte*)*(int*)((nint)self + 4);
    }

    internal static unsafe void* BstrDataAllocate(uint sz)
    {
        return @new(sz);
    }

    internal static unsafe void BstrDataDestroy(_bstr_t.Data_t* self)
    {
        BstrDataFree(self);
    }

    /// <summary>
    /// Frees the BSTR with SysFreeString and the cached narrow copy with FreeArray, skipping either
    /// one when it is null. The fields are not cleared afterwards, so this must not run twice on
    /// one block.
    /// </summary>
    internal static unsafe void BstrDataFree(_bstr_t.Data_t* self)
    {
        if (*(int*)self != 0)
        {
            SysFreeString((ushort*)*(int*)self);
        }
        if (*(int*)((nint)self + 4) != 0)
        {
            FreeArray((void*)*(int*)((nint)self + 4));
        }
    }

    /// <summary>
    /// The error code is the word at byte 4 of the error object.
    /// </summary>
    internal static unsafe int ComErrorGetCode(_com_error* self)
    {
        return *(int*)((nint)self + 4);
    }

    /// <summary>
    /// Frees the block's strings in every case and its memory only when bit 0 of flags is set;
    /// BstrDataRelease passes 1.
    /// </summary>
    internal static unsafe void* BstrDataDelete(_bstr_t.Data_t* self, uint flags)
    {
        BstrDataDestroy(self);
        if ((flags & 1) != 0)
        {
            delete((void*)self);
        }
        return (void*)self;
    }

    /// <summary>
    /// Each service keeps its argument-unpacking member at byte 5 of the object, and every overload
    /// below forwards the raw message there and returns the unpacker's status unchanged.
    /// </summary>
    internal static unsafe uint ServiceOnMessage(PluginCanRunSvc* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return ArgsDispatch((ipc.PluginCanRunArgs*)((nint)self + 5), msg_id, ch, args, count);
    }

    internal static unsafe uint ServiceOnMessage(ShowWelcomePageSvc* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return ArgsDispatch((ipc.ShowWelcomePageArgs*)((nint)self + 5), msg_id, ch, args, count);
    }

    internal static unsafe uint ServiceOnMessage(ShowAboutDialogSvc* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return ArgsDispatch((ipc.ShowAboutDialogArgs*)((nint)self + 5), msg_id, ch, args, count);
    }

    internal static unsafe uint ServiceOnMessage(SaveToSharePointSvc* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return ArgsDispatch((ipc.SaveToSharePointArgs*)((nint)self + 5), msg_id, ch, args, count);
    }

    internal static unsafe uint ServiceOnMessage(UrlIsAValidSharePointLocationSvc* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return ArgsDispatch((ipc.UrlIsAValidSharePointLocationArgs*)((nint)self + 5), msg_id, ch, args, count);
    }

    internal static unsafe uint ServiceOnMessage(ThereIsALocalLocationSvc* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return ArgsDispatch((ipc.ThereIsALocalLocationArgs*)((nint)self + 5), msg_id, ch, args, count);
    }

    internal static unsafe uint ServiceOnMessage(OpenFromExplorerAppSvc* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return ArgsDispatch((ipc.OpenFromExplorerAppArgs*)((nint)self + 5), msg_id, ch, args, count);
    }

    internal static unsafe uint ServiceOnMessage(LaunchUrlSvc* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return ArgsDispatch((ipc.LaunchUrlArgs*)((nint)self + 5), msg_id, ch, args, count);
    }

    /// <summary>
    /// Releases the tree that backs the map, its nodes included.
    /// </summary>
    internal static unsafe void MapDestroy(std.aw* self)
    {
        TreeRelease((std.ca*)self);
    }

    /// <summary>
    /// Assigns the whole of _Right; ForwardString returns its argument unchanged, so this takes the
    /// same path as StringAssignCopy.
    /// </summary>
    internal static unsafe std.NarrowString* StringAssign(std.NarrowString* self, std.NarrowString* _Right)
    {
        return StringAssignAll(self, ForwardString(_Right));
    }

    internal static unsafe std.NarrowString* StringAssignCopy(std.NarrowString* self, std.NarrowString* _Right)
    {
        return StringAssignAll(self, _Right);
    }

    internal static unsafe std.NarrowString* StringAssign(std.NarrowString* self, sbyte* _Ptr)
    {
        return StringAssignCString(self, _Ptr);
    }

    /// <summary>
    /// Returns a pointer to byte _Off with no check against the size or capacity.
    /// </summary>
    internal static unsafe sbyte* StringAt(std.NarrowString* self, uint _Off)
    {
        return (sbyte*)((nint)StringPtr(self) + (int)_Off);
    }

    internal static unsafe sbyte* StringCStr(std.NarrowString* self)
    {
        return StringPtr(self);
    }

    /// <summary>
    /// The length is the word at byte 16, and the capacity excluding the terminator is at byte 20.
    /// </summary>
    internal static unsafe uint StringSize(std.NarrowString* self)
    {
        return (uint)(*(int*)((nint)self + 16));
    }

    internal static unsafe std.WideString* WideStringAssign(std.WideString* self, std.WideString* _Right)
    {
        return WideStringAssignAll(self, _Right);
    }

    internal static unsafe std.WideString* WideStringAssign(std.WideString* self, ushort* _Ptr)
    {
        return WideStringAssignCString(self, _Ptr);
    }

    /// <summary>
    /// Offsets count UTF-16 units, so _Off is doubled to get bytes.
    /// </summary>
    internal static unsafe ushort* WideStringAt(std.WideString* self, uint _Off)
    {
        return (ushort*)((nint)WideStringPtr(self) + (int)(_Off * 2));
    }

    internal static unsafe ushort* WideStringCStr(std.WideString* self)
    {
        return WideStringPtr(self);
    }

    internal static unsafe uint WideStringSize(std.WideString* self)
    {
        return (uint)(*(int*)((nint)self + 16));
    }

    /// <summary>
    /// When _Val points into the vector's own storage, its index is saved before any growth and the
    /// value is re-read from the new buffer afterwards, because growing frees the old one.
    /// Otherwise the value is copied directly. Either way the end pointer at byte 4 moves up by one
    /// 4-byte slot.
    /// </summary>
    internal static unsafe void PtrVectorPushBack(std.ax* self, void** _Val)
    {
        void** element;
        if (PtrVectorInside(self, PtrValueRef(_Val)))
        {
            element = PtrValueRef(_Val);
            // Index in elements: the byte distance from begin divided by 4.
            uint index = (uint)(((nint)element - *(int*)self) >> 2);
            // End equals capacity-end, so there is no free slot and storage must grow first.
            if (*(int*)((nint)self + 4) == *(int*)((nint)self + 8))
            {
                PtrVectorReserve(self, 1);
            }
            PtrVectorOrphanRange(self, (void**)*(int*)((nint)self + 4), (void**)*(int*)((nint)self + 4));
            // The source address is rebuilt from the saved index, which stays correct after
            // reallocation. Example: pushing element 2 of a full four-slot vector grows it, then
            // copies begin[2] into begin[4].
            PtrConstruct((std.cf*)((nint)self + 12), (void**)*(int*)((nint)self + 4), PtrForward((void**)(*(int*)self + (int)(index * 4))));
            *(int*)((nint)self + 4) = *(int*)((nint)self + 4) + 4;
        }
        else
        {
            if (*(int*)((nint)self + 4) == *(int*)((nint)self + 8))
            {
                PtrVectorReserve(self, 1);
            }
            PtrVectorOrphanRange(self, (void**)*(int*)((nint)self + 4), (void**)*(int*)((nint)self + 4));
            PtrConstruct((std.cf*)((nint)self + 12), (void**)*(int*)((nint)self + 4), PtrForward(_Val));
            *(int*)((nint)self + 4) = *(int*)((nint)self + 4) + 4;
        }
    }

    /// <summary>
    /// Element count is (end - begin) / 4; begin 0x1000 and end 0x1010 give 4.
    /// </summary>
    internal static unsafe uint PtrVectorSize(std.ax* self)
    {
        return (uint)((*(int*)((nint)self + 4) - *(int*)self) >> 2);
    }

    /// <summary>
    /// Returns the address of element _Pos without a bounds check.
    /// </summary>
    internal static unsafe void** PtrVectorAt(std.ax* self, uint _Pos)
    {
        return (void**)(*(int*)self + (int)(_Pos * 4));
    }

    /// <summary>
    /// Uses the same handling as PtrVectorPushBack when the value lies inside the vector, going
    /// through the move helpers; for raw pointers, moving and copying store the same 4 bytes.
    /// </summary>
    internal static unsafe void PtrVectorEmplaceBack(std.ax* self, void** _Val)
    {
        void** element;
        if (PtrVectorInside(self, PtrMoveValue(_Val)))
        {
            element = PtrMoveValue(_Val);
            uint index = (uint)(((nint)element - *(int*)self) >> 2);
            if (*(int*)((nint)self + 4) == *(int*)((nint)self + 8))
            {
                PtrVectorReserve(self, 1);
            }
            PtrVectorOrphanRange(self, (void**)*(int*)((nint)self + 4), (void**)*(int*)((nint)self + 4));
            PtrConstructMoved((std.cf*)((nint)self + 12), (void**)*(int*)((nint)self + 4), (void**)(*(int*)self + (int)(index * 4)));
            *(int*)((nint)self + 4) = *(int*)((nint)self + 4) + 4;
        }
        else
        {
            if (*(int*)((nint)self + 4) == *(int*)((nint)self + 8))
            {
                PtrVectorReserve(self, 1);
            }
            PtrVectorOrphanRange(self, (void**)*(int*)((nint)self + 4), (void**)*(int*)((nint)self + 4));
            PtrConstructValue((std.cf*)((nint)self + 12), (void**)*(int*)((nint)self + 4), _Val);
            *(int*)((nint)self + 4) = *(int*)((nint)self + 4) + 4;
        }
    }

    /// <summary>
    /// Word 0 holds the transport and word 1 starts at -1.
    /// </summary>
    internal static unsafe ipc.Channel* ChannelInit(ipc.Channel* self, PipeTransportWithMessagePump* transport)
    {
        *(int*)self = (int)transport;
        *(int*)((nint)self + 4) = -1;
        return self;
    }

    internal static unsafe IVelviZoComServerPtr* ComPtrInit(IVelviZoComServerPtr* self)
    {
        *(int*)self = 0;
        return self;
    }

    /// <summary>
    /// Starts with a null pointer and tries to create the object. A success code returns normally,
    /// the one failure code excluded by the test returns with the pointer still null, and any other
    /// failure raises a COM error.
    /// </summary>
    internal static unsafe IVelviZoComServerPtr* ComPtrInit(IVelviZoComServerPtr* self, _GUID* clsid, IUnknown* pOuter, uint dwClsContext)
    {
        int hr;
        *(int*)self = 0;
        hr = ComPtrCreateInstance(self, clsid, pOuter, dwClsContext);
        if (hr < 0 && hr != -2147467262)
        {
            _com_issue_error(hr);
        }
        return self;
    }

    /// <summary>
    /// Attaches the raw interface pointer held by cp through ComPtrAttach.
    /// </summary>
    internal static unsafe IVelviZoComServerPtr* ComPtrCopy(IVelviZoComServerPtr* self, IVelviZoComServerPtr* cp)
    {
        return ComPtrAttach(self, *(int*)cp);
    }

    internal static unsafe void ComPtrRelease(IVelviZoComServerPtr* self)
    {
        ComPtrReleaseInterface(self);
    }

    /// <summary>
    /// Raises a COM error when no interface is held, instead of returning null.
    /// </summary>
    internal static unsafe global::VelviZoCom.IVelviZoComServer* ComPtrGet(IVelviZoComServerPtr* self)
    {
        if (*(int*)self == 0)
        {
            _com_issue_error(-2147467261);
        }
        return (global::VelviZoCom.IVelviZoComServer*)*(int*)self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ComPtrIsNull(IVelviZoComServerPtr* self, int @null)
    {
        if (@null != 0)
        {
            _com_issue_error(-2147467261);
        }
        return *(int*)self == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ComPtrIsNotNull(IVelviZoComServerPtr* self, int @null)
    {
        return !ComPtrIsNull(self, @null);
    }

    /// <summary>
    /// Passes the message straight to the UnpackArguments overload for this argument type; the
    /// overloads below do the same for the other types.
    /// </summary>
    internal static unsafe uint ArgsDispatch(ipc.PluginCanRunArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return UnpackArguments(self, msg_id, ch, args, count);
    }

    internal static unsafe uint ArgsDispatch(ipc.ShowWelcomePageArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return UnpackArguments(self, msg_id, ch, args, count);
    }

    internal static unsafe uint ArgsDispatch(ipc.ShowAboutDialogArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return UnpackArguments(self, msg_id, ch, args, count);
    }

    internal static unsafe uint ArgsDispatch(ipc.SaveToSharePointArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return UnpackArguments(self, msg_id, ch, args, count);
    }

    internal static unsafe uint ArgsDispatch(ipc.UrlIsAValidSharePointLocationArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return UnpackArguments(self, msg_id, ch, args, count);
    }

    internal static unsafe uint ArgsDispatch(ipc.ThereIsALocalLocationArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return UnpackArguments(self, msg_id, ch, args, count);
    }

    internal static unsafe uint ArgsDispatch(ipc.OpenFromExplorerAppArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return UnpackArguments(self, msg_id, ch, args, count);
    }

    internal static unsafe uint ArgsDispatch(ipc.LaunchUrlArgs* self, int msg_id, ipc.Channel* ch, ipc.WireType** args, int count)
    {
        return UnpackArguments(self, msg_id, ch, args, count);
    }

    /// <summary>
    /// End is the head node stored at byte 4, and decrementing it reaches the rightmost element.
    /// </summary>
    internal static unsafe std.cb* MapEnd(std.ca* self, std.cb* s)
    {
        MapIteratorInit(s, (std.co._Node*)*(int*)((nint)self + 4), (std.cn*)self);
        return s;
    }

    internal static unsafe std.cc* MapIteratorArrow(std.cb* self)
    {
        return MapIteratorDeref(self);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TreeIteratorNotEqual(std.ae* self, std.ae* _Right)
    {
        return !TreeIteratorEqual(self, _Right);
    }

    /// <summary>
    /// Assigns from offset 0 with StringNpos as the count, which StringAssignRange clips to the
    /// source length.
    /// </summary>
    internal static unsafe std.NarrowString* StringAssignAll(std.NarrowString* self, std.NarrowString* _Right)
    {
        return StringAssignRange(self, _Right, 0, StringNpos);
    }

    /// <summary>
    /// Copies _Count bytes of _Right from _Roff, clipped to what remains; an _Roff past the end
    /// raises a range error. Example: self "abcdef" with _Roff 1 and _Count 3 erases from 4,
    /// leaving "abcd", then erases bytes 0..1, leaving "bcd".
    /// </summary>
    internal static unsafe std.NarrowString* StringAssignRange(std.NarrowString* self, std.NarrowString* _Right, uint _Roff, uint _Count)
    {
        if (StringSize(_Right) < _Roff)
        {
            StringRangeError(self);
        }
        uint count = StringSize(_Right) - _Roff;
        if (_Count < count)
        {
            count = _Count;
        }
        // When the source is the target, a copy could read from a buffer that StringGrow
        // reallocates, so the kept range is cut out in place instead.
        if (self == _Right)
        {
            StringErase(self, _Roff + count, StringNpos);
            StringErase(self, 0, _Roff);
        }
        else if (StringGrow(self, count, false))
        {
            // StringGrow returns false for a count of zero, and in that case it has already set
            // the size to 0.
            NarrowCopy(StringPtr(self), (sbyte*)((nint)StringPtr(_Right) + (int)_Roff), count);
            StringSetSize(self, count);
        }
        return self;
    }

    /// <summary>
    /// Takes the length from strlen, so the text ends at the first zero byte.
    /// </summary>
    internal static unsafe std.NarrowString* StringAssignCString(std.NarrowString* self, sbyte* _Ptr)
    {
        return StringAssign(self, _Ptr, NarrowLength(_Ptr));
    }

    /// <summary>
    /// Ensures room for _Newsize bytes and returns whether that size is nonzero. It reallocates
    /// when the capacity at byte 20 is too small and keeps the current contents; with _Trim and a
    /// small size it goes back to the inline buffer; a zero request only empties the string. A size
    /// past StringMaxSize raises a length error first.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StringGrow(std.NarrowString* self, uint _Newsize, [MarshalAs(UnmanagedType.U1)] bool _Trim)
    {
        if (StringMaxSize(self) < _Newsize)
        {
            StringLengthError(self);
        }
        if ((uint)(*(int*)((nint)self + 20)) < _Newsize)
        {
            StringReallocate(self, _Newsize, (uint)(*(int*)((nint)self + 16)));
        }
        else if (_Trim && _Newsize < 16)
        {
            // Sizes below 16 fit the inline buffer. The smaller of the new and current sizes is
            // kept, so only valid bytes are copied back.
            uint keep;
            if (_Newsize < (uint)(*(int*)((nint)self + 16)))
            {
                keep = _Newsize;
            }
            else
            {
                keep = (uint)(*(int*)((nint)self + 16));
            }
            StringTidy(self, true, keep);
        }
        else if (_Newsize == 0)
        {
            StringSetSize(self, 0);
        }
        return 0 < _Newsize;
    }

    /// <summary>
    /// True when _Ptr lies in [data, data + size); a null pointer and the terminator position both
    /// test false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StringInside(std.NarrowString* self, sbyte* _Ptr)
    {
        bool result;
        if (_Ptr == null || (nuint)_Ptr < (nuint)StringPtr(self) || (nuint)((nint)StringPtr(self) + *(int*)((nint)self + 16)) <= (nuint)_Ptr)
        {
            result = false;
        }
        else
        {
            result = true;
        }
        return result;
    }

    /// <summary>
    /// With _Built set and a capacity of 16 or more, the text sits on the heap. The first _Newsize
    /// bytes are copied into the inline storage at the start of the object, which overlaps the heap
    /// pointer slot, so that pointer is saved in buffer first. The capacity then becomes 15 and the
    /// size _Newsize.
    /// </summary>
    internal static unsafe void StringTidy(std.NarrowString* self, [MarshalAs(UnmanagedType.U1)] bool _Built, uint _Newsize)
    {
        if (_Built && 16 <= (uint)(*(int*)((nint)self + 20)))
        {
            sbyte* buffer;
            buffer = (sbyte*)*(int*)self;
            if (0 < _Newsize)
            {
                NarrowCopy((sbyte*)self, buffer, _Newsize);
            }
            // The deallocation count is the capacity plus one, for the terminator slot.
            CharAllocatorDeallocate((std.cd*)((nint)self + 24), buffer, (uint)(*(int*)((nint)self + 20) + 1));
        }
        *(int*)((nint)self + 20) = 15;
        StringSetSize(self, _Newsize);
    }

    internal static unsafe std.NarrowStringVal* StringValInit(std.NarrowStringVal* self, std.cd* _Al)
    {
        CharAllocatorInit((std.cd*)((nint)self + 24), _Al);
        return self;
    }

    internal static unsafe void StringValRelease(std.NarrowStringVal* self)
    {
    }

    internal static unsafe std.cd* CharAllocatorInit(std.cd* self)
    {
        return self;
    }

    [SpecialName]
    internal static unsafe std.cd* CharAllocatorInit(std.cd* self, std.cd* other)
    {
        return self;
    }

    /// <summary>
    /// Assigns from offset 0 with WideStringNpos as the count, which WideStringAssignRange clips to
    /// the source length.
    /// </summary>
    internal static unsafe std.WideString* WideStringAssignAll(std.WideString* self, std.WideString* _Right)
    {
        return WideStringAssignRange(self, _Right, 0, WideStringNpos);
    }

    /// <summary>
    /// The UTF-16 version of StringAssignRange; offsets and counts are in units and are doubled to
    /// bytes for the pointer arithmetic.
    /// </summary>
    internal static unsafe std.WideString* WideStringAssignRange(std.WideString* self, std.WideString* _Right, uint _Roff, uint _Count)
    {
        if (WideStringSize(_Right) < _Roff)
        {
            WideStringRangeError(self);
        }
        uint count = WideStringSize(_Right) - _Roff;
        if (_Count < count)
        {
            count = _Count;
        }
        if (self == _Right)
        {
            WideStringErase(self, _Roff + count, WideStringNpos);
            WideStringErase(self, 0, _Roff);
        }
        else if (WideStringGrow(self, count, false))
        {
            WideCopy(WideStringPtr(self), (ushort*)((nint)WideStringPtr(_Right) + (int)(_Roff * 2)), count);
            WideStringSetSize(self, count);
        }
        return self;
    }

    /// <summary>
    /// Takes the length from wcslen, so the text ends at the first zero unit.
    /// </summary>
    internal static unsafe std.WideString* WideStringAssignCString(std.WideString* self, ushort* _Ptr)
    {
        return WideStringAssign(self, _Ptr, WideLength(_Ptr));
    }

    /// <summary>
    /// The inline buffer holds 8 units, 16 bytes, so the heap threshold is a capacity of 8 and the
    /// reset capacity is 7. Example: a heap string of 3 units trimmed to 3 ends inline with
    /// capacity 7.
    /// </summary>
    internal static unsafe void WideStringTidy(std.WideString* self, [MarshalAs(UnmanagedType.U1)] bool _Built, uint _Newsize)
    {
        if (_Built && 8 <= (uint)(*(int*)((nint)self + 20)))
        {
            ushort* buffer;
            buffer = (ushort*)*(int*)self;
            if (0 < _Newsize)
            {
                WideCopy((ushort*)self, buffer, _Newsize);
            }
            WideCharAllocatorDeallocate((std.ce*)((nint)self + 24), buffer, (uint)(*(int*)((nint)self + 20) + 1));
        }
        *(int*)((nint)self + 20) = 7;
        WideStringSetSize(self, _Newsize);
    }

    internal static unsafe std.WideStringVal* WideStringValInit(std.WideStringVal* self, std.ce* _Al)
    {
        WideCharAllocatorInit((std.ce*)((nint)self + 24), _Al);
        return self;
    }

    internal static unsafe void WideStringValRelease(std.WideStringVal* self)
    {
    }

    internal static unsafe std.ce* WideCharAllocatorInit(std.ce* self)
    {
        return self;
    }

    [SpecialName]
    internal static unsafe std.ce* WideCharAllocatorInit(std.ce* self, std.ce* other)
    {
        return self;
    }

    /// <summary>
    /// Capacity in elements is (capacity-end - begin) / 4.
    /// </summary>
    internal static unsafe uint PtrVectorCapacity(std.ax* self)
    {
        return (uint)((*(int*)((nint)self + 8) - *(int*)self) >> 2);
    }

    internal static unsafe std.cj* PtrVectorBegin(std.ax* self, std.cj* iterator)
    {
        PtrVectorIteratorInit(iterator, (void**)*(int*)self, (std._Container_base0*)self);
        return iterator;
    }

    internal static unsafe std.cj* PtrVectorEnd(std.ax* self, std.cj* iterator)
    {
        PtrVectorIteratorInit(iterator, (void**)*(int*)((nint)self + 4), (std._Container_base0*)self);
        return iterator;
    }

    /// <summary>
    /// The limit comes from the allocator: 1073741823 elements, whose size at 4 bytes each still
    /// fits in a 32-bit byte count.
    /// </summary>
    internal static unsafe uint PtrVectorMaxSize(std.ax* self)
    {
        return PtrAllocatorMaxSize((std.cf*)((nint)self + 12));
    }

    internal static unsafe void PtrVectorDestroyRange(std.ax* self, void** _First, void** _Last)
    {
        PtrDestroyRange(_First, _Last, (std.cf*)((nint)self + 12));
    }

    /// <summary>
    /// Half-open test begin &lt;= _Ptr &lt; end over the used elements, which leaves out the spare
    /// capacity.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool PtrVectorInside(std.ax* self, void** _Ptr)
    {
        return (nuint)_Ptr < (uint)(*(int*)((nint)self + 4)) && (uint)(*(int*)self) <= (nuint)_Ptr;
    }

    /// <summary>
    /// Ensures that size + _Count elements fit, growing to PtrVectorGrowTo's result when they do
    /// not. Overflow is checked as max - _Count &lt; size before the addition. Example: size 4,
    /// capacity 4 and _Count 1 need 5, so the vector grows to 6.
    /// </summary>
    internal static unsafe void PtrVectorReserve(std.ax* self, uint _Count)
    {
        uint size = PtrVectorSize(self);
        if (PtrVectorMaxSize(self) - _Count < size)
        {
            PtrVectorLengthError(self);
        }
        else
        {
            size = size + _Count;
            if (size > PtrVectorCapacity(self))
            {
                PtrVectorReallocate(self, PtrVectorGrowTo(self, size));
            }
        }
    }

    /// <summary>
    /// Frees the storage and zeroes begin, end and capacity-end; a vector whose begin is null is
    /// just zeroed again. Destroying the elements does nothing for pointers, so only the block
    /// itself is released.
    /// </summary>
    internal static unsafe void PtrVectorTidy(std.ax* self)
    {
        if (*(int*)self != 0)
        {
            OrphanAll((std._Container_base0*)self);
            PtrVectorDestroyRange(self, (void**)*(int*)self, (void**)*(int*)((nint)self + 4));
            // The capacity in elements is passed as the count, and PtrAllocatorDeallocate does not
            // read it.
            PtrAllocatorDeallocate((std.cf*)((nint)self + 12), (void**)*(int*)self, (uint)((*(int*)((nint)self + 8) - *(int*)self) >> 2));
        }
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
    }

    /// <summary>
    /// No iterators are tracked, so there is nothing to invalidate.
    /// </summary>
    internal static unsafe void PtrVectorOrphanRange(std.ax* self, void** first, void** last)
    {
    }

    /// <summary>
    /// Leaves the three pointers null, so a new vector is empty with zero capacity.
    /// </summary>
    internal static unsafe std.ck* PtrVectorValInit(std.ck* self, std.cf* _Al)
    {
        PtrAllocatorInit((std.cf*)((nint)self + 12), _Al);
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
        return self;
    }

    internal static unsafe void PtrVectorValRelease(std.ck* self)
    {
    }

    internal static unsafe std.cf* PtrAllocatorInit(std.cf* self)
    {
        return self;
    }

    [SpecialName]
    internal static unsafe std.cf* PtrAllocatorInit(std.cf* self, std.cf* other)
    {
        return self;
    }

    /// <summary>
    /// Sends the block straight to delete; count is not read.
    /// </summary>
    internal static unsafe void PtrAllocatorDeallocate(std.cf* self, void** _Ptr, uint count)
    {
        delete((void*)_Ptr);
    }

    internal static unsafe void** PtrAllocatorAllocate(std.cf* self, uint _Count)
    {
        return PtrAllocate(_Count, 0);
    }

    /// <summary>
    /// Byte version of PtrVectorTidy; the capacity here is a plain byte difference with no
    /// division.
    /// </summary>
    internal static unsafe void ByteVectorTidy(std.ay* self)
    {
        if (*(int*)self != 0)
        {
            OrphanAll((std._Container_base0*)self);
            ByteVectorDestroyRange(self, (sbyte*)*(int*)self, (sbyte*)*(int*)((nint)self + 4));
            CharAllocatorDeallocate((std.cd*)((nint)self + 12), (sbyte*)*(int*)self, (uint)(*(int*)((nint)self + 8) - *(int*)self));
        }
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
    }

    internal static unsafe void ByteVectorValRelease(std.cl* self)
    {
    }

    /// <summary>
    /// Finds the first node whose key is not less than *_Keyval and wraps it as a map iterator; a
    /// key larger than every stored key gives end.
    /// </summary>
    internal static unsafe std.cb* MapLowerBound(std.ca* self, std.cb* s, int* _Keyval)
    {
        MapIteratorInit(s, TreeLowerBound(self, _Keyval), (std.cn*)self);
        return s;
    }

    /// <summary>
    /// Frees the sentinel head node stored at byte 4; the tree must already be empty, since nodes
    /// hanging from the head are not freed here.
    /// </summary>
    internal static unsafe void TreeFreeHead(std.cn* self)
    {
        NodeAllocatorDeallocate((std.cs*)((nint)self + 12), (std.co._Node*)*(int*)((nint)self + 4), 1);
    }

    /// <summary>
    /// The key is the first int of the value stored at byte 12 of the node.
    /// </summary>
    internal static unsafe int* NodeKey(std.co._Node* _Pnode)
    {
        return PairKey(NodeValue(_Pnode));
    }

    internal static unsafe std.cm* PairAllocatorInit(std.cm* self)
    {
        return self;
    }

    [SpecialName]
    internal static unsafe std.cm* PairAllocatorInit(std.cm* self, std.cm* other)
    {
        return self;
    }

    /// <summary>
    /// Plain int comparison, so keys are kept in ascending order and negative ids sort first.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool KeyLess(std.af* self, int* _Left, int* _Right)
    {
        return *_Left < *_Right;
    }

    internal static unsafe std.cb* MapIteratorInit(std.cb* self, std.co._Node* _Pnode, std.cn* _Plist)
    {
        TreeIteratorInit((std.ae*)self, _Pnode, _Plist);
        return self;
    }

    internal static unsafe std.cc* MapIteratorDeref(std.cb* self)
    {
        return TreeIteratorDeref((std.ae*)self);
    }

    /// <summary>
    /// Compares node pointers only, so two iterators over different trees can compare equal only at
    /// the same node.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TreeIteratorEqual(std.ae* self, std.ae* _Right)
    {
        return *(int*)self == *(int*)_Right;
    }

    internal static unsafe std.co._Node* TreeIteratorNode(std.cq* self)
    {
        return (std.co._Node*)*(int*)self;
    }

    /// <summary>
    /// Stores the key and the handler pointer into the pair; the handler is referenced, not copied.
    /// </summary>
    internal static unsafe std.cr* PairInit(std.cr* self, int* _Val1, MessageHandler** _Val2)
    {
        PairStorageInit((std.ct*)self, ForwardInt(_Val1), ForwardHandler(_Val2));
        return self;
    }

    /// <summary>
    /// Removes up to _Count bytes at _Off, clipping the count to the bytes remaining. An _Off past
    /// the size raises a range error, and an _Off equal to the size erases nothing. The tail moves
    /// left through memmove because the ranges overlap. Example: "hello" with erase(1, 10) clips to
    /// 4 and leaves "h".
    /// </summary>
    internal static unsafe std.NarrowString* StringErase(std.NarrowString* self, uint _Off, uint _Count)
    {
        if ((uint)(*(int*)((nint)self + 16)) < _Off)
        {
            StringRangeError(self);
        }
        if ((uint)(*(int*)((nint)self + 16) - (int)_Off) < _Count)
        {
            _Count = (uint)(*(int*)((nint)self + 16)) - _Off;
        }
        if (0 < _Count)
        {
            NarrowMove((sbyte*)((nint)StringPtr(self) + (int)_Off), (sbyte*)((nint)StringPtr(self) + (int)_Off + (int)_Count), (uint)(*(int*)((nint)self + 16)) - _Off - _Count);
            uint newSize = (uint)(*(int*)((nint)self + 16)) - _Count;
            StringSetSize(self, newSize);
        }
        return self;
    }

    /// <summary>
    /// One less than the allocator limit, leaving room for the terminator; a limit of 0 or 1 still
    /// gives 1.
    /// </summary>
    internal static unsafe uint StringMaxSize(std.NarrowString* self)
    {
        uint maximum = CharAllocatorMaxSize((std.cd*)((nint)self + 24));
        int result;
        if (maximum <= 1)
        {
            result = 1;
        }
        else
        {
            result = (int)maximum - 1;
        }
        return (uint)result;
    }

    internal static unsafe std.cd* StringGetAllocator(std.NarrowString* self, std.cd* allocator)
    {
        CharAllocatorInit(allocator, (std.cd*)((nint)self + 24));
        return allocator;
    }

    /// <summary>
    /// Sends the block to delete; count is not read.
    /// </summary>
    internal static unsafe void CharAllocatorDeallocate(std.cd* self, sbyte* _Ptr, uint count)
    {
        delete((void*)_Ptr);
    }

    /// <summary>
    /// Appends all of _Right from offset 0; WideStringNpos is clipped to _Right's length in the
    /// four-argument overload.
    /// </summary>
    internal static unsafe std.WideString* WideStringAppend(std.WideString* self, std.WideString* _Right)
    {
        return WideStringAppend(self, _Right, 0, WideStringNpos);
    }

    /// <summary>
    /// The UTF-16 version of StringErase; offsets and counts are in units and are doubled to bytes
    /// for the move.
    /// </summary>
    internal static unsafe std.WideString* WideStringErase(std.WideString* self, uint _Off, uint _Count)
    {
        if ((uint)(*(int*)((nint)self + 16)) < _Off)
        {
            WideStringRangeError(self);
        }
        if ((uint)(*(int*)((nint)self + 16) - (int)_Off) < _Count)
        {
            _Count = (uint)(*(int*)((nint)self + 16)) - _Off;
        }
        if (0 < _Count)
        {
            WideMove((ushort*)((nint)WideStringPtr(self) + (int)(_Off * 2)), (ushort*)((nint)WideStringPtr(self) + (int)(_Off * 2) + (int)(_Count * 2)), (uint)(*(int*)((nint)self + 16)) - _Off - _Count);
            uint newSize = (uint)(*(int*)((nint)self + 16)) - _Count;
            WideStringSetSize(self, newSize);
        }
        return self;
    }

    internal static unsafe std.ce* WideStringGetAllocator(std.WideString* self, std.ce* allocator)
    {
        WideCharAllocatorInit(allocator, (std.ce*)((nint)self + 24));
        return allocator;
    }

    /// <summary>
    /// The UTF-16 version of StringGrow, with an inline buffer of 8 units instead of 16 bytes.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool WideStringGrow(std.WideString* self, uint _Newsize, [MarshalAs(UnmanagedType.U1)] bool _Trim)
    {
        if (WideStringMaxSize(self) < _Newsize)
        {
            WideStringLengthError(self);
        }
        if ((uint)(*(int*)((nint)self + 20)) < _Newsize)
        {
            WideStringReallocate(self, _Newsize, (uint)(*(int*)((nint)self + 16)));
        }
        else if (_Trim && _Newsize < 8)
        {
            uint keep;
            if (_Newsize < (uint)(*(int*)((nint)self + 16)))
            {
                keep = _Newsize;
            }
            else
            {
                keep = (uint)(*(int*)((nint)self + 16));
            }
            WideStringTidy(self, true, keep);
        }
        else if (_Newsize == 0)
        {
            WideStringSetSize(self, 0);
        }
        return 0 < _Newsize;
    }

    internal static unsafe void WideCharAllocatorDeallocate(std.ce* self, ushort* _Ptr, uint count)
    {
        delete((void*)_Ptr);
    }

    /// <summary>
    /// Adds half the current capacity and falls back to exactly _Count when that is larger. If
    /// adding half would pass the maximum size, the grown value is 0 and _Count is used. Examples:
    /// capacity 4 with _Count 5 gives 6; capacity 0 with _Count 1 gives 1; capacity 1 with _Count 2
    /// gives 2.
    /// </summary>
    internal static unsafe uint PtrVectorGrowTo(std.ax* self, uint _Count)
    {
        uint capacity = PtrVectorCapacity(self);
        int grown;
        if (PtrVectorMaxSize(self) - capacity / 2 < capacity)
        {
            grown = 0;
        }
        else
        {
            grown = (int)(capacity + capacity / 2);
        }
        capacity = (uint)grown;
        if (capacity < _Count)
        {
            capacity = _Count;
        }
        return capacity;
    }

    /// <summary>
    /// The test keeps the result at least 1; with this constant it returns the constant itself.
    /// </summary>
    internal static unsafe uint PtrAllocatorMaxSize(std.cf* self)
    {
        uint count = 1073741823;
        return 0 < count ? count : 1;
    }

    internal static unsafe void ByteVectorDestroyRange(std.ay* self, sbyte* _First, sbyte* _Last)
    {
        CharDestroyRange(_First, _Last, (std.cd*)((nint)self + 12));
    }

    internal static unsafe _GUID* GetServerInterfaceId()
    {
        return ServerInterfaceId();
    }

    /// <summary>
    /// The leftmost node is the head's left link, so in an empty tree begin is the head itself and
    /// equals MapEnd.
    /// </summary>
    internal static unsafe std.cb* MapBegin(std.ca* self, std.cb* s)
    {
        MapIteratorInit(s, *TreeLeftmost(self), (std.cn*)self);
        return s;
    }

    /// <summary>
    /// Walks down from the root and remembers the last node whose key is not less than *_Keyval; it
    /// returns the head, which is end, when every key is smaller. Example: keys 2, 5, 9 with 6:
    /// root 5 is less, so go right to 9; 9 is not less, so the bound becomes 9; its left link is
    /// nil, so 9 is returned.
    /// </summary>
    internal static unsafe std.co._Node* TreeLowerBound(std.ca* self, int* _Keyval)
    {
        std.co._Node* node = *TreeRoot(self);
        std.co._Node* bound = (std.co._Node*)*(int*)((nint)self + 4);
        while (*NodeIsNil(node) == 0)
        {
            if (KeyLess((std.af*)self, NodeKey(node), _Keyval))
            {
                node = *NodeRight(node);
            }
            else
            {
                bound = node;
                node = *NodeLeft(node);
            }
        }
        return bound;
    }

    /// <summary>
    /// Node layout: left link at byte 0, parent at 4, right at 8, the key and handler value at 12,
    /// the color byte at 20 and the nil flag at 21.
    /// </summary>
    internal static unsafe std.cc* NodeValue(std.co._Node* _Pnode)
    {
        return (std.cc*)((nint)_Pnode + 12);
    }

    /// <summary>
    /// Sends the node to delete; count is not read.
    /// </summary>
    internal static unsafe void NodeAllocatorDeallocate(std.cs* self, std.co._Node* _Ptr, uint count)
    {
        delete((void*)_Ptr);
    }

    internal static unsafe std.ae* TreeIteratorInit(std.ae* self, std.co._Node* _Pnode, std.cn* _Plist)
    {
        TreeNodeIteratorInit((std.cq*)self, _Pnode, _Plist);
        return self;
    }

    internal static unsafe std.cc* TreeIteratorDeref(std.ae* self)
    {
        return NodeValue((std.co._Node*)*(int*)self);
    }

    internal static unsafe std.cj* PtrVectorIteratorInit(std.cj* self, void** _Parg, std._Container_base0* _Pvector)
    {
        PtrIteratorInit((std.ad*)self, _Parg, _Pvector);
        return self;
    }

    internal static unsafe std.cj* PtrVectorIteratorAdvance(std.cj* self, int _Off)
    {
        PtrIteratorAdvance((std.ad*)self, _Off);
        return self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool PtrIteratorNotEqual(std.ad* self, std.ad* _Right)
    {
        return !PtrIteratorEqual(self, _Right);
    }

    /// <summary>
    /// Copies the int key into word 0 and the handler pointer into word 1.
    /// </summary>
    internal static unsafe std.ct* PairStorageInit(std.ct* self, int* _Val1, MessageHandler** _Val2)
    {
        *(int*)self = *ForwardInt(_Val1);
        *(int*)((nint)self + 4) = *(int*)ForwardHandler(_Val2);
        return self;
    }

    internal static unsafe sbyte* CharAllocatorAllocate(std.cd* self, uint _Count)
    {
        return CharAllocate(_Count, 0);
    }

    /// <summary>
    /// Allows counts up to uint.MaxValue bytes, so StringMaxSize comes out one lower.
    /// </summary>
    internal static unsafe uint CharAllocatorMaxSize(std.cd* self)
    {
        uint count = uint.MaxValue;
        return 0 < count ? count : 1;
    }

    /// <summary>
    /// Appends up to _Count units of _Right from _Roff, clipped to what remains, and raises a
    /// length error when the result would reach WideStringNpos units. It grows to the combined
    /// size, copies the units after the old end, then records the new size. Example: "ab" plus
    /// "cde" from _Roff 1 with count 5 clips to 2 and gives "abde".
    /// </summary>
    internal static unsafe std.WideString* WideStringAppend(std.WideString* self, std.WideString* _Right, uint _Roff, uint _Count)
    {
        if (WideStringSize(_Right) < _Roff)
        {
            WideStringRangeError(self);
        }
        uint newSize = WideStringSize(_Right) - _Roff;
        if (newSize < _Count)
        {
            _Count = newSize;
        }
        // The check comes before the addition, so size + _Count cannot wrap.
        if ((uint)((int)WideStringNpos - *(int*)((nint)self + 16)) <= _Count)
        {
            WideStringLengthError(self);
        }
        if (0 < _Count)
        {
            newSize = (uint)(*(int*)((nint)self + 16)) + _Count;
            if (WideStringGrow(self, newSize, false))
            {
                // The copy target is the old end, read from the size field that has not been
                // updated yet.
                WideCopy((ushort*)((nint)WideStringPtr(self) + *(int*)((nint)self + 16) * 2), (ushort*)((nint)WideStringPtr(_Right) + (int)(_Roff * 2)), _Count);
                WideStringSetSize(self, newSize);
            }
        }
        return self;
    }

    /// <summary>
    /// One less than the allocator's unit limit, for the terminator; a limit of 0 or 1 still gives
    /// 1.
    /// </summary>
    internal static unsafe uint WideStringMaxSize(std.WideString* self)
    {
        uint maximum = WideCharAllocatorMaxSize((std.ce*)((nint)self + 24));
        int result;
        if (maximum <= 1)
        {
            result = 1;
        }
        else
        {
            result = (int)maximum - 1;
        }
        return (uint)result;
    }

    /// <summary>
    /// True when _Ptr lies in [data, data + size), measured in units converted to bytes; null tests
    /// false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool WideStringInside(std.WideString* self, ushort* _Ptr)
    {
        bool result;
        if (_Ptr == null || (nuint)_Ptr < (nuint)WideStringPtr(self) || (nuint)((nint)WideStringPtr(self) + *(int*)((nint)self + 16) * 2) <= (nuint)_Ptr)
        {
            result = false;
        }
        else
        {
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Frees every node under the root, then points the root, leftmost and rightmost links back at
    /// the head and sets the count at byte 8 to zero, which returns the tree to its empty shape.
    /// </summary>
    internal static unsafe void TreeClear(std.ca* self)
    {
        TreeErase(self, *TreeRoot(self));
        *(int*)TreeRoot(self) = *(int*)((nint)self + 4);
        *(int*)TreeLeftmost(self) = *(int*)((nint)self + 4);
        *(int*)TreeRightmost(self) = *(int*)((nint)self + 4);
        *(int*)((nint)self + 8) = 0;
    }

    /// <summary>
    /// The head node's left link holds the leftmost element, its parent link the root and its right
    /// link the rightmost element.
    /// </summary>
    internal static unsafe std.co._Nodeptr* TreeLeftmost(std.ca* self)
    {
        return NodeLeft((std.co._Node*)*(int*)((nint)self + 4));
    }

    internal static unsafe std.co._Nodeptr* TreeRoot(std.ca* self)
    {
        return NodeParent((std.co._Node*)*(int*)((nint)self + 4));
    }

    internal static unsafe sbyte* NodeColor(std.co._Node* _Pnode)
    {
        return (sbyte*)((nint)_Pnode + 20);
    }

    /// <summary>
    /// A nonzero byte marks the sentinel head; the searches, walks and rotations stop or skip when
    /// they reach it.
    /// </summary>
    internal static unsafe sbyte* NodeIsNil(std.co._Node* _Pnode)
    {
        return (sbyte*)((nint)_Pnode + 21);
    }

    internal static unsafe std.co._Nodeptr* NodeLeft(std.co._Node* _Pnode)
    {
        return (std.co._Nodeptr*)_Pnode;
    }

    internal static unsafe std.co._Nodeptr* NodeParent(std.co._Node* _Pnode)
    {
        return (std.co._Nodeptr*)((nint)_Pnode + 4);
    }

    internal static unsafe std.co._Nodeptr* NodeRight(std.co._Node* _Pnode)
    {
        return (std.co._Nodeptr*)((nint)_Pnode + 8);
    }

    /// <summary>
    /// The comparator sits at the start, the node allocator at byte 12 and the pair allocator at
    /// byte 13; their init functions store nothing.
    /// </summary>
    internal static unsafe std.co* TreeValInit(std.co* self, std.af* _Parg, std.cm* _Al)
    {
        KeyCompareInit((std.cv*)self, *_Parg);
        NodeAllocatorInit((std.cs*)((nint)self + 12), _Al);
        PairAllocatorInit((std.cm*)((nint)self + 13), _Al);
        return self;
    }

    internal static unsafe std.co._Node* NodeAllocatorAllocate(std.cs* self, uint _Count)
    {
        return NodeAllocate(_Count, 0);
    }

    /// <summary>
    /// Stores the node pointer; the container argument is passed to AdoptIterator, which records
    /// nothing.
    /// </summary>
    internal static unsafe std.cq* TreeNodeIteratorInit(std.cq* self, std.co._Node* _Pnode, std.cn* _Plist)
    {
        *(int*)self = (int)_Pnode;
        AdoptIterator((std._Iterator_base0*)self, (void*)_Plist);
        return self;
    }

    internal static unsafe std.ad* PtrIteratorInit(std.ad* self, void** _Parg, std._Container_base0* _Pvector)
    {
        *(int*)self = (int)_Parg;
        AdoptIterator((std._Iterator_base0*)self, (void*)_Pvector);
        return self;
    }

    /// <summary>
    /// Moves by _Off elements of 4 bytes each; a negative _Off moves backwards.
    /// </summary>
    internal static unsafe std.ad* PtrIteratorAdvance(std.ad* self, int _Off)
    {
        *(int*)self = *(int*)self + _Off * 4;
        return self;
    }

    /// <summary>
    /// Compares the stored positions after a compatibility check that does nothing.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool PtrIteratorEqual(std.ad* self, std.ad* _Right)
    {
        PtrIteratorCheckCompat(self, _Right);
        return *(int*)self == *(int*)_Right;
    }

    internal static unsafe void WireTypeRelease(ipc.WireType* self)
    {
        MultiTypeRelease((ipc.MultiType*)self);
    }

    internal static unsafe ushort* WideCharAllocatorAllocate(std.ce* self, uint _Count)
    {
        return WideCharAllocate(_Count, 0);
    }

    /// <summary>
    /// 2147483647 units is the largest count whose size in bytes, two per unit, still fits in 32
    /// bits.
    /// </summary>
    internal static unsafe uint WideCharAllocatorMaxSize(std.ce* self)
    {
        uint count = 2147483647;
        return 0 < count ? count : 1;
    }

    /// <summary>
    /// Frees a subtree by recursing into each right child and looping down the left spine, reading
    /// a node's left link before that node is freed. Recursion depth therefore follows right links
    /// only, and the loop stops at the sentinel.
    /// </summary>
    internal static unsafe void TreeErase(std.ca* self, std.co._Node* _Rootnode)
    {
        std.co._Node* node = _Rootnode;
        while (*NodeIsNil(node) == 0)
        {
            TreeErase(self, *NodeRight(node));
            node = *NodeLeft(node);
            // The value is released before its node is freed; _Rootnode still names the node being
            // freed while node already holds its left child.
            PairDestroy((std.cm*)((nint)self + 13), ForwardPairValue(NodeValue(_Rootnode)));
            NodeAllocatorDeallocate((std.cs*)((nint)self + 12), _Rootnode, 1);
            _Rootnode = node;
        }
    }

    /// <summary>
    /// Left rotation: the right child, pivot, takes _Wherenode's place under its parent, or becomes
    /// the root through the head's parent link. _Wherenode becomes pivot's left child, and pivot's
    /// old left subtree becomes _Wherenode's right subtree. Key order stays the same; only the
    /// shape changes.
    /// </summary>
    internal static unsafe void TreeRotateLeft(std.ca* self, std.co._Node* _Wherenode)
    {
        std.co._Node* pivot = *NodeRight(_Wherenode);
        *NodeRight(_Wherenode) = *NodeLeft(pivot);
        // The nil sentinel's parent link must stay as it is, so the moved subtree is re-parented
        // only when it is a real node.
        if (*NodeIsNil(*NodeLeft(pivot)) == 0)
        {
            *NodeParent(*NodeLeft(pivot)) = _Wherenode;
        }
        *NodeParent(pivot) = *NodeParent(_Wherenode);
        if (_Wherenode == *TreeRoot(self))
        {
            *TreeRoot(self) = pivot;
        }
        else if (_Wherenode == *NodeLeft(*NodeParent(_Wherenode)))
        {
            *NodeLeft(*NodeParent(_Wherenode)) = pivot;
        }
        else
        {
            *NodeRight(*NodeParent(_Wherenode)) = pivot;
        }
        *NodeLeft(pivot) = _Wherenode;
        *NodeParent(_Wherenode) = pivot;
    }

    internal static unsafe std.co._Nodeptr* TreeRightmost(std.ca* self)
    {
        return NodeRight((std.co._Node*)*(int*)((nint)self + 4));
    }

    /// <summary>
    /// Mirror of TreeRotateLeft: the left child rises, and its right subtree moves over to become
    /// _Wherenode's left subtree.
    /// </summary>
    internal static unsafe void TreeRotateRight(std.ca* self, std.co._Node* _Wherenode)
    {
        std.co._Node* pivot = *NodeLeft(_Wherenode);
        *NodeLeft(_Wherenode) = *NodeRight(pivot);
        if (*NodeIsNil(*NodeRight(pivot)) == 0)
        {
            *NodeParent(*NodeRight(pivot)) = _Wherenode;
        }
        *NodeParent(pivot) = *NodeParent(_Wherenode);
        if (_Wherenode == *TreeRoot(self))
        {
            *TreeRoot(self) = pivot;
        }
        else if (_Wherenode == *NodeRight(*NodeParent(_Wherenode)))
        {
            *NodeRight(*NodeParent(_Wherenode)) = pivot;
        }
        else
        {
            *NodeLeft(*NodeParent(_Wherenode)) = pivot;
        }
        *NodeRight(pivot) = _Wherenode;
        *NodeParent(_Wherenode) = pivot;
    }

    /// <summary>
    /// Follows right links until the next one is the sentinel; _Pnode must be a real node, not the
    /// head.
    /// </summary>
    internal static unsafe std.co._Node* TreeMax(std.co._Node* _Pnode)
    {
        while (*NodeIsNil(*NodeRight(_Pnode)) == 0)
        {
            _Pnode = *NodeRight(_Pnode);
        }
        return _Pnode;
    }

    /// <summary>
    /// Follows left links until the next one is the sentinel, giving the smallest key in the
    /// subtree.
    /// </summary>
    internal static unsafe std.co._Node* TreeMin(std.co._Node* _Pnode)
    {
        while (*NodeIsNil(*NodeLeft(_Pnode)) == 0)
        {
            _Pnode = *NodeLeft(_Pnode);
        }
        return _Pnode;
    }

    internal static unsafe std.cv* KeyCompareInit(std.cv* self, std.af _Parg)
    {
        return self;
    }

    internal static unsafe std.ae* TreeIteratorIncrement(std.ae* self)
    {
        TreeNodeIteratorIncrement((std.cq*)self);
        return self;
    }

    internal static unsafe void PtrIteratorCheckCompat(std.ad* self, std.ad* other)
    {
    }

    /// <summary>
    /// In-order successor: the minimum of the right subtree when there is one, otherwise the first
    /// ancestor reached from a left child. Moving past the last element climbs to the head, which
    /// is end, and incrementing end leaves it where it is.
    /// </summary>
    internal static unsafe std.cq* TreeNodeIteratorIncrement(std.cq* self)
    {
        std.co._Nodeptr* current = (std.co._Nodeptr*)self;
        std.co._Node* parent;
        if (*NodeIsNil(*current) != 0)
        {
        }
        else if (*NodeIsNil(*NodeRight(*current)) == 0)
        {
            *current = TreeMin(*NodeRight(*current));
        }
        else
        {
            while (true)
            {
                parent = *NodeParent(*current);
                // The climb stops at the head or on arriving from a left child, and that parent is
                // the successor.
                if (*NodeIsNil(parent) != 0 || *current != *NodeRight(parent))
                {
                    break;
                }
                *current = parent;
            }
            *current = parent;
        }
        return self;
    }

    /// <summary>
    /// Releases the word buffer that backs the encoder.
    /// </summary>
    internal static unsafe void EncoderRelease(ipc.Encoder* self)
    {
        PtrVectorRelease((std.ax*)self);
    }

    /// <summary>
    /// Packs four bytes per word, the first byte in the lowest lane, and appends each word, padding
    /// a partial last word with zeros. Example: "hello" gives 0x6C6C6568 and 0x0000006F. The
    /// do-while emits one zero word even for an empty string.
    /// </summary>
    internal static unsafe void EncoderPushString(ipc.Encoder* self, std.NarrowString* s)
    {
        uint index = 0;
        uint packed;
        do
        {
            packed = 0;
            for (int offset = 0; offset != 4; offset++)
            {
                if (index == StringSize(s))
                {
                    break;
                }
                packed = packed | EncoderPackChar(self, *StringAt(s, index), offset);
                index = index + 1;
            }
            EncoderAppendInt(self, packed);
        } while (index != StringSize(s));
    }

    /// <summary>
    /// Packs two UTF-16 units per word through EncoderPackWideChar and appends each word; 3 units
    /// give 2 words, the second holding one unit.
    /// </summary>
    internal static unsafe void EncoderPushWideString(ipc.Encoder* self, std.WideString* s)
    {
        uint index = 0;
        uint packed;
        do
        {
            packed = 0;
            for (int offset = 0; offset != 2; offset++)
            {
                if (index == WideStringSize(s))
                {
                    break;
                }
                packed = packed | EncoderPackWideChar(self, *WideStringAt(s, index), offset);
                index = index + 1;
            }
            EncoderAppendInt(self, packed);
        } while (index != WideStringSize(s));
    }

    /// <summary>
    /// Passes 4096 as the destination capacity in bytes, so a PathBuffer must provide at least that
    /// much space.
    /// </summary>
    internal static unsafe int CopyPathString(PathBuffer* _Dest, sbyte* _Source)
    {
        return strcpy_s((sbyte*)_Dest, 4096, _Source);
    }

    /// <summary>
    /// Appends within the same 4096-byte capacity, which includes the text already in the buffer.
    /// </summary>
    internal static unsafe int AppendPathString(PathBuffer* _Dest, sbyte* _Source)
    {
        return strcat_s((sbyte*)_Dest, 4096, _Source);
    }

    internal static unsafe std.cd* ForwardCharAllocator(std.cd* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Returns its argument unchanged; the identity helpers below do the same for the other types.
    /// </summary>
    internal static unsafe std.NarrowString* ForwardString(std.NarrowString* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// These allocators hold no state, so any two compare equal.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CharAllocatorEqual(std.cd* left, std.cd* right)
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool WideCharAllocatorEqual(std.ce* left, std.ce* right)
    {
        return true;
    }

    internal static unsafe void** PtrValueRef(void** _Val)
    {
        return _Val;
    }

    internal static unsafe void** PtrForward(void** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Stores the source pointer value into the slot at _Pdest through the allocator's construct
    /// step.
    /// </summary>
    internal static unsafe void PtrConstruct(std.cf* _Alval, void** _Pdest, void** _Src)
    {
        PtrAllocatorConstruct(_Alval, _Pdest, PtrForward(_Src));
    }

    internal static unsafe void** PtrVectorUninitCopy(std.ax* self, void** _First, void** _Last, void** _Ptr)
    {
        return PtrUninitCopy(_First, _Last, _Ptr, (std.cf*)((nint)self + 12));
    }

    /// <summary>
    /// Picks the scalar fill overload from a category tag that carries no data and a null
    /// value-type tag.
    /// </summary>
    internal static unsafe void PtrUninitFill(void** _First, uint _Count, void** _Pval, std.cf* _Al)
    {
        std._Scalar_ptr_iterator_tag category = PtrIteratorCategory(_First, _First);
        PtrUninitFillScalar(_First, _Count, _Pval, _Al, PtrValueTypeTag(_First), category);
    }

    internal static unsafe void** PtrMoveValue(void** _Val)
    {
        return _Val;
    }

    internal static unsafe void PtrConstructMoved(std.cf* _Alval, void** _Pdest, void** _Src)
    {
        PtrAllocatorConstruct(_Alval, _Pdest, PtrMoveArg(_Src));
    }

    internal static unsafe void PtrConstructValue(std.cf* _Alval, void** _Pdest, void** _Src)
    {
        PtrAllocatorConstruct(_Alval, _Pdest, PtrForwardArg(_Src));
    }

    internal static unsafe int* ForwardInt(int* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Builds a node from _Val, links it at _Where, and writes the resulting iterator to s.
    /// </summary>
    internal static unsafe std.cb* MapInsertAt(std.ca* self, std.cb* s, std.ae _Where, std.cr* _Val)
    {
        TreeInsertAt(self, s, _Where, TreeBuyNode((std.cn*)self, ForwardPair(_Val)));
        return s;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CharAllocatorNotEqual(std.cd* _Left, std.cd* _Right)
    {
        return !CharAllocatorEqual(_Left, _Right);
    }

    /// <summary>
    /// The category tag carries no data and only selects the memmove-based overload below.
    /// </summary>
    internal static unsafe void** PtrCopy(void** _First, void** _Last, void** _Dest)
    {
        std._Scalar_ptr_iterator_tag category = PtrIteratorCategory(_First, _Dest);
        return PtrCopy(_First, _Last, _Dest, category);
    }

    internal static unsafe void PtrDestroyRange(void** _First, void** _Last, std.cf* _Al)
    {
        std._Scalar_ptr_iterator_tag category = PtrIteratorCategory(_First, _Last);
        PtrDestroyRange(_First, _Last, _Al, category);
    }

    internal static unsafe int* PairKey(std.cc* _Val)
    {
        return (int*)_Val;
    }

    internal static unsafe MessageHandler** ForwardHandler(MessageHandler** _Arg)
    {
        return _Arg;
    }

    internal static unsafe void CharDestroyRange(sbyte* _First, sbyte* _Last, std.cd* _Al)
    {
        std._Scalar_ptr_iterator_tag category = CharIteratorCategory(_First, _Last);
        CharDestroyRange(_First, _Last, _Al, category);
    }

    internal static unsafe std.cc* ForwardPairValue(std.cc* _Val)
    {
        return _Val;
    }

    internal static unsafe void PairDestroy(std.cm* _Alval, std.cc* _Pdest)
    {
        PairAllocatorDestroy(_Alval, _Pdest);
    }

    internal static unsafe std.cs* NodeAllocatorInit(std.cs* self, std.cm* other)
    {
        return self;
    }

    /// <summary>
    /// Searches for the whole zero-terminated _Ptr, with its length from wcslen, starting at _Off.
    /// </summary>
    internal static unsafe uint WideStringFind(std.WideString* self, ushort* _Ptr, uint _Off)
    {
        return WideStringFind(self, _Ptr, _Off, WideLength(_Ptr));
    }

    internal static unsafe void PtrAllocatorConstruct(std.cf* self, void** _Ptr, void** _Val)
    {
        PtrConstructInPlace(_Ptr, _Val);
    }

    internal static unsafe void PairAllocatorDestroy(std.cm* self, std.cc* _Ptr)
    {
        PairValueRelease(_Ptr);
    }

    /// <summary>
    /// Returns the unit index of the first match at or after _Off, or uint.MaxValue. An empty
    /// needle matches at _Off when _Off &lt;= size. Otherwise only starting points with room for
    /// _Count units are tried, each located by its first unit and confirmed with WideCompare.
    /// Example: "abcabc" searched for "ca" from 0 gives a window of 5, finds 'c' at 2, matches, and
    /// returns 2.
    /// </summary>
    internal static unsafe uint WideStringFind(std.WideString* self, ushort* _Ptr, uint _Off, uint _Count)
    {
        uint size = (uint)(*(int*)((nint)self + 16));
        if (_Count == 0 && _Off <= size)
        {
            return _Off;
        }
        if (_Off < size)
        {
            uint remaining = size - _Off;
            if (_Count <= remaining)
            {
                // Narrows the window to the starting points that leave _Count units; size 6, _Off
                // 0 and _Count 2 give 5.
                remaining = remaining - (_Count - 1);
                ushort* start = (ushort*)((nint)WideStringPtr(self) + (int)(_Off * 2));
                ushort* match;
                while ((match = WideFind(start, remaining, _Ptr)) != null)
                {
                    if (WideCompare(match, _Ptr, _Count) == 0)
                    {
                        return (uint)(int)(((nint)match - (nint)WideStringPtr(self)) >> 1);
                    }
                    // Shrinks the window by the skipped units plus the rejected candidate, which
                    // keeps start + remaining fixed at the last valid starting point.
                    remaining = (uint)((int)remaining - ((int)(((nint)match - (nint)start) >> 1) + 1));
                    start = match + 1;
                }
            }
        }
        return uint.MaxValue;
    }

    /// <summary>
    /// The element count is the word at byte 8; TreeClear resets it to zero.
    /// </summary>
    internal static unsafe uint MapSize(std.ca* self)
    {
        return (uint)(*(int*)((nint)self + 8));
    }

    internal static unsafe std.ae* TreeIteratorInit(std.ae* self)
    {
        TreeNodeIteratorInit((std.cq*)self);
        return self;
    }

    internal static unsafe std.ae* TreeIteratorDecrement(std.ae* self)
    {
        TreeNodeIteratorDecrement((std.cq*)self);
        return self;
    }

    internal static unsafe uint MapMaxSize(std.ca* self)
    {
        return PairAllocatorMaxSize((std.cm*)((nint)self + 13));
    }

    internal static unsafe std.cb* MapIteratorDecrement(std.cb* self)
    {
        TreeIteratorDecrement((std.ae*)self);
        return self;
    }

    /// <summary>
    /// Creates an iterator that points at no node.
    /// </summary>
    internal static unsafe std.cq* TreeNodeIteratorInit(std.cq* self)
    {
        *(int*)self = 0;
        return self;
    }

    /// <summary>
    /// In-order predecessor. From end, the head, it moves to the rightmost element through the
    /// head's right link. Otherwise it takes the maximum of the left subtree, or climbs while
    /// arriving from a left child. Decrementing the first element climbs to the root and ends at
    /// the head.
    /// </summary>
    internal static unsafe std.cq* TreeNodeIteratorDecrement(std.cq* self)
    {
        std.co._Nodeptr* current = (std.co._Nodeptr*)self;
        std.co._Node* parent;
        if (*NodeIsNil(*current) != 0)
        {
            *current = *NodeRight(*current);
        }
        else if (*NodeIsNil(*NodeLeft(*current)) == 0)
        {
            *current = TreeMax(*NodeLeft(*current));
        }
        else
        {
            while (true)
            {
                parent = *NodeParent(*current);
                if (*NodeIsNil(parent) != 0 || *current != *NodeLeft(parent))
                {
                    break;
                }
                *current = parent;
            }
            if (*NodeIsNil(*current) == 0)
            {
                *current = parent;
            }
        }
        return self;
    }

    internal static unsafe std.IteratorBoolPair* IteratorBoolPairInit(std.IteratorBoolPair* self, std.cb* _Val1, bool* _Val2)
    {
        IteratorBoolPairBaseInit((std.IteratorBoolPairBase*)self, ForwardMapIterator(_Val1), ForwardBool(_Val2));
        return self;
    }

    /// <summary>
    /// Bounds MapMaxSize; the test keeps the result at least 1.
    /// </summary>
    internal static unsafe uint PairAllocatorMaxSize(std.cm* self)
    {
        uint count = 536870911;
        return 0 < count ? count : 1;
    }

    /// <summary>
    /// The void* is a Context whose word 0 is the server. The server and the context are passed to
    /// ServiceThreadRun, and its result is returned unchanged.
    /// </summary>
    internal static unsafe uint ServerThreadProc(void* p)
    {
        SandboxPIServer.Context* context;
        context = (SandboxPIServer.Context*)p;
        return ServiceThreadRun((SandboxPIServer*)*(int*)context, context);
    }

    internal static unsafe std.NarrowStringVal._Bxty* ForwardStringBuffer(std.NarrowStringVal._Bxty* _Arg)
    {
        return _Arg;
    }

    internal static unsafe uint* ForwardUInt(uint* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.WideStringVal._Bxty* ForwardWideStringBuffer(std.WideStringVal._Bxty* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void** PtrUninitCopy(void** _First, void** _Last, void** _Dest, std.cf* _Al)
    {
        std._Scalar_ptr_iterator_tag category = PtrIteratorCategory(_First, _Dest);
        return PtrUninitCopyScalar(_First, _Last, _Dest, _Al, PtrValueTypeTag(_First), category);
    }

    /// <summary>
    /// Returns null, which the call sites pass as a type tag to pick an overload; its value is
    /// never read.
    /// </summary>
    internal static unsafe void** PtrValueTypeTag(void** iterator)
    {
        return null;
    }

    internal static unsafe std._Scalar_ptr_iterator_tag PtrIteratorCategory(void** first, void** second)
    {
        return default(std._Scalar_ptr_iterator_tag);
    }

    internal static unsafe void** PtrMoveArg(void** _Arg)
    {
        return _Arg;
    }

    internal static unsafe void** PtrForwardArg(void** _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.cr* ForwardPair(std.cr* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Copies the range as raw bytes with memmove, so overlap is allowed, and returns the end of
    /// the destination. Example: 3 elements copy 12 bytes and return _Dest + 3.
    /// </summary>
    internal static unsafe void** PtrCopy(void** _First, void** _Last, void** _Dest, std._Scalar_ptr_iterator_tag category)
    {
        int count = (int)(((nint)_Last - (nint)_First) >> 2);
        memmove((void*)_Dest, (void*)_First, (uint)(count * 4));
        return (void**)((nint)_Dest + count * 4);
    }

    /// <summary>
    /// Pointers need no destruction, so this does nothing.
    /// </summary>
    internal static unsafe void PtrDestroyRange(void** _First, void** _Last, std.cf* _Al, std._Scalar_ptr_iterator_tag category)
    {
    }

    internal static unsafe std._Scalar_ptr_iterator_tag CharIteratorCategory(sbyte* first, sbyte* second)
    {
        return default(std._Scalar_ptr_iterator_tag);
    }

    internal static unsafe void CharDestroyRange(sbyte* _First, sbyte* _Last, std.cd* _Al, std._Scalar_ptr_iterator_tag category)
    {
    }

    internal static unsafe sbyte* ForwardChar(sbyte* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// The value is an int and a raw handler pointer, so destroying it does nothing and the handler
    /// is not freed.
    /// </summary>
    internal static unsafe void PairValueRelease(std.cc* _Ptr)
    {
    }

    internal static unsafe std.IteratorBoolPair* IteratorBoolPairMoveInit(std.IteratorBoolPair* self, std.cb* _Val1, bool* _Val2)
    {
        IteratorBoolPairBaseMoveInit((std.IteratorBoolPairBase*)self, MoveMapIterator(_Val1), MoveBool(_Val2));
        return self;
    }

    internal static unsafe std.cb* ForwardMapIterator(std.cb* _Arg)
    {
        return _Arg;
    }

    internal static unsafe bool* ForwardBool(bool* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// The head node's links point at the head pointer already stored at offset 4. It is marked
    /// black and nil, so tree walks stop at it.
    /// </summary>
    internal static unsafe std.co._Node* TreeBuyHeadNode(std.cn* self)
    {
        std.co._Node* node = NodeAllocatorAllocate((std.cs*)((nint)self + 12), 1);
        *(int*)NodeLeft(node) = *(int*)((nint)self + 4);
        *(int*)NodeParent(node) = *(int*)((nint)self + 4);
        *(int*)NodeRight(node) = *(int*)((nint)self + 4);
        *NodeColor(node) = 1;
        *NodeIsNil(node) = 1;
        return node;
    }

    /// <summary>
    /// Copies the elements with memmove and returns the address just past the last one written.
    /// </summary>
    internal static unsafe void** PtrUninitCopyScalar(void** _First, void** _Last, void** _Dest, std.cf* allocator, void** valueTag, std._Scalar_ptr_iterator_tag category)
    {
        uint count = (uint)(((nint)_Last - (nint)_First) >> 2);
        return (void**)((nint)memmove((void*)_Dest, (void*)_First, count * 4) + (int)(count * 4));
    }

    /// <summary>
    /// Writes the same 4-byte value into _Count consecutive slots; a count of zero writes nothing.
    /// </summary>
    internal static unsafe void PtrFillN(void** _Dest, uint _Count, void** _Val)
    {
        while (0 < _Count)
        {
            *(int*)_Dest = *(int*)_Val;
            _Count = _Count - 1;
            _Dest = (void**)((nint)_Dest + 4);
        }
    }

    internal static unsafe void PairAllocatorConstruct(std.cm* _Alval, std.cc* _Pdest, std.cr* _Src)
    {
        PairConstruct(_Alval, _Pdest, ForwardPair(_Src));
    }

    internal static unsafe std.cb* MoveMapIterator(std.cb* _Arg)
    {
        return _Arg;
    }

    internal static unsafe bool* MoveBool(bool* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// The allocator sits at byte 12 and begin, end and capacity-end start null, so the byte vector
    /// starts empty.
    /// </summary>
    internal static unsafe std.cl* ByteVectorValInit(std.cl* self, std.cd* _Al)
    {
        CharAllocatorInit((std.cd*)((nint)self + 12), _Al);
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
        return self;
    }

    internal static unsafe void RxHandlerRelease(ipc.Channel.RxHandler* self)
    {
        ArgListRelease((ipc.ArgList*)self);
    }

    /// <summary>
    /// The message id is the word at byte 708; the argument list takes up the start of the object.
    /// </summary>
    internal static unsafe int RxHandlerMessageId(ipc.Channel.RxHandler* self)
    {
        return *(int*)((nint)self + 708);
    }

    /// <summary>
    /// Returns the slot for argument ix without checking it against the argument count.
    /// </summary>
    internal static unsafe ipc.WireType* RxHandlerArgument(ipc.Channel.RxHandler* self, uint ix)
    {
        return ArgListAt((ipc.ArgList*)self, ix);
    }

    internal static unsafe uint RxHandlerArgumentCount(ipc.Channel.RxHandler* self)
    {
        return ArgListCount((ipc.ArgList*)self);
    }

    /// <summary>
    /// Destroys the stored arguments and sets the id to -1, the value that means no message is in
    /// progress.
    /// </summary>
    internal static unsafe void RxHandlerReset(ipc.Channel.RxHandler* self)
    {
        ArgListClear((ipc.ArgList*)self);
        *(int*)((nint)self + 708) = -1;
    }

    internal static unsafe void ArgListRelease(ipc.ArgList* self)
    {
        ArgListClear(self);
    }

    /// <summary>
    /// State 4 is the error state; DecoderStep's default branch also gives Error for it.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool DecoderHasError(ipc.Decoder* self)
    {
        return *(int*)((nint)self + 36) == 4;
    }

    /// <summary>
    /// True when the input buffer is empty or when the last step result at byte 52 was NeedData.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool DecoderNeedsData(ipc.Decoder* self)
    {
        return ByteVectorSize((std.ay*)((nint)self + 4)) == 0 || *(int*)((nint)self + 52) == (int)ipc.Decoder.Result.NeedData;
    }

    /// <summary>
    /// Returns to state 0 (header), sets the argument count and remaining-word count to -1, resets
    /// the read offset at byte 48 to 0 and clears the last result. The buffered input bytes stay in
    /// place.
    /// </summary>
    internal static unsafe void DecoderReset(ipc.Decoder* self)
    {
        *(int*)((nint)self + 36) = 0;
        *(int*)((nint)self + 40) = -1;
        *(int*)((nint)self + 44) = -1;
        *(int*)((nint)self + 48) = 0;
        *(int*)((nint)self + 52) = 0;
    }

    internal static unsafe std.dc* ByteVectorEnd(std.ay* self, std.dc* iterator)
    {
        ByteVectorIteratorInit(iterator, (sbyte*)*(int*)((nint)self + 4), (std._Container_base0*)self);
        return iterator;
    }

    /// <summary>
    /// Size in bytes is the plain end - begin difference.
    /// </summary>
    internal static unsafe uint ByteVectorSize(std.ay* self)
    {
        return (uint)(*(int*)((nint)self + 4) - *(int*)self);
    }

    /// <summary>
    /// Int version of PtrVectorTidy: it frees the storage when there is any and zeroes all three
    /// pointers.
    /// </summary>
    internal static unsafe void IntVectorTidy(std.da* self)
    {
        if (*(int*)self != 0)
        {
            OrphanAll((std._Container_base0*)self);
            IntVectorDestroyRange(self, (int*)*(int*)self, (int*)*(int*)((nint)self + 4));
            IntAllocatorDeallocate((std.de*)((nint)self + 12), (int*)*(int*)self, (uint)((*(int*)((nint)self + 8) - *(int*)self) >> 2));
        }
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
    }

    internal static unsafe void IntVectorValRelease(std.dd* self)
    {
    }

    /// <summary>
    /// Sets the count word at offset 0 to zero; the slots are left untouched.
    /// </summary>
    internal static unsafe ipc.ArgList* ArgListInit(ipc.ArgList* self)
    {
        *(int*)self = 0;
        return self;
    }

    internal static unsafe ipc.WireType* ArgListAt(ipc.ArgList* self, uint ix)
    {
        return ArgListSlot(self, ix);
    }

    internal static unsafe uint ArgListCount(ipc.ArgList* self)
    {
        return (uint)(*(int*)self);
    }

    /// <summary>
    /// Releases each used slot with flag 0, destroying it without freeing memory since the slots
    /// are inline, then resets the count.
    /// </summary>
    internal static unsafe void ArgListClear(ipc.ArgList* self)
    {
        for (uint index = 0; (int)index != *(int*)self; index++)
        {
            WireTypeDelete(ArgListSlot(self, index), 0);
        }
        *(int*)self = 0;
    }

    /// <summary>
    /// Repeats DecoderStep while it returns Continue and stores each result at byte 52, so the
    /// final NeedData or Error is both returned and kept for DecoderNeedsData.
    /// </summary>
    internal static unsafe ipc.Decoder.Result DecoderProcess(ipc.Decoder* self)
    {
        do
        {
            *(int*)((nint)self + 52) = (int)DecoderStep(self);
        } while (*(int*)((nint)self + 52) == (int)ipc.Decoder.Result.Continue);

        return (ipc.Decoder.Result)(*(int*)((nint)self + 52));
    }

    /// <summary>
    /// Releases the value in every case and frees its memory only when bit 0 of flags is set;
    /// ArgListClear passes 0 for inline slots.
    /// </summary>
    internal static unsafe void* WireTypeDelete(ipc.WireType* self, uint flags)
    {
        WireTypeRelease(self);
        if ((flags & 1) != 0)
        {
            delete((void*)self);
        }
        return (void*)self;
    }

    internal static unsafe void IntVectorDestroyRange(std.da* self, int* _First, int* _Last)
    {
        IntDestroyRange(_First, _Last, (std.de*)((nint)self + 12));
    }

    internal static unsafe std.dd* IntVectorValInit(std.dd* self, std.de* _Al)
    {
        IntAllocatorInit((std.de*)((nint)self + 12), _Al);
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
        return self;
    }

    internal static unsafe std.de* IntAllocatorInit(std.de* self)
    {
        return self;
    }

    [SpecialName]
    internal static unsafe std.de* IntAllocatorInit(std.de* self, std.de* other)
    {
        return self;
    }

    internal static unsafe void IntAllocatorDeallocate(std.de* self, int* _Ptr, uint count)
    {
        delete((void*)_Ptr);
    }

    /// <summary>
    /// Slots are 64 bytes each and follow the count word, so slot 2 starts at byte 4 + 128 = 132;
    /// there is no bounds check.
    /// </summary>
    internal static unsafe ipc.WireType* ArgListSlot(ipc.ArgList* self, uint ix)
    {
        return (ipc.WireType*)((nint)self + 4 + (int)(ix * 64));
    }

    /// <summary>
    /// Dispatches on the state at byte 36: 0 header, 1 type words, 2 arguments, 3 trailer. Any
    /// other value, including 4, gives Error.
    /// </summary>
    internal static unsafe ipc.Decoder.Result DecoderStep(ipc.Decoder* self)
    {
        ipc.Decoder.Result result;
        switch (*(int*)((nint)self + 36))
        {
        case 0:
            result = DecoderReadHeader(self);
            break;

        case 1:
            result = DecoderReadTypes(self);
            break;

        case 2:
            result = DecoderReadArguments(self);
            break;

        case 3:
            result = DecoderReadTrailer(self);
            break;

        default:
            result = ipc.Decoder.Result.Error;
            break;
        }
        return result;
    }

    internal static unsafe std.dc* ByteVectorIteratorInit(std.dc* self, sbyte* _Parg, std._Container_base0* _Pvector)
    {
        ByteIteratorInit((std.ah*)self, _Parg, _Pvector);
        return self;
    }

    /// <summary>
    /// Waits until 4 words are buffered, so a partial header returns NeedData and consumes nothing.
    /// It then checks, in order, the constant EncoderInit writes first, a non-negative message id,
    /// an argument count at byte 40 and a total size in words at byte 44. On success the size drops
    /// by the 4 header words and the state becomes 1.
    /// </summary>
    internal static unsafe ipc.Decoder.Result DecoderReadHeader(ipc.Decoder* self)
    {
        if (!DecoderHasInts(self, 4))
        {
            return ipc.Decoder.Result.NeedData;
        }
        int magic = DecoderReadInt(self);
        if (1297044043 != magic)
        {
            return ipc.Decoder.Result.Error;
        }
        int messageId = DecoderReadInt(self);
        if (messageId < 0)
        {
            return ipc.Decoder.Result.Error;
        }
        *(int*)((nint)self + 40) = DecoderReadInt(self);
        // An argument count outside 1..100 is rejected; 0 or 101, for example, ends decoding with
        // Error.
        if (*(int*)((nint)self + 40) < 1 || *(int*)((nint)self + 40) > 100)
        {
            return ipc.Decoder.Result.Error;
        }
        *(int*)((nint)self + 44) = DecoderReadInt(self);
        // The unsigned comparison makes negative sizes fail too; only 5..8388608 words pass.
        if ((uint)(*(int*)((nint)self + 44)) < 5 || (uint)(*(int*)((nint)self + 44)) > 8388608)
        {
            return ipc.Decoder.Result.Error;
        }
        // RxHandlerOnMessageStart records the id and refuses more than 10 arguments, so a count of
        // 11 passes the check above but fails here.
        if (!RxHandlerOnMessageStart((ipc.Channel.RxHandler*)*(int*)self, messageId, *(int*)((nint)self + 40)))
        {
            return ipc.Decoder.Result.Error;
        }
        *(int*)((nint)self + 44) = *(int*)((nint)self + 44) - 4;
        *(int*)((nint)self + 36) = 1;
        // Returns Continue only when at least one more word is buffered; otherwise the decoder
        // waits for data in the new state.
        if (DecoderHasInts(self, 1))
        {
            return ipc.Decoder.Result.Continue;
        }
        return ipc.Decoder.Result.NeedData;
    }

    /// <summary>
    /// Waits until every remaining word counted at byte 44 is buffered, then walks the type list at
    /// byte 20. Bit 30 marks a narrow string and bit 31 a wide string, each with its flag cleared;
    /// any other value is a one-word scalar handed to the handler by address. After the last type
    /// the list is cleared and the state becomes 3.
    /// </summary>
    internal static unsafe ipc.Decoder.Result DecoderReadArguments(ipc.Decoder* self)
    {
        if (!DecoderHasInts(self, *(int*)((nint)self + 44)))
        {
            return ipc.Decoder.Result.NeedData;
        }
        uint index = 0;
        do
        {
            int type = *IntVectorAt((std.da*)((nint)self + 20), index);
            if ((type & 1073741824) != 0)
            {
                // -1073741825 has every bit set except bit 30, so this removes the narrow-string
                // flag and keeps the tag.
                type = type & -1073741825;
                DecoderReadString(self, type);
            }
            else if ((type & int.MinValue) != 0)
            {
                // Masking with int.MaxValue clears bit 31, the wide-string flag, and keeps the
                // tag.
                type = type & int.MaxValue;
                DecoderReadWideString(self, type);
            }
            else
            {
                *(int*)((nint)self + 44) = *(int*)((nint)self + 44) - 1;
                // A scalar takes one word, which the line above subtracts from the remaining
                // count; a handler that refuses the value ends decoding with Error.
                if (!RxHandlerAddScalar((ipc.Channel.RxHandler*)*(int*)self, DecoderReadPointer(self), type))
                {
                    return ipc.Decoder.Result.Error;
                }
            }
            index = index + 1;
            if (IntVectorSize((std.da*)((nint)self + 20)) == index)
            {
                IntVectorClear((std.da*)((nint)self + 20));
                *(int*)((nint)self + 36) = 3;
                if (DecoderHasInts(self, 1))
                {
                    return ipc.Decoder.Result.Continue;
                }
                return ipc.Decoder.Result.NeedData;
            }
        } while (DecoderHasInts(self, 1));
        return ipc.Decoder.Result.NeedData;
    }

    internal static unsafe std.ah* ByteIteratorInit(std.ah* self, sbyte* _Parg, std._Container_base0* _Pvector)
    {
        *(int*)self = (int)_Parg;
        AdoptIterator((std._Iterator_base0*)self, (void*)_Pvector);
        return self;
    }

    internal static unsafe std.dc* ByteVectorBegin(std.ay* self, std.dc* iterator)
    {
        ByteVectorIteratorInit(iterator, (sbyte*)*(int*)self, (std._Container_base0*)self);
        return iterator;
    }

    /// <summary>
    /// Int version of PtrVectorPushBack, including the saved index when the value lies inside the
    /// vector's own storage.
    /// </summary>
    internal static unsafe void IntVectorPushBack(std.da* self, int* _Val)
    {
        int* element;
        if (IntVectorInside(self, IntValueRef(_Val)))
        {
            element = IntValueRef(_Val);
            uint index = (uint)(((nint)element - *(int*)self) >> 2);
            if (*(int*)((nint)self + 4) == *(int*)((nint)self + 8))
            {
                IntVectorReserve(self, 1);
            }
            IntVectorOrphanRange(self, (int*)*(int*)((nint)self + 4), (int*)*(int*)((nint)self + 4));
            IntConstruct((std.de*)((nint)self + 12), (int*)*(int*)((nint)self + 4), ForwardIntArg((int*)(*(int*)self + (int)(index * 4))));
            *(int*)((nint)self + 4) = *(int*)((nint)self + 4) + 4;
        }
        else
        {
            if (*(int*)((nint)self + 4) == *(int*)((nint)self + 8))
            {
                IntVectorReserve(self, 1);
            }
            IntVectorOrphanRange(self, (int*)*(int*)((nint)self + 4), (int*)*(int*)((nint)self + 4));
            IntConstruct((std.de*)((nint)self + 12), (int*)*(int*)((nint)self + 4), ForwardIntArg(_Val));
            *(int*)((nint)self + 4) = *(int*)((nint)self + 4) + 4;
        }
    }

    internal static unsafe uint IntVectorSize(std.da* self)
    {
        return (uint)((*(int*)((nint)self + 4) - *(int*)self) >> 2);
    }

    internal static unsafe int* IntVectorAt(std.da* self, uint _Pos)
    {
        return (int*)(*(int*)self + (int)(_Pos * 4));
    }

    /// <summary>
    /// Stores the id at byte 708 before the check, so a rejected message still leaves its id set.
    /// It accepts 0..10 arguments, and the unsigned cast turns a negative count into a large value
    /// that fails.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool RxHandlerOnMessageStart(ipc.Channel.RxHandler* self, int id, int n_args)
    {
        *(int*)((nint)self + 708) = id;
        return (uint)n_args <= 10;
    }

    /// <summary>
    /// Reads the 4-byte word at the read offset in byte 48 and moves the offset forward by 4.
    /// Callers check DecoderHasInts first, because this does no bounds check.
    /// </summary>
    internal static unsafe int DecoderReadInt(ipc.Decoder* self)
    {
        int value = *(int*)ByteVectorAt((std.ay*)((nint)self + 4), (uint)(*(int*)((nint)self + 48)));
        *(int*)((nint)self + 48) = *(int*)((nint)self + 48) + 4;
        return value;
    }

    /// <summary>
    /// Returns the address of the word inside the input buffer rather than its value, then moves
    /// forward by 4. The pointer stays valid only while the buffer is not resized.
    /// </summary>
    internal static unsafe void* DecoderReadPointer(ipc.Decoder* self)
    {
        void* value = (void*)ByteVectorAt((std.ay*)((nint)self + 4), (uint)(*(int*)((nint)self + 48)));
        *(int*)((nint)self + 48) = *(int*)((nint)self + 48) + 4;
        return value;
    }

    /// <summary>
    /// Compares the unread bytes, size minus read offset, with ints * 4 as unsigned values.
    /// Example: 20 bytes buffered at offset 8 leave 12, which is enough for 3 ints but not for 4.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool DecoderHasInts(ipc.Decoder* self, int ints)
    {
        return (uint)((int)ByteVectorSize((std.ay*)((nint)self + 4)) - *(int*)((nint)self + 48)) >= (uint)(ints * 4);
    }

    internal static unsafe sbyte* ByteVectorAt(std.ay* self, uint _Pos)
    {
        return (sbyte*)(*(int*)self + (int)_Pos);
    }

    internal static unsafe std.df* IntVectorBegin(std.da* self, std.df* iterator)
    {
        IntVectorIteratorInit(iterator, (int*)*(int*)self, (std._Container_base0*)self);
        return iterator;
    }

    internal static unsafe std.df* IntVectorEnd(std.da* self, std.df* iterator)
    {
        IntVectorIteratorInit(iterator, (int*)*(int*)((nint)self + 4), (std._Container_base0*)self);
        return iterator;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IntVectorInside(std.da* self, int* _Ptr)
    {
        return (nuint)_Ptr < (uint)(*(int*)((nint)self + 4)) && (uint)(*(int*)self) <= (nuint)_Ptr;
    }

    /// <summary>
    /// Int version of PtrVectorReserve: size 4, capacity 4 and _Count 1 grow the vector to 6
    /// elements.
    /// </summary>
    internal static unsafe void IntVectorReserve(std.da* self, uint _Count)
    {
        uint size = IntVectorSize(self);
        if (IntVectorMaxSize(self) - _Count < size)
        {
            IntVectorLengthError(self);
        }
        else
        {
            size = size + _Count;
            if (size > IntVectorCapacity(self))
            {
                IntVectorReallocate(self, IntVectorGrowTo(self, size));
            }
        }
    }

    internal static unsafe void IntVectorOrphanRange(std.da* self, int* first, int* last)
    {
    }

    /// <summary>
    /// Rounds a byte count up to whole 4-byte words: 5 bytes give 2, 8 give 2 and 0 gives 0.
    /// </summary>
    internal static unsafe int DecoderIntsForBytes(ipc.Decoder* self, int sz)
    {
        return (int)((uint)(sz + 3) / 4);
    }

    internal static unsafe std.dc* ByteVectorIteratorAdvance(std.dc* self, int _Off)
    {
        ByteIteratorAdvance((std.ah*)self, _Off);
        return self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ByteIteratorNotEqual(std.ah* self, std.ah* _Right)
    {
        return !ByteIteratorEqual(self, _Right);
    }

    /// <summary>
    /// Copies the other value into this one through the MultiType assignment and returns self for
    /// chaining.
    /// </summary>
    [SpecialName]
    internal static unsafe ipc.WireType* WireTypeAssign(ipc.WireType* self, ipc.WireType* other)
    {
        MultiTypeAssign((ipc.MultiType*)self, (ipc.MultiType*)other);
        return self;
    }

    internal static unsafe uint IntVectorCapacity(std.da* self)
    {
        return (uint)((*(int*)((nint)self + 8) - *(int*)self) >> 2);
    }

    internal static unsafe uint IntVectorMaxSize(std.da* self)
    {
        return IntAllocatorMaxSize((std.de*)((nint)self + 12));
    }

    /// <summary>
    /// Adds half the capacity, as PtrVectorGrowTo does; capacity 6 with _Count 7 gives 9.
    /// </summary>
    internal static unsafe uint IntVectorGrowTo(std.da* self, uint _Count)
    {
        uint capacity = IntVectorCapacity(self);
        int grown;
        if (IntVectorMaxSize(self) - capacity / 2 < capacity)
        {
            grown = 0;
        }
        else
        {
            grown = (int)(capacity + capacity / 2);
        }
        capacity = (uint)grown;
        if (capacity < _Count)
        {
            capacity = _Count;
        }
        return capacity;
    }

    internal static unsafe std.ah* ByteIteratorAdvance(std.ah* self, int _Off)
    {
        *(int*)self = *(int*)self + _Off;
        return self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ByteIteratorEqual(std.ah* self, std.ah* _Right)
    {
        ByteIteratorCheckCompat(self, _Right);
        return *(int*)self == *(int*)_Right;
    }

    internal static unsafe std.df* IntVectorIteratorInit(std.df* self, int* _Parg, std._Container_base0* _Pvector)
    {
        IntIteratorInit((std.ai*)self, _Parg, _Pvector);
        return self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IntIteratorNotEqual(std.ai* self, std.ai* _Right)
    {
        return !IntIteratorEqual(self, _Right);
    }

    internal static unsafe int* IntAllocatorAllocate(std.de* self, uint _Count)
    {
        return IntAllocate(_Count, 0);
    }

    /// <summary>
    /// 1073741823 ints is the largest count whose size at 4 bytes each fits in a 32-bit byte count.
    /// </summary>
    internal static unsafe uint IntAllocatorMaxSize(std.de* self)
    {
        uint count = 1073741823;
        return 0 < count ? count : 1;
    }

    internal static unsafe void ByteIteratorCheckCompat(std.ah* self, std.ah* other)
    {
    }

    internal static unsafe std.ai* IntIteratorInit(std.ai* self, int* _Parg, std._Container_base0* _Pvector)
    {
        *(int*)self = (int)_Parg;
        AdoptIterator((std._Iterator_base0*)self, (void*)_Pvector);
        return self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IntIteratorEqual(std.ai* self, std.ai* _Right)
    {
        IntIteratorCheckCompat(self, _Right);
        return *(int*)self == *(int*)_Right;
    }

    internal static unsafe void IntIteratorCheckCompat(std.ai* self, std.ai* other)
    {
    }

    /// <summary>
    /// Copies the key from the first word of _Right and the handler pointer from its second word
    /// into the stored value.
    /// </summary>
    internal static unsafe std.cc* PairValueInit(std.cc* self, std.cr* _Right)
    {
        PairValueSet((std.dg*)self, ForwardIntArg((int*)_Right), ForwardHandlerArg((MessageHandler**)((nint)_Right + 4)));
        return self;
    }

    internal static unsafe void IntDestroyRange(int* _First, int* _Last, std.de* _Al)
    {
        std._Scalar_ptr_iterator_tag category = IntIteratorCategory(_First, _Last);
        IntDestroyRange(_First, _Last, _Al, category);
    }

    internal static unsafe sbyte* CharCopy(sbyte* _First, sbyte* _Last, sbyte* _Dest)
    {
        std._Scalar_ptr_iterator_tag category = CharIteratorCategory(_First, _Dest);
        return CharCopy(_First, _Last, _Dest, category);
    }

    internal static unsafe int* IntValueRef(int* _Val)
    {
        return _Val;
    }

    internal static unsafe int* ForwardIntArg(int* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void IntConstruct(std.de* _Alval, int* _Pdest, int* _Src)
    {
        IntAllocatorConstruct(_Alval, _Pdest, ForwardIntArg(_Src));
    }

    internal static unsafe int* IntCopy(int* _First, int* _Last, int* _Dest)
    {
        std._Scalar_ptr_iterator_tag category = IntIteratorCategory(_First, _Dest);
        return IntCopy(_First, _Last, _Dest, category);
    }

    internal static unsafe int* IntVectorUninitCopy(std.da* self, int* _First, int* _Last, int* _Ptr)
    {
        return IntUninitCopy(_First, _Last, _Ptr, (std.de*)((nint)self + 12));
    }

    internal static unsafe MessageHandler** ForwardHandlerArg(MessageHandler** _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.dg* PairValueSet(std.dg* self, int* _Val1, MessageHandler** _Val2)
    {
        *(int*)self = *ForwardIntArg(_Val1);
        *(int*)((nint)self + 4) = *(int*)ForwardHandlerArg(_Val2);
        return self;
    }

    internal static unsafe std._Scalar_ptr_iterator_tag IntIteratorCategory(int* first, int* second)
    {
        return default(std._Scalar_ptr_iterator_tag);
    }

    internal static unsafe void IntDestroyRange(int* _First, int* _Last, std.de* _Al, std._Scalar_ptr_iterator_tag category)
    {
    }

    /// <summary>
    /// The byte count is the raw pointer difference; the copy goes through memmove, and the end of
    /// the written range is returned.
    /// </summary>
    internal static unsafe sbyte* CharCopy(sbyte* _First, sbyte* _Last, sbyte* _Dest, std._Scalar_ptr_iterator_tag category)
    {
        int count = (int)((nint)_Last - (nint)_First);
        memmove((void*)_Dest, (void*)_First, (uint)count);
        return (sbyte*)((nint)_Dest + count);
    }

    /// <summary>
    /// Copies (_Last - _First) / 4 ints with memmove and returns _Dest advanced by that many
    /// elements.
    /// </summary>
    internal static unsafe int* IntCopy(int* _First, int* _Last, int* _Dest, std._Scalar_ptr_iterator_tag category)
    {
        int count = (int)(((nint)_Last - (nint)_First) >> 2);
        memmove((void*)_Dest, (void*)_First, (uint)(count * 4));
        return (int*)((nint)_Dest + count * 4);
    }

    internal static unsafe int* IntUninitCopy(int* _First, int* _Last, int* _Dest, std.de* _Al)
    {
        std._Scalar_ptr_iterator_tag category = IntIteratorCategory(_First, _Dest);
        return IntUninitCopyScalar(_First, _Last, _Dest, _Al, IntValueTypeTag(_First), category);
    }

    /// <summary>
    /// Capacity in bytes is capacity-end - begin, with no division.
    /// </summary>
    internal static unsafe uint ByteVectorCapacity(std.ay* self)
    {
        return (uint)(*(int*)((nint)self + 8) - *(int*)self);
    }

    internal static unsafe uint ByteVectorMaxSize(std.ay* self)
    {
        return CharAllocatorMaxSize((std.cd*)((nint)self + 12));
    }

    /// <summary>
    /// Adds half the capacity, as the other GrowTo helpers do: capacity 10 with _Count 11 gives 15,
    /// and capacity 1 with _Count 2 gives 2.
    /// </summary>
    internal static unsafe uint ByteVectorGrowTo(std.ay* self, uint _Count)
    {
        uint capacity = ByteVectorCapacity(self);
        int grown;
        if (ByteVectorMaxSize(self) - capacity / 2 < capacity)
        {
            grown = 0;
        }
        else
        {
            grown = (int)(capacity + capacity / 2);
        }
        capacity = (uint)grown;
        if (capacity < _Count)
        {
            capacity = _Count;
        }
        return capacity;
    }

    internal static unsafe void ByteVectorOrphanRange(std.ay* self, sbyte* first, sbyte* last)
    {
    }

    internal static unsafe sbyte* ByteVectorUninitCopy(std.ay* self, sbyte* _First, sbyte* _Last, sbyte* _Ptr)
    {
        return CharUninitCopy(_First, _Last, _Ptr, (std.cd*)((nint)self + 12));
    }

    internal static unsafe sbyte* ByteVectorUninitMove(std.ay* self, sbyte* _First, sbyte* _Last, sbyte* _Ptr)
    {
        return CharUninitMove(_First, _Last, _Ptr, (std.cd*)((nint)self + 12));
    }

    internal static unsafe int* IntValueTypeTag(int* iterator)
    {
        return null;
    }

    /// <summary>
    /// Copies the ints with memmove and returns the address just past the last one written.
    /// </summary>
    internal static unsafe int* IntUninitCopyScalar(int* _First, int* _Last, int* _Dest, std.de* allocator, int* valueTag, std._Scalar_ptr_iterator_tag category)
    {
        uint count = (uint)(((nint)_Last - (nint)_First) >> 2);
        return (int*)((nint)memmove((void*)_Dest, (void*)_First, count * 4) + (int)(count * 4));
    }

    /// <summary>
    /// Adds the distance to *_Off rather than overwriting it, so the caller must set *_Off first.
    /// </summary>
    internal static unsafe void CharDistanceUnsigned(sbyte* _First, sbyte* _Last, uint* _Off, std.random_access_iterator_tag tag)
    {
        *_Off = (uint)(*_Off + ((nint)_Last - (nint)_First));
    }

    internal static unsafe sbyte* CharUninitCopy(sbyte* _First, sbyte* _Last, sbyte* _Dest, std.cd* _Al)
    {
        std._Scalar_ptr_iterator_tag category = CharIteratorCategory(_First, _Dest);
        return CharUninitCopyScalar(_First, _Last, _Dest, _Al, CharValueTypeTag(_First), category);
    }

    internal static unsafe sbyte* CharUninitMove(sbyte* _First, sbyte* _Last, sbyte* _Dest, std.cd* _Al)
    {
        std._Scalar_ptr_iterator_tag category = CharMoveCategory(_First, _Dest);
        return CharUninitMoveScalar(_First, _Last, _Dest, _Al, category);
    }

    internal static unsafe sbyte* MoveChar(sbyte* _Src)
    {
        return _Src;
    }

    internal static unsafe void CharRotate(sbyte* _First, sbyte* _Mid, sbyte* _Last, std.random_access_iterator_tag tag)
    {
        CharRotateCycles(_First, _Mid, _Last, CharDifferenceTag(_First), CharValueTypeTag(_First));
    }

    internal static unsafe sbyte* CharValueTypeTag(sbyte* iterator)
    {
        return null;
    }

    /// <summary>
    /// Copies the bytes with memmove and returns the address just past the last one written.
    /// </summary>
    internal static unsafe sbyte* CharUninitCopyScalar(sbyte* _First, sbyte* _Last, sbyte* _Dest, std.cd* allocator, sbyte* valueTag, std._Scalar_ptr_iterator_tag category)
    {
        uint count = (uint)(int)((nint)_Last - (nint)_First);
        return (sbyte*)((nint)memmove((void*)_Dest, (void*)_First, count) + (int)count);
    }

    internal static unsafe std._Scalar_ptr_iterator_tag CharMoveCategory(sbyte* first, sbyte* second)
    {
        return default(std._Scalar_ptr_iterator_tag);
    }

    internal static unsafe sbyte* CharUninitMoveScalar(sbyte* _First, sbyte* _Last, sbyte* _Dest, std.cd* allocator, std._Scalar_ptr_iterator_tag category)
    {
        uint count = (uint)(int)((nint)_Last - (nint)_First);
        return (sbyte*)((nint)memmove((void*)_Dest, (void*)_First, count) + (int)count);
    }

    internal static unsafe int* CharDifferenceTag(sbyte* iterator)
    {
        return null;
    }

    /// <summary>
    /// Rotates [_First, _Last) so that _Mid becomes first, by following cycles of positions that
    /// lie shift bytes apart. The number of cycles is gcd(length, shift), and a gcd equal to the
    /// length, as when shift is 0, means nothing moves. Example: length 6 and shift 2 give 2 cycles
    /// of 3 positions each.
    /// </summary>
    internal static unsafe void CharRotateCycles(sbyte* _First, sbyte* _Mid, sbyte* _Last, int* differenceTag, sbyte* valueTag)
    {
        int shift = (int)((nint)_Mid - (nint)_First);
        int count = (int)((nint)_Last - (nint)_First);
        int factor = shift;
        // Euclid's algorithm: count ends as gcd(length, shift); with shift 0 the loop does not run
        // and count stays at the full length.
        while (factor != 0)
        {
            int remainder = count % factor;
            count = factor;
            factor = remainder;
        }
        if (count < (nint)_Last - (nint)_First)
        {
            for (; 0 < count; count--)
            {
                sbyte* start = (sbyte*)((nint)_First + count);
                sbyte* hole = start;
                sbyte* next;
                // Stepping by shift wraps from _Last back to _First.
                if ((nint)hole + shift == (nint)_Last)
                {
                    next = _First;
                }
                else
                {
                    next = (sbyte*)((nint)hole + shift);
                }
                while (true)
                {
                    CharIterSwap(hole, next);
                    hole = next;
                    if (shift < (nint)_Last - (nint)next)
                    {
                        next = (sbyte*)((nint)next + shift);
                    }
                    else
                    {
                        // The step would run past _Last by shift - (_Last - next) bytes, so it
                        // continues that far from _First.
                        next = (sbyte*)((nint)_First + (shift - ((nint)_Last - (nint)next)));
                    }
                    if (next == start)
                    {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds the signed distance to *_Off, which the caller must set first.
    /// </summary>
    internal static unsafe void CharDistance(sbyte* _First, sbyte* _Last, int* _Off, std.random_access_iterator_tag tag)
    {
        *_Off = (int)(*_Off + ((nint)_Last - (nint)_First));
    }

    /// <summary>
    /// Moves the pointer by _Off bytes in place; a negative value moves backwards.
    /// </summary>
    internal static unsafe void CharAdvance(sbyte** _Where, int _Off, std.random_access_iterator_tag tag)
    {
        *(int*)_Where = *(int*)_Where + _Off;
    }

    internal static unsafe void CharIterSwap(sbyte* _Left, sbyte* _Right)
    {
        CharSwap(_Left, _Right);
    }
}
