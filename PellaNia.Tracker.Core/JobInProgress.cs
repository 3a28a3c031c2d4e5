namespace PellaNia.Tracker.Core;

/// <summary>What the SDK is currently reporting about an in-progress job.</summary>
public sealed record JobInProgress(string Cargo, string From, string To);
