/*
 * A live position report. Game, X and Z must be set, while speed, job flag and job text default to
 * zero, false or null.
 */
namespace PellaNia.Tracker.Core;

// Where the truck is right now.
public sealed record PositionPayload
{
    public required string Game { get; init; }
    public required double X { get; init; }
    public required double Z { get; init; }
    public float SpeedKph { get; init; }
    public bool OnJob { get; init; }
    public string? Cargo { get; init; }
    public string? From { get; init; }
    public string? To { get; init; }
}
