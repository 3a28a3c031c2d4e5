using PellaNia.Tracker.Telemetry;

namespace PellaNia.Tracker.Core;

/// <summary>
/// Where the engine reads the game from. False means no data: the game is closed or the SDK is
/// not active.
/// </summary>
public interface ISnapshotSource : IDisposable
{
    bool TryRead(out TelemetrySnapshot snapshot);
}
