// Stand-in for the program's server, for running and testing the client without it.
// - Sign-in (register, login, me, refresh, logout) is a plain stand-in: users and tokens live in
//   memory and are gone when the stub stops.
// - Updates are a small working replacement: /api/app/check answers from a release zip named at
//   start, and /api/app/download serves that zip.
// Start: dotnet run --project stubs/api-server -- --urls http://127.0.0.1:5080
//        [--zip release.zip --version 1.2.0.0 --mandatory true --notes "..."]
using System.Collections.Concurrent;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var config = app.Configuration;

var users = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
var accessTokens = new ConcurrentDictionary<string, (User User, DateTime ExpireAt)>();
var refreshTokens = new ConcurrentDictionary<string, (User User, string DeviceId, DateTime ExpireAt)>();

TokenResult IssueTokens(User user, string? deviceId)
{
    var device = string.IsNullOrWhiteSpace(deviceId) ? Guid.NewGuid().ToString() : deviceId;
    var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var accessExpireAt = DateTime.UtcNow.AddMinutes(15);
    var refreshExpireAt = DateTime.UtcNow.AddDays(30);
    accessTokens[access] = (user, accessExpireAt);
    refreshTokens[refresh] = (user, device, refreshExpireAt);
    return new TokenResult(access, accessExpireAt, refresh, refreshExpireAt, device);
}

app.MapPost("/api/auth/register", (RegisterRequest req) =>
{
    if (string.IsNullOrWhiteSpace(req.Username) || string.IsNullOrEmpty(req.Password))
        return Results.Text("username and password are required", statusCode: 400);
    var user = new User(Guid.NewGuid().ToString(), req.Username.Trim(), req.Password);
    if (!users.TryAdd(user.Username, user))
        return Results.Text("username is already taken", statusCode: 409);
    return Results.Ok(IssueTokens(user, req.DeviceId));
});

app.MapPost("/api/auth/login", (LoginRequest req) =>
{
    if (req.UsernameOrEmail == null || !users.TryGetValue(req.UsernameOrEmail.Trim(), out var user) || user.Password != req.Password)
        return Results.Unauthorized();
    return Results.Ok(IssueTokens(user, req.DeviceId));
});

app.MapGet("/api/auth/me", (HttpRequest request) =>
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
        || !accessTokens.TryGetValue(header["Bearer ".Length..].Trim(), out var access)
        || access.ExpireAt <= DateTime.UtcNow)
        return Results.Unauthorized();
    return Results.Ok(new { userId = access.User.Id, username = access.User.Username });
});

app.MapPost("/api/auth/refresh", (RefreshRequest req) =>
{
    if (req.RefreshToken == null
        || !refreshTokens.TryGetValue(req.RefreshToken, out var refresh)
        || refresh.DeviceId != req.DeviceId
        || refresh.ExpireAt <= DateTime.UtcNow
        || !refreshTokens.TryRemove(req.RefreshToken, out _))
        return Results.Unauthorized();
    return Results.Ok(IssueTokens(refresh.User, refresh.DeviceId));
});

app.MapPost("/api/auth/logout", (RefreshRequest req) =>
{
    if (req.RefreshToken != null) refreshTokens.TryRemove(req.RefreshToken, out _);
    return Results.NoContent();
});

var zipPath = config["zip"];
var release = string.IsNullOrWhiteSpace(zipPath) ? null : new
{
    Version = Version.Parse(config["version"] ?? "1.0.0.0"),
    Mandatory = bool.TryParse(config["mandatory"], out var mandatory) && mandatory,
    Notes = config["notes"] ?? "",
    Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zipPath))).ToLowerInvariant()
};

app.MapGet("/api/app/check", (string? current, string? channel, HttpRequest request) =>
{
    var newer = release != null && (!Version.TryParse(current, out var cur) || release.Version > cur);
    return Results.Ok(new
    {
        updateRequired = newer,
        mandatory = newer && release!.Mandatory,
        hasRelease = newer,
        latestVersion = release?.Version.ToString() ?? "",
        currentVersion = current ?? "",
        downloadUrl = release == null ? "" : $"{request.Scheme}://{request.Host}/api/app/download",
        sha256 = release?.Sha256 ?? "",
        notes = release?.Notes ?? ""
    });
});

app.MapGet("/api/app/download", () =>
    release == null ? Results.NotFound() : Results.File(Path.GetFullPath(zipPath!), "application/zip", Path.GetFileName(zipPath)));

app.Run();

record User(string Id, string Username, string Password);
record RegisterRequest(string? Username, string? Password, string? DeviceId, string? DeviceName);
record LoginRequest(string? UsernameOrEmail, string? Password, string? DeviceId, string? DeviceName);
record RefreshRequest(string? RefreshToken, string? DeviceId);
record TokenResult(string AccessToken, DateTime AccessExpireAt, string RefreshToken, DateTime RefreshExpireAt, string DeviceId);
