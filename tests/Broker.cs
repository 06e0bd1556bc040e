using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// A broker started as the plug-in starts it, with this process as its host, and the plug-in's
/// end of its pipe.
/// </summary>
internal sealed unsafe class Broker : IDisposable
{
    private static int sessions;

    internal readonly Process Process;
    internal readonly string Journal = Path.GetTempFileName();
    private void* pipe;

    internal Broker(int hostProcessId = 0)
    {
        string name = "tests-" + System.Diagnostics.Process.GetCurrentProcess().Id + "-" + ++sessions;
        Environment.SetEnvironmentVariable("VELVIZO_STUB_LOG", Journal);
        Process = Client.StartBroker("--ipc=" + name + " --proc=" + (hostProcessId != 0 ? hostProcessId : System.Diagnostics.Process.GetCurrentProcess().Id));
        pipe = Client.Connect(name, Process);
        if (pipe == null)
        {
            throw new InvalidOperationException("the broker did not open its pipe");
        }
    }

    /// <summary>
    /// Sends a request and reads the reply: its id and value, or null when the broker closed the
    /// pipe instead.
    /// </summary>
    internal int[] Call(byte[] frame)
    {
        Client.Send(pipe, frame);
        return Client.Receive(pipe, out int id, out int value) ? new[] { id, value } : null;
    }

    internal void ClosePipe()
    {
        Module1.CloseHandle(pipe);
        pipe = null;
    }

    /// <summary>
    /// Whether the broker ends within ten seconds.
    /// </summary>
    internal bool Ends()
    {
        return Process.WaitForExit(10000);
    }

    public void Dispose()
    {
        if (pipe != null)
        {
            ClosePipe();
        }
        if (!Ends())
        {
            Process.Kill();
        }
        File.Delete(Journal);
    }
}
