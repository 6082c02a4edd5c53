/*
 * Tests how LicenseVerificationService judges single Adobe, Office and Hancom programs. Each test
 * seeds the made-up PC with hosts lines, folders, service keys or an ospp.vbs script. It then
 * passes one program through Verify and checks the judgement, the reason text and the notes that
 * VerifyAll appends to a shared list.
 */
using Microsoft.Win32;
using PCInspection.Agent.Models;
using PCInspection.Agent.Services;

namespace PCInspection.Agent.Tests;

public class LicenseVerificationServiceTests : MachineTest
{
    /// <summary>
    /// Office's InstallationPath is read from this key. ospp.vbs is then looked for under Office16
    /// below that path.
    /// </summary>
    private const string ClickToRun = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";
    /// <summary>
    /// xUnit builds a new instance for each test, so notes gather only across the Verify calls of
    /// one test.
    /// </summary>
    private readonly List<string> _notes = new();

    private InstalledProgramInfo Verify(string displayName, string publisher, string installLocation = "")
    {
        var program = new InstalledProgramInfo { DisplayName = displayName, Publisher = publisher, InstallLocation = installLocation };
        new LicenseVerificationService().VerifyAll(new List<InstalledProgramInfo> { program }, _notes);
        return program;
    }

    [Fact]
    public void AdobeBlockedInHostsIsSuspicious_FreeProductStaysGenuine()
    {
        WriteFile("drivers/etc/hosts", "# 127.0.0.1 practivate.adobe.com\n10.0.0.1 activate.adobe.com\n0.0.0.0\tlm.licenses.adobe.com # ereg.adobe.com\n");

        var photoshop = Verify("Adobe Photoshop 2024", "Adobe Inc.");
        var reader = Verify("Adobe Acrobat Reader DC", "Adobe Inc.");

        Assert.Equal(LicenseJudgement.Suspicious, photoshop.LicenseJudgement);
        Assert.StartsWith("비정품 강력 의심 - hosts 파일에서 Adobe 인증 서버 차단 1건 발견", photoshop.JudgementReason);
        // Reader stays Genuine as a free product even though the same hosts file flags Photoshop.
        Assert.Equal((LicenseJudgement.Genuine, "무료 배포 제품"), (reader.LicenseJudgement, reader.JudgementReason));
        Assert.Contains("[경고] hosts 파일에서 Adobe 인증 서버 차단 1건 발견: lm.licenses.adobe.com", _notes);
    }

    /// <summary>
    /// Both cases end in NeedsReview; only the reason changes with whether the Creative Cloud
    /// folder and the AGSService key exist.
    /// </summary>
    [Theory]
    [InlineData(true, "자동 검증에서 이상 징후 없음, Adobe Admin Console에서 확인 권장 - Creative Cloud Desktop 설치됨; Adobe Genuine Service 설치됨")]
    [InlineData(false, "비정품 가능성, 수동 확인 필요 - Adobe Creative Cloud Desktop 미설치; Adobe Genuine Service 미설치 또는 제거됨")]
    public void AdobeCreativeCloudAndGenuineService(bool installed, string reason)
    {
        if (installed)
        {
            // The folder is created under the temporary current directory, which is where the
            // agent looks for Adobe Creative Cloud on Linux.
            Directory.CreateDirectory(Path.Combine(Root, "Adobe", "Adobe Creative Cloud"));
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\AGSService");
        }

        var program = Verify("Adobe Illustrator 2023", "Adobe Inc.");

        Assert.Equal(LicenseJudgement.NeedsReview, program.LicenseJudgement);
        Assert.StartsWith(reason, program.JudgementReason);
        // No hosts file is written in this test, so the note reports that no blocking entry was
        // found.
        Assert.Contains("hosts 파일에서 인증 서버 차단 항목 발견되지 않음", _notes);
    }

    /// <summary>
    /// A VOLUME_KMSCLIENT description gives NeedsReview even when the status reads licensed. The
    /// RETAIL cases follow the status line to Genuine or NotGenuine.
    /// </summary>
    [Theory]
    [InlineData("Office 21, RETAIL channel", "---LICENSED---", "인증됨 (RETAIL)", LicenseJudgement.Genuine, "정품 인증 확인됨 - ospp.vbs 확인: 정품 인증됨 (RETAIL)")]
    [InlineData("Office 21, RETAIL channel", "---UNLICENSED---", "미인증", LicenseJudgement.NotGenuine, "정품 인증 안됨 - ospp.vbs 확인: 정품 인증 안됨")]
    [InlineData("Office 21, VOLUME_KMSCLIENT channel", "---LICENSED---", "인증됨 (VOLUME/KMS)", LicenseJudgement.NeedsReview, "KMS/Volume 인증 확인 - ospp.vbs 확인: 정품 인증됨 (VOLUME/KMS); KMS/Volume 라이선스")]
    public void OfficeJudgedByOsppOutput(string description, string status, string summary, LicenseJudgement judgement, string reason)
    {
        RegistryValues(Registry.LocalMachine, ClickToRun, ("InstallationPath", Path.Combine(Root, "Office")));
        // The script answers only when called with /dstatus and prints the lines that are parsed:
        // name, description, status and the last five key characters.
        WriteFile("Office/Office16/ospp.vbs", $"""
            [ "$1" = /dstatus ] || exit 1
            echo "LICENSE NAME: Office 21, Office21ProPlus2021 edition"
            echo "LICENSE DESCRIPTION: {description}"
            echo "LICENSE STATUS:  {status}"
            echo "Last 5 characters of installed product key: 6F7TH"
            """);

        var program = Verify("Microsoft Office Professional Plus 2021", "Microsoft Corporation");

        // The partial key 6F7TH from the script output is appended to every reason.
        Assert.Equal((judgement, reason + "; 부분 제품 키: 6F7TH"), (program.LicenseJudgement, program.JudgementReason));
        Assert.Contains("Office 라이선스 조회 결과: Office 21, Office21ProPlus2021 edition: " + summary, _notes);
    }

    [Fact]
    public void OfficeWithoutOsppFallsBackToTheRegistry()
    {
        // No ospp.vbs is written here. The judgement therefore rests on ProductReleaseIds, and the
        // value ProPlus2021Retail is read as a purchased product.
        RegistryValues(Registry.LocalMachine, ClickToRun, ("InstallationPath", Path.Combine(Root, "Office")), ("ProductReleaseIds", "ProPlus2021Retail"));

        var program = Verify("Microsoft Office Professional Plus 2021", "Microsoft Corporation");

        Assert.Equal((LicenseJudgement.NeedsReview, "자동 확인 불완전, 수동 확인 필요 - Registry 제품 ID: ProPlus2021Retail (정품 구매)"),
            (program.LicenseJudgement, program.JudgementReason));
    }

    /// <summary>
    /// The License folder always exists. Only in the licensed case are the HncLicenseSvc service
    /// key and one license file added, and the reason lists both checks.
    /// </summary>
    [Theory]
    [InlineData(false, "비정품 가능성, 수동 확인 필요 - 한컴 라이선스 관리 서비스 미설치 또는 미발견; 한컴 License 폴더는 있으나 라이선스 파일 없음")]
    [InlineData(true, "자동 검증에서 이상 징후 없음, 한컴 라이선스 관리자에서 확인 권장 - 한컴 라이선스 서비스 설치됨; 한컴 License 폴더에 파일 1개 존재")]
    public void HancomLicenseServiceAndFolder(bool licensed, string reason)
    {
        Directory.CreateDirectory(Path.Combine(Root, "Hwp", "License"));
        if (licensed)
        {
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\HncLicenseSvc");
            WriteFile("Hwp/License/hwp.lic", "licence");
        }

        // InstallLocation points at Root/Hwp, so the License folder is found beneath the program's
        // own install folder.
        var program = Verify("한컴오피스 2022", "한글과컴퓨터", Path.Combine(Root, "Hwp"));

        Assert.Equal((LicenseJudgement.NeedsReview, reason), (program.LicenseJudgement, program.JudgementReason));
    }
}
