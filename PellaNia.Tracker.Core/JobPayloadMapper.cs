/*
 * Turns a delivered or cancelled job event into the hub report body. It combines the job snapshot
 * carried by the event with the telemetry snapshot taken at the event, plus values the caller
 * tracked during the job: start time, start point, route, fines and top speed. Small helpers turn
 * empty strings into null and non-positive or non-finite numbers into null, and they clamp damage
 * to [0,1]. Serialized with HubJson.Options, those null fields are left out of the body.
 */
using PellaNia.Tracker.Telemetry;

namespace PellaNia.Tracker.Core;

public static class JobPayloadMapper
{
    /// Построить тело по событию доставки/отмены из снимков заказа и телеметрии.
    /// null — событие не доставка/отмена или заказа нет.
    public static JobPayload? FromEvent(JobEvent e, DateTimeOffset finishedAt, DateTimeOffset? startedAt, string clientJobId, long finesTotal = 0, WorldPoint? startedAtPoint = null, IReadOnlyList<int[]>? route = null, float topSpeedKph = 0f)
    {
        // Any other event kind returns null, so callers must handle a missing payload.
        if (e.Kind is not (JobEventKind.Delivered or JobEventKind.Cancelled))
            return null;

        var job = e.Job;
        // Cargo is a required payload field, so a job with no cargo name counts as no job at all.
        if (job is null || string.IsNullOrEmpty(job.Cargo))
            return null;

        // snap is the telemetry at the moment of the event, while job describes the job itself;
        // delivery-only figures such as revenue, distance, XP and game minutes come from snap.
        var snap = e.Snapshot;
        // A cancelled job gets only CancelPenalty and the last known damage from the job snapshot;
        // the other delivery-only fields stay null.
        bool delivered = e.Kind == JobEventKind.Delivered;
        return new JobPayload
        {
            ClientJobId = clientJobId,
            Game = job.Game switch
            {
                Game.Ets2 => "ets2",
                Game.Ats => "ats",
                _ => "ats",
            },
            Status = delivered ? "delivered" : "cancelled",

            CargoId = job.CargoId,
            Cargo = job.Cargo,
            CargoMassKg = Positive(job.CargoMassKg),

            Source = PlaceOf(job.CitySourceId, job.CitySource, job.CompanySourceId, job.CompanySource),
            Destination = PlaceOf(job.CityDestinationId, job.CityDestination, job.CompanyDestinationId, job.CompanyDestination),
            Truck = TruckOf(job, snap),
            SourcePos = delivered ? startedAtPoint : null,
            DestinationPos = delivered ? new WorldPoint(snap.X, snap.Z) : null,
            MaxSpeedKph = topSpeedKph > 0f && float.IsFinite(topSpeedKph) ? MathF.Round(topSpeedKph, 1) : null,
            Route = route is { Count: >= 2 } ? route : null,
            Market = NullIfEmpty(job.JobMarket),
            SpecialJob = job.SpecialJob,
            PlannedDistanceKm = job.PlannedDistanceKm == 0 ? null : (int?)job.PlannedDistanceKm,

            DistanceKm = delivered ? Positive(snap.JobDeliveredDistanceKm) : null,
            Income = job.JobIncome == 0 ? null : (long?)job.JobIncome,
            Revenue = delivered ? Math.Max(0L, snap.JobDeliveredRevenue) : null,
            CancelPenalty = delivered ? null : Math.Max(0L, snap.JobCancelledPenalty),
            FinesTotal = finesTotal > 0 ? finesTotal : null,
            CargoDamage = Damage(delivered ? snap.JobDeliveredCargoDamage : job.CargoDamage),
            Xp = delivered ? Math.Max(0, snap.JobDeliveredEarnedXp) : null,

            StartedAt = startedAt,
            FinishedAt = finishedAt,
            GameStartMinute = delivered && snap.JobStartingTimeMinutes != 0 ? (int?)snap.JobStartingTimeMinutes : null,
            GameFinishMinute = delivered && snap.JobFinishedTimeMinutes != 0 ? (int?)snap.JobFinishedTimeMinutes : null,
        };
    }

    private static Place? PlaceOf(string cityId, string city, string companyId, string company)
    {
        // Returns null only when all four strings are empty; for example, only a company id set
        // still gives a Place with three null fields.
        if (cityId.Length + city.Length + companyId.Length + company.Length == 0)
            return null;
        return new Place(NullIfEmpty(cityId), NullIfEmpty(city), NullIfEmpty(companyId), NullIfEmpty(company));
    }

    private static TruckInfo? TruckOf(TelemetrySnapshot job, TelemetrySnapshot done)
    {
        // Truck identity is taken from the job snapshot, but odometer and wear come from the event
        // snapshot.
        if (job.TruckBrand.Length + job.TruckName.Length + job.LicensePlate.Length == 0)
            return null;
        return new TruckInfo(
            Brand: NullIfEmpty(job.TruckBrand), Name: NullIfEmpty(job.TruckName), Plate: NullIfEmpty(job.LicensePlate),
            OdometerKm: Positive(done.OdometerKm), Wear: WearOf(done));
    }

    private static TruckWear? WearOf(TelemetrySnapshot s)
    {
        // Все значения износа должны быть конечными и в [0,1]; иначе — null, без обрезки.
        if (!new float[] { s.WearEngine, s.WearTransmission, s.WearCabin, s.WearChassis, s.WearWheels }
                .All(w => float.IsFinite(w) && w >= 0f && w <= 1f))
            return null;
        return new TruckWear(s.WearEngine, s.WearTransmission, s.WearCabin, s.WearChassis, s.WearWheels);
    }

    private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;

    /// <summary>
    /// For example, -0.5, 0 and NaN all become null.
    /// </summary>
    private static float? Positive(float value) => float.IsFinite(value) && value > 0f ? value : null;

    /// <summary>
    /// Unlike Positive, zero damage is kept; 1.3 becomes 1, -0.2 becomes 0, and NaN becomes null.
    /// </summary>
    private static float? Damage(float value) =>
        float.IsFinite(value) ? Math.Clamp(value, 0f, 1f) : null;
}
