/*
 * Reads the Windows licensing record from SoftwareLicensingProduct, keeping only rows for one
 * application ID that carry a partial product key, and maps it into a WindowsLicenseInfo. Only the
 * first matching instance is read, and each property is copied only when present, so the model's
 * unknown defaults survive a missing value or a failed query. DetermineCrackJudgement then derives
 * a verdict and reason from the status code and channel, so it must run after the fields are
 * filled.
 */
using System.Management;
using PCInspection.Agent.Models;

namespace PCInspection.Agent.Services;

/// <summary>
/// Windows 라이선스 정보 수집 서비스
/// Microsoft 공식 API(SoftwareLicensingProduct WMI)를 사용하여 합법적으로 라이선스 상태를 수집합니다.
/// </summary>
public class WindowsLicenseService
{
    private const string WindowsAppId = "55c92734-d682-4d71-983e-d6ec3f16059f";

    /// <summary>
    /// Windows 라이선스 정보를 수집합니다.
    /// 공식 WMI(SoftwareLicensingProduct)만 사용하며, KMS 서버 인증 시도나 비공식 도메인 연결을 하지 않습니다.
    /// </summary>
    public WindowsLicenseInfo Collect()
    {
        var info = new WindowsLicenseInfo();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT LicenseStatus, PartialProductKey, Description, GracePeriodRemaining " +
                "FROM SoftwareLicensingProduct " +
                "WHERE ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' " +
                "AND PartialProductKey IS NOT NULL");

            using var results = searcher.Get();
            foreach (ManagementObject obj in results)
            {
                // An exception on any property abandons the rest of this instance but keeps the
                // values already copied; finally disposes the instance either way.
                try
                {
                    // LicenseStatus
                    var statusVal = obj["LicenseStatus"];
                    if (statusVal != null)
                    {
                        // When the property is absent, LicenseStatusCode stays at its default of
                        // -1, which DetermineCrackJudgement sends to the unknown branch.
                        int statusCode = Convert.ToInt32(statusVal);
                        info.LicenseStatusCode = statusCode;
                        info.LicenseStatus = GetLicenseStatusText(statusCode);
                    }

                    // PartialProductKey
                    var keyVal = obj["PartialProductKey"];
                    if (keyVal != null && !string.IsNullOrEmpty(keyVal.ToString()))
                        info.PartialProductKey = keyVal.ToString()!;

                    // Description에서 채널 정보 추출
                    var descVal = obj["Description"];
                    if (descVal != null)
                    {
                        info.LicenseChannel = DetectChannel(descVal.ToString() ?? "");
                    }

                    // GracePeriodRemaining (유예 기간 잔여 분)
                    var grVal = obj["GracePeriodRemaining"];
                    if (grVal != null)
                    {
                        uint grMinutes = Convert.ToUInt32(grVal);
                        // The value is in minutes counted from now: for example, 1440 gives a
                        // timestamp one day ahead. Zero is reported as permanent or not applicable
                        // rather than as an expiry.
                        info.ExpirationDate = grMinutes > 0
                            ? DateTime.Now.AddMinutes(grMinutes).ToString("yyyy-MM-dd HH:mm:ss")
                            : "영구 라이선스 또는 해당 없음";
                    }
                }
                catch { }
                finally { obj.Dispose(); }
                // The loop ends after the first instance even when reading it threw.
                break; // 첫 번째 Windows App ID 항목만 사용
            }
        }
        catch { }

        // 크랙 판단 로직 적용
        DetermineCrackJudgement(info);

        return info;
    }

    /// <summary>라이선스 상태 코드를 한글 문자열로 변환</summary>
    private static string GetLicenseStatusText(int code) => code switch
    {
        0 => "Unlicensed (비인증)",
        1 => "Licensed (정품 인증됨)",
        2 => "OOBGrace (초기 유예 기간)",
        3 => "OOTGrace (유예 기간 만료 전)",
        4 => "NonGenuineGrace (비정품 유예)",
        5 => "Notification (알림)",
        6 => "ExtendedGrace (확장 유예)",
        _ => $"Unknown ({code})"
    };

    /// <summary>Description 문자열에서 라이선스 채널을 추출합니다.</summary>
    private static string DetectChannel(string description)
    {
        if (string.IsNullOrEmpty(description)) return "알 수 없음";

        // Matching ignores case and runs in order, so Retail and OEM win first, and Volume
        // combined with KMS or MAK beats either keyword alone. For example, VOLUME_KMSCLIENT gives
        // Volume/KMS, while text containing only KMS gives KMS.
        string desc = description.ToUpperInvariant();

        if (desc.Contains("RETAIL")) return "Retail";
        if (desc.Contains("OEM")) return "OEM";
        if (desc.Contains("VOLUME") && desc.Contains("KMS")) return "Volume/KMS";
        if (desc.Contains("VOLUME") && desc.Contains("MAK")) return "Volume/MAK";
        if (desc.Contains("KMS")) return "KMS";
        if (desc.Contains("MAK")) return "MAK";
        if (desc.Contains("VOLUME")) return "Volume";
        if (desc.Contains("TIMEBASED")) return "TimeBased";
        return "알 수 없음";
    }

    /// <summary>
    /// 라이선스 상태와 채널을 종합하여 정품 추정 판단 결과를 생성합니다.
    /// </summary>
    private static void DetermineCrackJudgement(WindowsLicenseInfo info)
    {
        switch (info.LicenseStatusCode)
        {
            case 1: // Licensed
                // Retail and OEM must match exactly. KMS, Volume and MAK match as substrings, so
                // Volume, Volume/KMS, Volume/MAK, KMS and MAK all need review, while TimeBased and
                // unknown fall to the last branch.
                string channel = info.LicenseChannel ?? "";
                if (channel == "Retail" || channel == "OEM")
                {
                    info.CrackJudgement = "정상 가능성 높음";
                    info.JudgementReason = $"정품 인증됨, 라이선스 채널: {channel}";
                }
                else if (channel.Contains("KMS") || channel.Contains("Volume") || channel.Contains("MAK"))
                {
                    info.CrackJudgement = "확인 필요";
                    info.JudgementReason = $"KMS/Volume 라이선스는 기업 환경에서 정상일 수 있으므로 단정 불가 (채널: {channel})";
                }
                else
                {
                    info.CrackJudgement = "정품 인증됨";
                    info.JudgementReason = $"정품 인증됨, 채널: {(string.IsNullOrEmpty(channel) ? "알 수 없음" : channel)}";
                }
                break;

            case 0: // Unlicensed
                info.CrackJudgement = "정품 인증 문제 있음";
                info.JudgementReason = "Windows가 인증되지 않은 상태";
                break;

            case 4: // NonGenuineGrace
            case 5: // Notification
                info.CrackJudgement = "정품 인증 문제 있음";
                info.JudgementReason = $"라이선스 상태: {info.LicenseStatus}";
                break;

            // Grace states are marked for review rather than reported as a licensing problem.
            case 2: // OOBGrace
            case 3: // OOTGrace
            case 6: // ExtendedGrace
                info.CrackJudgement = "확인 필요";
                info.JudgementReason = $"유예 기간 상태: {info.LicenseStatus}";
                break;

            // Any other code, including the -1 left when no status was read, gets the unknown
            // verdict.
            default:
                info.CrackJudgement = "알 수 없음";
                info.JudgementReason = "라이선스 상태를 확인할 수 없음";
                break;
        }
    }
}
