using System;
using System.IO;
using Xunit;

public class CallTests
{
    /// <summary>
    /// Each call through a broker as the plug-in starts it: the reply carries what the VelviZoCom
    /// stand-in computed (the window handle, or the length of the URL or path), and the journal
    /// shows the method with the argument sent. PluginCanRun always answers that the plug-in may
    /// not run.
    /// </summary>
    [Theory]
    [InlineData(0, null, 0, "VelviZoCom.PluginCanRun(0x1234) = 0")]
    [InlineData(1, null, 4660, "VelviZoCom.ShowWelcomePage(0x1234) = 4660")]
    [InlineData(2, null, 4660, "VelviZoCom.ShowAboutDialog(0x1234) = 4660")]
    [InlineData(3, "/docs/report.docx", 17, "VelviZoCom.SaveToSharePoint(\"/docs/report.docx\") = 17")]
    [InlineData(4, "https://contoso.example/sites/a", 31, "VelviZoCom.UrlIsAValidSharePointLocation(\"https://contoso.example/sites/a\") = 31")]
    [InlineData(5, "https://contoso.example/x", 25, "VelviZoCom.ThereIsALocalLocation(\"https://contoso.example/x\") = 25")]
    [InlineData(6, "/docs/b.txt", 11, "VelviZoCom.OpenFromExplorerApp(\"/docs/b.txt\") = 11")]
    [InlineData(7, "https://example.com/", 20, "VelviZoCom.LaunchUrl(\"https://example.com/\") = 20")]
    public void CallIsAnsweredWithTheServersResult(int call, string text, int result, string journal)
    {
        using (Broker broker = new Broker())
        {
            object argument = text ?? (object)new IntPtr(4660);
            Assert.Equal(new[] { 101 + 2 * call, result }, broker.Call(Client.Frame(100 + 2 * call, argument)));
            Assert.Contains(journal, File.ReadAllLines(broker.Journal));
        }
    }

    [Fact]
    public void ComErrorIsAnsweredWithItsCode()
    {
        using (Broker broker = new Broker())
        {
            Assert.Equal(new[] { 115, unchecked((int)0x80070057) }, broker.Call(Client.Frame(114, "")));
            Assert.Equal(new[] { 103, unchecked((int)0x80070057) }, broker.Call(Client.Frame(102, IntPtr.Zero)));
        }
    }

    /// <summary>
    /// A missing argument is refused by the decoder, a second one goes to
    /// HandlerAcceptsMessage and one of the wrong type to HandlerAcceptsReply; none is accepted,
    /// so the broker closes the pipe.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("https://example.com/", "extra")]
    [InlineData(20)]
    public void WrongArgumentsCloseThePipe(params object[] args)
    {
        using (Broker broker = new Broker())
        {
            Assert.Null(broker.Call(Client.Frame(114, args)));
            Assert.True(broker.Ends());
        }
    }
}
