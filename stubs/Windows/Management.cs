// Stand-in for Windows' WMI service (System.Management), so that the agent's code runs on Linux; for tests only.
// Instances live in an in-memory store that tests fill by class name; Get() evaluates the WQL the agent sends.
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Management;

/// <summary>The in-memory WMI repository: class name, then rows of property values typed as WMI gives them.</summary>
public static class WmiStore
{
    private static readonly Dictionary<string, List<Dictionary<string, object?>>> Classes =
        new(StringComparer.OrdinalIgnoreCase);

    public static void Add(string wmiClass, Dictionary<string, object?> row)
    {
        if (!Classes.TryGetValue(wmiClass, out var rows)) Classes[wmiClass] = rows = new();
        rows.Add(new Dictionary<string, object?>(row, StringComparer.OrdinalIgnoreCase));
    }

    public static void Clear() => Classes.Clear();

    internal static List<Dictionary<string, object?>> Rows(string wmiClass) =>
        Classes.TryGetValue(wmiClass, out var rows) ? rows : new();
}

public class ManagementScope
{
    /// <summary>
    /// The path is ignored in this stub; in System.Management the scope names the WMI namespace to
    /// connect to.
    /// </summary>
    public ManagementScope(string path) { }
}

public class ObjectQuery
{
    public ObjectQuery(string queryString) { QueryString = queryString; }
    public string QueryString { get; }
}

public class ManagementObjectSearcher : IDisposable
{
    private static readonly Regex Select = new(
        @"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<where>.+?))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex Equal = new(@"^(?<prop>\w+)\s*=\s*'(?<value>[^']*)'$");
    private static readonly Regex NotNull = new(@"^(?<prop>\w+)\s+IS\s+NOT\s+NULL$", RegexOptions.IgnoreCase);

    private readonly string _query;

    public ManagementObjectSearcher(string queryString) { _query = queryString; }
    /// <summary>
    /// The scope is ignored here, unlike System.Management, which queries the named namespace; in
    /// this stub every class comes from one store.
    /// </summary>
    public ManagementObjectSearcher(string scope, string queryString) { _query = queryString; }
    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { _query = query.QueryString; }

    public ManagementObjectCollection Get()
    {
        var match = Select.Match(_query);
        if (!match.Success) throw new ArgumentException("Invalid query: " + _query);

        var props = match.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
        var conditions = match.Groups["where"].Success
            ? Regex.Split(match.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(ToCondition).ToList()
            : new List<Func<Dictionary<string, object?>, bool>>();

        var objects = WmiStore.Rows(match.Groups["class"].Value)
            .Where(row => conditions.All(holds => holds(row)))
            .Select(row => new ManagementObject(props.ToDictionary(
                p => p, p => row.GetValueOrDefault(p), StringComparer.OrdinalIgnoreCase)))
            .ToList();
        return new ManagementObjectCollection(objects);
    }

    private static Func<Dictionary<string, object?>, bool> ToCondition(string condition)
    {
        condition = condition.Trim();
        var equal = Equal.Match(condition);
        if (equal.Success)
            return row => string.Equals(
                Convert.ToString(row.GetValueOrDefault(equal.Groups["prop"].Value), CultureInfo.InvariantCulture),
                equal.Groups["value"].Value, StringComparison.OrdinalIgnoreCase);
        var notNull = NotNull.Match(condition);
        if (notNull.Success)
            return row => row.GetValueOrDefault(notNull.Groups["prop"].Value) != null;
        throw new ArgumentException("Invalid query: " + condition);
    }

    public void Dispose() { }
}

public class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly List<ManagementObject> _objects;

    internal ManagementObjectCollection(List<ManagementObject> objects) { _objects = objects; }

    public IEnumerator GetEnumerator() => _objects.GetEnumerator();

    public void Dispose() { }
}

public class ManagementObject : IDisposable
{
    private readonly Dictionary<string, object?> _properties;

    internal ManagementObject(Dictionary<string, object?> properties) { _properties = properties; }

    /// <summary>Only the selected properties are on the object; any other name is not found, as in WMI.</summary>
    public object? this[string propertyName] =>
        _properties.TryGetValue(propertyName, out var value) ? value : throw new KeyNotFoundException("Not found: " + propertyName);

    public void Dispose() { }
}

public static class ManagementDateTimeConverter
{
    private static readonly Regex Dmtf = new(@"^(?<time>\d{14})\.(?<micro>\d{6})(?<sign>[+-])(?<offset>\d{3})$");

    /// <summary>DMTF text, such as 20240101120000.000000+540 (offset in minutes from UTC), to local time.</summary>
    public static DateTime ToDateTime(string dmtfDate)
    {
        var match = Dmtf.Match(dmtfDate);
        if (!match.Success) throw new ArgumentOutOfRangeException(nameof(dmtfDate));

        var time = DateTime.ParseExact(match.Groups["time"].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
            .AddTicks(long.Parse(match.Groups["micro"].Value) * 10);
        var minutes = int.Parse(match.Groups["offset"].Value) * (match.Groups["sign"].Value == "-" ? -1 : 1);
        return new DateTimeOffset(time, TimeSpan.FromMinutes(minutes)).LocalDateTime;
    }
}
