/*
 * Checks the assembly resolver that wWinMain installs. Assemblies in the tested name families load
 * from the folder that a registry value under HKEY_LOCAL_MACHINE names. Other names, missing files
 * and a missing key all end in FileNotFoundException. The static Started field runs wWinMain once
 * per test run, with this process's own command line, so the hook is in place before any test
 * loads an assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The resolver that wWinMain hooks: support assemblies load from the install folder named in
/// the registry. The broker here gets no --ipc, so wWinMain returns at once with 1.
/// </summary>
public unsafe class ResolveTests : IDisposable
{
    private const string InstallKey = "Software\\VelviZo Solutions\\InstallPath";
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "velvizo-install-" + System.Diagnostics.Process.GetCurrentProcess().Id);
    /// <summary>
    /// A static initializer runs once, however many test instances are created, so the resolver is
    /// hooked only once.
    /// </summary>
    private static readonly int Started = Module1.wWinMain(null, null, Module1.GetCommandLineW(), 10);

    public ResolveTests()
    {
        // Reading Started also forces the static initializer to run before any assembly is loaded.
        Assert.Equal(1, Started);
        Directory.CreateDirectory(Folder);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(InstallKey))
        {
            key.SetValue("Path", Folder);
        }
    }

    public void Dispose()
    {
        // Passing false tolerates the key being gone already, since one test deletes it.
        Registry.LocalMachine.DeleteSubKeyTree("Software\\VelviZo Solutions", false);
    }

    /// <summary>
    /// Writes an assembly with that name into the install folder.
    /// </summary>
    private static void Install(string name)
    {
        // Save access with a directory makes Save write an empty assembly file into the install
        // folder.
        AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, Folder);
        assembly.DefineDynamicModule(name, name + ".dll");
        assembly.Save(name + ".dll");
    }

    [Theory]
    [InlineData("VelviZoComInterop")]
    [InlineData("Telerik.Probe")]
    [InlineData("Probe.XmlSerializers")]
    [InlineData("MyServiceProxyClass")]
    public void LoadsTheFamiliesFromTheInstallFolder(string name)
    {
        Install(name);
        // The Location proves the assembly came from the install folder and not from the test's
        // own probing paths.
        Assert.Equal(Path.Combine(Folder, name + ".dll"), Assembly.Load(name).Location);
    }

    [Fact]
    public void OtherNamesMissingFilesAndAnAbsentKeyGiveNoAssembly()
    {
        Install("OtherProbe");
        Install("VelviZoComWithoutKey");
        // The file exists, but its name belongs to no family, so the resolver does not load it.
        Assert.Throws<FileNotFoundException>(() => Assembly.Load("OtherProbe"));
        Assert.Throws<FileNotFoundException>(() => Assembly.Load("VelviZoComMissing"));
        Registry.LocalMachine.DeleteSubKeyTree("Software\\VelviZo Solutions");
        // The file is installed, but with the key deleted the resolver has no folder to look in.
        Assert.Throws<FileNotFoundException>(() => Assembly.Load("VelviZoComWithoutKey"));
    }
}
