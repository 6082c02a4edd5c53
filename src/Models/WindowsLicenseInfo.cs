namespace PCInspection.Agent.Models;

/// <summary>
/// Windows 라이선스 정보
/// </summary>
public class WindowsLicenseInfo
{
    /// <summary>
    /// The defaults describe the "nothing collected" state. LicenseStatusCode -1 matches no known
    /// status and leads to the unknown verdict.
    /// </summary>
    public string LicenseStatus { get; set; } = "알 수 없음";
    public int LicenseStatusCode { get; set; } = -1;
    public string LicenseChannel { get; set; } = "알 수 없음";
    public string PartialProductKey { get; set; } = "알 수 없음";
    public string ExpirationDate { get; set; } = "알 수 없음";

    /// <summary>
    /// Microsoft 공식 WMI(SoftwareLicensingProduct) 정보를 기반으로 산출한 정품 추정 판단 결과입니다.
    /// 실제 정품 여부를 100% 단정하지 않으며, 보조적인 참고 정보로만 제공됩니다.
    /// </summary>
    public string CrackJudgement { get; set; } = "알 수 없음";

    /// <summary>판단 근거 사유</summary>
    public string JudgementReason { get; set; } = "라이선스 정보를 확인할 수 없음";
}
