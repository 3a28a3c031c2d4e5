// Stand-in for the game and its telemetry plugin, whose shared memory exists only on Windows:
// replays recorded game states from a JSON-lines file, one TelemetrySnapshot per line.
using System.Text.Json;
using PellaNia.Tracker.Core;
using PellaNia.Tracker.Telemetry;

namespace PellaNia.Tracker.Stubs;

/// <summary>
/// Each read takes the next line. A line with SdkActive false reads as no data, as the shared
/// memory does; after the last line the game is closed and every read answers false.
/// </summary>
public sealed class ReplaySource(string path) : ISnapshotSource
{
    private readonly IEnumerator<string> lines = File.ReadLines(path).GetEnumerator();
    private bool closed;

    public bool TryRead(out TelemetrySnapshot snapshot)
    {
        snapshot = null!;
        if (closed || !lines.MoveNext())
        {
            closed = true;
            return false;
        }
        snapshot = JsonSerializer.Deserialize<TelemetrySnapshot>(lines.Current)!;
        return snapshot.SdkActive;
    }

    public void Dispose() => lines.Dispose();
}
