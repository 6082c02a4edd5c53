using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using PCInspection.Agent.Models;

namespace PCInspection.Agent.Services;

/// <summary>
/// Result of collecting installed programs.
/// </summary>
public class ProgramCollectionResult
{
    /// <summary>
    /// Holds only the entries classified as commercial, sorted by name.
    /// </summary>
    public List<InstalledProgramInfo> CommercialPrograms { get; set; } = new();
    /// <summary>
    /// This is the count after deduplication. Entries skipped in ReadRegistry (SystemComponent,
    /// ReleaseType) are never counted.
    /// </summary>
    public int TotalCount { get; set; }
    public int FilteredCount { get; set; }
    public int ExcludedCount { get; set; }
}

/// <summary>
/// Collects commercial software from installed programs.
/// </summary>
public class InstalledProgramService
{
    /// <summary>
    /// Collects installed programs and filters commercial programs.
    /// </summary>
    public ProgramCollectionResult Collect()
    {
        // The order matters: deduplication keeps the first entry with a given name. The 64-bit
        // entry wins over the 32-bit and per-user ones, and its Architecture label is the one
        // reported.
        var allPrograms = new List<InstalledProgramInfo>();

        // Collect from 64-bit registry
        ReadRegistry(allPrograms, RegistryHive.LocalMachine, RegistryView.Registry64,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "64비트");

        // Collect from 32-bit registry (WOW6432Node)
        ReadRegistry(allPrograms, RegistryHive.LocalMachine, RegistryView.Registry32,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "32비트");

        // Collect from HKCU registry
        ReadRegistry(allPrograms, RegistryHive.CurrentUser, RegistryView.Default,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "사용자");

        // Deduplicate
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The predicate changes seen as a side effect. The query must be materialised exactly
        // once, because a second enumeration would find every name already present and return
        // nothing.
        var unique = allPrograms.Where(p =>
        {
            if (string.IsNullOrEmpty(p.DisplayName)) return false;
            return seen.Add(p.DisplayName);
        }).ToList();

        int totalCount = unique.Count;

        // Apply exclusion keywords
        var validPrograms = unique.Where(p => !IsExcluded(p)).ToList();
        int excludedCount = totalCount - validPrograms.Count;

        // Classify commercial software by include keywords only
        var commercial = new List<InstalledProgramInfo>();

        foreach (var prog in validPrograms)
        {
            // Only entries that passed the exclude filter get here, so an exclude keyword always
            // overrides an include keyword.
            if (IsCommercial(prog))
            {
                // This flag is set on the same object that is held in the earlier lists.
                prog.IsCommercial = true;
                commercial.Add(prog);
            }
        }

        commercial.Sort((a, b) =>
            string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));

        return new ProgramCollectionResult
        {
            CommercialPrograms = commercial,
            TotalCount = totalCount,
            FilteredCount = commercial.Count,
            ExcludedCount = excludedCount
        };
    }

    /// <summary>
    /// Reads program information from the specified registry path.
    /// </summary>
    private static void ReadRegistry(List<InstalledProgramInfo> programs,
        RegistryHive hive, RegistryView view, string path, string architecture)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstallKey = baseKey.OpenSubKey(path);
            // A missing Uninstall key simply contributes no entries.
            if (uninstallKey == null) return;

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                try
                {
                    using var subKey = uninstallKey.OpenSubKey(subKeyName);
                    if (subKey == null) continue;

                    var displayName = SafeGetValue(subKey, "DisplayName");
                    if (string.IsNullOrWhiteSpace(displayName)) continue;

                    // Check SystemComponent flag
                    var systemComponent = subKey.GetValue("SystemComponent");
                    // When the entry carries SystemComponent=1 (DWORD, so it prints as "1"), it is
                    // hidden from the listing.
                    if (systemComponent?.ToString() == "1") continue;

                    // Check ReleaseType
                    var releaseType = SafeGetValue(subKey, "ReleaseType");
                    // ReleaseType is matched case-insensitively against the full strings in the
                    // exclude list, not as a substring.
                    if (!string.IsNullOrEmpty(releaseType) &&
                        CommercialSoftwareRules.ExcludeReleaseTypes.Any(t =>
                            t.Equals(releaseType, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    var program = new InstalledProgramInfo
                    {
                        DisplayName = displayName,
                        Version = SafeGetValue(subKey, "DisplayVersion") ?? "알 수 없음",
                        Publisher = SafeGetValue(subKey, "Publisher") ?? "알 수 없음",
                        InstallDate = FormatInstallDate(SafeGetValue(subKey, "InstallDate")),
                        InstallLocation = SafeGetValue(subKey, "InstallLocation") ?? "",
                        HasUninstallString = !string.IsNullOrEmpty(
                            SafeGetValue(subKey, "UninstallString")),
                        Architecture = architecture,
                        RegistryPath = $@"{hive}\{path}\{subKeyName}"
                    };

                    programs.Add(program);
                }
                catch
                {
                    // Skip individual program errors
                }
            }
        }
        catch
        {
            // Skip registry read errors
        }
    }

    /// <summary>
    /// Checks whether a program is excluded (internal exclude keywords only).
    /// </summary>
    private static bool IsExcluded(InstalledProgramInfo prog)
    {
        var name = prog.DisplayName ?? "";
        return CommercialSoftwareRules.ExcludeKeywords.Any(kw =>
            name.Contains(kw, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Determines whether the program is commercial software.
    /// Classified by include keywords in the name or publisher.
    /// Commercial programs may have empty publisher/version/path values but are
    /// treated as commercial as long as they match the include keywords.
    /// </summary>
    private static bool IsCommercial(InstalledProgramInfo prog)
    {
        var name = prog.DisplayName ?? "";
        var publisher = prog.Publisher ?? "";

        return CommercialSoftwareRules.IncludeKeywords.Any(kw =>
            name.Contains(kw, StringComparison.OrdinalIgnoreCase) ||
            publisher.Contains(kw, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Safely reads a registry value.
    /// </summary>
    private static string? SafeGetValue(RegistryKey key, string name)
    {
        try
        {
            return key.GetValue(name)?.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Formats the install date (yyyyMMdd => yyyy-MM-dd).
    /// </summary>
    private static string FormatInstallDate(string? date)
    {
        if (string.IsNullOrEmpty(date)) return "알 수 없음";

        // Only 8-character values are reformatted. Any other length, or an 8-character value that
        // is not a valid yyyyMMdd date, is returned unchanged.
        if (date.Length == 8)
        {
            try
            {
                var parsed = DateTime.ParseExact(date, "yyyyMMdd",
                    System.Globalization.CultureInfo.InvariantCulture);
                return parsed.ToString("yyyy-MM-dd");
            }
            catch
            {
                return date;
            }
        }

        return date;
    }
}
