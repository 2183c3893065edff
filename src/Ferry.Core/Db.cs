/*
 * Keeps Ferry's settings, jobs, run history, per-job sync records, kept versions and conflicts in
 * one SQLite file, each row as a JSON copy of its object beside the columns it is searched or
 * sorted by. Every query goes through Command, which binds arguments as $1, $2, … and attaches any
 * open transaction; Exec, Scalar and Rows each hold _gate while their command runs. Batch holds
 * _gate across a whole action, so other threads wait until it commits. Tables with an
 * autoincrement id read it back with json_set, because the JSON was written before the id existed.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Ferry.Core;

/// <summary>
/// Ferry's one SQLite file: the settings, the jobs, the history of runs, each job's record of the last
/// sync, the kept versions and the conflicts. Each row is kept as JSON beside the columns it is looked
/// up by. One connection, taken in turn, so the engine's threads and the window can all call it.
/// </summary>
public sealed class Db
{
    /// <summary>
    /// Every statement is IF NOT EXISTS, so running the schema on each open is harmless. The rel
    /// columns of sync and versions use the FOLD collation, which must be registered on the
    /// connection first.
    /// </summary>
    private const string Schema = """
        PRAGMA journal_mode = WAL;
        CREATE TABLE IF NOT EXISTS settings (id INTEGER PRIMARY KEY, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS jobs (id TEXT PRIMARY KEY, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS runs (id INTEGER PRIMARY KEY AUTOINCREMENT, job TEXT NOT NULL, started INTEGER NOT NULL, ended INTEGER NOT NULL, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS items (run INTEGER NOT NULL, problem INTEGER NOT NULL, json TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS items_run ON items (run);
        CREATE TABLE IF NOT EXISTS sync (job TEXT NOT NULL, rel TEXT NOT NULL COLLATE FOLD, json TEXT NOT NULL, PRIMARY KEY (job, rel));
        CREATE TABLE IF NOT EXISTS versions (id INTEGER PRIMARY KEY AUTOINCREMENT, job TEXT NOT NULL, rel TEXT NOT NULL COLLATE FOLD, archived INTEGER NOT NULL, size INTEGER NOT NULL, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS conflicts (id INTEGER PRIMARY KEY AUTOINCREMENT, open INTEGER NOT NULL, json TEXT NOT NULL);
        """;

    /// <summary>
    /// IncludeFields is needed because RunRecord, SyncRow, Settings and the other stored types keep
    /// their data in public fields, which would otherwise not be serialized.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };
    private readonly object _gate = new();
    private readonly SqliteConnection _c;
    /// <summary>
    /// Set only while Batch runs; Command gives it to every command built in the meantime.
    /// </summary>
    private SqliteTransaction? _tx;

    public Db(string file)
    {
        // Creates the folder that will hold the file, so the first open on a fresh data folder can
        // succeed.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        _c = new SqliteConnection("Data Source=" + file);
        _c.Open();
        // Names compare as the engine's dictionaries do (OrdinalIgnoreCase), accented letters too.
        _c.CreateCollation("FOLD", (a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
        // Must come after CreateCollation: the sync and versions tables name FOLD.
        Exec(Schema);
    }

    // ----- Settings and jobs ---------------------------------------------------

    public Settings LoadSettings() => Rows<Settings>("SELECT json FROM settings WHERE id = 1").FirstOrDefault() ?? new Settings();

    /// <summary>
    /// Settings always live in the single row with id 1; saving replaces it.
    /// </summary>
    public void SaveSettings(Settings s) => Exec("INSERT OR REPLACE INTO settings (id, json) VALUES (1, $1)", J(s));

    public List<Job> Jobs() => Rows<Job>("SELECT json FROM jobs ORDER BY rowid");

    /// <summary>
    /// An upsert keeps the row's rowid, so Jobs() keeps listing jobs in the order they were first
    /// saved. INSERT OR REPLACE would delete and re-insert the row, moving an edited job to the
    /// end.
    /// </summary>
    public void SaveJob(Job job) =>
        Exec("INSERT INTO jobs (id, json) VALUES ($1, $2) ON CONFLICT (id) DO UPDATE SET json = excluded.json", job.Id, J(job));

    /// <summary>The job, its history and its sync record. No file is touched.</summary>
    public void DeleteJob(string id) =>
        Exec("""
            DELETE FROM jobs WHERE id = $1;
            DELETE FROM items WHERE run IN (SELECT id FROM runs WHERE job = $1);
            DELETE FROM runs WHERE job = $1;
            DELETE FROM sync WHERE job = $1;
            """, id);

    // ----- The history -----------------------------------------------------------

    public List<RunRecord> UnfinishedRuns() => Rows<RunRecord>("SELECT json_set(json, '$.Id', id) FROM runs WHERE ended = 0");

    /// <summary>Saves a run, a new one under a new id, and returns the id.</summary>
    public long SaveRun(RunRecord r) => r.Id =
        Scalar("INSERT OR REPLACE INTO runs (id, job, started, ended, json) VALUES ($1, $2, $3, $4, $5) RETURNING id",
            r.Id == 0 ? null : r.Id, r.JobId, r.Started, r.Ended, J(r));

    public void DeleteRun(long id) => Exec("DELETE FROM items WHERE run = $1; DELETE FROM runs WHERE id = $1;", id);

    public void SaveRunItems(long runId, List<RunItem> items) => Batch(() =>
    {
        // The bool is stored as 1 or 0. RunItems sorts on it descending, so any result other than
        // "Done" is listed first.
        foreach (var i in items) Exec("INSERT INTO items (run, problem, json) VALUES ($1, $2, $3)", runId, i.Result != "Done", J(i));
    });

    /// <summary>Keeps the item lists of the job's newest runs only.</summary>
    public void TrimRunItems(string jobId, int keep) =>
        Exec("DELETE FROM items WHERE run IN (SELECT id FROM runs WHERE job = $1 ORDER BY started DESC, id DESC LIMIT -1 OFFSET $2)", jobId, keep);

    /// <summary>Newest first; every job's when jobId is null.</summary>
    public List<RunRecord> Runs(string? jobId, int limit) =>
        Rows<RunRecord>("SELECT json_set(json, '$.Id', id) FROM runs WHERE $1 IS NULL OR job = $1 ORDER BY started DESC, id DESC LIMIT $2", jobId, limit);

    /// <summary>What a run did, problems first, at most 20,000 lines.</summary>
    public List<RunItem> RunItems(long runId) =>
        Rows<RunItem>("SELECT json FROM items WHERE run = $1 ORDER BY problem DESC, rowid LIMIT 20000", runId);

    /// <summary>
    /// Only runs and their items go; sync records, versions and conflicts stay.
    /// </summary>
    public void ClearHistory() => Exec("DELETE FROM items; DELETE FROM runs;");

    // ----- The record of the last sync ------------------------------------------

    public Dictionary<string, SyncRow> LoadSync(string jobId) =>
        Rows<SyncRow>("SELECT json FROM sync WHERE job = $1", jobId).ToDictionary(r => r.Rel, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The FOLD collation on rel means a rel that differs only in case replaces the earlier row.
    /// LoadSync relies on this, because ToDictionary with OrdinalIgnoreCase throws on two such
    /// keys.
    /// </summary>
    public void PutSync(string jobId, SyncRow row) => Exec("INSERT OR REPLACE INTO sync (job, rel, json) VALUES ($1, $2, $3)", jobId, row.Rel, J(row));

    /// <summary>
    /// rel = $2 compares with the column's FOLD collation, so the case of the argument does not
    /// matter.
    /// </summary>
    public void DropSync(string jobId, string rel) => Exec("DELETE FROM sync WHERE job = $1 AND rel = $2", jobId, rel);

    public void ClearSync(string jobId) => Exec("DELETE FROM sync WHERE job = $1", jobId);

    /// <summary>Runs the action in one transaction.</summary>
    public void Batch(Action action)
    {
        lock (_gate)
        {
            // lock is re-entrant on one thread. A Batch, or any call, made inside an action
            // therefore joins the outer transaction, and only the outer Batch commits.
            if (_tx != null) { action(); return; }
            _tx = _c.BeginTransaction();
            try
            {
                action();
                // Reached only when the action returns normally. If it throws, Dispose in the
                // finally rolls back everything it wrote.
                _tx.Commit();
            }
            finally
            {
                _tx.Dispose();
                // Cleared so later commands are not handed a disposed transaction.
                _tx = null;
            }
        }
    }

    // ----- Versions and conflicts ------------------------------------------------

    public void AddVersion(VersionRow v) =>
        v.Id = Scalar("INSERT INTO versions (job, rel, archived, size, json) VALUES ($1, $2, $3, $4, $5) RETURNING id", v.JobId, v.Rel, v.Archived, v.Size, J(v));

    /// <summary>Newest first.</summary>
    public List<VersionRow> Versions(string jobId) =>
        Rows<VersionRow>("SELECT json_set(json, '$.Id', id) FROM versions WHERE job = $1 ORDER BY archived DESC, id DESC", jobId);

    public List<VersionRow> VersionsOf(string jobId, string rel) =>
        Rows<VersionRow>("SELECT json_set(json, '$.Id', id) FROM versions WHERE job = $1 AND rel = $2 ORDER BY archived DESC, id DESC", jobId, rel);

    public void DeleteVersion(long id) => Exec("DELETE FROM versions WHERE id = $1", id);

    public (int, long) VersionTotals(string jobId)
    {
        lock (_gate)
        {
            // COUNT always yields one row, and COALESCE turns the empty SUM into 0. A job with no
            // versions gives (0, 0), so the unchecked Read is always on a row.
            using var cmd = Command("SELECT COUNT(*), COALESCE(SUM(size), 0) FROM versions WHERE job = $1", jobId);
            using var r = cmd.ExecuteReader();
            r.Read();
            return (r.GetInt32(0), r.GetInt64(1));
        }
    }

    /// <summary>
    /// Every conflict starts open. The id comes from RETURNING and is set on the object after its
    /// JSON is written.
    /// </summary>
    public void AddConflict(ConflictRow c) => c.Id = Scalar("INSERT INTO conflicts (open, json) VALUES (1, $1) RETURNING id", J(c));

    /// <summary>Newest first.</summary>
    public List<ConflictRow> Conflicts(bool openOnly) =>
        Rows<ConflictRow>("SELECT json_set(json, '$.Id', id) FROM conflicts WHERE open = 1 OR NOT $1 ORDER BY id DESC", openOnly);

    /// <summary>
    /// Only the open column changes. Conflicts(false) still lists the row, because NOT $1 is true
    /// for false.
    /// </summary>
    public void CloseConflict(long id) => Exec("UPDATE conflicts SET open = 0 WHERE id = $1", id);

    // ----- Plumbing ----------------------------------------------------------------

    private static string J(object o) => JsonSerializer.Serialize(o, o.GetType(), Json);

    /// <summary>A command with its arguments bound as $1, $2, …</summary>
    private SqliteCommand Command(string sql, params object?[] args)
    {
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = _tx;
        // A null argument is bound as SQL NULL. SaveRun relies on this: a new run passes a null
        // id, and SQLite assigns the next one.
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + (i + 1), args[i] ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// The SQL may hold several statements, as DeleteJob's does; each reuses the same $n bindings.
    /// </summary>
    private void Exec(string sql, params object?[] args)
    {
        lock (_gate)
        {
            using var cmd = Command(sql, args);
            cmd.ExecuteNonQuery();
        }
    }

    private long Scalar(string sql, params object?[] args)
    {
        lock (_gate)
        {
            using var cmd = Command(sql, args);
            // RETURNING id yields the new row's id as SQLite's 64-bit integer.
            return Convert.ToInt64(cmd.ExecuteScalar());
        }
    }

    /// <summary>
    /// Each query selects exactly one column, the row's JSON, read at index 0 and deserialized into
    /// T.
    /// </summary>
    private List<T> Rows<T>(string sql, params object?[] args)
    {
        lock (_gate)
        {
            using var cmd = Command(sql, args);
            using var r = cmd.ExecuteReader();
            var list = new List<T>();
            while (r.Read()) list.Add(JsonSerializer.Deserialize<T>(r.GetString(0), Json)!);
            return list;
        }
    }
}
