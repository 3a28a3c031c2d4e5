using PellaNia.Tracker.Telemetry;

namespace PellaNia.Tracker.Core;

// turns job events into queued payloads so the caller just feeds snapshots
public sealed class JobRecorder
{
    private readonly Outbox outbox;
    private readonly Action<string> log;
    private readonly JobEventDetector detector = new();

    private DateTimeOffset? startedAt;
    private long fines;
    private WorldPoint? startedAtPoint;
    private readonly RouteTrace trace = new();
    private float topSpeedKph;

    public JobRecorder(Outbox outbox, Action<string> log)
    {
        this.outbox = outbox;
        this.log = log;
    }

    public void OnSnapshot(TelemetrySnapshot snapshot, DateTimeOffset now)
    {
        // the route and speed are only sampled while a job is running
        if (startedAt is not null && snapshot.OnJob)
        {
            // Sampled before the events are handled, so the snapshot that ends a job is still
            // traced and the one that starts a job is added at the start instead.
            trace.Add(snapshot.X, snapshot.Z);
            // skip samples from a paused sim
            if (!snapshot.Paused && float.IsFinite(snapshot.SpeedMetersPerSecond))
                topSpeedKph = Math.Max(topSpeedKph, Math.Abs(snapshot.SpeedMetersPerSecond) * 3.6f);
        }

        foreach (var evt in detector.Next(snapshot))
        {
            switch (evt.Kind)
            {
                case JobEventKind.Started:
                    startedAt = now;
                    fines = 0;
                    startedAtPoint = new WorldPoint(evt.Snapshot.X, evt.Snapshot.Z);
                    trace.Reset();
                    topSpeedKph = 0;
                    trace.Add(evt.Snapshot.X, evt.Snapshot.Z);
                    // Job may be null here, so the log line can print blanks.
                    log($"job started: {evt.Job?.Cargo} to {evt.Job?.CityDestination}");
                    break;

                case JobEventKind.Fined:
                    // fines only count during a job
                    if (startedAt is not null || evt.Snapshot.OnJob)
                        fines += Math.Max(0, evt.Snapshot.FineAmount);
                    break;

                case JobEventKind.Cancelled:
                case JobEventKind.Delivered:
                    // Payload is built before the fields are cleared below, because it reads
                    // startedAt, fines and the trace.
                    var payload = JobPayloadMapper.FromEvent(
                        evt, now, startedAt, Guid.NewGuid().ToString(),
                        fines, startedAtPoint, trace.Finish(evt.Snapshot.X, evt.Snapshot.Z), topSpeedKph);
                    // Cleared even when the payload is null, so a job whose details were never
                    // seen can't leak fines or route into the next job.
                    startedAt = null;
                    fines = 0;
                    startedAtPoint = null;
                    trace.Reset();
                    topSpeedKph = 0;

                    if (payload is null)
                    {
                        log($"{evt.Kind} but the job details were not seen, nothing to upload");
                        break;
                    }

                    // The fresh Guid becomes client_job_id, which the outbox keeps unique.
                    outbox.Enqueue(payload, now);
                    log($"job {payload.Status}: {payload.Cargo}, queued for upload");
                    break;
            }
        }
    }

    // the sim closed, so any open job is void - forget it rather than later
    // picking up stale details and shipping a wrong cargo to the website
    public void GameClosed()
    {
        detector.Reset();
        startedAt = null;
        fines = 0;
        startedAtPoint = null;
        trace.Reset();
        topSpeedKph = 0;
    }
}
