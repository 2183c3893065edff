using Ferry.Core;
using Microsoft.Data.Sqlite;

namespace Ferry.Tests;

/// <summary>A Ferry database in a folder of its own under the temp path, deleted afterwards.</summary>
public sealed class TempDb : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ferry-tests-" + Guid.NewGuid().ToString("N"));

    public TempDb()
    {
        File = Path.Combine(_dir, "ferry.db");
        Db = new Db(File);
    }

    public string File { get; }
    public Db Db { get; }

    /// <summary>Another connection on the same file, as the next launch of Ferry would open it.</summary>
    public Db Reopen() => new(File);

    /// <summary>A job saved straight to the database, approved when asked.</summary>
    public Job AddJob(string name, bool approved = false, bool enabled = true)
    {
        var job = new Job { Name = name, Source = @"C:\" + name, Dest = @"E:\" + name, Enabled = enabled };
        // The hash is taken after every field is set.
        if (approved) job.R.ApprovedHash = job.Hash();
        Db.SaveJob(job);
        return job;
    }

    public void Dispose()
    {
        // Pooled connections keep the file open, so the folder could not be deleted while any
        // remain.
        SqliteConnection.ClearAllPools();
        // A folder that is still locked is left behind rather than failing the test.
        try { Directory.Delete(_dir, true); }
        catch (IOException) { }
    }
}
