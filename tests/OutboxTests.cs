/*
 * Checks Outbox against a real temporary file. A clientJobId is queued only once, due rows come
 * out in queue order, retries back off by doubling up to a cap, and rejected and completed rows
 * are filed apart and still counted that way when the file is opened again.
 */
using PellaNia.Tracker.Core;
using static PellaNia.Tracker.Tests.Samples;

namespace PellaNia.Tracker.Tests;

public class OutboxTests
{
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Queues_a_job_once_and_hands_out_what_is_due_oldest_first()
    {
        using var outbox = TempOutbox(out _);
        outbox.Enqueue(Payload("a"), T0);
        // The second "a" is ignored, so the stored job keeps the cargo Apples.
        outbox.Enqueue(Payload("a", "Steel"), T0);
        outbox.Enqueue(Payload("b"), T0.AddSeconds(1));
        outbox.Enqueue(Payload("c"), T0);

        Assert.Equal(3, outbox.PendingCount);
        // The order is a, b, c even though c's due time is earlier than b's, so rows come out in
        // the order they were queued.
        Assert.Equal(["a", "b", "c"], outbox.Due(T0.AddSeconds(1)).Select(i => i.Job.ClientJobId));
        Assert.Equal("Apples", outbox.Due(T0)[0].Job.Cargo);
        // At T0, b is not yet due because it was queued for T0 plus one second.
        Assert.Equal(["a", "c"], outbox.Due(T0).Select(i => i.Job.ClientJobId));
        // limit caps how many due rows come back.
        Assert.Equal(["a"], outbox.Due(T0.AddSeconds(1), limit: 1).Select(i => i.Job.ClientJobId));
    }

    [Fact]
    public void Backs_off_from_5_seconds_doubling_up_to_5_minutes()
    {
        using var outbox = TempOutbox(out _);
        outbox.Enqueue(Payload("a"), T0);
        var id = outbox.Due(T0)[0].Id;
        var now = T0;
        var attempts = 0;
        // Each Retry counts from the given time: 5, 10, 20, 40, 80 and 160 seconds, then 300 once
        // doubling would pass five minutes.
        foreach (var seconds in new[] { 5, 10, 20, 40, 80, 160, 300, 300 })
        {
            outbox.Retry(id, now, "down");
            // One millisecond before the back-off ends the row is not due yet; each Retry raises
            // Attempts by one.
            Assert.Empty(outbox.Due(now.AddSeconds(seconds).AddMilliseconds(-1)));
            now = now.AddSeconds(seconds);
            Assert.Equal(++attempts, Assert.Single(outbox.Due(now)).Attempts);
        }
    }

    [Fact]
    public void Parks_refused_rows_and_keeps_its_counts_across_a_restart()
    {
        string path;
        using (var first = TempOutbox(out path))
        {
            first.Enqueue(Payload("a"), T0);
            first.Enqueue(Payload("b"), T0);
            first.Enqueue(Payload("c"), T0);
            var due = first.Due(T0);
            first.Reject(due[0].Id, "bad cargo");
            first.Complete(due[1].Id);
        }

        using var again = new Outbox(path);
        // After reopening, the completed b is gone, the rejected a counts as rejected, and only c
        // is pending.
        Assert.Equal((1, 1), (again.PendingCount, again.RejectedCount));
        // A rejected row is never due again, even a day later.
        Assert.Equal("c", Assert.Single(again.Due(T0.AddDays(1))).Job.ClientJobId);
    }
}
