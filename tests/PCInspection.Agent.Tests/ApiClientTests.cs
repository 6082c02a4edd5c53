using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using PCInspection.Agent.Models;

namespace PCInspection.Agent.Tests;

/// <summary>Starts the inspection server stand-in, with its own entry point, on a free loopback port.</summary>
public sealed class InspectionServerFixture
{
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";

    public InspectionServerFixture()
    {
        // The server's own Main runs on a pool thread inside this test process.
        var main = Assembly.Load("InspectionServer").EntryPoint!;
        Task.Run(() => main.Invoke(null, new object[] { new[] { "--urls", Url } }));
        using var http = new HttpClient();
        // Polls every 100 ms; any HTTP response, whatever its status, counts as up. The filter
        // lets the failure on attempt 100 propagate, after about 10 seconds.
        for (var attempt = 0; ; attempt++)
        {
            try { http.GetAsync(Url + "/Result").Wait(); return; }
            catch when (attempt < 100) { Thread.Sleep(100); }
        }
    }

    public static int FreePort()
    {
        // Port 0 makes the OS pick a free port; the listener stops at once so only the number is
        // handed on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public class ApiClientTests : IClassFixture<InspectionServerFixture>
{
    private readonly InspectionServerFixture _server;

    public ApiClientTests(InspectionServerFixture server) { _server = server; }

    [Fact]
    public async Task LoginReturnsTheUsersNameAndDepartment()
    {
        // One test gives the URL with a trailing slash and the others without, so ApiClient must
        // join either form.
        var result = await new ApiClient(_server.Url + "/").ValidateLoginAsync("hong", "hong1234!");

        Assert.Equal((true, "인증 성공", "홍길동", "정보보안팀"), result);
    }

    [Fact]
    public async Task LoginFailures()
    {
        var wrongPassword = await new ApiClient(_server.Url).ValidateLoginAsync("hong", "wrong");
        // A fresh FreePort number has no listener, so this call fails at connection rather than
        // with an HTTP status.
        var noServer = await new ApiClient($"http://127.0.0.1:{InspectionServerFixture.FreePort()}").ValidateLoginAsync("hong", "hong1234!");

        Assert.Equal((false, "인증 실패: 아이디 또는 비밀번호가 올바르지 않습니다.", null, null), wrongPassword);
        Assert.False(noServer.Success);
        Assert.StartsWith("서버 연결 실패: ", noServer.Message);
    }

    [Fact]
    public async Task SubmittedReportArrivesAtTheServer()
    {
        var report = new AssetReport
        {
            UserName = "홍길동", Department = "정보보안팀", SurveyDateTime = "2026-12-14 09:30:00", ComputerName = "SEC-PC-07",
            OsInfo = new OperatingSystemInfo { Name = "Microsoft Windows 11 Pro" }, HardwareInfo = new HardwareInfo(),
            CommercialPrograms = { new InstalledProgramInfo { DisplayName = "Adobe Photoshop 2024", LicenseJudgement = LicenseJudgement.Suspicious } },
            Errors = { new CollectionError { ItemName = "hosts 파일 분석", Reason = "읽기 실패" } }
        };

        var (success, _, reportId, accessToken) = await new ApiClient(_server.Url).SubmitReportAsync(report, "hong", "hong1234!");
        // The token returned by the submit is what lets the server hand back the stored report.
        var stored = JsonNode.Parse(await new HttpClient().GetStringAsync($"{_server.Url}/Result?token={accessToken}"))!;

        Assert.True(success);
        Assert.True(reportId > 0);
        // The stored JSON is camelCase: "username" is the login id and "userName" the display
        // name, differing only in case.
        Assert.Equal(("hong", "홍길동", "SEC-PC-07"), ((string?)stored["username"], (string?)stored["userName"], (string?)stored["computerName"]));
        Assert.Equal("Microsoft Windows 11 Pro", (string?)stored["osInfo"]!["name"]);
        Assert.Equal("Suspicious", (string?)stored["commercialPrograms"]![0]!["licenseJudgement"]);
        Assert.Equal(("hosts 파일 분석", "읽기 실패"), ((string?)stored["errors"]![0]!["itemName"], (string?)stored["errors"]![0]!["reason"]));
    }

    [Fact]
    public async Task SubmitWithWrongPasswordIsRefused()
    {
        var report = new AssetReport { SurveyDateTime = "2026-12-14 09:30:00" };

        var (success, message, reportId, _) = await new ApiClient(_server.Url).SubmitReportAsync(report, "hong", "wrong");

        Assert.False(success);
        Assert.Null(reportId);
        // A refused password surfaces as the 401 status inside the message, and no report id is
        // given.
        Assert.StartsWith("서버 응답 오류 (401): ", message);
    }
}
