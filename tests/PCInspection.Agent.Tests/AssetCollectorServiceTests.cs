using Microsoft.Win32;
using PCInspection.Agent.Models;
using PCInspection.Agent.Services;

namespace PCInspection.Agent.Tests;

public class AssetCollectorServiceTests : MachineTest
{
    [Fact]
    public void Collect_ReportsTheWholePc()
    {
        Wmi("Win32_OperatingSystem", ("Caption", "Microsoft Windows 11 Pro"), ("Version", "10.0.22631"),
            ("BuildNumber", "22631"), ("OSArchitecture", "64비트"), ("InstallDate", "20240101120000.000000+540"),
            ("LastBootUpTime", "20241201083000.000000+540"), ("WindowsDirectory", @"C:\Windows"),
            ("SystemDirectory", @"C:\Windows\system32"));
        // EditionID is read from the registry and becomes the report's Edition, Professional, next
        // to the WMI caption and build.
        RegistryValues(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", ("EditionID", "Professional"));
        Wmi("Win32_Processor", ("Name", "Intel(R) Core(TM) i7-12700"), ("Manufacturer", "GenuineIntel"),
            ("NumberOfCores", 12u), ("NumberOfLogicalProcessors", 20u));
        // Each module is 8589934592 bytes, which is 8 × 1024³. Each one therefore shows as "8.00
        // GB", and the two identical rows add up to the "16.00 GB" total checked below.
        Wmi("Win32_PhysicalMemory", ("Manufacturer", "Samsung"), ("Capacity", 8589934592ul), ("Speed", 3200u));
        Wmi("Win32_PhysicalMemory", ("Manufacturer", "Samsung"), ("Capacity", 8589934592ul), ("Speed", 3200u));
        Wmi("Win32_BaseBoard", ("Manufacturer", "ASUSTeK COMPUTER INC."), ("Product", "PRIME B660M-A"));
        Wmi("Win32_BIOS", ("Manufacturer", "American Megatrends Inc."), ("SMBIOSBIOSVersion", "1620"),
            ("ReleaseDate", "20230515000000.000000+000"));
        // 1000202273280 / 1024³ = 931.51, so capacities are divided by 1024³ and shown with two
        // decimals, even for a disk sold as 1 TB.
        Wmi("Win32_DiskDrive", ("Model", "Samsung 980 1TB"), ("MediaType", "Fixed hard disk media"),
            ("Size", 1000202273280ul), ("Index", 0u));
        // DeviceId "0" matches the drive's Index 0. Through that match the disk is reported as
        // SSD; the MediaType value 4 is what marks it so.
        Wmi("MSFT_PhysicalDisk", ("DeviceId", "0"), ("MediaType", (ushort)4));
        // C: gives 536870912000 / 1024³ = 500.00 GB total and 107374182400 / 1024³ = 100.00 GB
        // free. D: on the next line has type 5 and null sizes, and the test expects it to be left
        // out of the drive list.
        Wmi("Win32_LogicalDisk", ("DeviceID", "C:"), ("Size", 536870912000ul), ("FreeSpace", 107374182400ul), ("DriveType", 3u));
        Wmi("Win32_LogicalDisk", ("DeviceID", "D:"), ("Size", null), ("FreeSpace", null), ("DriveType", 5u));
        // 4294967295 bytes is 3.99999999907 × 1024³. Rounded to two decimals it is the "4.00 GB"
        // that appears in brackets after the card name.
        Wmi("Win32_VideoController", ("Name", "NVIDIA GeForce RTX 3060"), ("AdapterRAM", 4294967295u));
        Wmi("Win32_DesktopMonitor", ("Name", "Generic PnP Monitor"), ("ScreenWidth", 1920u), ("ScreenHeight", 1080u));
        Wmi("Win32_NetworkAdapter", ("Name", "Intel(R) Ethernet Connection"), ("NetConnectionStatus", (ushort)2), ("PhysicalAdapter", true));
        // This adapter is not physical and has no connection status, so the expected
        // NetworkAdapters text names only the Ethernet adapter.
        Wmi("Win32_NetworkAdapter", ("Name", "WAN Miniport (IP)"), ("NetConnectionStatus", null), ("PhysicalAdapter", false));
        // Two rows share one ApplicationID, and only the second has a partial key and
        // LicenseStatus 1. The expected license fields (1, Retail, 3V66T) all come from that
        // second row.
        Wmi("SoftwareLicensingProduct", ("ApplicationID", "55c92734-d682-4d71-983e-d6ec3f16059f"), ("PartialProductKey", null),
            ("LicenseStatus", 0u), ("Description", "Windows(R) Operating System, VOLUME_KMSCLIENT channel"));
        Wmi("SoftwareLicensingProduct", ("ApplicationID", "55c92734-d682-4d71-983e-d6ec3f16059f"), ("PartialProductKey", "3V66T"),
            ("LicenseStatus", 1u), ("Description", "Windows(R) Operating System, RETAIL channel"), ("GracePeriodRemaining", 0u));
        // Seven uninstall entries follow: two in the 64-bit LocalMachine key, three under
        // WOW6432Node and two in CurrentUser. That is the total of 7 checked below.
        RegistryValues(Registry.LocalMachine, Uninstall64 + @"\Office", ("DisplayName", "Microsoft Office Professional Plus 2021"),
            ("Publisher", "Microsoft Corporation"), ("DisplayVersion", "16.0.14332"), ("InstallDate", "20240102"));
        RegistryValues(Registry.LocalMachine, Uninstall64 + @"\VCRedist", ("DisplayName", "Microsoft Visual C++ 2022 Redistributable (x64)"));
        RegistryValues(Registry.LocalMachine, Uninstall32 + @"\Photoshop", ("DisplayName", "Adobe Photoshop 2024"), ("Publisher", "Adobe Inc."));
        RegistryValues(Registry.LocalMachine, Uninstall32 + @"\Reader", ("DisplayName", "Adobe Acrobat Reader DC"), ("Publisher", "Adobe Inc."));
        RegistryValues(Registry.LocalMachine, Uninstall32 + @"\Bandizip", ("DisplayName", "Bandizip"), ("Publisher", "Bandisoft.com"));
        RegistryValues(Registry.CurrentUser, Uninstall64 + @"\Zoom", ("DisplayName", "Zoom Workplace"), ("Publisher", "Zoom Video Communications"));
        RegistryValues(Registry.CurrentUser, Uninstall64 + @"\Notepad++", ("DisplayName", "Notepad++ (64-bit x64)"));
        // The hosts file goes under the temporary current directory. Its activate.adobe.com entry
        // makes Photoshop Suspicious and produces the warning note asserted near the end.
        WriteFile("drivers/etc/hosts", "127.0.0.1 localhost\n127.0.0.1 activate.adobe.com\n");
        var progress = new List<int>();

        // The callback's first argument is ignored; only the percentages are recorded, in call
        // order.
        var report = new AssetCollectorService().Collect("홍길동", "정보보안팀", "3층", (_, percent) => progress.Add(percent));

        Assert.Equal(("홍길동", "정보보안팀", "3층", Environment.MachineName), (report.UserName, report.Department, report.Notes, report.ComputerName));
        var os = report.OsInfo!;
        Assert.Equal(("Microsoft Windows 11 Pro", "22631", "Professional"), (os.Name, os.BuildNumber, os.Edition));
        Assert.Equal(new DateTimeOffset(2024, 1, 1, 12, 0, 0, TimeSpan.FromHours(9)).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"), os.InstallDate);
        var hw = report.HardwareInfo!;
        Assert.Equal(("Intel(R) Core(TM) i7-12700", "12", "20"), (hw.CpuName, hw.CpuCores, hw.CpuLogicalProcessors));
        Assert.Equal("16.00 GB", hw.TotalMemory);
        Assert.Equal(2, hw.MemoryModules.Count);
        Assert.Equal(("8.00 GB", "3200 MHz"), (hw.MemoryModules[0].Capacity, hw.MemoryModules[0].Speed));
        Assert.Equal(("PRIME B660M-A", "1620"), (hw.MainboardModel, hw.BiosVersion));
        Assert.Equal(new DateTime(2023, 5, 15, 0, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), hw.BiosDate);
        var disk = Assert.Single(hw.Disks);
        Assert.Equal(("SSD", "931.51 GB"), (disk.DiskType, disk.TotalCapacity));
        var drive = Assert.Single(hw.Drives);
        Assert.Equal(("C:", "500.00 GB", "100.00 GB"), (drive.DriveLetter, drive.TotalCapacity, drive.FreeSpace));
        Assert.Equal("NVIDIA GeForce RTX 3060 (4.00 GB)", hw.GraphicsCard);
        Assert.Equal("Generic PnP Monitor (1920x1080)", hw.Monitor);
        Assert.Equal("Intel(R) Ethernet Connection", hw.NetworkAdapters);
        var license = report.LicenseInfo!;
        Assert.Equal((1, "Retail", "3V66T", "정상 가능성 높음"), (license.LicenseStatusCode, license.LicenseChannel, license.PartialProductKey, license.CrackJudgement));
        // Of the 7 entries, 5 are kept as commercial and 1 is counted as excluded. The remaining
        // one is neither.
        Assert.Equal((7, 5, 1), (report.TotalProgramCount, report.FilteredProgramCount, report.ExcludedProgramCount));
        // The expected order puts Suspicious first, then NeedsReview, the two Unknown entries and
        // Genuine last. It does not follow registry order.
        Assert.Equal(new[] { "Adobe Photoshop 2024", "Microsoft Office Professional Plus 2021", "Bandizip", "Zoom Workplace", "Adobe Acrobat Reader DC" },
            report.CommercialPrograms.Select(p => p.DisplayName));
        Assert.Equal(new[] { LicenseJudgement.Suspicious, LicenseJudgement.NeedsReview, LicenseJudgement.Unknown, LicenseJudgement.Unknown, LicenseJudgement.Genuine },
            report.CommercialPrograms.Select(p => p.LicenseJudgement));
        var office = report.CommercialPrograms[1];
        // The registry date 20240102 is reformatted as 2024-01-02. The entry from the 64-bit
        // LocalMachine key is labelled 64비트, while the CurrentUser entry checked next is labelled
        // 사용자.
        Assert.Equal(("16.0.14332", "2024-01-02", "64비트"), (office.Version, office.InstallDate, office.Architecture));
        Assert.Equal("사용자", report.CommercialPrograms[3].Architecture);
        Assert.Contains("[경고] hosts 파일에서 Adobe 인증 서버 차단 1건 발견: activate.adobe.com", report.LicenseVerificationNotes);
        Assert.Empty(report.Errors);
        // Six progress reports are expected, ending at 100.
        Assert.Equal(new[] { 10, 30, 55, 65, 80, 100 }, progress);
    }
}
