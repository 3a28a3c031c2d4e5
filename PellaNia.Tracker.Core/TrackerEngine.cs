using PellaNia.Tracker.Telemetry;

namespace PellaNia.Tracker.Core;

/// <summary>
/// The tracker's whole job, as a loop that takes its inputs from
/// interfaces rather than the machine - so every situation can be
/// reproduced in a test, which is the only way we can claim "the
/// member lost nothing" rather than think it.
///
/// Two loops run independently. One reads the game ~4 times a second
/// and writes finished events to the outbox; the other sends whatever
/// is waiting every few seconds. They share nothing but the outbox,
/// because the thing that must never stop is reading - a member loses
/// data if a send is slow and we've coupled them.
/// </summary>
public sealed class TrackerEngine
{
    private readonly ISnapshotSource source;
    private readonly Outbox outbox;
    private readonly HubClient hub;
    private readonly Func<DateTimeOffset> clock;

    private readonly TimeSpan openPoll;
    private readonly TimeSpan closedPoll;
    private readonly TimeSpan uploadInterval;
    private readonly TimeSpan accountInterval;
    private readonly TimeSpan? positionInterval;

    /// <summary>
    /// Written by the read loop and read by the send loop without the gate, so each read sees a
    /// whole snapshot or null.
    /// </summary>
    private volatile TelemetrySnapshot? latest;
    private readonly object gate = new();
    private EngineState state = new();

    public TrackerEngine(
        ISnapshotSource source, Outbox outbox, HubClient hub, Func<DateTimeOffset> clock,
        TimeSpan? gameOpenPoll = null, TimeSpan? gameClosedPoll = null,
        TimeSpan? uploadEvery = null, TimeSpan? checkAccountEvery = null,
        TimeSpan? positionEvery = null)
    {
        this.source = source;
        this.outbox = outbox;
        this.hub = hub;
        this.clock = clock;
        openPoll = gameOpenPoll ?? TimeSpan.FromMilliseconds(250);
        closedPoll = gameClosedPoll ?? TimeSpan.FromSeconds(1);
        uploadInterval = uploadEvery ?? TimeSpan.FromSeconds(3);
        accountInterval = checkAccountEvery ?? TimeSpan.FromMinutes(5);
        positionInterval = positionEvery;
    }

    public event Action<EngineState>? StateChanged;
    public event Action<string>? Log;

    public EngineState State { get { lock (gate) return state; } }

    private void Update(Func<EngineState, EngineState> change)
    {
        EngineState next;
        // Identical records mean nothing changed, so no event is raised. The event fires outside
        // the lock so a handler can read State without deadlocking.
        lock (gate) { next = change(state); if (next == state) return; state = next; }
        StateChanged?.Invoke(next);
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Shows counts left over from an earlier run before either loop has done any work.
        Update(s => s with { Pending = outbox.PendingCount, Refused = outbox.RejectedCount });
        var read = ReadLoopAsync(ct);
        var send = SendLoopAsync(ct);
        await Task.WhenAll(read, send);
    }

    // ---------------- reading + recording ----------------

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        var recorder = new JobRecorder(outbox, m => Log?.Invoke(m));
        bool wasOpen = false;

        while (!ct.IsCancellationRequested)
        {
            // A failed read means the game is closed; the loop only reacts when that changes, not
            // on every closed poll.
            bool isOpen = source.TryRead(out var snapshot);

            if (isOpen)
            {
                if (!wasOpen) Log?.Invoke("Game found.");
                // The recorder sees every snapshot before it is published to latest, so the send
                // loop never reports a position the recorder has not yet seen.
                recorder.OnSnapshot(snapshot, clock());
                latest = snapshot;

                // What to show, per game, taken from what the game
                // itself says rather than guessing.
                var job = snapshot.OnJob && snapshot.Cargo.Length > 0
                    ? new JobInProgress(snapshot.Cargo, snapshot.CitySource, snapshot.CityDestination) : null;

                Update(s => s with
                {
                    GameRunning = true,
                    Game = snapshot.Game,
                    Job = job,
                    Pending = outbox.PendingCount
                });
            }
            else if (wasOpen)
            {
                Log?.Invoke("Game closed.");
                // Losing the game mid-job closes the job rather than dropping it.
                recorder.GameClosed();   // close the job rather than abandon it
                latest = null;
                Update(s => s with { GameRunning = false, Job = null });
            }
            wasOpen = isOpen;

            // Polls slowly while the game is closed, so a closed game costs little.
            try { await Task.Delay(isOpen ? openPoll : closedPoll, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task SendLoopAsync(CancellationToken ct)
    {
        var uploader = new Uploader(outbox, hub, WriteLog);
        // MinValue makes the first pass check the account and send a position straight away.
        var nextAccountCheck = DateTimeOffset.MinValue;
        var nextPosition = DateTimeOffset.MinValue;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var now = clock();

                if (now >= nextAccountCheck)
                {
                    var me = await hub.MeAsync(ct);
                    // While the token is not valid it is checked again every 30 seconds instead of
                    // waiting the full interval, so relinking shows up quickly.
                    nextAccountCheck = now + (me.State == TokenState.Valid ? accountInterval : TimeSpan.FromSeconds(30));
                    Update(s =>
                    {
                        var next = s with
                        {
                            // Only keep what we were showing; nothing invented.
                            AccountName = me.AccountName ?? s.AccountName
                        };
                        if (me.State == TokenState.Valid)
                        {
                            // Counting-for and Trucky use change only on a valid answer, so an
                            // unreachable hub keeps what was last shown.
                            next = next with { CountingFor = me.VtcName, UsesTrucky = me.UsesTrucky };
                        }
                        next = next with
                        {
                            Connection = me.State switch
                            {
                                TokenState.Valid => Connection.Ok,
                                TokenState.Revoked => Connection.TokenRefused,
                                _ => Connection.Unreachable
                            }
                        };
                        return next;
                    });
                }

                // A refused token stops all uploads until an account check comes back valid; rows
                // stay in the outbox.
                if (State.Connection != Connection.TokenRefused)
                {
                    var result = await uploader.RunOnceAsync(now, ct);
                    Update(s => s with
                    {
                        Pending = outbox.PendingCount,
                        Refused = outbox.RejectedCount,
                        LastSent = result.Sent > 0 ? clock() : s.LastSent,
                        Connection = result.TokenRefused ? Connection.TokenRefused
                            : result.HubUnreachable ? Connection.Unreachable
                            : Connection.Ok,
                    });
                }

                // State is read again after the upload so that a refusal from this pass already
                // blocks the position report.
                if (positionInterval is { } every && now >= nextPosition
                    && State.Connection == Connection.Ok && !State.UsesTrucky)
                {
                    var s = latest;
                    if (s is not null && !s.Paused && s.Game != Game.Unknown)
                    {
                        // The next time is set only when a report is actually sent, so paused or
                        // missing data brings a retry on the very next pass.
                        nextPosition = now + every;
                        await hub.PostPositionAsync(PositionOf(s), ct);
                    }
                }

                // Runs every uploadInterval no matter how long the work took; only cancellation
                // ends the loop. Other exceptions are not caught here.
                await Task.Delay(uploadInterval, ct);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>What the game is doing right now, shaped for the hub.</summary>
    private static PositionPayload PositionOf(TelemetrySnapshot s) => new()
    {
        Game = s.Game == Game.Ets2 ? "ets2" : "ats",
        X = s.X, Z = s.Z,
        // Magnitude because reversing is not speeding.
        SpeedKph = (float)Math.Round(Math.Abs(s.SpeedMetersPerSecond) * 3.6f, 1),
        OnJob = s.OnJob,
        Cargo = s.OnJob && s.Cargo.Length > 0 ? s.Cargo : null,
        From = s.OnJob && s.CitySource.Length > 0 ? s.CitySource : null,
        To = s.OnJob && s.CityDestination.Length > 0 ? s.CityDestination : null,
    };

    private void WriteLog(string m) => Log?.Invoke(m);
}
