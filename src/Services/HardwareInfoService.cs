/*
 * Builds a snapshot of the local PC's hardware by running a fixed sequence of WMI queries, each
 * filling one part of a single HardwareInfo object. Collect clears the shared error list and then
 * calls each section collector in turn. Every collector catches its own exceptions and records
 * them through AddError, so one failed query leaves the other sections intact. Most collectors
 * also fill any field still null with a placeholder string. Disk type comes from a separate
 * Storage-namespace query keyed by disk index, with a model-name keyword check as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Management;
using PCInspection.Agent.Models;

namespace PCInspection.Agent.Services;

/// <summary>
/// Collects hardware information from the local PC.
/// Individual item failures do not stop the overall collection.
/// </summary>
public class HardwareInfoService
{
    /// <summary>
    /// Instance state shared by all collectors; it is filled during Collect and read back through
    /// GetErrors.
    /// </summary>
    private readonly List<CollectionError> _errors = new();

    /// <summary>
    /// Returns the collection errors from the last Collect() call.
    /// </summary>
    public List<CollectionError> GetErrors() => new(_errors);

    /// <summary>
    /// Performs full hardware information collection.
    /// </summary>
    public HardwareInfo Collect()
    {
        // Without this, errors from earlier Collect calls would pile up and GetErrors would no
        // longer describe only the latest run.
        _errors.Clear();
        var info = new HardwareInfo();

        CollectCpu(info);
        CollectMemory(info);
        CollectMainboard(info);
        CollectBios(info);
        CollectDisks(info);
        CollectDrives(info);
        CollectGraphics(info);
        CollectMonitor(info);
        CollectNetwork(info);

        return info;
    }

    /// <summary>
    /// Collects CPU information.
    /// </summary>
    private void CollectCpu(HardwareInfo info)
    {
        try
        {
            var results = WmiHelper.Query("Win32_Processor",
                "Name", "Manufacturer", "NumberOfCores", "NumberOfLogicalProcessors");
            // Only the first processor row is read; any further rows are ignored.
            if (results.Count > 0)
            {
                info.CpuName = GetVal(results[0], "Name");
                info.CpuManufacturer = GetVal(results[0], "Manufacturer");
                info.CpuCores = GetVal(results[0], "NumberOfCores");
                info.CpuLogicalProcessors = GetVal(results[0], "NumberOfLogicalProcessors");
            }
        }
        catch (Exception ex)
        {
            AddError("CPU 정보", ex.Message);
        }

        // These fallbacks run after the try, so they cover a thrown query, an empty result and
        // blank properties alike, because GetVal returns null for blank values.
        info.CpuName ??= "알 수 없음";
        info.CpuManufacturer ??= "알 수 없음";
        info.CpuCores ??= "알 수 없음";
        info.CpuLogicalProcessors ??= "알 수 없음";
    }

    /// <summary>
    /// Collects memory information.
    /// </summary>
    private void CollectMemory(HardwareInfo info)
    {
        try
        {
            var results = WmiHelper.Query("Win32_PhysicalMemory",
                "Manufacturer", "Capacity", "Speed");
            // Only capacities that parse are summed. For two modules of 8589934592 bytes each, the
            // total is 17179869184, which is shown as "16.00 GB".
            ulong totalBytes = 0;

            foreach (var mod in results)
            {
                var module = new MemoryModuleInfo
                {
                    Manufacturer = GetVal(mod, "Manufacturer") ?? "알 수 없음"
                };

                var capacityStr = GetVal(mod, "Capacity");
                if (capacityStr != null && ulong.TryParse(capacityStr, out var capacity))
                {
                    totalBytes += capacity;
                    module.Capacity = FormatBytes(capacity);
                }
                else
                {
                    module.Capacity = "알 수 없음";
                }

                var speedStr = GetVal(mod, "Speed");
                module.Speed = speedStr != null ? $"{speedStr} MHz" : "알 수 없음";

                info.MemoryModules.Add(module);
            }

            // Leaving this null instead of writing "0.00 GB" when nothing parsed lets the fallback
            // below run.
            info.TotalMemory = totalBytes > 0 ? FormatBytes(totalBytes) : null;
        }
        catch (Exception ex)
        {
            AddError("메모리 정보", ex.Message);
        }

        // Fallback: Win32_ComputerSystem
        if (string.IsNullOrEmpty(info.TotalMemory))
        {
            // Failures here are swallowed and not added to the error list; the placeholder below
            // covers them.
            try
            {
                var totalPhysicalStr = WmiHelper.QuerySingleValue(
                    "Win32_ComputerSystem", "TotalPhysicalMemory");
                if (totalPhysicalStr != null && ulong.TryParse(totalPhysicalStr, out var totalPhysical))
                    info.TotalMemory = FormatBytes(totalPhysical);
            }
            catch
            {
                // Keep going despite failure
            }
        }

        // Reached with null only when both the module sum and the system-wide fallback failed.
        info.TotalMemory ??= "알 수 없음";
    }

    /// <summary>
    /// Collects mainboard information.
    /// </summary>
    private void CollectMainboard(HardwareInfo info)
    {
        try
        {
            var results = WmiHelper.Query("Win32_BaseBoard",
                "Manufacturer", "Product");
            if (results.Count > 0)
            {
                info.MainboardManufacturer = GetVal(results[0], "Manufacturer");
                info.MainboardModel = GetVal(results[0], "Product");
            }
        }
        catch (Exception ex)
        {
            AddError("메인보드 정보", ex.Message);
        }

        info.MainboardManufacturer ??= "알 수 없음";
        info.MainboardModel ??= "알 수 없음";
    }

    /// <summary>
    /// Collects BIOS information.
    /// </summary>
    private void CollectBios(HardwareInfo info)
    {
        try
        {
            var results = WmiHelper.Query("Win32_BIOS",
                "Manufacturer", "SMBIOSBIOSVersion", "ReleaseDate");
            if (results.Count > 0)
            {
                info.BiosManufacturer = GetVal(results[0], "Manufacturer");
                info.BiosVersion = GetVal(results[0], "SMBIOSBIOSVersion");
                // A null parse result is replaced inside the try, while the assignment after the
                // catch covers the case of no rows or an exception.
                info.BiosDate = WmiHelper.ParseWmiDateTime(GetVal(results[0], "ReleaseDate")) ?? "알 수 없음";
            }
        }
        catch (Exception ex)
        {
            AddError("BIOS 정보", ex.Message);
        }

        info.BiosManufacturer ??= "알 수 없음";
        info.BiosVersion ??= "알 수 없음";
        info.BiosDate ??= "알 수 없음";
    }

    /// <summary>
    /// Collects physical disk information.
    /// </summary>
    private void CollectDisks(HardwareInfo info)
    {
        // Built outside the try because BuildDiskTypeMap handles its own errors and at worst
        // returns an empty map, which sends every disk to the model-name check.
        var diskTypeMap = BuildDiskTypeMap();

        try
        {
            var results = WmiHelper.Query("Win32_DiskDrive",
                "Model", "MediaType", "Size", "Index");
            foreach (var disk in results)
            {
                var di = new DiskInfo();
                di.Model = GetVal(disk, "Model") ?? "알 수 없음";
                // The Index text is used directly as the map key, so a match needs it to equal the
                // DeviceId text from MSFT_PhysicalDisk.
                di.DiskType = DetectDiskType(di.Model, GetVal(disk, "Index"), diskTypeMap);

                var sizeStr = GetVal(disk, "Size");
                di.TotalCapacity = sizeStr != null && ulong.TryParse(sizeStr, out var size)
                    ? FormatBytes(size)
                    : "알 수 없음";

                info.Disks.Add(di);
            }
        }
        catch (Exception ex)
        {
            AddError("저장장치 정보", ex.Message);
        }
    }

    /// <summary>
    /// Builds a disk type map from the Windows Storage namespace.
    /// </summary>
    private Dictionary<string, string> BuildDiskTypeMap()
    {
        var map = new Dictionary<string, string>();
        try
        {
            // The \\.\ prefix targets the local machine's Storage WMI namespace, which is separate
            // from the default namespace that WmiHelper queries.
            using var searcher = new ManagementObjectSearcher(
                @"\\.\root\Microsoft\Windows\Storage",
                "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk");
            using var results = searcher.Get();
            foreach (ManagementObject disk in results)
            {
                try
                {
                    // A missing DeviceId becomes an empty-string key, and no Index returned by
                    // GetVal can ever match it.
                    var deviceId = (disk["DeviceId"] ?? "").ToString()!;
                    // A null MediaType converts to 0, which matches neither value below, so that
                    // disk stays unmapped. A value that fails to convert is dropped by the
                    // per-disk catch, and the finally block still disposes the object.
                    var mediaType = Convert.ToInt32(disk["MediaType"]);

                    // MediaType: 3=HDD, 4=SSD
                    if (mediaType == 4) map[deviceId] = "SSD";
                    else if (mediaType == 3) map[deviceId] = "HDD";
                }
                catch { }
                finally { disk.Dispose(); }
            }
        }
        catch
        {
            // Fallback if Storage namespace is unavailable
        }

        return map;
    }

    /// <summary>
    /// Determines disk type from model name or MSFT_PhysicalDisk MediaType.
    /// </summary>
    private static string DetectDiskType(string model, string? index,
        Dictionary<string, string> diskTypeMap)
    {
        // Check MediaType from Storage namespace by index
        if (index != null && diskTypeMap.TryGetValue(index, out var type))
            return type;

        // Fallback: determine by keywords in the model name
        if (!string.IsNullOrEmpty(model))
        {
            // Upper-casing makes the keyword match case-insensitive. For example, "Samsung SSD 970
            // EVO" returns SSD. No keyword yields HDD, so an unmapped spinning disk gets the
            // placeholder.
            var upper = model.ToUpperInvariant();
            if (upper.Contains("SSD") || upper.Contains("SOLID STATE") || upper.Contains("NVME"))
                return "SSD";
        }

        return "알 수 없음";
    }

    /// <summary>
    /// Collects logical drive information (C:, D:, etc.).
    /// </summary>
    private void CollectDrives(HardwareInfo info)
    {
        try
        {
            var results = WmiHelper.Query("Win32_LogicalDisk",
                "DeviceID", "Size", "FreeSpace", "DriveType");
            foreach (var drive in results)
            {
                // Local disks only (DriveType 3)
                if (GetVal(drive, "DriveType") != "3") continue;

                var di = new DriveInfoModel
                {
                    DriveLetter = GetVal(drive, "DeviceID") ?? "알 수 없음"
                };

                var sizeStr = GetVal(drive, "Size");
                // Sizes and free space use the same binary GB/TB formatting as the physical disks.
                di.TotalCapacity = sizeStr != null && ulong.TryParse(sizeStr, out var size)
                    ? FormatBytes(size)
                    : "알 수 없음";

                var freeStr = GetVal(drive, "FreeSpace");
                di.FreeSpace = freeStr != null && ulong.TryParse(freeStr, out var free)
                    ? FormatBytes(free)
                    : "알 수 없음";

                info.Drives.Add(di);
            }
        }
        catch (Exception ex)
        {
            AddError("드라이브 정보", ex.Message);
        }
    }

    /// <summary>
    /// Collects graphics card information.
    /// </summary>
    private void CollectGraphics(HardwareInfo info)
    {
        try
        {
            var results = WmiHelper.Query("Win32_VideoController",
                "Name", "AdapterRAM");
            var cards = new List<string>();

            foreach (var gpu in results)
            {
                var name = GetVal(gpu, "Name") ?? "알 수 없음";
                var ramStr = GetVal(gpu, "AdapterRAM");

                // A zero or unparseable AdapterRAM adds no suffix. For example, 2147483648 bytes
                // appends " (2.00 GB)".
                if (ramStr != null && ulong.TryParse(ramStr, out var ram) && ram > 0)
                    name += $" ({FormatBytes(ram)})";

                cards.Add(name);
            }

            // When several cards are found, their entries are joined with ", " into one string.
            info.GraphicsCard = cards.Count > 0
                ? string.Join(", ", cards)
                : "알 수 없음";
        }
        catch (Exception ex)
        {
            AddError("그래픽카드 정보", ex.Message);
            // The assignment only happens after the loop, so without this line a thrown query
            // would leave the field null.
            info.GraphicsCard = "알 수 없음";
        }
    }

    /// <summary>
    /// Collects monitor information.
    /// </summary>
    private void CollectMonitor(HardwareInfo info)
    {
        try
        {
            var results = WmiHelper.Query("Win32_DesktopMonitor",
                "Name", "ScreenWidth", "ScreenHeight");
            var monitors = new List<string>();

            foreach (var mon in results)
            {
                var name = GetVal(mon, "Name") ?? "알 수 없음";
                var width = GetVal(mon, "ScreenWidth");
                var height = GetVal(mon, "ScreenHeight");

                // The resolution is added only when both dimensions are present and non-zero. For
                // example, 1920 and 1080 give "Name (1920x1080)".
                if (width != null && height != null && width != "0" && height != "0")
                    name += $" ({width}x{height})";

                monitors.Add(name);
            }

            info.Monitor = monitors.Count > 0
                ? string.Join(", ", monitors)
                : "알 수 없음";
        }
        catch (Exception ex)
        {
            AddError("모니터 정보", ex.Message);
            // This guarantees a non-null value when the query throws before the join.
            info.Monitor = "알 수 없음";
        }
    }

    /// <summary>
    /// Collects network adapter information.
    /// </summary>
    private void CollectNetwork(HardwareInfo info)
    {
        try
        {
            var results = WmiHelper.Query("Win32_NetworkAdapter",
                "Name", "NetConnectionStatus", "PhysicalAdapter");
            var adapters = new List<string>();

            foreach (var adapter in results)
            {
                // An adapter is kept if PhysicalAdapter is "True" in any casing, or if it reports
                // any connection status at all. This means non-physical adapters with a status are
                // included too.
                var physical = GetVal(adapter, "PhysicalAdapter");
                var status = GetVal(adapter, "NetConnectionStatus");

                // Include physical adapters and adapters that report a connection status
                if (physical?.Equals("True", StringComparison.OrdinalIgnoreCase) == true ||
                    status != null)
                {
                    var name = GetVal(adapter, "Name");
                    // Matching adapters without a name are left out rather than shown as the
                    // placeholder.
                    if (!string.IsNullOrEmpty(name))
                        adapters.Add(name);
                }
            }

            info.NetworkAdapters = adapters.Count > 0
                ? string.Join(", ", adapters)
                : "알 수 없음";
        }
        catch (Exception ex)
        {
            AddError("네트워크 어댑터 정보", ex.Message);
            info.NetworkAdapters = "알 수 없음";
        }
    }

    // ==================== Helper Methods ====================

    private static string? GetVal(Dictionary<string, string> dict, string key)
    {
        // Whitespace-only values count as missing and kept values are trimmed, so a non-null
        // result is always non-blank.
        if (dict.TryGetValue(key, out var val) && !string.IsNullOrWhiteSpace(val))
            return val.Trim();
        return null;
    }

    /// <summary>
    /// Formats bytes into a human-readable string.
    /// </summary>
    private static string FormatBytes(ulong bytes)
    {
        // Uses binary units (1 GB = 2^30 bytes), and the result switches to TB at 1024 GB. For
        // example, 536870912000 bytes gives "500.00 GB", and 2199023255552 gives a value of 2048,
        // shown as "2.00 TB".
        const double GB = 1024.0 * 1024 * 1024;

        double value = bytes / GB;
        if (value >= 1024)
            return $"{value / 1024:F2} TB";

        return $"{value:F2} GB";
    }

    private void AddError(string item, string reason)
    {
        // Only the exception message is kept; the exception type and stack trace are dropped.
        _errors.Add(new CollectionError { ItemName = item, Reason = reason });
    }
}
