using System.Diagnostics;
using System.IO;

namespace Ferry.Core;

/// <summary>
/// Carries out a <see cref="Plan"/>: copies, updates, conflicts, versioned deletions and tidy-ups,
/// in the order the plan gives.
///
/// Nothing here decides what should change. The plan is the decision. If the two folders
/// changed between the Compare and the Run, the affected items fail and the next Compare sees
/// the truth — one stale snapshot never becomes a wrong action. That is the whole safety model.
/// </summary>
public static class Runner
{
    /// <summary>
    /// Windows error codes get a short reason a person can act on. Any other error uses the
    /// exception's own message, ending in exactly one full stop.
    /// </summary>
    public static string Plain(Exception e)
    {
        int code = Native.Code(e);
        return code switch
        {
            Native.ErrAccessDenied => "Windows refused access to it.",
            Native.ErrSharing or Native.ErrLock => "It is open in another program.",
            Native.ErrHandleDiskFull or Native.ErrDiskFull => "The drive is full.",
            Native.ErrFileTooLarge => "It is too large for the drive's format.",
            Native.ErrFileNotFound or Native.ErrPathNotFound => "It is no longer there.",
            23 or 1117 => "The drive reported a read or write error (it may be failing).",
            123 or 267 => "The drive does not allow this name.",
            206 => "The path is too long for this drive.",
            _ => e.Message.TrimEnd('.') + ".",
        };
    }

    static Side Other(Side s) => s == Side.Source ? Side.Dest : Side.Source;

    /// <summary>
    /// Error text every run says when one side of the job has gone, so a removable drive being
    /// unplugged never turns up as work to do.
    /// </summary>
    public static string Locate(Job job, out string src, out string dst,
                                out VolumeNow sv, out VolumeNow dv)
    {
        // dst and dv are given values before the source is looked up, so every out value is set
        // even on the early return. A null dv then tells Run which side could not be reached.
        dst = job.Dest; dv = null;
        sv = Volumes.Resolve(job.Source, job.SourceVol, out src, out var problem);
        if (sv == null)
            return problem + " Ferry has stopped and changed nothing: a source that cannot "
                + "be reached is never treated as \"everything was deleted\".";
        if ((dv = Volumes.Resolve(job.Dest, job.DestVol, out dst, out problem)) == null)
            return problem + " Nothing was changed.";

        // Remember which drive each folder was on the first time round.
        job.SourceVol ??= sv.Ref;
        job.DestVol ??= dv.Ref;
        // The same drive found by its identity under another letter: an approved job stays approved.
        bool approved = !job.NeedsReview;
        job.Source = src; job.Dest = dst;
        if (approved) job.R.ApprovedHash = job.Hash();
        return Volumes.Check(job, Array.Empty<Job>());
    }

    public static Plan Compare(Job job, Db db, CancellationToken ct, Action<string> say = null)
    {
        try
        {
            var problem = Locate(job, out var src, out var dst, out var sv, out var dv);
            if (problem != null)
                return new Plan { JobId = job.Id, JobHash = job.Hash(), Mode = job.Mode,
                                  At = Clock.Now, Source = src, Dest = dst, Error = problem };
            return Planner.Build(job, src, dst, sv, dv, db.LoadSync(job.Id), ct, say);
        }
        catch (JobException e)
        {
            return new Plan { JobId = job.Id, JobHash = job.Hash(), Mode = job.Mode,
                              At = Clock.Now, Source = job.Source, Dest = job.Dest, Error = e.Message };
        }
    }

    public static RunOutcome Run(Job job, Db db, RunOptions o)
    {
        var outcome = new RunOutcome();
        var rec = outcome.Record;
        rec.JobId = job.Id; rec.JobName = job.Name; rec.Started = Clock.Now; rec.Trigger = o.Trigger;

        bool background = job.LowPriority;
        string src = "", dst = "";
        if (background) Native.Background(true);
        Native.KeepAwake(true);
        try
        {
            o.Progress.Phase = "Looking for the folders";
            var problem = Locate(job, out src, out dst, out var sv, out var dv);
            if (problem != null)
            {
                // Only a drive that could not be resolved counts as disconnected. A problem
                // reported by Volumes.Check is an ordinary failure.
                outcome.Disconnected = sv == null || dv == null;
                throw new JobException(problem);
            }

            var state = db.LoadSync(job.Id);
            var plan = o.Plan;
            // A plan made earlier is used only if the paths still match (case-insensitive, as
            // Windows paths are) and the job's hash has not changed. Otherwise its items could act
            // on the wrong folders or under old settings.
            if (plan != null &&
                (!plan.Source.Equals(src, StringComparison.OrdinalIgnoreCase) ||
                 !plan.Dest.Equals(dst, StringComparison.OrdinalIgnoreCase) ||
                 plan.JobHash != job.Hash()))
                throw new JobException("The job or its drives have changed since that Compare was made. Run Compare again.");

            o.Progress.Phase = "Comparing";
            plan ??= Planner.Build(job, src, dst, sv, dv, state, o.Control.Ct, t => o.Progress.Current = t);
            outcome.Plan = plan;
            // A non-empty Error means the plan could not be built, so nothing in it is acted on.
            if (plan.Error != "") throw new JobException(plan.Error);
            // The run stops here before any file is touched. NeedsApproval also stops the finally
            // block from saving a history record.
            if (plan.GuardTripped && !o.GuardApproved)
            {
                outcome.NeedsApproval = true;
                rec.Result = "Waiting for approval"; rec.Message = plan.GuardText;
                return outcome;
            }

            // The run gets an id first, so its items can carry it.
            rec.Id = db.SaveRun(rec);

            var ctx = new Ctx
            {
                Job = job, Db = db, Plan = plan, O = o, Out = outcome,
                Src = src, Dst = dst,
                VRoot = Paths.VersionsRoot(dst), Stamp = Versions.Stamp(rec.Started),
                CoarseS = Volumes.Coarse(src, sv), CoarseD = Volumes.Coarse(dst, dv),
                State = state
            };
            // Writes are flushed to disk for removable drives and for jobs that start when a drive
            // connects, because such a drive may be pulled out soon after.
            o.Control.FlushToDisk = dv.Kind == "removable" || job.Trigger.OnConnect;
            // A job may cap its own disk use.
            o.Control.Limit = job.SpeedLimitKb > 0 ? job.SpeedLimitKb * 1024L : 0;
            try { Execute(ctx); }
            finally { ctx.Shadow?.Dispose(); }
        }
        catch (JobException e)
        {
            rec.Result = "Failed"; rec.Message = e.Message;

            // Did we come off because a drive disappeared? Then the message is calm.
            if (src != "" && dst != "" &&
                (Volumes.Identify(Volumes.RootOf(src)) == null || Volumes.Identify(Volumes.RootOf(dst)) == null))
                outcome.Disconnected = true;
        }
        catch (OperationCanceledException)
        {
            rec.Result = "Stopped";
            rec.Message = "Stopped before it finished. Files already copied are complete; the rest will be picked up by the next run.";
        }
        catch (Exception e)
        {
            // Only unexpected exceptions are logged in full. JobException and cancellation
            // messages are already meant for the user.
            Log.Write("Run: " + e);
            rec.Result = "Failed";
            rec.Message = "Something unexpected went wrong: " + e.Message;
        }
        finally
        {
            Native.KeepAwake(false);
            if (background) Native.Background(false);
            // Ended is always at least one tick after Started, so a run's duration is never zero
            // or negative.
            rec.Ended = Math.Max(Clock.Now, rec.Started + 1);

            // A run waiting for approval has no saved record and no items. History is written for
            // every other outcome, and a failure to save it is only logged.
            if (!outcome.NeedsApproval)
                try
                {
                    db.SaveRun(rec);
                    db.SaveRunItems(rec.Id, outcome.Items);
                    db.TrimRunItems(job.Id, keep: 60);
                }
                catch (Exception e) { Log.Write("History: " + e.Message); }
        }
        return outcome;
    }

    /// <summary>All the state one run needs, so the three phases can be separate methods.</summary>
    sealed class Ctx
    {
        public Job Job;
        public Db Db;
        public Plan Plan;
        public RunOptions O;
        public RunOutcome Out;
        public string Src = "", Dst = "";
        public bool CoarseS, CoarseD;
        public string VRoot = "", Stamp = "";
        public Dictionary<string, SyncRow> State;
        public ShadowSession Shadow;      // opened only if something turns out to be in use

        public bool TwoWay => Job.Mode == Mode.TwoWay;
        public string Root(Side s) => s == Side.Dest ? Dst : Src;
        public bool Coarse(Side s) => s == Side.Dest ? CoarseD : CoarseS;
        public Native.AttrData? Stat(Side side, string rel)
        {
            var got = Native.Stat(Paths.Join(Root(side), rel));
            if (got is not { } d) return null;
            // An ExFAT/FAT copy reads its times back in the drive's own coarse steps.
            // Put it on the same grid, or every file on it looks modified forever.
            if (Hooks.IsFat(Root(side))) d.Written = Hooks.FatRound(d.Written) + Hooks.FatShift;
            return d;
        }
        public long Arrived(string rel) => State.TryGetValue(rel, out var r) ? r.Arrived : 0;
        /// <summary>
        /// Put and Drop change the in-memory State and the database together, so the two never
        /// disagree during a run.
        /// </summary>
        public void Put(SyncRow row) { State[row.Rel] = row; Db.PutSync(Job.Id, row); }
        public void Drop(string rel) { State.Remove(rel); Db.DropSync(Job.Id, rel); }
    }

    /// <summary>A file refused for a reason that may go away between one attempt and the next.</summary>
    sealed class SkipItem : Exception
    {
        public bool Retry, Refresh;
        public SkipItem(string why, bool retry = false, bool refresh = false) : base(why)
        { Retry = retry; Refresh = refresh; }
    }

    /// <summary>
    /// Executes the plan: bookkeeping first, then every item, a second try for files that
    /// were in use, and a shadow copy for what is still open if the job asks for it.
    /// </summary>
    static void Execute(Ctx x)
    {
        var plan = x.Plan; var o = x.O; var rec = x.Out.Record; var db = x.Db;
        var p = o.Progress;
        p.FilesTotal = plan.Items.Count;
        // Only operations that move bytes count towards BytesTotal. Removals, renames and new
        // folders add nothing.
        p.BytesTotal = plan.Items.Where(i => i.Op is Op.Copy or Op.Update or Op.Conflict).Sum(i => i.Size);
        o.Control.OnBytes = n => Interlocked.Add(ref p.BytesDone, n);
        p.Phase = "Working";

        // Temp files listed by the plan are deleted before anything new is staged.
        foreach (var f in plan.TempFiles) Copier.TryDelete(f);
        Directory.CreateDirectory(Paths.Lp(x.Dst));

        // One transaction for the whole bookkeeping pass. The file copies themselves are not in it.
        db.Batch(() =>
        {
            foreach (var r in plan.Adopt) x.Put(r);
            foreach (var rel in plan.Forget) x.Drop(rel);
        });

        foreach (var s in plan.Skipped)
            x.Out.Items.Add(new RunItem { Verb = "Leave alone", To = s.Side, Rel = s.Rel, Size = s.Size,
                                          Result = "Skipped", Detail = s.Why });
        rec.Skipped += plan.Skipped.Count;

        var copyWatch = new Stopwatch();
        var again = new List<PlanItem>();
        var refresh = new HashSet<PlanItem>();
        string halted = null;

        void Pass(IEnumerable<PlanItem> items, bool second)
        {
            // Once a stop has been asked for, the retry pass and the shadow pass do nothing.
            if (halted != null) return;
            foreach (var item in items)
            {
                o.Control.Ct.ThrowIfCancellationRequested();
                // Between two files is the one place a run is stopped from outside.
                if ((halted = o.StopBetweenFiles?.Invoke()) != null) return;
                p.Current = item.Rel;
                var ri = new RunItem
                {
                    Verb = item.Verb,
                    To = item.To, Rel = item.Rel, Size = item.PutAsideSize, At = Clock.Now
                };
                try
                {
                    // An item that changed while it was being copied is read once before its
                    // retry. If that read fails, it is only logged.
                    if (refresh.Contains(item))
                        try { Probe.Read(x.Root(item.To), [item.Rel]); }
                        catch (Exception e) { Log.Write("Refresh " + item.Rel + ": " + e.Message); }

                    bool copy = item.Op is Op.Copy or Op.Update or Op.Conflict;
                    if (copy) copyWatch.Start();
                    Do(x, item);
                    if (copy)
                    {
                        copyWatch.Stop();
                        rec.Bytes += item.FromSize;
                        if (item.Op == Op.Conflict) rec.Conflicts++;
                        else if (item.Op == Op.Update) rec.Updated++; else rec.Copied++;
                    }
                    else if (item.Op == Op.Remove || item.Op == Op.RemoveDir) rec.Removed++;

                    ri.Result = "Done"; ri.At = Clock.Now;
                    rec.Done++;
                    x.Out.Items.Add(ri);
                }
                catch (SkipItem e) when (!second && e.Retry)
                {
                    // In use, or a link in the path that was only just made: wait, then try once more
                    ri.Result = "Waiting"; ri.Detail = e.Message;
                    x.Out.Items.Add(ri);
                    again.Add(item);
                    if (e.Refresh) refresh.Add(item);
                    continue;
                }
                catch (SkipItem e)
                {
                    ri.Result = "Skipped"; ri.Detail = e.Message;
                    x.Out.Items.Add(ri);
                    rec.Skipped++;
                    continue;
                }
                catch (Exception e) when (Native.InUse(e))
                {
                    // Open in another program: tried once more after the wait, then left for the shadow copy and a later run
                    ri.Result = second ? "Skipped" : "Waiting"; ri.Detail = Plain(e);
                    x.Out.Items.Add(ri);
                    if (!second) again.Add(item);
                    else { rec.Skipped++; x.Out.InUse.Add(item); }
                    continue;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    ri.Result = "Failed"; ri.Detail = Plain(e);
                    x.Out.Items.Add(ri);
                    rec.Errors++;
                    continue;
                }
                finally
                {
                    // The watch is also stopped here, so an exception from Do never leaves copy
                    // time running.
                    if (item.Op is Op.Copy or Op.Update or Op.Conflict) copyWatch.Stop();
                    // Items marked Waiting are not counted yet. Their retry counts them, so each
                    // file is counted once.
                    if (ri.Result != "Waiting") Interlocked.Increment(ref p.FilesDone);
                }
            }
        }

        Pass(plan.Items, false);

        if (halted == null && again.Count > 0)
        {
            // Wait a little for files that were in use, then try them once more.
            p.Phase = "Waiting to retry files that were in use";
            // The wait ends early if the run is cancelled. The retry pass then throws on its first
            // item.
            o.Control.Ct.WaitHandle.WaitOne(o.RetryDelayMs);
            p.Phase = "Working";
            var retry = again.ToList(); again.Clear();
            Pass(retry, true);
        }

        // Anything still in use gets one more chance, through a VSS snapshot, on a
        // job that asked for it (a live PST or database would otherwise stay behind).
        if (halted == null && x.Out.InUse.Count > 0 && x.Job.ShadowCopy && o.OpenShadow != null)
        {
            // The shadow copy is taken of the source, so only copies and updates that read from
            // the source can use it.
            var asked = x.Out.InUse.Where(i => i.To == Side.Dest && i.Op is Op.Copy or Op.Update).ToList();
            if (asked.Count > 0)
            {
                p.Phase = "Asking Windows for a shadow copy";
                x.Shadow = o.OpenShadow(x.Src);
                if (x.Shadow != null)
                {
                    p.Phase = "Copying open files from the shadow copy";
                    foreach (var item in asked)
                    {
                        o.Control.Ct.ThrowIfCancellationRequested();
                        p.Current = item.Rel;
                        // The item's last history entry is reused, so a file copied here shows
                        // once, as Done, and not as a skip.
                        var ri = x.Out.Items.LastOrDefault(y => y.Key == item.Key);
                        try
                        {
                            copyWatch.Start();
                            Do(x, item);
                            rec.Bytes += item.FromSize;
                            if (item.Op == Op.Copy) rec.Copied++; else rec.Updated++;
                            // The item was counted as skipped when it went into InUse, so that
                            // count is taken back.
                            rec.Skipped--;
                            if (ri != null) { ri.Result = "Done"; ri.Detail = "Copied from a shadow copy because the file was open in another program."; }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception e)
                        {
                            // If the shadow read also fails, the item stays Skipped and only its
                            // detail changes.
                            if (ri != null)
                                ri.Detail = "Open in another program, and the shadow copy could not be read either: " +
                                            (e is SkipItem k ? k.Message : Plain(e));
                        }
                        finally { copyWatch.Stop(); }
                    }
                }
            }
        }
        rec.CopyMs = copyWatch.ElapsedMilliseconds;

        if (halted != null)
        {
            rec.Result = "Stopped"; rec.Message = halted;
            return;
        }
        // Skips whose reason starts with "A link" or "An online-only" do not mark the run as
        // having problems. "Leave alone" entries are excluded from the item check because
        // plan.Skipped already covers them.
        if (rec.Errors > 0 || plan.Skipped.Any(s => !s.Why.StartsWith("A link", StringComparison.Ordinal) &&
                                                     !s.Why.StartsWith("An online-only", StringComparison.Ordinal))
            || x.Out.Items.Any(i => i.Result == "Skipped" && i.Verb != "Leave alone"))
        {
            rec.Result = "Completed with problems";
            rec.Message = Tally(rec) + (rec.Errors > 0 ? $" {Fmt.Count(rec.Errors, "file")} failed." : "")
                + (rec.Skipped > 0 ? $" {rec.Skipped:N0} left alone; the history says why." : "");
            return;
        }
        // This is reached only with no errors and no counted skips.
        if (plan.Items.Count == 0)
        {
            rec.Result = "Nothing to do";
            rec.Message = "Everything was already up to date." + (rec.Skipped > 0 ? $" {rec.Skipped:N0} left alone; the history says why." : "");
            return;
        }
        rec.Result = "Completed";
        rec.Message = Tally(rec) + (rec.Skipped > 0 ? $" {rec.Skipped:N0} left alone; the history says why." : "");
    }

    static string Tally(RunRecord r)
    {
        var bits = new List<string>();
        if (r.Copied > 0) bits.Add($"{r.Copied:N0} copied");
        if (r.Updated > 0) bits.Add($"{r.Updated:N0} updated");
        if (r.Removed > 0) bits.Add($"{r.Removed:N0} removed (kept in versions)");
        if (r.Conflicts > 0) bits.Add(Fmt.Count(r.Conflicts, "conflict") + " to review");
        string text = bits.Count == 0 ? "No files needed copying" : string.Join(", ", bits);
        // text always has at least one character, because it is either the joined parts or the
        // fixed sentence.
        return char.ToUpperInvariant(text[0]) + text[1..] + (r.Bytes > 0 ? " (" + Fmt.Size(r.Bytes) + ")." : ".");
    }

    /// <summary>Do one step. Throws <see cref="SkipItem"/> for "not now, count it and move on".</summary>
    static void Do(Ctx x, PlanItem item)
    {
        switch (item.Op)
        {
            case Op.CaseFix: CaseFix(x, item); break;
            case Op.Remove: Remove(x, item); break;
            case Op.RemoveDir: RemoveDir(x, item); break;
            case Op.MakeDir: MakeDir(x, item); break;
            case Op.Copy: case Op.Update: Copy(x, item); break;
            case Op.Conflict: Conflict(x, item); break;
        }
    }

    /// <summary>
    /// Rename a file or folder to the other side's spelling. No copy, nothing to version:
    /// the file does not change, only its name, and a reversible rename needs nothing else.
    /// </summary>
    static void CaseFix(Ctx x, PlanItem item)
    {
        string from = Paths.Join(x.Root(item.To), item.Rel);
        string dir = Paths.Parent(item.Rel);
        string now = dir == "" ? item.NewName : dir + "\\" + item.NewName;
        if (Native.Stat(from) == null)
            throw new SkipItem("It is no longer there.");

        // The recorded row follows the new spelling when the destination was renamed.
        Native.Move(from, Paths.Join(x.Root(item.To), now));
        if (x.State.TryGetValue(item.Rel, out var row))
        {
            // Only a rename on the destination changes the row's Rel. A rename on the source keeps
            // the row under its old spelling.
            row.Rel = item.To == Side.Dest ? now : row.Rel;
            x.Put(row);
        }
    }

    /// <summary>
    /// Checks that the file is still the one Compare saw. Throws <see cref="SkipItem"/> if it is
    /// gone, is a folder now, or has changed.
    /// </summary>
    static Native.AttrData Expect(Ctx x, Side side, string rel, long size, long mtime, bool reading = false)
    {
        // Only a changed file on the reading side is retried (with a read first). A changed target
        // is skipped at once, so nothing is written over a newer edit.
        if (x.Stat(side, rel) is not { } a || (a.Attributes & (uint)FileAttributes.Directory) != 0)
            throw new SkipItem("It is no longer there. The next run will look again.");
        if (!Volumes.Same(a.Size, a.Written, size, mtime, x.Coarse(side)))
            throw new SkipItem("It changed after Compare looked at it, so it was left alone. The next run will pick it up.",
                               retry: reading, refresh: reading);
        return a;
    }

    /// <summary>Put a removed file into the versions folder and forget it.</summary>
    static void Remove(Ctx x, PlanItem item)
    {
        Expect(x, item.To, item.Rel, item.ToSize, item.ToMtime);
        Versions.Archive(x.Job, x.Db, item.To, x.Root(item.To), x.VRoot, x.Stamp, item.Rel, item.Why,
                         item.To == Side.Dest ? x.Arrived(item.Rel) : 0L, x.O.Control);
        x.Drop(item.Rel);
    }

    /// <summary>Remove a folder that is already empty after its files went. Never a recursive delete.</summary>
    static void RemoveDir(Ctx x, PlanItem item)
    {
        string path = Paths.Join(x.Root(item.To), item.Rel);
        // A folder that is already gone only needs its row forgotten.
        if (!Native.DirExists(path)) { x.Drop(item.Rel); return; }

        var entries = Directory.EnumerateFileSystemEntries(Paths.Lp(path)).ToList();
        var left = new List<string>();
        foreach (var e in entries)
        {
            string name = Path.GetFileName(e);
            // Only files the job excludes may be left behind: a sub-folder or any other file
            // means the folder is not really empty, so leave it be.
            if (Native.DirExists(e) || !x.Job.Filters.Exclude.Any(p => System.IO.Enumeration.FileSystemName
                                                .MatchesSimpleExpression(p.Trim(), name, true)))
                throw new SkipItem("The folder is not empty, so it was left in place.");
            left.Add(name);
        }
        // Excluded leftovers go to the versions folder first, so the non-recursive Delete below
        // finds the folder empty.
        foreach (var name in left)
            Versions.Archive(x.Job, x.Db, item.To, x.Root(item.To), x.VRoot, x.Stamp,
                             item.Rel + "\\" + name, "Left behind in a removed folder", 0, x.O.Control);

        // Windows will not delete a read-only folder, so take the flag off first.
        var dir = new DirectoryInfo(Paths.Lp(path));
        if ((dir.Attributes & FileAttributes.ReadOnly) != 0)
            dir.Attributes &= ~FileAttributes.ReadOnly;

        // The delete is not recursive. If something appears after the check, it throws, and Pass
        // records the item as failed.
        Directory.Delete(Paths.Lp(path));
        x.Drop(item.Rel);
    }

    static void MakeDir(Ctx x, PlanItem item)
    {
        string path = Paths.Join(x.Root(item.To), item.Rel);
        Directory.CreateDirectory(Paths.Lp(path));
        // Take the other side's hidden and system flags so a hidden folder stays hidden
        // on the mirror. Read-only is not copied. A read failure on the other side just leaves what is there.
        if (Native.Stat(Paths.Join(x.Root(Other(item.To)), item.Rel)) is { } other)
        {
            uint keep = other.Attributes & (uint)(FileAttributes.Hidden | FileAttributes.System);
            // Directory is put back alongside Hidden and System, because SetAttributes replaces
            // every flag.
            if (keep != 0) File.SetAttributes(Paths.Lp(path), (FileAttributes)(keep | (uint)FileAttributes.Directory));
            // Copying the times is best effort. A failure still leaves the folder made and
            // tracked.
            try { Native.SetTimes(path, other.Created, other.Written); } catch { }
        }
        // Folders are tracked too, so emptying one later can tell "me, just now" from
        // "the other side beat me to it".
        x.Put(new SyncRow { Rel = item.Rel, Dir = true });
    }

    /// <summary>
    /// Copy a file into a sibling temp name, verify it (size, timestamps, optionally a
    /// content hash), give it the source's timestamps, and hand back the temp file.
    /// </summary>
    static (string Temp, Native.AttrData Attr) Stage(Ctx x, Side fromSide, string fromRel, string toDir, Native.AttrData seen)
    {
        string from = Paths.Join(x.Root(fromSide), fromRel);
        // Only reads from the source side go through the shadow copy, because the shadow is opened
        // on the source.
        string read = x.Shadow != null && fromSide == Side.Source ? x.Shadow.Map(from) : from;
        Directory.CreateDirectory(Paths.Lp(toDir));
        string temp = Paths.Join(toDir, Paths.NewTempName());
        try
        {
            byte[] hash = Copier.CopyTo(read, temp, x.Job.Verify, x.O.Control);
            Hooks.AfterCopy?.Invoke(temp);

            // The times come from the path actually read, without the FAT grid. They are rounded
            // only for the target below.
            if (Native.Stat(read) is not { } now)
                throw new SkipItem("It disappeared while it was being copied. The next run will look again.", retry: true);

            // A copy read from a shadow copy cannot change under it; otherwise make sure the
            // original did not change while it was being copied.
            if (x.Shadow == null)
            {
                // x.Stat puts times on the same grid as seen, so a source on FAT is not mistaken
                // for a file that changed.
                var again = x.Stat(fromSide, fromRel);
                if (again is not { } v || v.Size != seen.Size || v.Written != seen.Written)
                    throw new SkipItem("It changed while it was being copied, so the copy was thrown away. Ferry will try again.",
                                       retry: true, refresh: true);
            }

            // With verification on, the copy is read back and compared with the hash taken while copying.
            if (x.Job.Verify && !hash.AsSpan().SequenceEqual(Copier.HashFile(temp, x.O.Control, true)))
                throw new IOException("The copy of " + fromRel + " did not match the original when it was read back (checksum mismatch). The copy was thrown away; the file in place was not touched.");

            // Some drives do not keep full clock precision. On FAT writes snap to 2 seconds,
            // so the file that lands there would still differ from the source, and the next run
            // would copy it all over again. Write times in what the target keeps.
            long wrote = Hooks.IsFat(toDir) ? Hooks.FatRound(now.Written) : now.Written;
            Native.SetTimes(temp, now.Created, wrote);
            return (temp, now);
        }
        catch { Copier.TryDelete(temp); throw; }
    }

    static void Copy(Ctx x, PlanItem item)
    {
        var to = item.To; var from = to == Side.Dest ? Side.Source : Side.Dest;

        // Both sides are checked against what Compare saw first. The bytes land in a temp
        // file beside the real one.
        var seen = Expect(x, from, item.Rel, item.FromSize, item.FromMtime, reading: true);
        var dest = x.Stat(to, item.Rel);
        // A negative ToSize means nothing was at the target when Compare looked.
        if (item.ToSize < 0)
        {
            if (dest != null)
                throw new SkipItem("Something appeared in its place after Compare looked, so nothing was copied over it. The next run will compare the two.");
        }
        else Expect(x, to, item.Rel, item.ToSize, item.ToMtime);

        string final = Paths.Join(x.Root(to), item.Rel);
        var (temp, src) = Stage(x, from, item.Rel, Path.GetDirectoryName(final), seen);
        try
        {
            // The file being replaced goes to the versions folder first.
            if (dest != null)
                Versions.Archive(x.Job, x.Db, to, x.Root(to), x.VRoot, x.Stamp, item.Rel,
                                 to == Side.Dest ? "Replaced by a newer copy from the source"
                                                 : "Replaced by a newer copy from the destination",
                                 to == Side.Dest ? x.Arrived(item.Rel) : 0L, x.O.Control);
            Native.Move(temp, final);
        }
        catch { Copier.TryDelete(temp); throw; }

        // Give the copy the attributes it should carry over from the file it came from.
        File.SetAttributes(Paths.Lp(final), Copier.Carry(src.Attributes));
        // A file written to the destination gets a new arrival time. Copying back to the source
        // keeps the arrival already recorded.
        Record(x, item.Rel, to == Side.Dest ? Clock.Now : x.Arrived(item.Rel));
        if (item.ConflictNote != "")
            x.Db.AddConflict(new ConflictRow { JobId = x.Job.Id, Ts = Clock.Now, Rel = item.Rel, Kind = item.ConflictNote });
    }

    static void Record(Ctx x, string rel, long arrived)
    {
        // A row is written only when both sides can be read. Otherwise the next Compare decides
        // from scratch.
        if (x.Stat(Side.Source, rel) is not { } s || x.Stat(Side.Dest, rel) is not { } d) return;
        x.Put(new SyncRow { Rel = rel, SSize = s.Size, SMtime = s.Written, DSize = d.Size, DMtime = d.Written, Arrived = arrived });
    }

    static void Conflict(Ctx x, PlanItem item)
    {
        // Rename-beside-the-original: the source copy takes the original name, the
        // destination copy is renamed beside it. Both files kept, on both sides.
        var s = Expect(x, Side.Source, item.Rel, item.FromSize, item.FromMtime);
        var dst = Expect(x, Side.Dest, item.Rel, item.ToSize, item.ToMtime);

        string leaf = Paths.Leaf(item.Rel);
        string parent = Paths.Parent(item.Rel);
        int dot = leaf.LastIndexOf('.');
        string stem = dot > 0 ? leaf[..dot] : leaf;
        string ext = dot > 0 ? leaf[dot..] : "";
        string savedName = "";
        // The first name free on both sides is used. For example, a.txt becomes "a (conflict
        // yyyy-MM-dd HH.mm, destination copy).txt", then "... destination copy 2).txt", and so on.
        // A name whose only dot comes first, like ".gitignore", has no extension split off.
        for (int n = 1; ; n++)
        {
            string candidate = $"{stem} (conflict {Clock.LocalNow:yyyy-MM-dd HH.mm}, destination copy{(n > 1 ? " " + n : "")}){ext}";
            savedName = parent == "" ? candidate : parent + "\\" + candidate;
            if (Native.Stat(Paths.Join(x.Src, savedName)) == null && Native.Stat(Paths.Join(x.Dst, savedName)) == null) break;
        }
        string srcTarget = Paths.Join(x.Src, savedName);
        string dstPath = Paths.Join(x.Dst, item.Rel);
        string dstTarget = Paths.Join(x.Dst, savedName);

        // The source stream stays first: it is where the original name goes.
        var (srcTemp, sAttr) = Stage(x, Side.Source, item.Rel, Path.GetDirectoryName(dstPath), s);
        string dstTemp;
        Native.AttrData dAttr;
        try { (dstTemp, dAttr) = Stage(x, Side.Dest, item.Rel, Path.GetDirectoryName(srcTarget), dst); }
        catch { Copier.TryDelete(srcTemp); throw; }

        try
        {
            // dst.Attributes is passed so the flags seen by Compare are cleared before the
            // destination file is renamed.
            Copier.Unprotect(dstPath, dst.Attributes);
            // The order matters: the destination file must leave its name before the source copy
            // can take it.
            Native.Move(dstPath, dstTarget);            // the destination copy keeps its own bytes
            Native.Move(srcTemp, dstPath);              // and the source copy takes the name
            Native.Move(dstTemp, srcTarget);
        }
        catch
        {
            Copier.TryDelete(srcTemp);
            Copier.TryDelete(dstTemp);
            throw;
        }

        // Both sides keep their own flags: the source's edit holds dstPath, the displaced destination copy is renamed beside it with its own.
        File.SetAttributes(Paths.Lp(dstPath), Copier.Carry(sAttr.Attributes));
        File.SetAttributes(Paths.Lp(srcTarget), Copier.Carry(dAttr.Attributes));

        // The original name now holds a new arrival; the renamed copy keeps the old arrival time.
        long keptArrived = x.Arrived(item.Rel);
        Record(x, item.Rel, Clock.Now);
        Record(x, savedName, keptArrived);
        x.Db.AddConflict(new ConflictRow { JobId = x.Job.Id, Ts = Clock.Now, Rel = item.Rel,
                                           OtherRel = savedName, Kind = item.ConflictNote });
    }
}
