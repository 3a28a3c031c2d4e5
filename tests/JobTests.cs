/*
 * Tests JobPayloadMapper, which builds the hub report from a job event, the event's snapshot and
 * the last on-job snapshot, and RouteTrace, which collects a spaced and thinned list of positions.
 * Map fixes the clock, the start time an hour earlier, the job id and the source point (10, 20),
 * so each test only varies the event, the snapshots, the fines, the route and the top speed.
 */
using PellaNia.Tracker.Core;
using PellaNia.Tracker.Telemetry;
using static PellaNia.Tracker.Tests.Samples;

namespace PellaNia.Tracker.Tests;

public class JobTests
{
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Done is the snapshot at the moment of delivery; its cancel penalty of 800 shows up only in a
    /// cancel report.
    /// </summary>
    private static readonly TelemetrySnapshot Done = Job with
    {
        X = 900, Z = 40, OdometerKm = 81234, JobDelivered = true,
        JobDeliveredRevenue = 5200, JobDeliveredEarnedXp = 300, JobDeliveredDistanceKm = 352.5f,
        JobDeliveredCargoDamage = 0.02f, JobStartingTimeMinutes = 600, JobFinishedTimeMinutes = 1000, JobCancelledPenalty = 800,
    };

    private static JobPayload? Map(JobEventKind kind, TelemetrySnapshot done, TelemetrySnapshot job, long fines = 0,
        IReadOnlyList<int[]>? route = null, float topSpeed = 0) =>
        JobPayloadMapper.FromEvent(new JobEvent(kind, done, job), T0, T0.AddHours(-1), "id-1", fines, new WorldPoint(10, 20), route, topSpeed);

    [Fact]
    public void Mapper_fills_delivery_fields_for_a_delivery_and_the_penalty_for_a_cancel()
    {
        // A top speed of 88.44 comes out as 88.4, so MaxSpeedKph is rounded to one decimal.
        var d = Map(JobEventKind.Delivered, Done, Job, fines: 300, route: [[10, 20], [900, 40]], topSpeed: 88.44f)!;
        Assert.Equal(("ets2", "delivered", "Apples", 12000f), (d.Game, d.Status, d.Cargo, d.CargoMassKg));
        // The source place takes its id, city and company from the job snapshot.
        Assert.Equal(new Place("berlin", "Berlin", null, "Tree et"), d.Source);
        // Name, brand and plate come from the job snapshot, the odometer from Done; the wear
        // fields that were not set read as 0.
        Assert.Equal(new TruckInfo("Volvo", "FH16", "PN 123", 81234, new TruckWear(0.1f, 0, 0, 0, 0)), d.Truck);
        Assert.Equal((5200L, 300, 352.5f, 0.02f), (d.Revenue, d.Xp, d.DistanceKm, d.CargoDamage));
        // The source point is the one passed in, and the destination is Done's own position (900,
        // 40).
        Assert.Equal((new WorldPoint(10, 20), new WorldPoint(900, 40)), (d.SourcePos, d.DestinationPos));
        Assert.Equal((600, 1000, 300L, 88.4f, 5400L, 350), (d.GameStartMinute, d.GameFinishMinute, d.FinesTotal, d.MaxSpeedKph, d.Income, d.PlannedDistanceKm));
        Assert.Null(d.CancelPenalty);
        Assert.Equal(2, d.Route!.Count);

        // In a cancel, the game and cargo damage come from the job snapshot (ATS, 0.3) and the
        // penalty from Done, while every delivery-only field stays null.
        var c = Map(JobEventKind.Cancelled, Done, Job with { Game = Game.Ats, CargoDamage = 0.3f }, route: [[10, 20]])!;
        Assert.Equal(("ats", "cancelled", 800L, 0.3f), (c.Game, c.Status, c.CancelPenalty, c.CargoDamage));
        Assert.All(new object?[] { c.Revenue, c.Xp, c.DistanceKm, c.SourcePos, c.DestinationPos, c.GameStartMinute, c.FinesTotal, c.MaxSpeedKph, c.Route }, Assert.Null);
    }

    [Fact]
    public void Mapper_turns_empty_readings_into_nulls_drops_bad_wear_and_clamps_damage()
    {
        var job = Job with { CargoMassKg = 0, JobIncome = 0, PlannedDistanceKm = 0, CompanySource = "", CitySourceId = "", CitySource = "" };
        // A NaN distance and a NaN top speed become null, damage of 1.3 is clamped to 1, and a
        // cabin wear of 1.5 or a zero odometer leaves the truck with no odometer and no wear.
        var d = Map(JobEventKind.Delivered, Done with { JobDeliveredDistanceKm = float.NaN, JobDeliveredCargoDamage = 1.3f, WearCabin = 1.5f, OdometerKm = 0 },
            job, topSpeed: float.NaN)!;
        Assert.All(new object?[] { d.CargoMassKg, d.Income, d.PlannedDistanceKm, d.DistanceKm, d.MaxSpeedKph, d.Source }, Assert.Null);
        Assert.Equal(new TruckInfo("Volvo", "FH16", "PN 123"), d.Truck);
        Assert.Equal(1f, d.CargoDamage);

        // With brand, name and plate all empty there is no truck; a cancel takes damage from the
        // job snapshot, so -0.2 is clamped to 0 and Done's NaN is not read.
        var noTruck = Map(JobEventKind.Cancelled, Done with { JobDeliveredCargoDamage = float.NaN }, job with { TruckBrand = "", TruckName = "", LicensePlate = "", CargoDamage = -0.2f })!;
        Assert.Null(noTruck.Truck);
        Assert.Equal(0f, noTruck.CargoDamage);
    }

    [Fact]
    public void Mapper_makes_no_report_without_cargo_or_for_other_events()
    {
        // No cargo name means no report, and a Fined event never gives one.
        Assert.Null(Map(JobEventKind.Delivered, Done, Job with { Cargo = "" }));
        Assert.Null(Map(JobEventKind.Fined, Done, Job));
    }

    [Fact]
    public void Route_keeps_points_a_step_apart_and_ends_where_the_job_ended()
    {
        var t = new RouteTrace();
        t.Add(0, 0);
        t.Add(100, 0);
        t.Add(130, 0);
        t.Add(double.NaN, 0);

        // 100 is dropped and 130 kept, so the least spacing lies between the two; the end at 130.4
        // is too close to 130 to add, and NaN points are skipped.
        Assert.Equal([[0, 0], [130, 0]], t.Finish(130.4, 0));
        // Finish does not keep the end point in the trace: this call starts again from the two
        // kept points and adds (500, 7).
        Assert.Equal([[0, 0], [130, 0], [500, 7]], t.Finish(500, 7));
        Assert.Equal(2, t.Finish(double.NaN, 0).Count);
    }

    [Fact]
    public void Route_thins_past_the_cap_and_keeps_the_whole_drive()
    {
        var t = new RouteTrace();
        // 2001 points 1000 apart go past the cap.
        for (var i = 0; i <= 2000; i++) t.Add(i * 1000, 0);

        var route = t.Finish(double.NaN, 0);
        // Thinning keeps 1001 points, starting with the first point and ending with the last.
        Assert.Equal(1001, route.Count);
        Assert.Equal([0, 0], route[0]);
        Assert.Equal([2_000_000, 0], route[^1]);

        // The spacing doubled with the thinning.
        t.Add(2_000_200, 0);
        Assert.Equal(1001, t.Finish(double.NaN, 0).Count);
        t.Add(2_000_240, 0);
        // A point 200 past the last is dropped but one 240 past is kept, so after the thinning the
        // least spacing lies between 200 and 240, twice the range before.
        Assert.Equal(1002, t.Finish(double.NaN, 0).Count);
    }
}
