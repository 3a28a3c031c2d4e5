namespace PellaNia.Tracker.Core;

/// <summary>
/// What the member's tracker keeps on disk between launches. Plain JSON
/// on purpose - it's four fields, the member can read it, and not
/// depending on a serializer keeps this testable on any platform.
/// </summary>
public sealed record TrackerSettings(string HubUrl, string DeviceName, string AccountName, string Token);
