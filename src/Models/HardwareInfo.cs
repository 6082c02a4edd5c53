/*
 * Describes a machine's hardware as display strings: CPU, memory, board, BIOS, graphics, monitor
 * and network values are nullable text. Memory modules, physical disks and drive letters are lists
 * that start empty, and the three small classes below are their item types.
 */
namespace PCInspection.Agent.Models;

public class HardwareInfo
{
    public string? CpuName { get; set; }
    public string? CpuManufacturer { get; set; }
    /// <summary>
    /// Core and logical processor counts, like every capacity here, are stored as text, so any
    /// arithmetic needs parsing first.
    /// </summary>
    public string? CpuCores { get; set; }
    public string? CpuLogicalProcessors { get; set; }
    public string? TotalMemory { get; set; }
    public string? MainboardManufacturer { get; set; }
    public string? MainboardModel { get; set; }
    public string? BiosManufacturer { get; set; }
    public string? BiosVersion { get; set; }
    public string? BiosDate { get; set; }
    public string? GraphicsCard { get; set; }
    public string? Monitor { get; set; }
    public string? NetworkAdapters { get; set; }
    public List<MemoryModuleInfo> MemoryModules { get; set; } = new();
    public List<DiskInfo> Disks { get; set; } = new();
    public List<DriveInfoModel> Drives { get; set; } = new();
}

public class MemoryModuleInfo
{
    public string? Manufacturer { get; set; }
    public string? Capacity { get; set; }
    public string? Speed { get; set; }
}

public class DiskInfo
{
    public string? Model { get; set; }
    public string? DiskType { get; set; }
    public string? TotalCapacity { get; set; }
}

public class DriveInfoModel
{
    public string? DriveLetter { get; set; }
    public string? TotalCapacity { get; set; }
    public string? FreeSpace { get; set; }
}
