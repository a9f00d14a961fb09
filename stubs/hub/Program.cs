// Stand-in for the package hub server that kosi talks to: login, search, push, pull, remove and list,
// all kept in memory for one user. Start it with
//   dotnet run --project stubs/hub -- --urls http://127.0.0.1:5080 --user NAME:PASSWORD
using System.Collections.Concurrent;
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
var user = (app.Configuration["user"] ?? throw new ArgumentException("Start with --user NAME:PASSWORD.")).Split(':', 2);
var tokens = new ConcurrentDictionary<string, string>();
var packages = new ConcurrentDictionary<(string Hub, string Name, string Version), (byte[] Data, string Sha256, string Owner)>();

string? Owner(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.TryGetValue(header["Bearer ".Length..], out var name) ? name : null;
}

app.MapPost("/api/login", (Login login) =>
{
    if (login.username != user[0] || login.password != user[1])
    {
        return Results.Unauthorized();
    }

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = login.username;
    return Results.Ok(new { token });
});

app.MapGet("/api/hubs/{hub}/packages", (string hub, string? filter) =>
    packages.Where(p => p.Key.Hub == hub && p.Key.Name.Contains(filter ?? string.Empty))
        .OrderBy(p => p.Key.Name).ThenBy(p => p.Key.Version)
        .Select(p => new { name = p.Key.Name, version = p.Key.Version, sha256 = p.Value.Sha256 }));

app.MapGet("/api/hubs/{hub}/packages/{name}/{version}", (string hub, string name, string version) =>
    packages.TryGetValue((hub, name, version), out var package)
        ? Results.Bytes(package.Data, "application/gzip")
        : Results.NotFound());

app.MapPut("/api/hubs/{hub}/packages/{name}/{version}", async (HttpRequest request, string hub, string name, string version) =>
{
    if (Owner(request) is not { } owner)
    {
        return Results.Unauthorized();
    }

    var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    var sha256 = Convert.ToHexStringLower(SHA256.HashData(body.ToArray()));
    packages[(hub, name, version)] = (body.ToArray(), sha256, owner);
    return Results.Ok(new { name, version, sha256 });
});

app.MapDelete("/api/hubs/{hub}/packages/{name}/{version}", (HttpRequest request, string hub, string name, string version) =>
    Owner(request) == null ? Results.Unauthorized()
    : packages.TryRemove((hub, name, version), out _) ? Results.Ok(new { name, version })
    : Results.NotFound());

app.MapGet("/api/packages", (HttpRequest request) =>
    Owner(request) is not { } owner ? Results.Unauthorized()
    : Results.Ok(packages.Where(p => p.Value.Owner == owner).OrderBy(p => p.Key.Hub).ThenBy(p => p.Key.Name)
        .Select(p => new { hub = p.Key.Hub, name = p.Key.Name, version = p.Key.Version, sha256 = p.Value.Sha256 })));

app.Run();

internal record Login(string username, string password);
