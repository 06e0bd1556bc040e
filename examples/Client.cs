// The plug-in's part, and no more: starts the broker with --ipc and --proc, connects to its pipe,
// sends the calls named on the command line and prints each reply.
//   mono bin/Client.exe PluginCanRun ShowAboutDialog=4660 LaunchUrl=https://example.com/a
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

internal static class Client
{
    [DllImport("KERNEL32.dll", SetLastError = true)]
    private static extern unsafe void* CreateFileW(char* name, uint access, uint share, void* security, uint disposition, uint flags, void* template);

    /// <summary>
    /// The calls in the order of their request ids, 100, 102, ... 114; each reply id is the
    /// request id + 1. The first three carry the plug-in's window handle, the others a URL or path.
    /// </summary>
    internal static readonly string[] Calls = { "PluginCanRun", "ShowWelcomePage", "ShowAboutDialog", "SaveToSharePoint", "UrlIsAValidSharePointLocation", "ThereIsALocalLocation", "OpenFromExplorerApp", "LaunchUrl" };

    private static unsafe int Main(string[] args)
    {
        string name = "client-" + Process.GetCurrentProcess().Id;
        Process broker = StartBroker("--ipc=" + name + " --proc=" + Process.GetCurrentProcess().Id);
        void* pipe = Connect(name, broker);
        if (pipe == null)
        {
            Console.WriteLine("could not connect to the broker");
            return 1;
        }
        foreach (string call in args)
        {
            int equals = call.IndexOf('=');
            string callName = equals < 0 ? call : call.Substring(0, equals);
            int index = Array.IndexOf(Calls, callName);
            if (index < 0)
            {
                Console.WriteLine(callName + ": no such call");
                continue;
            }
            object argument = index < 3 ? (object)new IntPtr(equals < 0 ? 4660 : int.Parse(call.Substring(equals + 1))) : (equals < 0 ? "" : call.Substring(equals + 1));
            Send(pipe, Frame(100 + 2 * index, argument));
            if (!Receive(pipe, out int id, out int value))
            {
                Console.WriteLine(call + " -> no reply: the broker closed the pipe");
                break;
            }
            Console.WriteLine(call + " -> reply " + id + ": " + (value < 0 ? "COM error 0x" + value.ToString("X8") : value.ToString()));
        }
        Module1.CloseHandle(pipe);
        broker.WaitForExit();
        Console.WriteLine("broker exited with " + broker.ExitCode);
        return 0;
    }

    /// <summary>
    /// Starts Security.exe under Mono with the given switches.
    /// </summary>
    internal static Process StartBroker(string switches)
    {
        string broker = typeof(Module1).Assembly.Location;
        return Process.Start(new ProcessStartInfo("mono", "\"" + broker + "\" " + switches) { UseShellExecute = false });
    }

    /// <summary>
    /// Opens the plug-in's end of \\.\pipe\NAME, retrying while the broker starts. Null when the
    /// broker ends first or does not answer within ten seconds.
    /// </summary>
    internal static unsafe void* Connect(string name, Process broker)
    {
        fixed (char* path = "\\\\.\\pipe\\" + name)
        {
            for (int attempt = 0; attempt < 200 && !broker.HasExited; attempt++)
            {
                // GENERIC_READ | GENERIC_WRITE, OPEN_EXISTING.
                void* pipe = CreateFileW(path, 3221225472, 0, null, 3, 0, null);
                if (pipe != (void*)-1)
                {
                    return pipe;
                }
                Thread.Sleep(50);
            }
        }
        return null;
    }

    /// <summary>
    /// A request frame made by the project's Encoder: a string is sent as a wide string, an IntPtr
    /// as a pointer, an int as an int.
    /// </summary>
    internal static unsafe byte[] Frame(int id, params object[] args)
    {
        ipc.Encoder encoder = default;
        std.WideString text;
        uint size;
        Module1.EncoderInit(&encoder, args.Length);
        foreach (object argument in args)
        {
            if (argument is string value)
            {
                Module1.WideStringTidy(&text, false, 0);
                fixed (char* chars = value)
                {
                    Module1.WideStringAssign(&text, (ushort*)chars, (uint)value.Length);
                }
                Module1.EncoderAddWideString(&encoder, &text, (int)ipc.ArgType.WideString);
                Module1.WideStringTidy(&text, true, 0);
            }
            else
            {
                Module1.EncoderPushInt(&encoder, (int)(argument is IntPtr ? ipc.ArgType.Pointer : ipc.ArgType.Int));
                Module1.EncoderAppendInt(&encoder, (uint)(argument is IntPtr window ? window.ToInt32() : (int)argument));
            }
        }
        Module1.EncoderSetMessageId(&encoder, id);
        Module1.EncoderFinish(&encoder);
        byte* buffer = (byte*)Module1.EncoderGetBuffer(&encoder, &size);
        byte[] frame = new byte[size];
        Marshal.Copy((IntPtr)buffer, frame, 0, (int)size);
        Module1.EncoderRelease(&encoder);
        return frame;
    }

    internal static unsafe void Send(void* pipe, byte[] frame)
    {
        uint written;
        fixed (byte* bytes = frame)
        {
            Module1.WriteFile(pipe, bytes, (uint)frame.Length, &written, null);
        }
    }

    /// <summary>
    /// Reads one reply through the project's Decoder: its id and its int argument. False when the
    /// broker closes the pipe first.
    /// </summary>
    internal static unsafe bool Receive(void* pipe, out int id, out int value)
    {
        ipc.Channel.RxHandler* handler = Module1.RxHandlerInit((ipc.Channel.RxHandler*)Module1.@new(712));
        ipc.Decoder* decoder = Module1.DecoderInit((ipc.Decoder*)Module1.@new(56), handler);
        byte* buffer = stackalloc byte[4096];
        uint read = 0;
        bool complete = false;
        while (!complete && Module1.ReadFile(pipe, buffer, 4096, &read, null) != 0)
        {
            Module1.DecoderAppend(decoder, (sbyte*)buffer, read);
            complete = Module1.DecoderProcess(decoder) == ipc.Decoder.Result.Complete;
        }
        id = Module1.RxHandlerMessageId(handler);
        value = complete ? *(int*)Module1.RxHandlerArgument(handler, 0) : 0;
        Module1.DecoderRelease(decoder);
        Module1.RxHandlerRelease(handler);
        Module1.delete(decoder);
        Module1.delete(handler);
        return complete;
    }
}
