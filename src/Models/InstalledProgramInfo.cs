/*
 * Describes one installed program with a license verdict. The verdict starts as Unknown, the
 * enum's zero value, and the reason starts with a default saying installation data alone cannot
 * establish license status.
 */
namespace PCInspection.Agent.Models;

public class InstalledProgramInfo
{
    public string? DisplayName { get; set; }
    public string? Version { get; set; }
    public string? Publisher { get; set; }
    public string? InstallDate { get; set; }
    public string? InstallLocation { get; set; }
    public bool HasUninstallString { get; set; }
    public string? Architecture { get; set; }
    public string? RegistryPath { get; set; }
    public bool IsCommercial { get; set; }
    public LicenseJudgement LicenseJudgement { get; set; }
    public string JudgementReason { get; set; } = "설치 정보만으로는 라이선스 상태를 확인할 수 없음";
}

public enum LicenseJudgement
{
    Unknown,
    Genuine,
    Trial,
    Expired,
    Suspicious,
    NotGenuine,
    NeedsReview
}
