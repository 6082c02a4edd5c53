// Stand-in for the Windows registry (Microsoft.Win32), so that the agent's code runs on Linux; for tests only.
// Keys and values live in memory, names are case-insensitive as on Windows, and the Registry32 view of
// LocalMachine finds SOFTWARE\... under SOFTWARE\WOW6432Node\... as Windows does.
namespace Microsoft.Win32;

public enum RegistryHive { CurrentUser, LocalMachine }

public enum RegistryView { Default, Registry64, Registry32 }

public static class Registry
{
    public static readonly RegistryKey LocalMachine = new(new RegistryKey.Node(), false);
    public static readonly RegistryKey CurrentUser = new(new RegistryKey.Node(), false);
}

public sealed class RegistryKey : IDisposable
{
    internal sealed class Node
    {
        public readonly Dictionary<string, Node> SubKeys = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, object> Values = new(StringComparer.OrdinalIgnoreCase);
    }

    private readonly Node _node;
    private readonly bool _wow64;

    internal RegistryKey(Node node, bool wow64)
    {
        _node = node;
        _wow64 = wow64;
    }

    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
    {
        var root = hive == RegistryHive.LocalMachine ? Registry.LocalMachine : Registry.CurrentUser;
        return new RegistryKey(root._node, hive == RegistryHive.LocalMachine && view == RegistryView.Registry32);
    }

    public RegistryKey? OpenSubKey(string name)
    {
        var node = _node;
        foreach (var part in KeyPath(name))
            if (!node.SubKeys.TryGetValue(part, out node)) return null;
        return new RegistryKey(node, false);
    }

    public RegistryKey CreateSubKey(string subkey)
    {
        var node = _node;
        foreach (var part in KeyPath(subkey))
        {
            if (!node.SubKeys.TryGetValue(part, out var child)) node.SubKeys[part] = child = new Node();
            node = child;
        }
        return new RegistryKey(node, false);
    }

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey = true)
    {
        var parts = KeyPath(subkey);
        var parent = parts.Length == 1 ? this : OpenSubKey(string.Join('\\', parts[..^1]));
        if (parent?._node.SubKeys.Remove(parts[^1]) != true && throwOnMissingSubKey)
            throw new ArgumentException("Subkey not found: " + subkey);
    }

    public string[] GetSubKeyNames() => _node.SubKeys.Keys.ToArray();

    public object? GetValue(string name) => _node.Values.GetValueOrDefault(name);

    /// <summary>
    /// The value keeps its own .NET type here, while the real registry stores anything other than
    /// int, string, string[] or byte[] as text.
    /// </summary>
    public void SetValue(string name, object value) => _node.Values[name] = value;

    public void Dispose() { }

    /// <summary>Splits a key path; in the 32-bit view SOFTWARE\X stands for SOFTWARE\WOW6432Node\X.</summary>
    private string[] KeyPath(string name)
    {
        var parts = name.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (_wow64 && parts.Length > 0 && parts[0].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase) &&
            !(parts.Length > 1 && parts[1].Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase)))
            parts = parts[..1].Append("WOW6432Node").Concat(parts[1..]).ToArray();
        return parts;
    }
}
