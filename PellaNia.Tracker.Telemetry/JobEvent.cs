namespace PellaNia.Tracker.Telemetry;

/// <summary>Which edge-trigger this event came from.</summary>
public enum JobEventKind
{
    /// <summary><c>OnJob</c> went 0 → 1.</summary>
    Started,
    /// <summary><c>JobDelivered</c> went 0 → 1.</summary>
    Delivered,
    /// <summary><c>JobCancelled</c> went 0 → 1.</summary>
    Cancelled,
    /// <summary><c>Fined</c> went 0 → 1.</summary>
    Fined,
}

/// <summary>
/// A detected job event. <see cref="Snapshot"/> is the sample the edge was seen on.
/// <see cref="Job"/> is the most recent sample with <c>OnJob</c> still set.
/// </summary>
public sealed record JobEvent(JobEventKind Kind, TelemetrySnapshot Snapshot, TelemetrySnapshot Job);
