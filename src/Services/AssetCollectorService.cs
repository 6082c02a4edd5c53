/*
 * Builds an AssetReport by running five collectors in a fixed order, reporting progress at 10, 30,
 * 55, 65, 80 and 100 percent. Each step is wrapped separately, so a failure is recorded in
 * report.Errors and the remaining steps still run. License verification comes after program
 * collection because it works on report.CommercialPrograms. The finished list is then sorted with
 * the most doubtful judgements first. The method is synchronous, and MainWindow runs it on a
 * worker thread.
 */
using PCInspection.Agent.Models;

namespace PCInspection.Agent.Services;

public class AssetCollectorService
{
    private readonly OperatingSystemInfoService _osService = new();
    private readonly HardwareInfoService _hwService = new();
    private readonly InstalledProgramService _programService = new();
    private readonly WindowsLicenseService _licenseService = new();
    private readonly LicenseVerificationService _licenseVerifier = new();

    public AssetReport Collect(string userName, string department, string notes,
        Action<string, int> progress)
    {
        // SurveyDateTime is stored as local time in text form; ApiClient later parses it back with
        // DateTime.Parse.
        var report = new AssetReport
        {
            UserName = userName,
            Department = department,
            Notes = notes,
            SurveyDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ComputerName = Environment.MachineName,
            WindowsUser = Environment.UserName
        };

        progress.Invoke("운영체제 정보 수집 중...", 10);
        // After this step OsInfo is non-null, whether or not collection succeeded.
        try { report.OsInfo = _osService.Collect(); }
        catch (Exception ex)
        {
            report.OsInfo = new OperatingSystemInfo();
            report.Errors.Add(new CollectionError { ItemName = "운영체제 정보", Reason = $"수집 실패: {ex.Message}" });
        }

        progress.Invoke("하드웨어 정보 수집 중...", 30);
        try
        {
            report.HardwareInfo = _hwService.Collect();
            // Errors that the hardware service recorded for individual items are merged even when
            // Collect itself succeeds.
            report.Errors.AddRange(_hwService.GetErrors());
        }
        catch (Exception ex)
        {
            report.HardwareInfo = new HardwareInfo();
            report.Errors.Add(new CollectionError { ItemName = "하드웨어 정보", Reason = $"수집 실패: {ex.Message}" });
        }

        progress.Invoke("설치 프로그램 목록 수집 중...", 55);
        try
        {
            var programResult = _programService.Collect();
            report.CommercialPrograms = programResult.CommercialPrograms;
            report.TotalProgramCount = programResult.TotalCount;
            report.FilteredProgramCount = programResult.FilteredCount;
            report.ExcludedProgramCount = programResult.ExcludedCount;
        }
        catch (Exception ex)
        {
            // On failure the program list and counts are left as they were, and verification below
            // still runs on that list.
            report.Errors.Add(new CollectionError { ItemName = "설치 프로그램 목록", Reason = $"수집 실패: {ex.Message}" });
        }

        progress.Invoke("Windows 정품 인증 정보 수집 중...", 65);
        try { report.LicenseInfo = _licenseService.Collect(); }
        catch (Exception ex)
        {
            report.LicenseInfo = new WindowsLicenseInfo { JudgementReason = $"수집 실패: {ex.Message}" };
            report.Errors.Add(new CollectionError { ItemName = "Windows 라이선스 정보", Reason = $"수집 실패: {ex.Message}" });
        }

        progress.Invoke("Adobe/Office/한글 라이선스 검증 중...", 80);
        try
        {
            // VerifyAll receives the commercial program list and LicenseVerificationNotes, the
            // list that ApiClient later sends as verification entries.
            _licenseVerifier.VerifyAll(report.CommercialPrograms, report.LicenseVerificationNotes);
            report.Errors.AddRange(_licenseVerifier.GetErrors());
        }
        catch (Exception ex)
        {
            report.Errors.Add(new CollectionError { ItemName = "라이선스 검증", Reason = $"검증 중 오류: {ex.Message}" });
        }

        // 상업용 SW를 의심을 가장 위로 정렬
        if (report.CommercialPrograms.Count > 0)
        {
            // Orders by GetJudgementOrder, then by name ignoring case. For example, a Suspicious
            // entry (0) precedes a Genuine one (6), and among equal judgements 'alpha' precedes
            // 'Beta'.
            report.CommercialPrograms.Sort((a, b) =>
            {
                int orderA = GetJudgementOrder(a.LicenseJudgement);
                int orderB = GetJudgementOrder(b.LicenseJudgement);
                if (orderA != orderB) return orderA.CompareTo(orderB);
                return string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            });
        }

        progress.Invoke("수집 완료", 100);
        return report;
    }

    /// <summary>
    /// Values not listed map to 9 and sort after Genuine.
    /// </summary>
    private static int GetJudgementOrder(LicenseJudgement judgement) => judgement switch
    {
        LicenseJudgement.Suspicious  => 0,
        LicenseJudgement.NotGenuine  => 1,
        LicenseJudgement.NeedsReview => 2,
        LicenseJudgement.Expired     => 3,
        LicenseJudgement.Trial       => 4,
        LicenseJudgement.Unknown     => 5,
        LicenseJudgement.Genuine     => 6,
        _                             => 9
    };
}
