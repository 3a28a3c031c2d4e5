/*
 * Names a shared-memory block and fixes the byte offsets, read length, string size and revision
 * number for pulling fields out of it, alongside an enum of games. Nothing here reads memory, so
 * these constants only describe where each field sits.
 */
namespace PellaNia.Tracker.Telemetry;

public enum Game
{
    /// <summary>
    /// Unknown comes first, so it is the zero value that a default Game holds.
    /// </summary>
    Unknown,
    Ets2,
    Ats,
}

public static class TelemetryLayout
{
    /// <summary>
    /// The "Local\\" prefix places the mapping name in the session-local namespace on Windows.
    /// </summary>
    public const string MemoryName = "Local\\SCSTelemetry";

    public const uint ExpectedRevision = 12;

    /// <summary>
    /// The highest offset below, 0x10D0 (4304), lies 96 bytes short of this length.
    /// </summary>
    public const int ReadLength = 4400;

    /// <summary>
    /// Most text fields sit 0x40 (64) bytes apart, matching this size, for example TruckName at
    /// 0x9BC and CargoId at 0x9FC.
    /// </summary>
    public const int StringSize = 64;

    public const int SdkActive = 0x00;
    public const int Paused = 0x04;
    public const int Time = 0x08;

    public const int PluginRevision = 0x28;
    public const int GameVersionMajor = 0x2C;
    public const int GameVersionMinor = 0x30;
    public const int Game = 0x34;
    public const int GameTimeMinutes = 0x40;

    public const int DeliveryDeadlineMinutes = 0x58;
    public const int PlannedDistanceKm = 0x64;

    public const int JobDeliveredDeliveryTime = 0x1B8;
    public const int JobStartingTime = 0x1BC;
    public const int JobFinishedTime = 0x1C0;
    public const int JobDeliveredEarnedXp = 0x280;

    public const int CargoMass = 0x2EC;
    public const int Speed = 0x3B4;
    public const int Fuel = 0x3E8;

    public const int WearEngine = 0x40C;
    public const int WearTransmission = 0x410;
    public const int WearCabin = 0x414;
    public const int WearChassis = 0x418;
    public const int WearWheels = 0x41C;
    public const int TruckOdometer = 0x420;

    public const int JobDeliveredCargoDamage = 0x5B0;
    public const int JobDeliveredDistanceKm = 0x5B4;
    public const int CargoDamage = 0x5BC;
    public const int IsCargoLoaded = 0x61C;
    public const int SpecialJob = 0x61D;

    /// <summary>
    /// The three coordinates are spaced 8 bytes apart: 0x898, 0x8A0 and 0x8A8.
    /// </summary>
    public const int CoordinateX = 0x898;
    public const int CoordinateY = 0x8A0;
    public const int CoordinateZ = 0x8A8;

    public const int TruckBrand = 0x93C;
    public const int TruckName = 0x9BC;
    public const int CargoId = 0x9FC;
    public const int Cargo = 0xA3C;
    public const int CityDestinationId = 0xA7C;
    public const int CityDestination = 0xABC;
    public const int CompanyDestinationId = 0xAFC;
    public const int CompanyDestination = 0xB3C;
    public const int CitySourceId = 0xB7C;
    public const int CitySource = 0xBBC;
    public const int CompanySourceId = 0xBFC;
    public const int CompanySource = 0xC3C;
    public const int LicensePlate = 0xC8C;
    public const int JobMarket = 0xD4C;
    /// <summary>
    /// JobMarket and FineOffence use their own 0x20 (32) byte size instead of StringSize, and 0xD4C
    /// plus 0x20 ends exactly at FineOffence's 0xD6C.
    /// </summary>
    public const int JobMarketSize = 0x20;
    public const int FineOffence = 0xD6C;
    public const int FineOffenceSize = 0x20;

    public const int JobIncome = 0xFA0;
    public const int JobCancelledPenalty = 0x1068;
    public const int JobDeliveredRevenue = 0x1070;
    public const int FineAmount = 0x1078;

    /// <summary>
    /// These five fields occupy consecutive single bytes from 0x10CC through 0x10D0.
    /// </summary>
    public const int OnJob = 0x10CC;
    public const int JobFinished = 0x10CD;
    public const int JobCancelled = 0x10CE;
    public const int JobDelivered = 0x10CF;
    public const int Fined = 0x10D0;
}
