/*
 * Sends the agent's two requests to the inspection server and turns each outcome into a result
 * tuple. ValidateLoginAsync posts the credentials to the login endpoint. SubmitReportAsync
 * flattens an AssetReport into camelCase JSON, adds the same credentials and posts it to the
 * inspection endpoint. Both use one HttpClient and a base URL fixed at construction, and
 * MainWindow calls them in that order on a single instance. HTTP error statuses and exceptions
 * raised while sending become Success=false with a readable message instead of propagating.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using PCInspection.Agent.Models;

namespace PCInspection.Agent;

/// <summary>
/// Owns its HttpClient, which Dispose releases, so one instance serves the calls of a single run.
/// </summary>
public class ApiClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public ApiClient(string serverUrl)
    {
        // All trailing slashes are removed so that the endpoint paths, which begin with '/', join
        // with exactly one slash; a value ending in '//' is trimmed the same way.
        _baseUrl = serverUrl.TrimEnd('/');
        // A request that runs past 30 seconds is cancelled with an exception, which the catch
        // blocks below report as a connection or communication failure.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// DisplayName and Department are filled only on a 2xx response, and even then are null if the
    /// body omits them or is JSON null.
    /// </summary>
    public async Task<(bool Success, string Message, string? DisplayName, string? Department)> ValidateLoginAsync(
        string username, string password)
    {
        try
        {
            var payload = new { username, password };
            // System.Net.Http.Json serializes with web defaults, so the anonymous members go out
            // as username and password, exactly as named.
            var response = await _http.PostAsJsonAsync($"{_baseUrl}/api/auth/login", payload);
            if (response.IsSuccessStatusCode)
            {
                // Web defaults also match names case-insensitively, so camelCase fields from the
                // server fill the PascalCase LoginResponse properties.
                var result = await response.Content.ReadFromJsonAsync<LoginResponse>();
                return (true, "인증 성공", result?.DisplayName, result?.Department);
            }
            // The error body is read as plain text and shown verbatim, whatever format the server
            // used.
            var err = await response.Content.ReadAsStringAsync();
            return (false, $"인증 실패: {err}", null, null);
        }
        catch (Exception ex)
        {
            // Catches anything raised while sending or reading, including timeouts and malformed
            // JSON in a success body, so this method reports failures instead of throwing.
            return (false, $"서버 연결 실패: {ex.Message}", null, null);
        }
    }

    /// <summary>
    /// The payload is built before the try, so an exception there, such as DateTime.Parse rejecting
    /// SurveyDateTime, reaches the caller rather than a failure tuple. OsInfo, HardwareInfo and
    /// LicenseInfo become JSON null when absent, while the lists are enumerated directly. Each
    /// verification note becomes an entry with fixed productName, toolName and exitCode 0, and its
    /// text in output.
    /// </summary>
    public async Task<(bool Success, string Message, int? ReportId, string? AccessToken)> SubmitReportAsync(
        AssetReport report, string username, string password)
    {
        // Flatten for API
        var payload = new
        {
            userName = report.UserName,
            department = report.Department,
            notes = report.Notes,
            computerName = report.ComputerName,
            windowsUser = report.WindowsUser,
            agentVersion = "2.0.0",
            surveyDateTime = DateTime.Parse(report.SurveyDateTime),
            totalProgramCount = report.TotalProgramCount,
            filteredProgramCount = report.FilteredProgramCount,
            excludedProgramCount = report.ExcludedProgramCount,
            osInfo = report.OsInfo == null ? null : new
            {
                name = report.OsInfo.Name,
                version = report.OsInfo.Version,
                buildNumber = report.OsInfo.BuildNumber,
                edition = report.OsInfo.Edition,
                architecture = report.OsInfo.Architecture,
                installDate = report.OsInfo.InstallDate,
                lastBootTime = report.OsInfo.LastBootTime,
                systemLanguage = report.OsInfo.SystemLanguage,
                windowsDirectory = report.OsInfo.WindowsDirectory,
                systemDirectory = report.OsInfo.SystemDirectory
            },
            hardwareInfo = report.HardwareInfo == null ? null : new
            {
                cpuName = report.HardwareInfo.CpuName,
                cpuManufacturer = report.HardwareInfo.CpuManufacturer,
                cpuCores = report.HardwareInfo.CpuCores,
                cpuLogicalProcessors = report.HardwareInfo.CpuLogicalProcessors,
                totalMemory = report.HardwareInfo.TotalMemory,
                mainboardManufacturer = report.HardwareInfo.MainboardManufacturer,
                mainboardModel = report.HardwareInfo.MainboardModel,
                biosManufacturer = report.HardwareInfo.BiosManufacturer,
                biosVersion = report.HardwareInfo.BiosVersion,
                biosDate = report.HardwareInfo.BiosDate,
                graphicsCard = report.HardwareInfo.GraphicsCard,
                monitor = report.HardwareInfo.Monitor,
                networkAdapters = report.HardwareInfo.NetworkAdapters,
                memoryModules = report.HardwareInfo.MemoryModules.Select(m => new
                {
                    manufacturer = m.Manufacturer,
                    capacity = m.Capacity,
                    speed = m.Speed
                }).ToList(),
                disks = report.HardwareInfo.Disks.Select(d => new
                {
                    model = d.Model,
                    diskType = d.DiskType,
                    totalCapacity = d.TotalCapacity
                }).ToList(),
                drives = report.HardwareInfo.Drives.Select(d => new
                {
                    driveLetter = d.DriveLetter,
                    totalCapacity = d.TotalCapacity,
                    freeSpace = d.FreeSpace
                }).ToList()
            },
            licenseInfo = report.LicenseInfo == null ? null : new
            {
                licenseStatusCode = report.LicenseInfo.LicenseStatusCode,
                licenseStatus = report.LicenseInfo.LicenseStatus,
                licenseChannel = report.LicenseInfo.LicenseChannel,
                partialProductKey = report.LicenseInfo.PartialProductKey,
                expirationDate = report.LicenseInfo.ExpirationDate,
                crackJudgement = report.LicenseInfo.CrackJudgement,
                judgementReason = report.LicenseInfo.JudgementReason
            },
            commercialPrograms = report.CommercialPrograms.Select(p => new
            {
                displayName = p.DisplayName,
                version = p.Version,
                publisher = p.Publisher,
                installDate = p.InstallDate,
                installLocation = p.InstallLocation,
                architecture = p.Architecture,
                isCommercial = p.IsCommercial,
                licenseJudgement = p.LicenseJudgement.ToString(),
                judgementReason = p.JudgementReason
            }).ToList(),
            licenseVerificationNotes = report.LicenseVerificationNotes.Select(n => new
            {
                productName = "종합",
                toolName = "Info",
                exitCode = 0,
                output = n
            }).ToList(),
            errors = report.Errors.Select(e => new
            {
                itemName = e.ItemName,
                reason = e.Reason
            }).ToList()
        };

        try
        {
            // camelCase is set explicitly here. The anonymous members are already camelCase, so
            // the policy mainly governs any nested model objects passed through as-is, such as
            // NetworkAdapters.
            // The login ID (username) and the display name (userName) differ only in case, which
            // System.Text.Json refuses in one anonymous type, so the credentials join the node.
            var body = JsonSerializer.SerializeToNode(payload,
                new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase })!;
            // JsonObject keys are case-sensitive by default, so username is added as a separate
            // key beside userName instead of replacing it.
            body["username"] = username;
            body["password"] = password;
            // A JsonNode is written as it stands, so the keys set above keep their exact spelling
            // and no naming policy is applied again.
            var response = await _http.PostAsJsonAsync($"{_baseUrl}/api/inspection", body);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<SubmitResponse>();
                // The fallback text replaces only a null body or an explicit null Message. A body
                // without a message field yields the empty default string instead.
                return (true, result?.Message ?? "성공", result?.ReportId, result?.AccessToken);
            }
            var err = await response.Content.ReadAsStringAsync();
            // The numeric status goes into the message, so a 401 response shows as (401) followed
            // by the raw body.
            return (false, $"서버 응답 오류 ({(int)response.StatusCode}): {err}", null, null);
        }
        catch (Exception ex) { return (false, $"서버 통신 실패: {ex.Message}", null, null); }
    }

    private class LoginResponse { public bool Success { get; set; } public string? DisplayName { get; set; } public string? Department { get; set; } }
    private class SubmitResponse { public bool Success { get; set; } public int? ReportId { get; set; } public string Message { get; set; } = ""; public string? AccessToken { get; set; } }
}
