namespace PellaNia.Tracker.Core;

/// <summary>What one upload pass did.</summary>
public sealed record UploadResult(int Sent, bool TokenRefused, bool HubUnreachable);

/// <summary>
/// Sends what the outbox has due, oldest first, and files each row by the hub's answer.
/// </summary>
public sealed class Uploader
{
    private readonly Outbox outbox;
    private readonly HubClient hub;
    private readonly Action<string> log;

    public Uploader(Outbox outbox, HubClient hub, Action<string> log)
    {
        this.outbox = outbox;
        this.hub = hub;
        this.log = log;
    }

    public async Task<UploadResult> RunOnceAsync(DateTimeOffset now, CancellationToken ct)
    {
        int sent = 0;
        foreach (var item in outbox.Due(now))
        {
            var result = await hub.PostJobAsync(item.Job, ct);
            switch (result.Outcome)
            {
                case PostOutcome.Created:
                case PostOutcome.Duplicate:
                    outbox.Complete(item.Id);
                    sent++;
                    log($"job sent: {item.Job.Cargo}");
                    break;

                case PostOutcome.Rejected:
                    // Parked for review, never retried.
                    outbox.Reject(item.Id, result.Detail);
                    log($"job refused by the hub: {item.Job.Cargo} ({result.Detail})");
                    break;

                case PostOutcome.Unauthorized:
                    // The row stays pending as it was; nothing is sent until the member links again.
                    log("the hub refused this device's token");
                    return new UploadResult(sent, TokenRefused: true, HubUnreachable: false);

                default:
                    outbox.Retry(item.Id, now, result.Detail);
                    log($"hub unreachable, will retry: {result.Detail}");
                    return new UploadResult(sent, TokenRefused: false, HubUnreachable: true);
            }
        }
        return new UploadResult(sent, TokenRefused: false, HubUnreachable: false);
    }
}
