namespace Ferry.Core;

public enum Op { CaseFix, Remove, RemoveDir, MakeDir, Copy, Update, Conflict }

/// <summary>Everything a run would change, and what the two folders held when it was made.</summary>
public sealed class Plan
{
    public string JobId = "";

    /// <summary>The job's <see cref="Job.Hash"/> when the plan was made.</summary>
    public string JobHash = "";
    public Mode Mode;
    public long At;
    public string Source = "", Dest = "";

    /// <summary>Why the job cannot run; "" when it can.</summary>
    public string Error = "";
    public List<PlanItem> Items = new();
    public readonly List<Skipped> Skipped = new();

    /// <summary>Pairs found in step, to be remembered as synced; and rels to forget.</summary>
    public readonly List<SyncRow> Adopt = new();
    public readonly List<string> Forget = new();

    /// <summary>Ferry's own temp files left over from a run that was cut off.</summary>
    public readonly List<string> TempFiles = new();
    public long SrcFiles, SrcBytes, DstFiles, DstBytes;
    public int Excluded;
    public int DestAffected, SrcAffected;
    public long NeedDest, NeedSrc, FreeDest, FreeSrc;
    public bool GuardTripped;
    public string GuardText = "";

    public int Conflicts => Count(Op.Conflict);
    public bool NothingToDo => Items.Count == 0;
    public int Count(Op op) => Items.Count(i => i.Op == op);
    public long Bytes(Op op) => Items.Where(i => i.Op == op).Sum(i => i.Size);

    /// <summary>What a run would do, in a sentence's worth of parts.</summary>
    public string Summary()
    {
        var parts = new List<string>();
        void Add(Op op, string what, string one)
        {
            int n = Count(op);
            if (n > 0) parts.Add(what + " " + Fmt.Count(n, one));
        }
        Add(Op.Copy, "copy", "new file");
        Add(Op.Update, "update", "file");
        Add(Op.Remove, "set aside", "file");
        Add(Op.MakeDir, "create", "folder");
        Add(Op.RemoveDir, "remove", "empty folder");
        Add(Op.CaseFix, "rename", "item");
        Add(Op.Conflict, "keep both copies of", "conflicting file");
        return string.Join(", ", parts) + ".";
    }
}

/// <summary>One change a run would make.</summary>
public sealed class PlanItem
{
    public Op Op;

    /// <summary>The side that changes.</summary>
    public Side To;
    public string Rel = "";
    public long Size;
    public string Why = "";

    /// <summary>The file copied from, and the one it lands on (ToSize -1: nothing there), as Compare saw them.</summary>
    public long FromSize, FromMtime;
    public long ToSize = -1, ToMtime;

    /// <summary>The name a CaseFix gives it.</summary>
    public string NewName = "";

    /// <summary>Set when carrying the item out also records a conflict.</summary>
    public string ConflictNote = "";

    /// <summary>The size the history shows: the file that goes to the versions area for a removal, the one copied otherwise.</summary>
    public long PutAsideSize => Op == Op.Remove ? ToSize : FromSize;

    /// <summary>The same as the key of the <see cref="RunItem"/> made from it.</summary>
    public string Key => (int)To + "|" + Rel;

    public string Verb => Op switch
    {
        Op.Remove => "Remove", Op.RemoveDir => "Remove folder",
        Op.Copy => "Copy", Op.MakeDir => "Create folder",
        Op.Conflict => "Conflict", Op.CaseFix => "Rename",
        _ => "Update",
    };
}

/// <summary>A file a plan leaves alone, and why.</summary>
public sealed class Skipped
{
    public string Rel = "";
    public Side Side;
    public long Size;
    public string Why = "";
}

/// <summary>A pair as it was when last in step. Times are FILETIME.</summary>
public sealed class SyncRow
{
    public string Rel = "";
    public bool Dir;
    public long SSize, SMtime, DSize, DMtime;

    /// <summary>When the copy at the destination arrived; 0 when not known.</summary>
    public long Arrived;

    /// <summary>When the source's copy was first seen gone; 0 while it is there.</summary>
    public long GoneSince;
}

/// <summary>One run, as the history shows it.</summary>
public sealed class RunRecord
{
    public long Id;
    public string JobId = "", JobName = "", Trigger = "";

    /// <summary>Ended is 0 while the run is under way.</summary>
    public long Started, Ended;
    public string Result = "", Message = "";
    public int Copied, Updated, Removed, Conflicts, Skipped, Errors, Done;
    public long Bytes, CopyMs;

    public long Ms => Ended > 0 ? Ended - Started : 0;

    /// <summary>Bytes a second while copying.</summary>
    public double Speed => CopyMs > 0 ? Bytes * 1000d / CopyMs : 0;
    public bool Ok => Result is "Completed" or "Nothing to do";
}

/// <summary>One line of what a run did.</summary>
public sealed class RunItem
{
    public string Verb = "";
    public Side To;
    public string Rel = "";
    public long Size;
    public string Result = "", Detail = "";
    public long At;

    public string Key => (int)To + "|" + Rel;
}

/// <summary>What <see cref="Runner.Run"/> hands back.</summary>
public sealed class RunOutcome
{
    public readonly RunRecord Record = new();
    public Plan? Plan;
    public bool NeedsApproval, Disconnected;
    public readonly List<RunItem> Items = new();

    /// <summary>Items still open in another program after the retry.</summary>
    public readonly List<PlanItem> InUse = new();
}

/// <summary>A copy kept in a versions area.</summary>
public sealed class VersionRow
{
    public long Id;
    public string JobId = "";
    public Side Side;
    public string Rel = "";
    public long Archived, Arrived, Size, Mtime;
    public string Reason = "";

    /// <summary>Its path within the versions area.</summary>
    public string Store = "";
}

/// <summary>A conflict waiting for a choice.</summary>
public sealed class ConflictRow
{
    public long Id;
    public string JobId = "";
    public long Ts;
    public string Rel = "";
    public string OtherRel = "";
    public string Kind = "";
}
