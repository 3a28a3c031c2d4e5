using System.IO.MemoryMappedFiles;
using System.Runtime.Versioning;

namespace PellaNia.Tracker.Telemetry;

/// <summary>
/// Reads a snapshot of the SCS telemetry plugin's shared memory on demand.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class TelemetryReader : IDisposable
{
    private MemoryMappedFile? file;
    private MemoryMappedViewStream? view;
    /// <summary>
    /// A single buffer is reused on every Read, matching the 4400 bytes Parse requires.
    /// </summary>
    private readonly byte[] buffer = new byte[TelemetryLayout.ReadLength];

    public bool IsOpen => view is not null;

    /// <summary>
    /// Tries to attach to the plugin's shared memory. Returns false (rather than throwing)
    /// while the shared memory does not exist yet.
    /// </summary>
    public bool TryOpen()
    {
        if (IsOpen) return true;
        try
        {
            // Opening with read-only rights means this process never writes into the plugin's
            // memory.
            file = MemoryMappedFile.OpenExisting(TelemetryLayout.MemoryName, MemoryMappedFileRights.Read);
            view = file.CreateViewStream(0, TelemetryLayout.ReadLength, MemoryMappedFileAccess.Read);
            return true;
        }
        catch (FileNotFoundException)
        {
            // A partly opened handle is released so that IsOpen stays false and a later call can
            // retry.
            Close();
            return false;
        }
    }

    /// <summary>Returns one decoded sample. Requires <see cref="IsOpen"/>.</summary>
    public TelemetrySnapshot Read()
    {
        if (view is null) throw new InvalidOperationException("Shared memory is not open.");
        // The view is rewound on every read, so each sample is taken from offset 0.
        view.Position = 0;
        // ReadExactly throws if fewer than 4400 bytes can be read.
        view.ReadExactly(buffer);
        return TelemetryParser.Parse(buffer);
    }

    public void Close()
    {
        // The view is disposed before the file it maps. Close is safe to call repeatedly.
        view?.Dispose();
        file?.Dispose();
        view = null;
        file = null;
    }

    public void Dispose() => Close();
}
