/*
 * Checks job definitions in three ways. The JSON export must blank each job's runtime part R but
 * leave the engine's copy alone. An import with no usable jobs must say why. Hash must change only
 * with the fields that shape a plan, and NeedsReview must follow any difference between Hash and
 * ApprovedHash.
 */
using System.Text.Json;
using Ferry.Core;
using Xunit;

namespace Ferry.Tests;

public sealed class JobTests
{
    [Fact]
    public void ExportHoldsTheDefinitionsWithoutTheRuntime()
    {
        using var t = new TempDb();
        var job = new Job { Name = "Photos", Source = @"C:\Photos", Dest = @"E:\Photos", Mode = Mode.Mirror };
        job.R.LastResult = "Completed";
        job.R.ApprovedHash = job.Hash();
        job.R.LastOk = 1234;
        t.Db.SaveJob(job);
        using var engine = new Engine(t.Db);

        // ExportJobs returns JSON text whose root has a Jobs array.
        using var doc = JsonDocument.Parse(engine.ExportJobs());
        var only = Assert.Single(doc.RootElement.GetProperty("Jobs").EnumerateArray());
        Assert.Equal("Photos", only.GetProperty("Name").GetString());
        Assert.Equal(@"C:\Photos", only.GetProperty("Source").GetString());
        Assert.Equal("Mirror", only.GetProperty("Mode").GetString());
        var r = only.GetProperty("R");
        // The runtime fields come out at their defaults: empty strings and zero.
        Assert.Equal("", r.GetProperty("LastResult").GetString());
        Assert.Equal("", r.GetProperty("ApprovedHash").GetString());
        Assert.Equal(0, r.GetProperty("LastOk").GetInt64());
        // The export must not clear the runtime state the engine itself holds.
        Assert.Equal("Completed", engine.Find(job.Id)!.R.LastResult);
    }

    [Theory]
    [InlineData("this is not JSON", "That is not a Ferry job file: ")]
    [InlineData("{\"Ferry\": \"job definitions\", \"Jobs\": []}", "The file holds no jobs.")]
    [InlineData("{}", "The file holds no jobs.")]
    [InlineData("null", "The file holds no jobs.")]
    public void ImportOfAFileWithNoJobsSaysWhy(string text, string why)
    {
        using var t = new TempDb();
        using var engine = new Engine(t.Db);

        // ImportJobs returns a count and a list of problems. Each case yields exactly one problem,
        // and "{}" and "null" are treated like an empty Jobs array.
        var (imported, problems) = engine.ImportJobs(text);

        Assert.Equal(0, imported);
        Assert.StartsWith(why, Assert.Single(problems));
        Assert.Empty(engine.Jobs());
    }

    [Fact]
    public void TheHashFollowsWhatAPlanDependsOnAndReviewFollowsTheHash()
    {
        // A static local factory, so every call yields an identical fresh job to change one field
        // at a time.
        static Job Make() => new() { Name = "Docs", Source = @"C:\Docs", Dest = @"E:\Docs" };
        var job = Make();
        job.R.ApprovedHash = job.Hash();
        Assert.False(job.NeedsReview);

        // The name, the letter case of the source path, the schedule and the overdue days all
        // leave the hash unchanged.
        var same = Make();
        same.Name = "Renamed";
        same.Source = @"c:\DOCS";
        same.Trigger.Schedule = ScheduleKind.Daily;
        same.OverdueDays = 1;
        Assert.Equal(job.Hash(), same.Hash());

        // Each of these five changes alone must alter the hash. With the original job's
        // ApprovedHash, every changed job then needs review.
        Job[] changed = [Make(), Make(), Make(), Make(), Make()];
        changed[0].Source = @"C:\Other";
        changed[1].Dest = @"F:\Docs";
        changed[2].Mode = Mode.TwoWay;
        changed[3].Filters.Exclude.Add("*.bak");
        changed[4].DeleteAfterDays = 30;
        foreach (var c in changed)
        {
            Assert.NotEqual(job.Hash(), c.Hash());
            c.R.ApprovedHash = job.Hash();
            Assert.True(c.NeedsReview);
        }
    }
}
