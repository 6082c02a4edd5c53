using System.Management;

namespace PCInspection.Agent.Services;

/// <summary>
/// WMI 쿼리 실패 시 기본값 처리를 위한 안전 조회 유틸리티
/// </summary>
public static class WmiHelper
{
    /// <summary>
    /// WMI 클래스에서 지정된 프로퍼티를 안전하게 조회합니다.
    /// </summary>
    public static List<Dictionary<string, string?>> Query(string wmiClass, string[] properties, string? wmiNamespace = null)
    {
        // The method never throws. Any failure in building, connecting or enumerating gives an
        // empty list, and the caller applies defaults.
        var results = new List<Dictionary<string, string?>>();

        try
        {
            // Names go into the WQL text unescaped. Callers must pass literal class and property
            // names.
            string propList = string.Join(",", properties);
            string query = $"SELECT {propList} FROM {wmiClass}";

            // Without a namespace, the searcher's default scope is used.
            using var searcher = string.IsNullOrEmpty(wmiNamespace)
                ? new ManagementObjectSearcher(query)
                : new ManagementObjectSearcher(new ManagementScope(wmiNamespace), new ObjectQuery(query));

            using var collection = searcher.Get();
            foreach (ManagementObject obj in collection)
            {
                var row = new Dictionary<string, string?>();
                foreach (var prop in properties)
                {
                    try
                    {
                        // Every requested property gets a key, null when it is missing or
                        // unreadable. Row lookups therefore only fail for names that were never
                        // requested.
                        row[prop] = obj[prop]?.ToString();
                    }
                    catch
                    {
                        row[prop] = null;
                    }
                }
                results.Add(row);
                obj.Dispose();
            }
        }
        catch
        {
            // WMI 접근 실패 시 빈 리스트 반환 (기본값 처리는 호출부에서)
        }

        return results;
    }

    /// <summary>
    /// 기본 네임스페이스에서 프로퍼티 이름을 나열해 조회합니다.
    /// </summary>
    public static List<Dictionary<string, string?>> Query(string wmiClass, params string[] properties)
        => Query(wmiClass, properties, null);

    /// <summary>
    /// 단일 프로퍼티 값을 WMI에서 안전하게 조회합니다.
    /// </summary>
    public static string? QuerySingleValue(string wmiClass, string property, string? wmiNamespace = null)
    {
        try
        {
            var results = Query(wmiClass, new[] { property }, wmiNamespace);
            // With several instances, only the first row is used.
            if (results.Count > 0 && results[0].TryGetValue(property, out var val))
                return val;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// WMI DateTime 형식을 안전하게 파싱합니다.
    /// </summary>
    public static string? ParseWmiDateTime(string? wmiDate)
    {
        if (string.IsNullOrEmpty(wmiDate)) return null;
        try
        {
            // Expects the CIM DMTF datetime string, such as 20240101120000.000000+540. Malformed
            // input gives null instead of an exception.
            var dt = ManagementDateTimeConverter.ToDateTime(wmiDate);
            // The result is local time as converted by ManagementDateTimeConverter, formatted to
            // match the other date fields.
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }
        catch { return null; }
    }
}
