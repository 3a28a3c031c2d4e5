/*
 * Decodes one fixed-layout block of telemetry bytes into a TelemetrySnapshot: Parse checks the
 * length once, then fills every property through small typed readers that each take an offset from
 * TelemetryLayout. TelemetryReader.Read hands it the buffer it reuses on every read, and
 * JobEventDetector later compares the flags of successive snapshots. Every value is copied out as
 * a number, a bool or a newly decoded string, so the next read can overwrite that buffer without
 * changing snapshots already returned.
 */
using System.Buffers.Binary;
using System.Text;

namespace PellaNia.Tracker.Telemetry;

/// <summary>
/// Decodes the raw bytes of the plugin's shared memory section into a
/// <see cref="TelemetrySnapshot"/>.
/// </summary>
public static class TelemetryParser
{
    /// <summary>
    /// Input shorter than ReadLength throws ArgumentException, while longer input is accepted and
    /// bytes past the last field are ignored. For example, a span ReadLength + 10 bytes long parses
    /// exactly like its first ReadLength bytes.
    /// </summary>
    public static TelemetrySnapshot Parse(ReadOnlySpan<byte> raw)
    {
        // ReadLength is the size of the mapped view, and every offset read below falls inside it.
        if (raw.Length < TelemetryLayout.ReadLength)
            throw new ArgumentException($"Need at least {TelemetryLayout.ReadLength} bytes, got {raw.Length}.", nameof(raw));

        // Each initializer reads its own offset, so their order does not matter. The Game cast
        // from U32 does no check, so a number outside the enum's named members becomes an unnamed
        // Game value rather than an error.
        return new TelemetrySnapshot
        {
            SdkActive = Flag(raw, TelemetryLayout.SdkActive),
            Paused = Flag(raw, TelemetryLayout.Paused),
            PluginTime = U64(raw, TelemetryLayout.Time),
            PluginRevision = U32(raw, TelemetryLayout.PluginRevision),

            Game = (Game)U32(raw, TelemetryLayout.Game),
            GameVersionMajor = U32(raw, TelemetryLayout.GameVersionMajor),
            GameVersionMinor = U32(raw, TelemetryLayout.GameVersionMinor),
            GameTimeMinutes = U32(raw, TelemetryLayout.GameTimeMinutes),

            TruckBrand = Text(raw, TelemetryLayout.TruckBrand, TelemetryLayout.StringSize),
            TruckName = Text(raw, TelemetryLayout.TruckName, TelemetryLayout.StringSize),
            LicensePlate = Text(raw, TelemetryLayout.LicensePlate, TelemetryLayout.StringSize),
            SpeedMetersPerSecond = F32(raw, TelemetryLayout.Speed),
            Fuel = F32(raw, TelemetryLayout.Fuel),
            OdometerKm = F32(raw, TelemetryLayout.TruckOdometer),
            WearEngine = F32(raw, TelemetryLayout.WearEngine),
            WearTransmission = F32(raw, TelemetryLayout.WearTransmission),
            WearCabin = F32(raw, TelemetryLayout.WearCabin),
            WearChassis = F32(raw, TelemetryLayout.WearChassis),
            WearWheels = F32(raw, TelemetryLayout.WearWheels),
            X = F64(raw, TelemetryLayout.CoordinateX),
            Y = F64(raw, TelemetryLayout.CoordinateY),
            Z = F64(raw, TelemetryLayout.CoordinateZ),

            CargoId = Text(raw, TelemetryLayout.CargoId, TelemetryLayout.StringSize),
            Cargo = Text(raw, TelemetryLayout.Cargo, TelemetryLayout.StringSize),
            CitySourceId = Text(raw, TelemetryLayout.CitySourceId, TelemetryLayout.StringSize),
            CitySource = Text(raw, TelemetryLayout.CitySource, TelemetryLayout.StringSize),
            CompanySourceId = Text(raw, TelemetryLayout.CompanySourceId, TelemetryLayout.StringSize),
            CompanySource = Text(raw, TelemetryLayout.CompanySource, TelemetryLayout.StringSize),
            CityDestinationId = Text(raw, TelemetryLayout.CityDestinationId, TelemetryLayout.StringSize),
            CityDestination = Text(raw, TelemetryLayout.CityDestination, TelemetryLayout.StringSize),
            CompanyDestinationId = Text(raw, TelemetryLayout.CompanyDestinationId, TelemetryLayout.StringSize),
            CompanyDestination = Text(raw, TelemetryLayout.CompanyDestination, TelemetryLayout.StringSize),
            JobMarket = Text(raw, TelemetryLayout.JobMarket, TelemetryLayout.JobMarketSize),
            SpecialJob = Flag(raw, TelemetryLayout.SpecialJob),
            IsCargoLoaded = Flag(raw, TelemetryLayout.IsCargoLoaded),
            JobIncome = U64(raw, TelemetryLayout.JobIncome),
            PlannedDistanceKm = U32(raw, TelemetryLayout.PlannedDistanceKm),
            CargoMassKg = F32(raw, TelemetryLayout.CargoMass),
            CargoDamage = F32(raw, TelemetryLayout.CargoDamage),
            JobStartingTimeMinutes = U32(raw, TelemetryLayout.JobStartingTime),
            JobFinishedTimeMinutes = U32(raw, TelemetryLayout.JobFinishedTime),

            JobDeliveredDeliveryTimeMinutes = U32(raw, TelemetryLayout.JobDeliveredDeliveryTime),
            JobDeliveredDistanceKm = F32(raw, TelemetryLayout.JobDeliveredDistanceKm),
            JobDeliveredCargoDamage = F32(raw, TelemetryLayout.JobDeliveredCargoDamage),
            JobDeliveredRevenue = I64(raw, TelemetryLayout.JobDeliveredRevenue),
            JobDeliveredEarnedXp = I32(raw, TelemetryLayout.JobDeliveredEarnedXp),
            JobCancelledPenalty = I64(raw, TelemetryLayout.JobCancelledPenalty),
            FineOffence = Text(raw, TelemetryLayout.FineOffence, TelemetryLayout.FineOffenceSize),
            FineAmount = I64(raw, TelemetryLayout.FineAmount),

            OnJob = Flag(raw, TelemetryLayout.OnJob),
            JobFinished = Flag(raw, TelemetryLayout.JobFinished),
            JobCancelled = Flag(raw, TelemetryLayout.JobCancelled),
            JobDelivered = Flag(raw, TelemetryLayout.JobDelivered),
            Fined = Flag(raw, TelemetryLayout.Fined),
        };
    }

    /// <summary>
    /// Any non-zero byte counts as true.
    /// </summary>
    private static bool Flag(ReadOnlySpan<byte> raw, int offset) => raw[offset] != 0;
    /// <summary>
    /// All numbers are little-endian and may sit at unaligned offsets, which BinaryPrimitives
    /// allows.
    /// </summary>
    private static uint U32(ReadOnlySpan<byte> raw, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(raw[offset..]);
    /// <summary>
    /// The signed readers treat the top bit as a sign. The bytes FF FF FF FF come back as -1 from
    /// I32 but as 4294967295 from U32.
    /// </summary>
    private static int I32(ReadOnlySpan<byte> raw, int offset) => BinaryPrimitives.ReadInt32LittleEndian(raw[offset..]);
    /// <summary>
    /// raw[offset..] runs to the end of the span, and only the first 8 bytes are read. If fewer
    /// than 8 remain, BinaryPrimitives throws ArgumentOutOfRangeException.
    /// </summary>
    private static ulong U64(ReadOnlySpan<byte> raw, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(raw[offset..]);
    private static long I64(ReadOnlySpan<byte> raw, int offset) => BinaryPrimitives.ReadInt64LittleEndian(raw[offset..]);
    /// <summary>
    /// The bits are reinterpreted with no range check, so NaN, infinity or negative values pass
    /// straight into the snapshot.
    /// </summary>
    private static float F32(ReadOnlySpan<byte> raw, int offset) => BinaryPrimitives.ReadSingleLittleEndian(raw[offset..]);
    private static double F64(ReadOnlySpan<byte> raw, int offset) => BinaryPrimitives.ReadDoubleLittleEndian(raw[offset..]);

    /// <summary>
    /// Reads a fixed-size, NUL-padded UTF-8 field. If no NUL is present, all size bytes are
    /// decoded.
    /// </summary>
    private static string Text(ReadOnlySpan<byte> raw, int offset, int size)
    {
        // Slice throws ArgumentOutOfRangeException if offset + size runs past the end of the span.
        var slice = raw.Slice(offset, size);
        // The search is for a single zero byte. In UTF-8 that byte appears only as NUL, never
        // inside a multi-byte character.
        var nul = slice.IndexOf((byte)0);
        // Cuts at the first NUL, so padding and anything after it is dropped. A field starting
        // with NUL yields "".
        if (nul >= 0) slice = slice[..nul];
        // Encoding.UTF8 swaps invalid byte sequences for U+FFFD instead of throwing. A multi-byte
        // character cut off at the field's last byte therefore decodes to a replacement character.
        return Encoding.UTF8.GetString(slice);
    }
}
