/*
 * Checks two corner cases of HardwareInfoService.Collect: the memory total taken from
 * Win32_ComputerSystem when no module reports a capacity, and disk sizes switching to TB from 1024
 * GB upward.
 */
using PCInspection.Agent.Services;

namespace PCInspection.Agent.Tests;

public class HardwareInfoServiceTests : MachineTest
{
    [Fact]
    public void MemoryTotalFallsBackToComputerSystem()
    {
        Wmi("Win32_PhysicalMemory", ("Manufacturer", "Samsung"), ("Capacity", null), ("Speed", 3200u));
        // 17058418688 / 1024³ = 15.886, which shows as "15.89 GB". The module itself, having a
        // null Capacity, shows as 알 수 없음.
        Wmi("Win32_ComputerSystem", ("TotalPhysicalMemory", 17058418688ul));

        var info = new HardwareInfoService().Collect();

        Assert.Equal(("15.89 GB", "알 수 없음"), (info.TotalMemory, Assert.Single(info.MemoryModules).Capacity));
    }

    [Fact]
    public void CapacityOf1024GbOrMoreShowsInTb()
    {
        Wmi("Win32_DiskDrive", ("Model", "WDC WD20EZBX"), ("Size", 2000398934016ul), ("Index", 1u));
        // 2000398934016 / 1024⁴ = 1.82 and 1099511627776 is exactly 1024⁴. The disks are expected
        // in row order, not in Index order. With no MSFT_PhysicalDisk rows, only the SSD-named
        // model is typed SSD.
        Wmi("Win32_DiskDrive", ("Model", "Samsung SSD 870"), ("Size", 1099511627776ul), ("Index", 0u));

        var info = new HardwareInfoService().Collect();

        Assert.Equal(new[] { ("1.82 TB", "알 수 없음"), ("1.00 TB", "SSD") }, info.Disks.Select(d => (d.TotalCapacity, d.DiskType)));
    }
}
