using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ferry.Core;

public enum Mode { Backup, Mirror, TwoWay }

public enum Side { Source, Dest }

public enum ScheduleKind { None, Minutes, Hourly, Daily, Weekly }

/// <summary>
/// One pairing of a source folder with a destination folder, and how it runs. Saved and exported
/// as JSON, so everything it carries is a public property.
/// </summary>
public sealed class Job
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
    public string Dest { get; set; } = "";
    public Mode Mode { get; set; }
    public bool Enabled { get; set; } = true;
    public Trigger Trigger { get; set; } = new();
    public Filters Filters { get; set; } = new();

    /// <summary>Days a file deleted from the source stays in a backup; -1 for good.</summary>
    public int DeleteAfterDays { get; set; } = -1;
    public int KeepDays { get; set; } = 30;
    public int KeepCount { get; set; }
    public int GuardPercent { get; set; } = 25;
    public int GuardMinFiles { get; set; } = 10;
    public int OverdueDays { get; set; } = 7;
    public int SpeedLimitKb { get; set; }
    public bool Verify { get; set; }
    public bool Checksum { get; set; }
    public bool ShadowCopy { get; set; }
    public bool IncludeCloud { get; set; }
    public bool LowPriority { get; set; }

    /// <summary>The drives the two folders were on the first time round; null until known.</summary>
    public VolumeRef? SourceVol { get; set; }
    public VolumeRef? DestVol { get; set; }

    public JobRuntime R { get; set; } = new();

    /// <summary>A digest of everything a plan depends on. The name and the schedule are not in it.</summary>
    public string Hash()
    {
        string what = JsonSerializer.Serialize(new
        {
            Source = Source.ToLowerInvariant(), Dest = Dest.ToLowerInvariant(), Mode, Filters, DeleteAfterDays,
            Checksum, IncludeCloud, GuardPercent, GuardMinFiles,
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(what)))[..16];
    }

    /// <summary>The next run goes through Compare: a first run, or the first after a change to what it compares.</summary>
    public bool NeedsReview => R.ApprovedHash != Hash();

    public string ModeText => Mode switch { Mode.Mirror => "Mirror", Mode.TwoWay => "Two-way sync", _ => "Backup" };

    public Job Clone() => JsonSerializer.Deserialize<Job>(JsonSerializer.Serialize(this))!;
}

/// <summary>What a job has done so far. Times are <see cref="Clock.Now"/> milliseconds.</summary>
public sealed class JobRuntime
{
    public long Created { get; set; }
    public long LastSched { get; set; }
    public long LastRun { get; set; }
    public long LastOk { get; set; }
    public long LastDuration { get; set; }
    public double LastSpeed { get; set; }
    public string LastResult { get; set; } = "";
    public string LastMessage { get; set; } = "";
    public long OverdueNoted { get; set; }
    public bool ResumePending { get; set; }
    public string ApprovedHash { get; set; } = "";
    public long Files { get; set; }
    public long Bytes { get; set; }
    public long RetryAt { get; set; }
    public int Retries { get; set; }
    public long LastExpiry { get; set; }
    public int VersionCount { get; set; }
    public long VersionBytes { get; set; }
}

/// <summary>When a job runs by itself.</summary>
public sealed class Trigger
{
    public ScheduleKind Schedule { get; set; }
    public int EveryMinutes { get; set; } = 30;

    /// <summary>Minutes after midnight; for an hourly run only the minutes count.</summary>
    public int AtTime { get; set; }

    /// <summary>One bit a day, <c>1 &lt;&lt; (int)DayOfWeek</c>.</summary>
    public int Weekdays { get; set; }
    public bool OnConnect { get; set; }
    public bool Continuous { get; set; }
    public int SettleSeconds { get; set; } = 15;
    public bool CatchUp { get; set; }

    /// <summary>When the job runs, in lower case: "every day at 20:00 and when the drive is connected".</summary>
    public string Describe()
    {
        string at = $"{AtTime / 60 % 24:00}:{AtTime % 60:00}";
        var parts = new List<string>();
        switch (Schedule)
        {
            case ScheduleKind.Minutes: parts.Add("every " + Fmt.Count(EveryMinutes, "minute")); break;
            case ScheduleKind.Hourly: parts.Add($"every hour at {AtTime % 60} minutes past"); break;
            case ScheduleKind.Daily: parts.Add("every day at " + at); break;
            case ScheduleKind.Weekly:
                var days = Enum.GetValues<DayOfWeek>().Where(d => (Weekdays & (1 << (int)d)) != 0).Select(d => d.ToString()[..3]);
                parts.Add($"every {string.Join(", ", days)} at {at}");
                break;
        }
        if (OnConnect) parts.Add("when the drive is connected");
        if (Continuous) parts.Add("as files change");
        return parts.Count == 0 ? "only when you press Run now" : string.Join(" and ", parts);
    }
}

/// <summary>
/// What a job leaves out. A line without a backslash is a name at any depth, one with a backslash a
/// path from the top; * and ? are wildcards. What is left out is never copied and never removed.
/// </summary>
public sealed class Filters
{
    /// <summary>The usual exclusions: what Windows and other programs leave lying about.</summary>
    public static readonly string[] DefaultExclude =
        { "Thumbs.db", "desktop.ini", ".DS_Store", "~$*", "$RECYCLE.BIN", "System Volume Information" };

    public List<string> Exclude { get; set; } = [.. DefaultExclude];
    public List<string> Include { get; set; } = [];
    public List<string> OnlyExtensions { get; set; } = [];
    public List<string> SkipExtensions { get; set; } = [];

    /// <summary>Bytes; 0 for no limit.</summary>
    public long MinSize { get; set; }
    public long MaxSize { get; set; }
    public bool SkipHidden { get; set; }
    public bool SkipSystem { get; set; }
}

/// <summary>Which drive a folder was on: enough to know it again under another letter.</summary>
public sealed class VolumeRef
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Kind { get; set; } = "";
}

/// <summary>Ferry's own settings.</summary>
public sealed class Settings
{
    public bool Paused;
    public bool WasLocked;
    public bool NotifyFinished;
    public bool NotifyFailed = true;
    public bool NotifyConflicts = true;
    public bool NotifyOverdue = true;
    public bool NotifySafeToRemove = true;

    /// <summary>"system", "light" or "dark".</summary>
    public string Theme = "system";
}

/// <summary>How a job stands right now, shared between the engine's threads and the window.</summary>
public sealed class JobStatus
{
    /// <summary>"Idle", "Queued", "Comparing" or "Running".</summary>
    public volatile string State = "Idle";

    /// <summary>"", "review" (waiting for a Compare) or "approve" (a plan past the guard).</summary>
    public volatile string Attention = "";
    public string AttentionText = "";
    public Plan? PendingPlan;
    public bool ReviewNoted;
    public bool Known, Available, JustConnected, Missed;
    public string Unavailable = "";
    public volatile bool Dirty, DirtyInRun;
    public long LastChange, LastShareCheck;
    public RunProgress? Progress;
}

/// <summary>Something to tell the person at the computer.</summary>
public sealed class Note
{
    public string Kind = "";
    public string JobId = "";
    public string Title = "";
    public string Message = "";
}

/// <summary>A run that cannot go on. Its message is the run's result.</summary>
public sealed class JobException(string message) : Exception(message);
