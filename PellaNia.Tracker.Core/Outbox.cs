/*
 * Keeps finished job payloads in a SQLite table and hands them out for upload with retry timing.
 * Enqueue adds a pending row, Due returns pending rows whose next attempt time has passed, and the
 * caller settles each one with Complete, Retry or Reject. Every command takes the lock first, so
 * callers on different threads take turns on the single connection.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace PellaNia.Tracker.Core;

public sealed record OutboxItem(long Id, JobPayload Job, int Attempts);

// Jobs queue in SQLite before upload so a finished job survives the
// internet being down, the website being down, or the computer rebooting.
public sealed class Outbox : IDisposable
{
    private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Retry delays double from FirstDelay and stop growing at this cap.
    /// </summary>
    private static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(5);

    private readonly SqliteConnection db;
    // The engine's read and send loops share this outbox, and a connection runs one command at a time.
    private readonly Lock gate = new();

    public Outbox(string path)
    {
        db = new SqliteConnection($"Data Source={path}");
        db.Open();

        Run("""
            CREATE TABLE IF NOT EXISTS outbox (
            	id INTEGER PRIMARY KEY AUTOINCREMENT,
            	client_job_id TEXT NOT NULL UNIQUE,
            	payload TEXT NOT NULL,
            	state TEXT NOT NULL DEFAULT 'pending',
            	attempts INTEGER NOT NULL DEFAULT 0,
            	next_attempt_at TEXT NOT NULL,
            	last_error TEXT,
            	created_at TEXT NOT NULL
            )
            """);
    }

    /// <summary>
    /// The UNIQUE client_job_id plus INSERT OR IGNORE make a second enqueue of the same job a no-op
    /// that keeps the first row. Setting next_attempt_at to now makes the row due at once.
    /// </summary>
    public void Enqueue(JobPayload job, DateTimeOffset now) =>
        Run("""
            INSERT OR IGNORE INTO outbox (client_job_id, payload, next_attempt_at, created_at)
            VALUES ($id, $payload, $now, $now)
            """,
            ("$id", job.ClientJobId),
            ("$payload", JsonSerializer.Serialize(job, HubJson.Options)),
            ("$now", Stamp(now)));

    public IReadOnlyList<OutboxItem> Due(DateTimeOffset now, int limit = 20)
    {
        using var held = gate.EnterScope();
        using var cmd = db.CreateCommand();
        // Times are compared as text. Stamp writes UTC in a fixed-width round-trip form, so text
        // order matches time order. ORDER BY id hands out the oldest jobs first.
        cmd.CommandText = """
            SELECT id, payload, attempts FROM outbox
            WHERE state = 'pending' AND next_attempt_at <= $now
            ORDER BY id LIMIT $limit
            """;
        cmd.Parameters.AddWithValue("$now", Stamp(now));
        cmd.Parameters.AddWithValue("$limit", limit);

        var list = new List<OutboxItem>();
        using var rows = cmd.ExecuteReader();
        while (rows.Read())
        {
            // The stored text came from Serialize with the same options in Enqueue.
            var job = JsonSerializer.Deserialize<JobPayload>(rows.GetString(1), HubJson.Options)!;
            list.Add(new OutboxItem(rows.GetInt64(0), job, rows.GetInt32(2)));
        }
        return list;
    }

    /// <summary>
    /// Deleting the row also means the same client job id could be enqueued again later.
    /// </summary>
    public void Complete(long id) =>
        Run("DELETE FROM outbox WHERE id = $id", ("$id", id));

    // exponential backoff, capped - a computer could sit offline for days
    public void Retry(long id, DateTimeOffset now, string? error)
    {
        var attempts = Scalar<long>("SELECT attempts FROM outbox WHERE id = $id", ("$id", id));
        // With 5 s shifted left by the attempt count, 0 attempts gives 5 s, 1 gives 10 s and 5
        // gives 160 s. At 6 attempts the 320 s result is capped to 300 s. Capping the shift at 20
        // keeps the tick value well inside a long.
        var delay = TimeSpan.FromTicks(Math.Min(MaxDelay.Ticks, FirstDelay.Ticks << (int)Math.Min(attempts, 20)));
        Run("""
            UPDATE outbox SET attempts = attempts + 1, next_attempt_at = $next, last_error = $error
            WHERE id = $id
            """,
            ("$id", id), ("$next", Stamp(now + delay)), ("$error", (object?)error ?? DBNull.Value));
    }

    // unfixable (website says no) - parked so the tracker can show it instead
    // of retrying forever
    public void Reject(long id, string? error) =>
        Run("UPDATE outbox SET state = 'rejected', last_error = $error WHERE id = $id",
            ("$id", id), ("$error", (object?)error ?? DBNull.Value));

    /// <summary>
    /// Rejected rows stay in the table, so Due skips them but RejectedCount still counts them.
    /// </summary>
    public int PendingCount => (int)Scalar<long>("SELECT COUNT(*) FROM outbox WHERE state = 'pending'");
    public int RejectedCount => (int)Scalar<long>("SELECT COUNT(*) FROM outbox WHERE state = 'rejected'");

    /// <summary>
    /// Converting to UTC first keeps one offset in every stored stamp, so they compare as text.
    /// </summary>
    private static string Stamp(DateTimeOffset t) => t.UtcDateTime.ToString("O");

    private void Run(string sql, params (string Name, object Value)[] args)
    {
        using var held = gate.EnterScope();
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value);
        cmd.ExecuteNonQuery();
    }

    private T Scalar<T>(string sql, params (string Name, object Value)[] args)
    {
        using var held = gate.EnterScope();
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value);
        // COUNT and attempts come back from SQLite as a 64-bit integer. Callers ask for long and
        // narrow it themselves.
        return (T)Convert.ChangeType(cmd.ExecuteScalar()!, typeof(T));
    }

    public void Dispose() => db.Dispose();
}
