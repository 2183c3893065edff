/*
 * Exercises the engine against a temporary database: each test saves jobs and runs straight
 * through TempDb, builds an Engine on that same database, then checks the engine's in-memory view.
 * Where it matters, the test also checks what a fresh connection reads back from the file, so a
 * change held only in memory would fail. xUnit builds a new instance for each test, so every test
 * gets its own database, which Dispose removes.
 */
using Ferry.Core;
using Xunit;

namespace Ferry.Tests;

public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// Compare must report exactly this text as its error while Allowed returns false.
    /// </summary>
    private const string TrialEnded = "The trial has ended and there is no licence, so jobs do not run.";
    private readonly TempDb _t = new();

    public void Dispose() => _t.Dispose();

    [Fact]
    public void ARunLeftUnfinishedIsMadeInterruptedAndItsJobResumes()
    {
        var job = _t.AddJob("Docs");
        // A run with a start time, no end time and the result "Running" stands for one left
        // unfinished when the program stopped.
        var run = _t.Db.SaveRun(new RunRecord { JobId = job.Id, Started = 5000, Result = "Running" });

        // Building the engine is the only call made, so the constructor itself has to repair the
        // unfinished run.
        using var engine = new Engine(_t.Db);

        var saved = Assert.Single(_t.Db.Runs(job.Id, 10));
        Assert.Equal(run, saved.Id);
        Assert.Equal("Interrupted", saved.Result);
        Assert.StartsWith("Ferry was closed, or Windows shut down or signed out", saved.Message);
        // Ended takes the run's own Started value, 5000, so the interrupted run shows zero length.
        Assert.Equal(5000, saved.Ended);
        Assert.Empty(_t.Db.UnfinishedRuns());
        // ResumePending must hold both in the engine and, below, in the saved job.
        Assert.True(engine.Find(job.Id)!.R.ResumePending);
        var stored = Assert.Single(_t.Reopen().Jobs());
        Assert.True(stored.R.ResumePending);
        Assert.Equal("Interrupted", stored.R.LastResult);
    }

    [Fact]
    public async Task WithoutALicenceNothingRunsAndEveryJobIsReviewedAfterwards()
    {
        var job = _t.AddJob("Docs", approved: true);
        using var engine = new Engine(_t.Db);
        // With the default Allowed the job queues, which shows it can run before the lock is
        // applied.
        Assert.Equal("ok", engine.RunNow(job.Id));

        // Allowed is a delegate the engine consults; returning false makes it behave as if the
        // trial has ended.
        engine.Allowed = () => false;
        Assert.Equal("locked", engine.RunNow(job.Id));
        Assert.Equal(TrialEnded, (await engine.Compare(job.Id)).Error);
        Assert.False(engine.RunApproved(job.Id, new Plan { JobId = job.Id }));

        // While locked, Tick drops the job queued at the start back to Idle and saves WasLocked.
        engine.Tick();
        Assert.Equal("Idle", engine.Status(job.Id).State);
        Assert.False(engine.Working);
        Assert.True(engine.Settings.WasLocked);
        Assert.True(_t.Reopen().LoadSettings().WasLocked);

        // Once Allowed returns true again, the next Tick clears WasLocked and flags the job for
        // review, so RunNow answers "review" instead of "ok".
        engine.Allowed = () => true;
        engine.Tick();
        Assert.True(engine.Find(job.Id)!.NeedsReview);
        Assert.False(engine.Settings.WasLocked);
        var db = _t.Reopen();
        Assert.False(db.LoadSettings().WasLocked);
        Assert.True(Assert.Single(db.Jobs()).NeedsReview);
        Assert.Equal("review", engine.RunNow(job.Id));
    }

    [Fact]
    public void RunNowAnswersForEachStateOfAJob()
    {
        var fresh = _t.AddJob("Fresh");
        var ready = _t.AddJob("Ready", approved: true);
        using var engine = new Engine(_t.Db);

        // RunNow answers "review" for an unapproved job, "ok" when it queues, "busy" when the job
        // is already queued, and "gone" for an unknown id.
        Assert.Equal("review", engine.RunNow(fresh.Id));
        Assert.Equal("ok", engine.RunNow(ready.Id));
        Assert.Equal("Queued", engine.Status(ready.Id).State);
        Assert.Equal("busy", engine.RunNow(ready.Id));
        Assert.Equal("gone", engine.RunNow("no such job"));

        engine.Cancel(ready.Id);
        Assert.Equal("Idle", engine.Status(ready.Id).State);
        Assert.False(engine.Working);
    }

    [Fact]
    public void RunAllCountsTheQueuedAndThoseWaitingForReview()
    {
        var a = _t.AddJob("A", approved: true);
        var b = _t.AddJob("B", approved: true);
        var fresh = _t.AddJob("Fresh");
        var off = _t.AddJob("Off", enabled: false);
        using var engine = new Engine(_t.Db);

        // The pair is (queued, waiting for review): A and B queue, Fresh counts for review, and
        // the disabled job counts in neither. On the second call A and B are already queued, so
        // the result is (0, 1).
        Assert.Equal((2, 1), engine.RunAll());
        Assert.Equal("Queued", engine.Status(a.Id).State);
        Assert.Equal("Queued", engine.Status(b.Id).State);
        Assert.Equal("review", engine.Status(fresh.Id).Attention);
        Assert.Equal("", engine.Status(off.Id).Attention);
        Assert.Equal((0, 1), engine.RunAll());
    }

    [Fact]
    public void DeleteJobRemovesItFromTheEngineAndTheDatabase()
    {
        var gone = _t.AddJob("Gone", approved: true);
        var kept = _t.AddJob("Kept");
        // A finished run for this job, so the deletion must also remove its history.
        _t.Db.SaveRun(new RunRecord { JobId = gone.Id, Started = 1, Ended = 2 });
        using var engine = new Engine(_t.Db);
        // The job is queued before it is deleted, so DeleteJob must also take it off the queue.
        engine.RunNow(gone.Id);

        engine.DeleteJob(gone.Id);

        Assert.Null(engine.Find(gone.Id));
        Assert.False(engine.Working);
        // A second engine on a new connection shows that the deletion reached the file.
        using var again = new Engine(_t.Reopen());
        Assert.Null(again.Find(gone.Id));
        Assert.NotNull(again.Find(kept.Id));
        Assert.Empty(again.Data.Runs(gone.Id, 10));
    }
}
