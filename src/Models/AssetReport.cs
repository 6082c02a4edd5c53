/*
 * Holds one inspection result: survey fields the user supplies, the machine and Windows user
 * names, separate OS, hardware and license snapshots, the commercial program list, license notes
 * and collection errors. Strings and lists start empty rather than null.
 */
namespace PCInspection.Agent.Models;

public class AssetReport
{
    public string UserName { get; set; } = "";       // 사용자명
    public string Department { get; set; } = "";     // 부서
    public string Notes { get; set; } = "";           // 비고
    public string SurveyDateTime { get; set; } = "";  // 설문 일시
    public string ComputerName { get; set; } = "";    // 컴퓨터명
    public string WindowsUser { get; set; } = "";     // Windows 사용자
    /// <summary>
    /// These three sections are nullable and stay null until assigned, unlike the string and list
    /// members, which always start with a value.
    /// </summary>
    public OperatingSystemInfo? OsInfo { get; set; }
    public HardwareInfo? HardwareInfo { get; set; }
    public WindowsLicenseInfo? LicenseInfo { get; set; }
    public List<InstalledProgramInfo> CommercialPrograms { get; set; } = new();
    public List<string> LicenseVerificationNotes { get; set; } = new();
    public List<CollectionError> Errors { get; set; } = new();
    /// <summary>
    /// These counts are plain integers set by the caller; nothing here keeps them consistent with
    /// CommercialPrograms or with each other.
    /// </summary>
    public int TotalProgramCount { get; set; }
    public int FilteredProgramCount { get; set; }
    public int ExcludedProgramCount { get; set; }
}
