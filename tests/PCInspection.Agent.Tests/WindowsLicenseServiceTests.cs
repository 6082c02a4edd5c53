/*
 * Checks how WindowsLicenseService.Collect turns SoftwareLicensingProduct rows, set up through the
 * Wmi helper, into a channel, a verdict, a reason and an expiration date. Each test sets up its
 * rows first, then calls Collect and reads the resulting fields.
 */
using PCInspection.Agent.Services;

namespace PCInspection.Agent.Tests;

public class WindowsLicenseServiceTests : MachineTest
{
    private const string WindowsAppId = "55c92734-d682-4d71-983e-d6ec3f16059f";

    /// <summary>
    /// The channel is derived from Description. With status 1, the verdict depends on that channel,
    /// and a Description that yields no channel gets a verdict of its own. Statuses 0, 5 and 2 are
    /// checked only with a Retail description.
    /// </summary>
    [Theory]
    [InlineData(1u, "RETAIL channel", "Retail", "정상 가능성 높음")]
    [InlineData(1u, "OEM_DM channel", "OEM", "정상 가능성 높음")]
    [InlineData(1u, "VOLUME_KMSCLIENT channel", "Volume/KMS", "확인 필요")]
    [InlineData(1u, "MAK channel", "MAK", "확인 필요")]
    [InlineData(1u, "Windows(R) Operating System", "알 수 없음", "정품 인증됨")]
    [InlineData(0u, "RETAIL channel", "Retail", "정품 인증 문제 있음")]
    [InlineData(5u, "RETAIL channel", "Retail", "정품 인증 문제 있음")]
    [InlineData(2u, "RETAIL channel", "Retail", "확인 필요")]
    public void VerdictFollowsStatusAndChannel(uint status, string description, string channel, string judgement)
    {
        Wmi("SoftwareLicensingProduct", ("ApplicationID", WindowsAppId), ("PartialProductKey", "3V66T"),
            ("LicenseStatus", status), ("Description", description), ("GracePeriodRemaining", 0u));

        var info = new WindowsLicenseService().Collect();

        Assert.Equal((channel, judgement), (info.LicenseChannel, info.CrackJudgement));
    }

    [Fact]
    public void NoWindowsKeyGivesUnknown()
    {
        Wmi("SoftwareLicensingProduct", ("ApplicationID", "0ff1ce15-a989-479d-af46-f275c6370663"), ("PartialProductKey", "6F7TH"), ("LicenseStatus", 1u));
        // This is the only WindowsAppId row and it has no partial key, so a code of -1 is
        // expected. The other row has a key and status 1 but a different ApplicationID.
        Wmi("SoftwareLicensingProduct", ("ApplicationID", WindowsAppId), ("PartialProductKey", null), ("LicenseStatus", 1u));

        var info = new WindowsLicenseService().Collect();

        Assert.Equal((-1, "알 수 없음", "라이선스 상태를 확인할 수 없음"), (info.LicenseStatusCode, info.CrackJudgement, info.JudgementReason));
    }

    [Fact]
    public void GracePeriodMinutesGiveTheExpirationDate()
    {
        // 43200 minutes is 30 days, because 43200 / 1440 = 30.
        Wmi("SoftwareLicensingProduct", ("ApplicationID", WindowsAppId), ("PartialProductKey", "3V66T"),
            ("LicenseStatus", 2u), ("Description", "RETAIL channel"), ("GracePeriodRemaining", 43200u));

        var info = new WindowsLicenseService().Collect();

        var expiration = DateTime.ParseExact(info.ExpirationDate, "yyyy-MM-dd HH:mm:ss", null);
        // The lower bound allows one minute of slack. The date is computed inside Collect before
        // this DateTime.Now call, and the format drops fractions of a second.
        Assert.InRange(expiration, DateTime.Now.AddDays(30).AddMinutes(-1), DateTime.Now.AddDays(30));
        Assert.Equal("유예 기간 상태: OOBGrace (초기 유예 기간)", info.JudgementReason);
    }
}
