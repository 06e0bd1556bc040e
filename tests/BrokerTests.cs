/*
 * Drives the broker as a separate process through the Broker helper and the Client calls, and
 * checks when it answers and when it ends. A served request followed by closing the pipe gives
 * exit code 0. Bad switches, or losing the host before any client connects, give exit code 1.
 * Losing the host while a client is connected ends it too, and an unknown id or a bad marker
 * closes the pipe with no reply.
 */
using System.Diagnostics;
using Xunit;

public class BrokerTests
{
    [Fact]
    public void ServesAClientAndEndsWhenThePipeCloses()
    {
        using (Broker broker = new Broker())
        {
            // Id 100 is the PluginCanRun call, and its reply comes back as id 101 with value 0.
            Assert.Equal(new[] { 101, 0 }, broker.Call(Client.Frame(100, new System.IntPtr(7))));
            // Closing the plug-in's end is what ends the broker, so it must come before Ends.
            broker.ClosePipe();
            Assert.True(broker.Ends());
            Assert.Equal(0, broker.Process.ExitCode);
        }
    }

    [Theory]
    [InlineData("--proc=1")]
    [InlineData("--ipc=tests-without-proc")]
    [InlineData("--ipc= --proc=1")]
    public void WithoutIpcOrProcItFailsAtOnce(string switches)
    {
        Process broker = Client.StartBroker(switches);
        Assert.True(broker.WaitForExit(10000));
        Assert.Equal(1, broker.ExitCode);
    }

    [Fact]
    public void EndsWithItsHostProcess()
    {
        // The sleeping process stands in as the host, so killing it shows that the broker watches
        // the process id given by --proc.
        Process host = Process.Start("sleep", "60");
        using (Broker broker = new Broker(host.Id))
        {
            host.Kill();
            Assert.True(broker.Ends());
        }
    }

    [Fact]
    public void EndsWithItsHostProcessBeforeAnyClientConnects()
    {
        Process host = Process.Start("sleep", "60");
        // No client ever connects to this pipe name, so the broker has to notice the host's death
        // while it is still waiting for a connection.
        Process broker = Client.StartBroker("--ipc=tests-unconnected-" + host.Id + " --proc=" + host.Id);
        host.Kill();
        Assert.True(broker.WaitForExit(10000));
        Assert.Equal(1, broker.ExitCode);
    }

    /// <summary>
    /// An id that no service has goes to BadMessageRecv, whose not-handled status ends the
    /// channel; so does a frame the decoder refuses. Either way the plug-in sees the pipe close.
    /// </summary>
    [Theory]
    [InlineData(98, 0)]
    [InlineData(100, 1)]
    public void ClosesThePipeOnAnUnknownIdOrABadMarker(int id, int badMarker)
    {
        byte[] frame = Client.Frame(id, new System.IntPtr(7));
        // With badMarker 0 the frame is unchanged and only the id 98 is wrong; with 1 the lowest
        // bit of the header marker's first byte flips.
        frame[0] ^= (byte)badMarker;
        using (Broker broker = new Broker())
        {
            // Null means the broker closed the pipe without sending a reply.
            Assert.Null(broker.Call(frame));
            Assert.True(broker.Ends());
        }
    }
}
