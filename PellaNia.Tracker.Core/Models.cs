namespace PellaNia.Tracker.Core;

/// <summary>A point in the game world.</summary>
public sealed record WorldPoint(double X, double Z);

/// <summary>Truck wear values.</summary>
public sealed record TruckWear(float Engine, float Transmission, float Cabin, float Chassis, float Wheels);

/// <summary>Truck identity.</summary>
public sealed record TruckInfo(
	string? Brand,
	string? Name,
	string? Plate,
	float? OdometerKm = null,
	TruckWear? Wear = null);
