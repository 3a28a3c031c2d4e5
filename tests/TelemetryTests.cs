/*
 * Tests TelemetryParser, which decodes the raw shared-memory buffer at fixed layout offsets, and
 * JobEventDetector, which compares each snapshot with the one before to report job starts,
 * deliveries, cancels and fines. The parser test writes one field of each kind into a zeroed
 * buffer and reads it back. The detector tests feed the detector Off and On snapshots with
 * changing flags; its first snapshot, and the first one after Reset, only sets a baseline.
 */
using System.Buffers.Binary;
using System.Text;
using PellaNia.Tracker.Telemetry;

namespace PellaNia.Tracker.Tests;

public class TelemetryTests
{
    [Fact]
    public void Parser_reads_each_kind_of_field_at_the_layout_offsets()
    {
        // The buffer starts zeroed, so every field not written reads as zero, false or an empty
        // string.
        var raw = new byte[TelemetryLayout.ReadLength];
        raw[TelemetryLayout.SdkActive] = 1;
        // The flag byte is 7, not 1, and still reads as true, so any nonzero byte counts as set.
        raw[TelemetryLayout.JobDelivered] = 7;
        // As asserted below, the value 2 reads as Game.Ats.
        BinaryPrimitives.WriteUInt32LittleEndian(raw.AsSpan(TelemetryLayout.Game), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(raw.AsSpan(TelemetryLayout.JobStartingTime), 900);
        BinaryPrimitives.WriteInt32LittleEndian(raw.AsSpan(TelemetryLayout.JobDeliveredEarnedXp), 410);
        BinaryPrimitives.WriteUInt64LittleEndian(raw.AsSpan(TelemetryLayout.JobIncome), 12000);
        // The penalty is read as signed, so -1 stays -1.
        BinaryPrimitives.WriteInt64LittleEndian(raw.AsSpan(TelemetryLayout.JobCancelledPenalty), -1);
        BinaryPrimitives.WriteInt64LittleEndian(raw.AsSpan(TelemetryLayout.FineAmount), 750);
        BinaryPrimitives.WriteSingleLittleEndian(raw.AsSpan(TelemetryLayout.Speed), 22.5f);
        BinaryPrimitives.WriteSingleLittleEndian(raw.AsSpan(TelemetryLayout.TruckOdometer), 81234.5f);
        BinaryPrimitives.WriteDoubleLittleEndian(raw.AsSpan(TelemetryLayout.CoordinateX), 50123.25);
        BinaryPrimitives.WriteDoubleLittleEndian(raw.AsSpan(TelemetryLayout.CoordinateZ), -1234.5);
        // The string ends at the first NUL, so "old text" after it is ignored, and the two-byte
        // UTF-8 "ó" decodes whole.
        Encoding.UTF8.GetBytes("Kraków\0old text").CopyTo(raw, TelemetryLayout.CitySource);
        Encoding.UTF8.GetBytes("Scania").CopyTo(raw, TelemetryLayout.TruckBrand);
        // 32 bytes with no NUL: the whole field, and nothing of the next one.
        Encoding.UTF8.GetBytes(new string('m', TelemetryLayout.JobMarketSize)).CopyTo(raw, TelemetryLayout.JobMarket);
        Encoding.UTF8.GetBytes("speeding").CopyTo(raw, TelemetryLayout.FineOffence);

        var s = TelemetryParser.Parse(raw);

        Assert.True(s.SdkActive);
        Assert.True(s.JobDelivered);
        Assert.False(s.OnJob);
        Assert.Equal(Game.Ats, s.Game);
        Assert.Equal(900u, s.JobStartingTimeMinutes);
        Assert.Equal(410, s.JobDeliveredEarnedXp);
        Assert.Equal(12000ul, s.JobIncome);
        Assert.Equal(-1, s.JobCancelledPenalty);
        Assert.Equal(750, s.FineAmount);
        Assert.Equal(22.5f, s.SpeedMetersPerSecond);
        Assert.Equal(81234.5f, s.OdometerKm);
        Assert.Equal(50123.25, s.X);
        Assert.Equal(-1234.5, s.Z);
        Assert.Equal("Kraków", s.CitySource);
        Assert.Equal("Scania", s.TruckBrand);
        // A field left at all zeros reads as an empty string.
        Assert.Equal("", s.Cargo);
        Assert.Equal(new string('m', 32), s.JobMarket);
        Assert.Equal("speeding", s.FineOffence);
    }

    [Fact]
    public void Parser_refuses_a_buffer_shorter_than_the_mapped_view()
    {
        // A buffer one byte short of ReadLength is refused.
        Assert.Throws<ArgumentException>(() => TelemetryParser.Parse(new byte[TelemetryLayout.ReadLength - 1]));
    }

    private static readonly TelemetrySnapshot Off = new() { SdkActive = true };
    private static readonly TelemetrySnapshot On = Off with { OnJob = true, Cargo = "Apples" };

    private static JobEventKind[] Kinds(JobEventDetector d, TelemetrySnapshot s) => d.Next(s).Select(e => e.Kind).ToArray();

    [Fact]
    public void Detector_starts_a_job_only_on_the_rising_edge()
    {
        var d = new JobEventDetector();
        Assert.Empty(Kinds(d, Off));
        // Started comes only when OnJob rises; staying on gives nothing, and going off with no
        // delivered or cancelled flag gives nothing either.
        Assert.Equal([JobEventKind.Started], Kinds(d, On));
        Assert.Empty(Kinds(d, On));
        Assert.Empty(Kinds(d, Off));
    }

    [Fact]
    public void Detector_reports_delivery_cancel_and_fine_with_the_last_on_job_sample()
    {
        var d = new JobEventDetector();
        d.Next(Off);
        d.Next(On);

        var fined = Assert.Single(d.Next(On with { Fined = true, FineAmount = 300 }));
        Assert.Equal(JobEventKind.Fined, fined.Kind);

        // The delivery carries the current snapshot, whose cargo is empty, and the last on-job
        // one, Apples; Fined was already set, so it gives no second fine.
        var done = Assert.Single(d.Next(Off with { JobDelivered = true, Fined = true }));
        Assert.Equal(JobEventKind.Delivered, done.Kind);
        Assert.Equal("Apples", done.Job.Cargo);
        Assert.Equal("", done.Snapshot.Cargo);
        Assert.Empty(Kinds(d, Off));

        d.Next(On with { Fined = true, JobDelivered = true, Cargo = "Steel" });
        // Flags that stayed set on the job sample do not fire again; only JobCancelled changes,
        // giving one Cancelled event that carries the Steel job.
        var cancelled = Assert.Single(d.Next(Off with { Fined = true, JobDelivered = true, JobCancelled = true }));
        Assert.Equal(JobEventKind.Cancelled, cancelled.Kind);
        Assert.Equal("Steel", cancelled.Job.Cargo);
    }

    [Fact]
    public void Detector_attached_mid_job_gives_no_start_but_keeps_the_job_for_its_delivery()
    {
        var d = new JobEventDetector();
        // The first snapshot is only a baseline, so joining mid-job gives no Started, yet the
        // delivery that follows still carries that job.
        Assert.Empty(Kinds(d, On));
        var done = Assert.Single(d.Next(On with { JobDelivered = true }));
        Assert.Equal(JobEventKind.Delivered, done.Kind);
        Assert.Equal("Apples", done.Job.Cargo);
    }

    [Fact]
    public void Detector_reset_forgets_the_baseline()
    {
        var d = new JobEventDetector();
        d.Next(Off);
        d.Reset();
        // After Reset the next snapshot sets a new baseline, so its set flags give no events.
        Assert.Empty(Kinds(d, On with { Fined = true, JobDelivered = true }));
    }
}
