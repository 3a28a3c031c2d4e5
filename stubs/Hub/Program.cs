// Stand-in for the community website's tracker hub: the routes HubClient calls, kept in memory.
// Options: --account NAME, --vtc NAME, --trucky true (the member uses another tracker),
// --code XXXX-XXXX (the pairing code to accept; random unless given).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var account = app.Configuration["account"] ?? "Driver";
var vtc = app.Configuration["vtc"];
var trucky = app.Configuration.GetValue<bool>("trucky");
var code = app.Configuration["code"]?.ToUpperInvariant() ?? RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8).Insert(4, "-");
var codeUsed = 0;
var devices = new ConcurrentDictionary<string, string>();
var jobs = new ConcurrentDictionary<string, bool>();

bool Known(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") && devices.ContainsKey(header[7..]);

string? Text(JsonElement body, string name) =>
    body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

app.MapPost("/api/tracker/pair", (JsonElement body) =>
{
    var given = Text(body, "code")?.ToUpperInvariant() ?? "";
    var name = Text(body, "deviceName")?.Trim() ?? "";
    if (!Regex.IsMatch(given, "^[A-Z0-9]{4}-[A-Z0-9]{4}$"))
        return Results.BadRequest(new { error = "invalid_request" });
    if (name.Length == 0)
        return Results.BadRequest(new { error = "name_missing" });
    if (given != code || Interlocked.Exchange(ref codeUsed, 1) == 1)
        return Results.Json(new { error = "bad_code" }, statusCode: 403);

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    devices[token] = name;
    Console.WriteLine($"paired: {name}");
    return Results.Ok(new { token, device = new { name }, account = new { name = account } });
});

app.MapGet("/api/tracker/me", (HttpRequest request) => Known(request)
    ? Results.Ok(new { account = new { name = account }, vtc = vtc is null ? null : new { name = vtc }, trackerSource = trucky ? "trucky" : "pellania" })
    : Results.Unauthorized());

app.MapPost("/api/tracker/jobs", (HttpRequest request, JsonElement job) =>
{
    if (!Known(request))
        return Results.Unauthorized();
    var id = Text(job, "clientJobId");
    if (id is null || Text(job, "game") is null || Text(job, "cargo") is null || Text(job, "finishedAt") is null
        || Text(job, "status") is not ("delivered" or "cancelled"))
        return Results.UnprocessableEntity(new { error = "invalid_job" });
    if (!jobs.TryAdd(id, true))
        return Results.Ok();
    Console.WriteLine($"job received: {job.GetRawText()}");
    return Results.Created();
});

app.MapPost("/api/tracker/position", (HttpRequest request, JsonElement position) =>
{
    if (!Known(request))
        return Results.Unauthorized();
    Console.WriteLine($"position: {position.GetRawText()}");
    return Results.NoContent();
});

Console.WriteLine($"Pairing code: {code}");
app.Run();
