/*
 * Reads telemetry snapshots from the sim's shared memory on Windows. TryRead succeeds only if the
 * mapping opens, the read works and the SDK reports active.
 */
using System.Runtime.Versioning;
using PellaNia.Tracker.Telemetry;

namespace PellaNia.Tracker.Core;

[SupportedOSPlatform("windows")]
public sealed class SharedMemorySource : ISnapshotSource
{
    private readonly TelemetryReader reader = new();

    public bool TryRead(out TelemetrySnapshot snapshot)
    {
        // Stays null when the mapping can't be opened. An inactive SDK still returns the read
        // snapshot, but with false.
        snapshot = null!;
        if (!reader.TryOpen()) return false;

        try
        {
            snapshot = reader.Read();
            return snapshot.SdkActive;
        }
        catch (IOException)
        {
            // sim closed the mapping between TryOpen and Read
            reader.Close();
            return false;
        }
    }

    public void Dispose() => reader.Dispose();
}
