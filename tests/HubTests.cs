/*
 * Checks how HubClient turns HTTP answers into results, and how Uploader files outbox rows by
 * those results. Answer replies with one fixed status and body to every request, while Down throws
 * HttpRequestException as a failed connection does; in the theories, a status of 0 selects Down.
 * The Uploader tests use a real temporary outbox, so row states are read back through Due and the
 * counts.
 */
using System.Net;
using System.Text.Json;
using PellaNia.Tracker.Core;
using static PellaNia.Tracker.Tests.Samples;

namespace PellaNia.Tracker.Tests;

public class HubTests
{
    private static FakeHub Answer(int status, string body = "") => new((_, _) => FakeHub.Reply((HttpStatusCode)status, body));

    /// <summary>
    /// A single Down instance is shared by several theories, so its Requests list collects requests
    /// from all of them; only the answers are asserted.
    /// </summary>
    private static readonly FakeHub Down = new((_, _) => throw new HttpRequestException("connection refused"));

    [Fact]
    public async Task Pair_trades_the_code_for_a_token()
    {
        var hub = Answer(200, """{"token":"t1","device":{"name":"Desk"},"account":{"name":"Ann"}}""");
        Assert.Equal(new PairResult("t1", "Desk", "Ann"), await HubClient.PairAsync(hub.Client(), "K7QM-2XR9", "Desk"));
        // Pairing posts the code and device name as JSON to /api/tracker/pair, and PairAsync is
        // static because no token exists yet.
        Assert.Equal(("/api/tracker/pair", """{"code":"K7QM-2XR9","deviceName":"Desk"}"""), hub.Requests[0]);
    }

    [Theory]
    [InlineData(403, """{"error":"bad_code"}""", "bad_code", "That code is not valid. A code works once and lasts 10 minutes. Get a new one on the Tracker page of the website.")]
    [InlineData(400, """{"error":"name_missing"}""", "name_missing", "This computer needs a name.")]
    [InlineData(502, "<html>", "http_502", "Pairing failed (http_502).")]
    [InlineData(0, "", "unreachable: connection refused", "Could not reach the website. Check your internet connection and try again.")]
    public async Task Pair_failure_tells_the_member_why(int status, string body, string reason, string message)
    {
        // The reason is the hub's error field when there is one, "http_" plus the status when the
        // body is not JSON, and "unreachable: " plus the exception message when the connection
        // fails.
        var hub = status == 0 ? Down : Answer(status, body);
        var e = await Assert.ThrowsAsync<PairingFailedException>(() => HubClient.PairAsync(hub.Client(), "K7QM-2XR9", "Desk"));
        Assert.Equal(reason, e.Reason);
        Assert.Equal(message, PairingMessages.For(e.Reason));
    }

    /// <summary>
    /// A 200 with a body that cannot be read counts as Unreachable, like a 503, and only a 401
    /// counts as Revoked.
    /// </summary>
    [Theory]
    [InlineData(200, """{"account":{"name":"Ann"},"vtc":{"name":"Haulers"},"trackerSource":"pellania"}""", TokenState.Valid, "Ann", "Haulers", false)]
    [InlineData(200, """{"account":{"name":"Ann"},"vtc":null,"trackerSource":"trucky"}""", TokenState.Valid, "Ann", null, true)]
    [InlineData(401, "", TokenState.Revoked, null, null, false)]
    [InlineData(503, "", TokenState.Unreachable, null, null, false)]
    [InlineData(200, "<html>", TokenState.Unreachable, null, null, false)]
    public async Task Me_reads_the_account_behind_the_token(int status, string body, TokenState state, string? account, string? vtc, bool trucky)
    {
        var hub = new FakeHub((request, _) =>
        {
            // Every /me call must carry the token as a Bearer header.
            Assert.Equal("Bearer tok", request.Headers.Authorization?.ToString());
            return FakeHub.Reply((HttpStatusCode)status, body);
        });
        Assert.Equal(new MeResult(state, account, vtc, trucky), await new HubClient(hub.Client(), "tok").MeAsync());
    }

    /// <summary>
    /// The detail is the response body for a rejection, "http" plus the status for a server error,
    /// and the exception message for a failed connection.
    /// </summary>
    [Theory]
    [InlineData(201, PostOutcome.Created, null)]
    [InlineData(200, PostOutcome.Duplicate, null)]
    [InlineData(401, PostOutcome.Unauthorized, null)]
    [InlineData(422, PostOutcome.Rejected, """{"error":"cargo"}""")]
    [InlineData(503, PostOutcome.TryLater, "http 503")]
    [InlineData(0, PostOutcome.TryLater, "connection refused")]
    public async Task PostJob_turns_the_hubs_answer_into_an_outcome(int status, PostOutcome outcome, string? detail)
    {
        var hub = status == 0 ? Down : Answer(status, """{"error":"cargo"}""");
        Assert.Equal(new PostResult(outcome, detail), await new HubClient(hub.Client()).PostJobAsync(Payload("a")));
        if (status != 0)
            Assert.Equal(("/api/tracker/jobs", """{"clientJobId":"a","game":"ets2","status":"delivered","cargoId":"c","cargo":"Apples","specialJob":false,"finishedAt":"1970-01-01T00:00:00+00:00"}"""), hub.Requests[0]);
    }

    [Theory]
    [InlineData(204, true)]
    [InlineData(500, false)]
    [InlineData(0, false)]
    public async Task Position_says_only_whether_it_went_out(int status, bool sent)
    {
        var hub = status == 0 ? Down : Answer(status);
        Assert.Equal(sent, await new HubClient(hub.Client()).PostPositionAsync(new PositionPayload { Game = "ats", X = 1, Z = 2 }));
    }

    [Fact]
    public async Task Uploader_files_each_row_by_the_hubs_answer_and_stops_when_the_hub_is_down()
    {
        var t0 = DateTimeOffset.UtcNow;
        using var outbox = TempOutbox(out _);
        foreach (var id in new[] { "created", "duplicate", "rejected", "later", "untried" })
            outbox.Enqueue(Payload(id), t0);
        var answers = new Dictionary<string, int> { ["created"] = 201, ["duplicate"] = 200, ["rejected"] = 400, ["later"] = 500 };
        // "untried" is missing from the answers, so posting it would throw KeyNotFoundException;
        // the test relies on Uploader returning at the 500 before it reaches that row.
        var hub = new FakeHub((_, body) => FakeHub.Reply((HttpStatusCode)answers[JsonDocument.Parse(body).RootElement.GetProperty("clientJobId").GetString()!], "no"));
        var log = new List<string>();

        var result = await new Uploader(outbox, new HubClient(hub.Client()), log.Add).RunOnceAsync(t0, default);

        // 201 and 200 both count as sent, 400 is parked as rejected, and 500 stops the pass with
        // the hub unreachable.
        Assert.Equal(new UploadResult(2, TokenRefused: false, HubUnreachable: true), result);
        Assert.Equal((2, 1), (outbox.PendingCount, outbox.RejectedCount));
        // "later" got the first 5 s back-off, so at t0 only "untried" is due, and five seconds
        // later both are due.
        Assert.Equal(["untried"], outbox.Due(t0).Select(i => i.Job.ClientJobId));
        Assert.Equal(["later", "untried"], outbox.Due(t0.AddSeconds(5)).Select(i => i.Job.ClientJobId));
        // Four log lines: one each for created, duplicate, rejected and the retry.
        Assert.Equal(4, log.Count);
    }

    [Fact]
    public async Task Uploader_stops_on_a_refused_token_and_leaves_the_row_as_it_was()
    {
        var t0 = DateTimeOffset.UtcNow;
        using var outbox = TempOutbox(out _);
        outbox.Enqueue(Payload("a"), t0);
        outbox.Enqueue(Payload("b"), t0);
        var hub = Answer(401);

        var result = await new Uploader(outbox, new HubClient(hub.Client()), _ => { }).RunOnceAsync(t0, default);

        Assert.Equal(new UploadResult(0, TokenRefused: true, HubUnreachable: false), result);
        // After the 401 no further row is posted.
        Assert.Single(hub.Requests);
        // Unlike Retry, a refused token leaves the attempt count at 0 and gives no back-off, so
        // both rows are due at once.
        Assert.Equal([("a", 0), ("b", 0)], outbox.Due(t0).Select(i => (i.Job.ClientJobId, i.Attempts)));
    }
}
