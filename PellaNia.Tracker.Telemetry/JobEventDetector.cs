namespace PellaNia.Tracker.Telemetry;

/// <summary>
/// Turns sample-to-sample flag transitions into discrete events. Each flag is treated
/// as an edge trigger.
/// </summary>
public sealed class JobEventDetector
{
    /// <summary>
    /// previous is the baseline for edge detection, and lastOnJob is the latest sample with OnJob
    /// set.
    /// </summary>
    private TelemetrySnapshot? previous;
    private TelemetrySnapshot? lastOnJob;

    /// <summary>
    /// Feed each new sample. The returned list is empty for any sample with no corresponding
    /// transition. Multiple events can come back from one call, ordered Started, Delivered,
    /// Cancelled, Fined.
    /// </summary>
    public IReadOnlyList<JobEvent> Next(TelemetrySnapshot current)
    {
        var events = new List<JobEvent>();
        var prev = previous;
        previous = current;
        // Updated before the baseline check, so a job already running on the first sample is still
        // remembered for a later delivery, cancel or fine.
        if (current.OnJob) lastOnJob = current;

        // Without a baseline there is nothing to detect a transition from yet.
        if (prev is null) return events;

        // Only a rising edge counts as a start, so a tracker attaching mid-job gets no Started
        // event for that job.
        if (!prev.OnJob && current.OnJob)
            events.Add(new JobEvent(JobEventKind.Started, current, current));

        // Rising edges too, so a flag dropping back to 0 after the job ended yields no second event.
        if (!prev.JobDelivered && current.JobDelivered)
            events.Add(new JobEvent(JobEventKind.Delivered, current, lastOnJob!));

        if (!prev.JobCancelled && current.JobCancelled)
            events.Add(new JobEvent(JobEventKind.Cancelled, current, lastOnJob!));

        if (!prev.Fined && current.Fined)
            events.Add(new JobEvent(JobEventKind.Fined, current, lastOnJob!));

        // Once OnJob drops back off, forget the last on-job sample.
        if (!current.OnJob) lastOnJob = null;

        return events;
    }

    /// <summary>Drop all state so the next session starts clean.</summary>
    public void Reset()
    {
        previous = null;
        lastOnJob = null;
    }
}
