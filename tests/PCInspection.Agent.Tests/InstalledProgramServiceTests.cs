/*
 * Checks the filtering rules of InstalledProgramService.Collect over the uninstall keys of both
 * hives and both registry views. The rules are that an exclude keyword beats an include keyword,
 * that hidden or update entries are dropped before counting, and that duplicate names are merged.
 */
using Microsoft.Win32;
using PCInspection.Agent.Services;

namespace PCInspection.Agent.Tests;

public class InstalledProgramServiceTests : MachineTest
{
    [Fact]
    public void ExcludeKeywordBeatsIncludeKeyword()
    {
        // Both names contain Visual Studio. The SDK entry counts as excluded, giving a total of 2,
        // 1 kept and 1 excluded.
        RegistryValues(Registry.LocalMachine, Uninstall64 + @"\Sdk", ("DisplayName", "Microsoft Visual Studio SDK"), ("Publisher", "Microsoft"));
        RegistryValues(Registry.LocalMachine, Uninstall64 + @"\Studio", ("DisplayName", "Visual Studio Professional 2022"), ("Publisher", "Microsoft"));

        var result = new InstalledProgramService().Collect();

        Assert.Equal("Visual Studio Professional 2022", Assert.Single(result.CommercialPrograms).DisplayName);
        Assert.Equal((2, 1, 1), (result.TotalCount, result.FilteredCount, result.ExcludedCount));
    }

    [Fact]
    public void SystemComponentAndUpdateReleaseTypeEntriesAreHidden()
    {
        // SystemComponent 1 and ReleaseType "security update" hide an entry. SystemComponent 0 and
        // ReleaseType "Updates" on the third entry do not. Hidden entries are left out of
        // TotalCount as well.
        RegistryValues(Registry.LocalMachine, Uninstall64 + @"\Hidden", ("DisplayName", "Adobe Genuine Service"), ("SystemComponent", 1));
        RegistryValues(Registry.LocalMachine, Uninstall64 + @"\Patch", ("DisplayName", "Zoom Patch KB1"), ("ReleaseType", "security update"));
        RegistryValues(Registry.LocalMachine, Uninstall64 + @"\Shown", ("DisplayName", "Zoom Workplace"), ("SystemComponent", 0), ("ReleaseType", "Updates"));

        var result = new InstalledProgramService().Collect();

        Assert.Equal("Zoom Workplace", Assert.Single(result.CommercialPrograms).DisplayName);
        Assert.Equal(1, result.TotalCount);
    }

    [Fact]
    public void DuplicateNamesCollapseToTheFirstView()
    {
        // The three entries differ only in letter case and location. The survivor is expected to
        // be the LocalMachine 64-bit one, with its publisher and path, so names are compared
        // case-insensitively and that view wins.
        RegistryValues(Registry.CurrentUser, Uninstall64 + @"\Rar", ("DisplayName", "WinRAR 7.01"));
        RegistryValues(Registry.LocalMachine, Uninstall32 + @"\Rar", ("DisplayName", "winrar 7.01"));
        RegistryValues(Registry.LocalMachine, Uninstall64 + @"\Rar", ("DisplayName", "WinRAR 7.01"), ("Publisher", "win.rar GmbH"));

        var result = new InstalledProgramService().Collect();

        var program = Assert.Single(result.CommercialPrograms);
        Assert.Equal(("64비트", "win.rar GmbH", @"LocalMachine\" + Uninstall64 + @"\Rar"), (program.Architecture, program.Publisher, program.RegistryPath));
        Assert.Equal(1, result.TotalCount);
    }
}
