using System.Buffers.Binary;
using System.Text;

namespace PellaNia.Tracker.Telemetry;

/// <summary>
/// Decodes the raw bytes of the plugin's shared memory section into a
/// <see cref="TelemetrySnapshot"/>.
/// </summary>
public static class TelemetryParser
{
    public static TelemetrySnapshot Parse(ReadOnlySpan<byte> raw)
    {
        // 4400 is the size of the mapped view, and every offset read below falls inside it.
        if (raw.Length < 4400)
            throw new ArgumentException($"Need at least 4400 bytes, got {raw.Length}.", nameof(raw));

        return new TelemetrySnapshot
        {
            SdkActive = Flag(raw, 0x0000),
            Paused = Flag(raw, 0x0004),
            PluginTime = U64(raw, 0x0008),
            PluginRevision = U32(raw, 0x0028),

            Game = (Game)U32(raw, 0x0034),
            GameVersionMajor = U32(raw, 0x002C),
            GameVersionMinor = U32(raw, 0x0030),
            GameTimeMinutes = U32(raw, 0x0040),

            TruckBrand = Text(raw, 0x093C, 64),
            TruckName = Text(raw, 0x09BC, 64),
            LicensePlate = Text(raw, 0x0C8C, 64),
            SpeedMetersPerSecond = F32(raw, 0x03B4),
            Fuel = F32(raw, 0x03E8),
            OdometerKm = F32(raw, 0x0420),
            WearEngine = F32(raw, 0x040C),
            WearTransmission = F32(raw, 0x0410),
            WearCabin = F32(raw, 0x0414),
            WearChassis = F32(raw, 0x0418),
            WearWheels = F32(raw, 0x041C),
            X = F64(raw, 0x0898),
            Y = F64(raw, 0x08A0),
            Z = F64(raw, 0x08A8),

            CargoId = Text(raw, 0x09FC, 64),
            Cargo = Text(raw, 0x0A3C, 64),
            CitySourceId = Text(raw, 0x0B7C, 64),
            CitySource = Text(raw, 0x0BBC, 64),
            CompanySourceId = Text(raw, 0x0BFC, 64),
            CompanySource = Text(raw, 0x0C3C, 64),
            CityDestinationId = Text(raw, 0x0A7C, 64),
            CityDestination = Text(raw, 0x0ABC, 64),
            CompanyDestinationId = Text(raw, 0x0AFC, 64),
            CompanyDestination = Text(raw, 0x0B3C, 64),
            JobMarket = Text(raw, 0x0D4C, 32),
            SpecialJob = Flag(raw, 0x061D),
            IsCargoLoaded = Flag(raw, 0x061C),
            JobIncome = U64(raw, 0x0FA0),
            PlannedDistanceKm = U32(raw, 0x0064),
            CargoMassKg = F32(raw, 0x02EC),
            CargoDamage = F32(raw, 0x05BC),
            JobStartingTimeMinutes = U32(raw, 0x01BC),
            JobFinishedTimeMinutes = U32(raw, 0x01C0),

            JobDeliveredDeliveryTimeMinutes = U32(raw, 0x01B8),
            JobDeliveredDistanceKm = F32(raw, 0x05B4),
            JobDeliveredCargoDamage = F32(raw, 0x05B0),
            JobDeliveredRevenue = I64(raw, 0x1070),
            JobDeliveredEarnedXp = I32(raw, 0x0280),
            JobCancelledPenalty = I64(raw, 0x1068),
            FineOffence = Text(raw, 0x0D6C, 32),
            FineAmount = I64(raw, 0x1078),

            OnJob = Flag(raw, 0x10CC),
            JobFinished = Flag(raw, 0x10CD),
            JobCancelled = Flag(raw, 0x10CE),
            JobDelivered = Flag(raw, 0x10CF),
            Fined = Flag(raw, 0x10D0),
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
    private static int I32(ReadOnlySpan<byte> raw, int offset) => BinaryPrimitives.ReadInt32LittleEndian(raw[offset..]);
    private static ulong U64(ReadOnlySpan<byte> raw, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(raw[offset..]);
    private static long I64(ReadOnlySpan<byte> raw, int offset) => BinaryPrimitives.ReadInt64LittleEndian(raw[offset..]);
    private static float F32(ReadOnlySpan<byte> raw, int offset) => BinaryPrimitives.ReadSingleLittleEndian(raw[offset..]);
    private static double F64(ReadOnlySpan<byte> raw, int offset) => BinaryPrimitives.ReadDoubleLittleEndian(raw[offset..]);

    /// <summary>
    /// Reads a fixed-size, NUL-padded UTF-8 field. If no NUL is present, all size bytes are
    /// decoded.
    /// </summary>
    private static string Text(ReadOnlySpan<byte> raw, int offset, int size)
    {
        var slice = raw.Slice(offset, size);
        var nul = slice.IndexOf((byte)0);
        // Cuts at the first NUL, so padding and anything after it is dropped. A field starting
        // with NUL yields "".
        if (nul >= 0) slice = slice[..nul];
        return Encoding.UTF8.GetString(slice);
    }
}
