using Xunit;

public class MapTests
{
    [Fact]
    public unsafe void Probe()
    {
        SandboxPIServiceManager* m = Module1.ServiceManagerInit((SandboxPIServiceManager*)Module1.@new(20));
        System.Console.WriteLine(((long)m).ToString("x") + " head " + (*(int*)((nint)m + 8)).ToString("x"));
        al* h = Module1.FindServiceHandler(m, 104);
        System.Console.WriteLine(((long)h).ToString("x"));
        Assert.True(h != null);
    }
}
