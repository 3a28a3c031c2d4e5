namespace PellaNia.Tracker.Telemetry;

/// <summary>
/// Immutable view of last known telemetry. Units match the SDK / app wire format:
/// speed in m/s, positions in SDK meters, fuel in liters,
/// times in game minutes, distances in km.
/// </summary>
public sealed record TelemetrySnapshot
{
    public bool SdkActive { get; init; }
    public bool Paused { get; init; }
    public ulong PluginTime { get; init; }
    public uint PluginRevision { get; init; }

    public Game Game { get; init; }
    public uint GameVersionMajor { get; init; }
    public uint GameVersionMinor { get; init; }
    /// <summary>
    /// Counts game minutes, the same unit as the job start, finish and delivery times below.
    /// </summary>
    public uint GameTimeMinutes { get; init; }

    /// <summary>
    /// String members default to empty rather than null, so readers can compare or display them
    /// without null checks.
    /// </summary>
    public string TruckBrand { get; init; } = "";
    public string TruckName { get; init; } = "";
    public string LicensePlate { get; init; } = "";

    /// <summary>Speed in meters per second.</summary>
    public float SpeedMetersPerSecond { get; init; }

    /// <summary>Fuel in liters.</summary>
    public float Fuel { get; init; }

    public float OdometerKm { get; init; }

    public float WearEngine { get; init; }
    public float WearTransmission { get; init; }
    public float WearCabin { get; init; }
    public float WearChassis { get; init; }
    public float WearWheels { get; init; }

    /// <summary>
    /// Coordinates are double while most other measures are float, keeping precision for large
    /// world positions.
    /// </summary>
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }

    public string CargoId { get; init; } = "";
    public string Cargo { get; init; } = "";

    public string CitySourceId { get; init; } = "";
    public string CitySource { get; init; } = "";
    public string CompanySourceId { get; init; } = "";
    public string CompanySource { get; init; } = "";

    public string CityDestinationId { get; init; } = "";
    public string CityDestination { get; init; } = "";
    public string CompanyDestinationId { get; init; } = "";
    public string CompanyDestination { get; init; } = "";

    public string JobMarket { get; init; } = "";
    public bool SpecialJob { get; init; }
    public bool IsCargoLoaded { get; init; }

    public ulong JobIncome { get; init; }
    public uint PlannedDistanceKm { get; init; }
    public float CargoMassKg { get; init; }
    public float CargoDamage { get; init; }

    public uint JobStartingTimeMinutes { get; init; }
    public uint JobFinishedTimeMinutes { get; init; }
    public uint JobDeliveredDeliveryTimeMinutes { get; init; }
    public float JobDeliveredDistanceKm { get; init; }
    public float JobDeliveredCargoDamage { get; init; }
    /// <summary>
    /// Revenue, penalty and fine are signed, unlike JobIncome, which is unsigned.
    /// </summary>
    public long JobDeliveredRevenue { get; init; }
    public int JobDeliveredEarnedXp { get; init; }

    public long JobCancelledPenalty { get; init; }

    public string FineOffence { get; init; } = "";
    public long FineAmount { get; init; }

    /// <summary>
    /// These flags sit beside the matching job and fine values above; check the flag before reading
    /// those values.
    /// </summary>
    public bool OnJob { get; init; }
    public bool JobFinished { get; init; }
    public bool JobCancelled { get; init; }
    public bool JobDelivered { get; init; }
    public bool Fined { get; init; }
}
