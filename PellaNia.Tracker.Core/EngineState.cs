using PellaNia.Tracker.Telemetry;

namespace PellaNia.Tracker.Core;

/// <summary>
/// Everything the tray window needs to draw, as one immutable value.
/// The window subscribes once to "changed" and redraws from Snapshot -
/// it never computes anything itself. That way "what does the tray say"
/// is testable without a window, and there is exactly one place that
/// decides it.
/// </summary>
public sealed record EngineState
{
    public Game Game { get; init; } = Game.Unknown;
    public bool GameRunning { get; init; }

    /// <summary>The leg being covered, or null between jobs / at a depot.</summary>
    public JobInProgress? Job { get; init; }

    /// <summary>Rows waiting to send, delivered or not.</summary>
    public int Pending { get; init; } = 0;

    /// <summary>Rejected rows, kept for review, impossible to confuse with
    /// pending now.</summary>
    public int Refused { get; init; } = 0;
    /// <summary>
    /// Set only by the send loop, and only on a pass that delivered at least one row; otherwise the
    /// previous time is kept.
    /// </summary>
    public DateTimeOffset? LastSent { get; init; }

    /// <summary>
    /// Defaults to 0, which is none of the named values, until the first account check or upload
    /// sets it.
    /// </summary>
    public Connection Connection { get; init; }

    /// <summary>The linked member. The right thing for the tray to show when
    /// they play Trucky and the profile's own name (the company's) would be
    /// wrong.</summary>
    public string? AccountName { get; init; }

    /// <summary>Who the in-game numbers count towards. Null until the
    /// member is loaded.</summary>
    public string? CountingFor { get; init; }
    /// <summary>
    /// Taken from the hub's account check, and only while the token is valid; when true, position
    /// reports are not sent.
    /// </summary>
    public bool UsesTrucky { get; init; }
}

public enum Connection
{
    /// <summary>Uploading normally.</summary>
    Ok = 1,

    /// <summary>Couldn't reach the hub; keep playing, it'll catch up.</summary>
    Unreachable = 2,

    /// <summary>The hub says this device was removed. The tray must say so,
    /// loudly - nothing is sent until the member links again.</summary>
    TokenRefused = 3,
}
