/*
 * Test doubles for the engine's outside world. FakeHub is an HttpClient handler that records each
 * request's path and body and answers with a function the test supplies; ListSource plays a fixed
 * array of snapshots as the game; Samples holds the snapshots, payloads and outbox files the tests
 * build on.
 */
using System.Net;
using System.Text;
using PellaNia.Tracker.Core;
using PellaNia.Tracker.Telemetry;

namespace PellaNia.Tracker.Tests;

/// <summary>Answers each request with what the test says, and keeps what was asked.</summary>
sealed class FakeHub(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Tests read this list while the engine's tasks add to it, so every access locks on it.
    /// </summary>
    public readonly List<(string Path, string Body)> Requests = [];

    /// <summary>
    /// The handler answers every request itself, so the host is never contacted; the trailing slash
    /// keeps relative paths below the base.
    /// </summary>
    public HttpClient Client() => new(this) { BaseAddress = new Uri("http://hub.test/") };

    /// <summary>
    /// The JSON content type is set even for an empty body.
    /// </summary>
    public static HttpResponseMessage Reply(HttpStatusCode status, string body = "") =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before the answer is chosen, so an answer can depend on it, as the
        // Uploader test does with clientJobId.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        // The request is recorded before the answer runs, so a throwing answer such as HubTests'
        // Down still leaves it in Requests.
        lock (Requests) Requests.Add((request.RequestUri!.AbsolutePath, body));
        return answer(request, body);
    }
}

/// <summary>A game that plays the given samples, where null is a closed game, then is closed.</summary>
sealed class ListSource(params TelemetrySnapshot?[] samples) : ISnapshotSource
{
    private int next;

    public bool TryRead(out TelemetrySnapshot snapshot)
    {
        // Once past the end, next stays at Length and every read answers false like a closed game;
        // a null entry also answers false, but next moves past it, so later reads go on with the
        // samples after it.
        snapshot = next < samples.Length ? samples[next++]! : null!;
        return snapshot is not null;
    }

    public void Dispose() { }
}

static class Samples
{
    /// <summary>
    /// Idle is a running ETS2 with no job at x 10, z 20; Job is built from it, so it shares the
    /// game and position.
    /// </summary>
    public static readonly TelemetrySnapshot Idle = new() { SdkActive = true, Game = Game.Ets2, X = 10, Z = 20 };

    public static readonly TelemetrySnapshot Job = Idle with
    {
        OnJob = true, CargoId = "apples", Cargo = "Apples", CargoMassKg = 12000,
        CitySourceId = "berlin", CitySource = "Berlin", CompanySource = "Tree et",
        CityDestinationId = "prague", CityDestination = "Prague",
        TruckBrand = "Volvo", TruckName = "FH16", LicensePlate = "PN 123",
        WearEngine = 0.1f, JobIncome = 5400, PlannedDistanceKm = 350,
    };

    /// <summary>
    /// Only X and speed change; the flags of the snapshot passed in are kept.
    /// </summary>
    public static TelemetrySnapshot At(this TelemetrySnapshot s, double x, float speed = 0) => s with { X = x, SpeedMetersPerSecond = speed };

    /// <summary>
    /// FinishedAt at the Unix epoch serialises as "1970-01-01T00:00:00+00:00" in the HubTests JSON.
    /// </summary>
    public static JobPayload Payload(string id, string cargo = "Apples") => new()
    {
        ClientJobId = id, Game = "ets2", Status = "delivered", CargoId = "c", Cargo = cargo, FinishedAt = DateTimeOffset.UnixEpoch,
    };

    public static Outbox TempOutbox(out string path)
    {
        // A new GUID name gives each test its own file; the path is handed out so a test can
        // reopen the same file.
        path = Path.Combine(Path.GetTempPath(), $"outbox-{Guid.NewGuid()}.db");
        return new Outbox(path);
    }
}
