// Stand-in for the inspection server, which is not part of this project: it answers the agent's login and
// report submission and shows a stored report by its access token. Users come from users.json beside it;
// reports are kept in memory only.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var users = JsonSerializer.Deserialize<List<User>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")), JsonSerializerOptions.Web)!;
var reports = new Dictionary<string, JsonObject>();
const string rejected = "아이디 또는 비밀번호가 올바르지 않습니다.";

var app = WebApplication.CreateBuilder(args).Build();

User? FindUser(string? username, string? password) =>
    users.FirstOrDefault(u => u.Username == username && u.Password == password);

app.MapPost("/api/auth/login", (LoginRequest login) =>
    FindUser(login.Username, login.Password) is { } user
        ? Results.Ok(new { success = true, displayName = user.DisplayName, department = user.Department })
        : Results.Text(rejected, statusCode: StatusCodes.Status401Unauthorized));

// The body carries both username (the login ID) and userName (the display name), so it is read case-sensitively.
app.MapPost("/api/inspection", async (HttpRequest request) =>
{
    var report = (await JsonNode.ParseAsync(request.Body))!.AsObject();
    if (FindUser((string?)report["username"], (string?)report["password"]) is null)
        return Results.Text(rejected, statusCode: StatusCodes.Status401Unauthorized);

    report.Remove("password");
    var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
    int reportId;
    lock (reports)
    {
        reports[accessToken] = report;
        reportId = reports.Count;
    }
    return Results.Ok(new { success = true, reportId, message = $"보고서 {reportId}번이 접수되었습니다.", accessToken });
});

app.MapGet("/Result", (string? token) =>
{
    lock (reports)
        return token != null && reports.TryGetValue(token, out var report) ? Results.Json(report) : Results.NotFound();
});

app.Run();

record User(string Username, string Password, string DisplayName, string Department);

record LoginRequest(string? Username, string? Password);
