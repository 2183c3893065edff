/*
 * Tests the database layer, each against its own temporary store, by writing through the Db
 * methods and then reading back, sometimes after reopening the store. The tests cover jobs and
 * settings surviving a reopen, run and item ordering, trimming run items per job, sync rows
 * matched without regard to case, version lists and totals, and conflicts staying open until
 * closed. Orders and counts are asserted exactly, so these tests fix the sort order the History
 * and Restore code reads as well as the content.
 */
using System.Text.Json;
using Ferry.Core;
using Xunit;

namespace Ferry.Tests;

public sealed class DbTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test starts on its own TempDb, which
    /// Dispose removes afterwards.
    /// </summary>
    private readonly TempDb _t = new();

    public void Dispose() => _t.Dispose();

    [Fact]
    public void JobRuntimeAndSettingsComeBackAsSaved()
    {
        // Weekdays 0b0100010 sets bits 1 and 5 (Monday and Friday), and AtTime 540 is 09:00.
        var job = new Job
        {
            Name = "Photos", Source = @"C:\Photos", Dest = @"E:\Photos", Mode = Mode.TwoWay,
            Trigger = { Schedule = ScheduleKind.Weekly, Weekdays = 0b0100010, AtTime = 540 },
            Filters = { Exclude = ["*.tmp"], MaxSize = 1 << 20 },
            SourceVol = new VolumeRef { Id = "vol:1234ABCD", Label = "Data", Kind = "fixed" },
            R = { LastOk = 1234, LastResult = "Completed", ApprovedHash = "ABC", ResumePending = true },
        };
        // Saving the same job again after the rename must replace it, not add a second row: Single
        // below finds one job, and it carries the new name.
        _t.Db.SaveJob(job);
        job.Name = "Pictures";
        _t.Db.SaveJob(job);
        _t.Db.SaveSettings(new Settings { Paused = true, WasLocked = true, Theme = "dark", NotifyFailed = false });

        var db = _t.Reopen();
        var back = Assert.Single(db.Jobs());
        // Comparing the JSON of both catches any property lost on the way through the store,
        // runtime and volume included.
        Assert.Equal(JsonSerializer.Serialize(job), JsonSerializer.Serialize(back));
        var s = db.LoadSettings();
        Assert.True(s.Paused && s.WasLocked && !s.NotifyFailed);
        Assert.Equal("dark", s.Theme);
    }

    [Fact]
    public void RunsComeBackNewestFirstAndTheirItemsProblemsFirst()
    {
        var db = _t.Db;
        var older = db.SaveRun(new RunRecord { JobId = "a", Started = 100, Ended = 150, Result = "Completed" });
        var running = db.SaveRun(new RunRecord { JobId = "a", Started = 300 });
        var middle = db.SaveRun(new RunRecord { JobId = "a", Started = 200, Ended = 250, Result = "Failed" });
        var other = db.SaveRun(new RunRecord { JobId = "b", Started = 400, Ended = 450 });

        // A run still under way (Ended 0) sorts among the others by Started, newest first; with no
        // job given, the limit of 2 spans jobs.
        Assert.Equal([running, middle, older], db.Runs("a", 10).Select(r => r.Id));
        Assert.Equal([other, running], db.Runs(null, 2).Select(r => r.Id));
        var open = Assert.Single(db.UnfinishedRuns());
        Assert.Equal(running, open.Id);

        db.SaveRunItems(middle,
        [
            new RunItem { Rel = "a", Result = "Done" }, new RunItem { Rel = "b", Result = "Failed" },
            new RunItem { Rel = "c", Result = "Done" }, new RunItem { Rel = "d", Result = "Skipped" },
        ]);
        // Failed and Skipped come ahead of Done, each group in the order saved: b, d, then a, c.
        Assert.Equal(["b", "d", "a", "c"], db.RunItems(middle).Select(i => i.Rel));

        db.ClearHistory();
        Assert.Empty(db.Runs(null, 100));
        Assert.Empty(db.RunItems(middle));
    }

    [Fact]
    public void TrimRunItemsKeepsTheItemsOfTheNewestRunsOnly()
    {
        var db = _t.Db;
        var ids = new List<long>();
        for (var i = 1; i <= 62; i++)
        {
            ids.Add(db.SaveRun(new RunRecord { JobId = "a", Started = i * 1000, Ended = i * 1000 + 1 }));
            db.SaveRunItems(ids[^1], [new RunItem { Rel = "f" + i, Result = "Done" }]);
        }
        var otherJob = db.SaveRun(new RunRecord { JobId = "b", Started = 1, Ended = 2 });
        db.SaveRunItems(otherJob, [new RunItem { Rel = "x", Result = "Done" }]);

        // With 62 runs and keep 60, only the items of the two oldest go; the runs themselves stay,
        // as do job b's items.
        db.TrimRunItems("a", keep: 60);

        Assert.Empty(db.RunItems(ids[0]));
        Assert.Empty(db.RunItems(ids[1]));
        Assert.Single(db.RunItems(ids[2]));
        Assert.Single(db.RunItems(ids[61]));
        Assert.Single(db.RunItems(otherJob));
        Assert.Equal(62, db.Runs("a", 100).Count);
    }

    [Fact]
    public void SyncRowsAreFoundWhateverTheCase()
    {
        var db = _t.Db;
        // Keys match whatever the case, Ä and ä included, so five puts leave three rows and the
        // later put wins: SSize 2 and 5.
        db.PutSync("a", new SyncRow { Rel = @"Docs\Letter.txt", SSize = 1 });
        db.PutSync("a", new SyncRow { Rel = @"docs\LETTER.TXT", SSize = 2 });
        db.PutSync("a", new SyncRow { Rel = @"Docs\Other.txt", SSize = 3 });
        db.PutSync("a", new SyncRow { Rel = @"Briefe\Ärger.txt", SSize = 4 });
        db.PutSync("a", new SyncRow { Rel = @"Briefe\ärger.txt", SSize = 5 });

        var rows = db.LoadSync("a");
        Assert.Equal(3, rows.Count);
        Assert.Equal(2, rows[@"DOCS\letter.txt"].SSize);
        Assert.Equal(5, rows[@"BRIEFE\ÄRGER.TXT"].SSize);

        // Dropping also matches without regard to case.
        db.DropSync("a", @"DOCS\OTHER.TXT");
        Assert.False(db.LoadSync("a").ContainsKey(@"Docs\Other.txt"));
    }

    [Fact]
    public void VersionsComeBackNewestFirstWithTheirTotals()
    {
        var db = _t.Db;
        db.AddVersion(new VersionRow { JobId = "a", Rel = "a.txt", Archived = 100, Size = 10 });
        db.AddVersion(new VersionRow { JobId = "a", Rel = "b.txt", Archived = 300, Size = 20 });
        db.AddVersion(new VersionRow { JobId = "a", Rel = "A.TXT", Archived = 200, Size = 30 });
        db.AddVersion(new VersionRow { JobId = "b", Rel = "a.txt", Archived = 400, Size = 1000 });

        // Newest archived first; VersionsOf matches a.txt and A.TXT alike, and the totals are 3
        // rows and 10 + 20 + 30 = 60 bytes, with (0, 0) for a job with none.
        Assert.Equal([300L, 200, 100], db.Versions("a").Select(v => v.Archived));
        Assert.Equal([200L, 100], db.VersionsOf("a", "a.txt").Select(v => v.Archived));
        Assert.Equal((3, 60L), db.VersionTotals("a"));
        Assert.Equal((0, 0L), db.VersionTotals("none"));
    }

    [Fact]
    public void AConflictIsOpenUntilClosed()
    {
        var db = _t.Db;
        var first = new ConflictRow { JobId = "a", Rel = "one.txt" };
        var second = new ConflictRow { JobId = "a", Rel = "two.txt" };
        db.AddConflict(first);
        db.AddConflict(second);
        // AddConflict fills in Id, which CloseConflict needs; the open list puts the later one
        // first, and Conflicts(false) still counts the closed one.
        Assert.Equal(["two.txt", "one.txt"], db.Conflicts(true).Select(c => c.Rel));

        db.CloseConflict(first.Id);

        Assert.Equal(second.Id, Assert.Single(db.Conflicts(true)).Id);
        Assert.Equal(2, db.Conflicts(false).Count);
    }
}
