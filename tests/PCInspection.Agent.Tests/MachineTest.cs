using System.Management;
using Microsoft.Win32;

// The WMI and registry stores, PATH and the current directory are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PCInspection.Agent.Tests;

/// <summary>
/// Gives each test a made-up Windows PC: empty WMI and registry stores, and a temporary current directory, where
/// the agent looks on Linux for drivers/etc/hosts and Adobe/Adobe Creative Cloud.
/// </summary>
public abstract class MachineTest : IDisposable
{
    protected const string Uninstall64 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    protected const string Uninstall32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    private readonly string _previousDirectory = Directory.GetCurrentDirectory();
    protected readonly string Root = Directory.CreateTempSubdirectory("pcinspection-").FullName;

    protected MachineTest()
    {
        WmiStore.Clear();
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            foreach (var name in hive.GetSubKeyNames()) hive.DeleteSubKeyTree(name);
        Directory.SetCurrentDirectory(Root);
        // The cscript.exe stand-in is copied beside the tests and found on PATH, as on Windows.
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(AppContext.BaseDirectory))
            Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + Path.PathSeparator + path);
    }

    protected static void Wmi(string wmiClass, params (string Name, object? Value)[] properties) =>
        WmiStore.Add(wmiClass, properties.ToDictionary(p => p.Name, p => p.Value));

    protected static void RegistryValues(RegistryKey hive, string path, params (string Name, object Value)[] values)
    {
        using var key = hive.CreateSubKey(path);
        foreach (var (name, value) in values) key.SetValue(name, value);
    }

    protected void WriteFile(string relativePath, string text)
    {
        var fullPath = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllText(fullPath, text);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_previousDirectory);
        Directory.Delete(Root, true);
    }
}
