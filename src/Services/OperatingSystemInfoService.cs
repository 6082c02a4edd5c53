/*
 * Builds an OperatingSystemInfo in three independent stages: a Win32_OperatingSystem WMI query, a
 * registry read of the CurrentVersion key for the edition and any missing version or build, and
 * the installed UI culture for the language. Each stage swallows its own exceptions, so a failure
 * only leaves its fields null. A final pass then replaces every remaining null with a fallback, so
 * the returned object has no null field.
 */
using Microsoft.Win32;
using PCInspection.Agent.Models;

namespace PCInspection.Agent.Services;

public class OperatingSystemInfoService
{
    public OperatingSystemInfo Collect()
    {
        var info = new OperatingSystemInfo();

        // Win32_OperatingSystem WMI 조회로 기본 정보 수집
        try
        {
            var results = WmiHelper.Query("Win32_OperatingSystem", new[]
            {
                "Caption", "Version", "BuildNumber", "OSArchitecture",
                "InstallDate", "LastBootUpTime", "WindowsDirectory", "SystemDirectory"
            });

            // Only the first instance is used; an empty list, which WmiHelper.Query returns on WMI
            // failure, leaves all these fields null.
            if (results.Count > 0)
            {
                var os = results[0];
                info.Name = GetVal(os, "Caption");
                info.Version = GetVal(os, "Version");
                info.BuildNumber = GetVal(os, "BuildNumber");
                info.Architecture = GetVal(os, "OSArchitecture");
                // Yields yyyy-MM-dd HH:mm:ss text, or null for a missing or unparsable timestamp,
                // which the fallback pass later replaces.
                info.InstallDate = WmiHelper.ParseWmiDateTime(GetVal(os, "InstallDate"));
                info.LastBootTime = WmiHelper.ParseWmiDateTime(GetVal(os, "LastBootUpTime"));
                info.WindowsDirectory = GetVal(os, "WindowsDirectory");
                info.SystemDirectory = GetVal(os, "SystemDirectory");
            }
        }
        catch { }

        // Registry에서 Edition 및 추가 정보 보완
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key != null)
            {
                // ProductName is used only when EditionID is missing or blank.
                info.Edition = SafeRegValue(key, "EditionID")
                            ?? SafeRegValue(key, "ProductName");

                // Registry에서 추가 버전 정보 보완 (없는 경우)
                if (string.IsNullOrEmpty(info.Version))
                    info.Version = SafeRegValue(key, "CurrentVersion");
                if (string.IsNullOrEmpty(info.BuildNumber))
                    info.BuildNumber = SafeRegValue(key, "CurrentBuildNumber");
            }
        }
        catch { }

        // 시스템 언어 확인
        try
        {
            info.SystemLanguage = System.Globalization.CultureInfo.InstalledUICulture.DisplayName;
        }
        catch { }

        // 모든 필드 null 방지
        info.Name ??= "알 수 없음";
        info.Version ??= "알 수 없음";
        info.BuildNumber ??= "알 수 없음";
        info.Edition ??= "알 수 없음";
        info.Architecture ??= Environment.Is64BitOperatingSystem ? "64비트" : "32비트";
        info.InstallDate ??= "알 수 없음";
        info.LastBootTime ??= "알 수 없음";
        info.SystemLanguage ??= "알 수 없음";
        info.WindowsDirectory ??= Environment.GetEnvironmentVariable("WINDIR") ?? "알 수 없음";
        info.SystemDirectory ??= Environment.SystemDirectory;

        return info;
    }

    /// <summary>
    /// Blank or whitespace values count as missing and return null so the ??= fallbacks apply;
    /// other values come back trimmed.
    /// </summary>
    private static string? GetVal(Dictionary<string, string?> dict, string key)
    {
        if (dict.TryGetValue(key, out var val) && !string.IsNullOrWhiteSpace(val))
            return val.Trim();
        return null;
    }

    /// <summary>
    /// Converts any registry value type to text. A missing name, blank text or a read exception all
    /// give null.
    /// </summary>
    private static string? SafeRegValue(RegistryKey key, string name)
    {
        try
        {
            var val = key.GetValue(name);
            if (val != null)
            {
                var str = val.ToString();
                return string.IsNullOrWhiteSpace(str) ? null : str;
            }
        }
        catch { }
        return null;
    }
}
