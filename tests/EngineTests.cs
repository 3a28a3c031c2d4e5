/*
 * Runs TrackerEngine end to end on scripted game samples and a fake hub, checking both what
 * reaches the hub and the states the engine publishes. Each test builds a FakeHub that answers by
 * route, feeds a snapshot array through ListSource, and lets Run poll the engine's State until a
 * condition holds or about five seconds pass, then cancels the engine. Run also checks that the
 * engine's Pending count matches the outbox's own count. Polls every few milliseconds keep each
 * run short.
 */
using System.Net;
using PellaNia.Tracker.Core;
using PellaNia.Tracker.Telemetry;
using static PellaNia.Tracker.Tests.Samples;

namespace PellaNia.Tracker.Tests;

public class EngineTests
{
    /// <summary>
    /// The /me answer for a member whose company is named and whose tracker source is this tracker.
    /// </summary>
    private const string Ann = """{"account":{"name":"Ann"},"vtc":{"name":"Haulers"},"trackerSource":"pellania"}""";

    /// <summary>
    /// Each route gets its own status; every other route, such as position, always gets 204, and
    /// the jobs default of 201 reads as Created.
    /// </summary>
    private static FakeHub Hub(int me = 200, int jobs = 201, string account = Ann) => new((request, _) => request.RequestUri!.AbsolutePath switch
    {
        "/api/tracker/me" => FakeHub.Reply((HttpStatusCode)me, account),
        "/api/tracker/jobs" => FakeHub.Reply((HttpStatusCode)jobs),
        _ => FakeHub.Reply(HttpStatusCode.NoContent),
    });

    /// <summary>A delivered job, then the game open a while longer, then closed.</summary>
    private static TelemetrySnapshot[] DeliveredJob() =>
    [
        Idle, Job.At(0), Job.At(0), Job.At(500, 25), Job.At(1000) with { Fined = true, FineAmount = 250 },
        Job.At(1500) with { Fined = true, JobDelivered = true }, .. Enumerable.Repeat(Idle with { Fined = true, JobDelivered = true }, 30),
    ];

    private static int Count(FakeHub hub, string route)
    {
        // The handler adds requests from the engine's tasks while the test reads them, so both
        // sides lock on the same list.
        lock (hub.Requests) return hub.Requests.Count(r => r.Path == "/api/tracker/" + route);
    }

    private static async Task<(EngineState State, List<EngineState> Seen)> Run(FakeHub hub, TelemetrySnapshot?[] game, Func<EngineState, bool> until)
    {
        using var outbox = TempOutbox(out _);
        // The one-minute account interval is longer than any run here, so the account is not
        // checked again within a test.
        var engine = new TrackerEngine(new ListSource(game), outbox, new HubClient(hub.Client(), "tok"), () => DateTimeOffset.UtcNow,
            gameOpenPoll: TimeSpan.FromMilliseconds(10), gameClosedPoll: TimeSpan.FromMilliseconds(10),
            uploadEvery: TimeSpan.FromMilliseconds(20), checkAccountEvery: TimeSpan.FromMinutes(1), positionEvery: TimeSpan.FromMilliseconds(10));
        var seen = new List<EngineState>();
        engine.StateChanged += s => { lock (seen) seen.Add(s); };
        using var cts = new CancellationTokenSource();
        var run = engine.RunAsync(cts.Token);
        // 500 waits of 10 ms give about five seconds; if the condition never holds, the assertion
        // after the cancel fails.
        for (var i = 0; i < 500 && !until(engine.State); i++) await Task.Delay(10);
        cts.Cancel();
        // Awaiting the run before leaving makes the engine stop before the using disposes the
        // outbox it writes to.
        await run;
        Assert.True(until(engine.State));
        Assert.Equal(engine.State.Pending, outbox.PendingCount);
        return (engine.State, seen);
    }

    [Fact]
    public async Task A_delivered_job_reaches_the_hub_and_the_state_shows_the_way()
    {
        var hub = Hub();
        // A closed game (ListSource has run out), nothing pending and a LastSent time together
        // mean the report went out and was filed.
        var (state, seen) = await Run(hub, DeliveredJob(), s => s is { GameRunning: false, Pending: 0, LastSent: not null });

        var report = Assert.Single(hub.Requests, r => r.Path == "/api/tracker/jobs").Body;
        Assert.Contains("\"cargo\":\"Apples\"", report);
        Assert.Contains("\"finesTotal\":250", report);
        // The top sample speed of 25 m/s is 25 × 3.6 = 90 km/h.
        Assert.Contains("\"maxSpeedKph\":90,", report);
        // The two samples at x 0 give one point, and every point takes z 20 from Idle.
        Assert.Contains("\"route\":[[0,20],[500,20],[1000,20],[1500,20]]", report);
        Assert.Contains(hub.Requests, r => r.Path == "/api/tracker/position" && r.Body.Contains("\"game\":\"ets2\""));
        Assert.Contains(seen, s => s is { GameRunning: true, Game: Game.Ets2 } && s.Job == new JobInProgress("Apples", "Berlin", "Prague"));
        // After the delivery no job is shown, and nothing was refused.
        Assert.Equal((Connection.Ok, "Ann", "Haulers", 0, null), (state.Connection, state.AccountName, state.CountingFor, state.Refused, state.Job));
    }

    [Fact]
    public async Task A_game_closed_mid_job_forgets_the_job()
    {
        var hub = Hub();
        // The null makes ListSource answer false in mid-list, so the engine sees the game close
        // and open again.
        TelemetrySnapshot?[] game =
        [
            Idle, Job.At(0), Job.At(500) with { Fined = true, FineAmount = 900 }, null,
            // Back mid-job with other flags: a new baseline, not a cancel or a fine of the old job.
            Job.At(500) with { JobCancelled = true }, Job.At(600) with { JobCancelled = true, JobDelivered = true },
            .. Enumerable.Repeat(Idle with { JobCancelled = true, JobDelivered = true }, 10),
        ];
        await Run(hub, game, s => s is { GameRunning: false, Pending: 0, LastSent: not null });

        // The only report comes from the JobDelivered change at x 600; it carries no start time or
        // fines, so the start and the 900 fine from before the close were not kept.
        var report = Assert.Single(hub.Requests, r => r.Path == "/api/tracker/jobs").Body;
        Assert.Contains("\"status\":\"delivered\"", report);
        Assert.DoesNotContain("startedAt", report);
        Assert.DoesNotContain("finesTotal", report);
    }

    /// <summary>
    /// With /me refused, nothing is posted at all; with /me accepted but jobs refused, one post is
    /// tried and the report stays pending.
    /// </summary>
    [Theory]
    [InlineData(401, 201, 0)]
    [InlineData(200, 401, 1)]
    public async Task A_refused_token_stops_uploads_and_keeps_the_report(int me, int jobs, int posted)
    {
        var hub = Hub(me, jobs);
        await Run(hub, DeliveredJob(), s => s is { GameRunning: false, Pending: 1, Connection: Connection.TokenRefused });

        Assert.Equal(posted, Count(hub, "jobs"));
        // A refused account check also holds back position updates.
        if (me == 401)
            Assert.Equal(0, Count(hub, "position"));
    }

    [Fact]
    public async Task No_position_goes_out_for_a_member_who_uses_another_tracker()
    {
        var hub = Hub(account: """{"account":{"name":"Ann"},"vtc":null,"trackerSource":"trucky"}""");
        // Thirty idle samples give no job, so the run ends once the trucky flag shows and the game
        // has closed.
        var (state, _) = await Run(hub, [.. Enumerable.Repeat(Idle, 30)], s => s is { UsesTrucky: true, GameRunning: false });

        Assert.Equal(0, Count(hub, "position"));
        // A null company in the /me answer leaves CountingFor null.
        Assert.Null(state.CountingFor);
    }
}
