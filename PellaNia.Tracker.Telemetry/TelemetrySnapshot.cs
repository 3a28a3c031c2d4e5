namespace PellaNia.Tracker.Telemetry;

/// <summary>
/// One sample of the SCS telemetry plugin's shared memory, decoded into a friendly shape.
/// Immutable view of last known telemetry. Units match the SDK / app wire format:
/// speed in m/s, positions in SDK meters, fuel in liters,
/// times in game minutes, distances in km.
/// </summary>
public sealed record TelemetrySnapshot
{
    // --- SDK / plugin state ---
    public bool SdkActive { get; init; }
    /// <summary>
    /// Plugin and SDK state copied straight from the shared memory header. Game is cast from a raw
    /// uint without a range check.
    /// </summary>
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

    // --- Truck ---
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
    /// <summary>Kilometres.</summary>
    public float OdometerKm { get; init; }
    /// <summary>
    /// The wear values are stored as the game reports them, with no scaling.
    /// </summary>
    public float WearEngine { get; init; }
    public float WearTransmission { get; init; }
    public float WearCabin { get; init; }
    public float WearChassis { get; init; }
    public float WearWheels { get; init; }
    /// <summary>
    /// World position in game units.
    /// Coordinates are double while most other measures are float, keeping precision for large
    /// world positions.
    /// </summary>
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }

    // --- Cargo ---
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
    /// <summary>Gross job income, in the game's currency.</summary>
    public ulong JobIncome { get; init; }
    public uint PlannedDistanceKm { get; init; }
    public float CargoMassKg { get; init; }
    public float CargoDamage { get; init; }
    public uint JobStartingTimeMinutes { get; init; }
    public uint JobFinishedTimeMinutes { get; init; }

    // --- Job delivered (final result) ---
    public uint JobDeliveredDeliveryTimeMinutes { get; init; }
    public float JobDeliveredDistanceKm { get; init; }
    public float JobDeliveredCargoDamage { get; init; }
    /// <summary>
    /// Final revenue, in the game's currency.
    /// Revenue, penalty and fine are signed, unlike JobIncome, which is unsigned.
    /// </summary>
    public long JobDeliveredRevenue { get; init; }
    public int JobDeliveredEarnedXp { get; init; }
    public long JobCancelledPenalty { get; init; }
    public string FineOffence { get; init; } = "";
    /// <summary>Game's currency.</summary>
    public long FineAmount { get; init; }

    // --- Render flags ---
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
