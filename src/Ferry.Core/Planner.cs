/*
 * Builds a plan of what a sync run would change, and changes nothing while doing so. Build stops
 * early with plan.Error when the source is missing or empty, or when a two-way destination has
 * gone or been emptied while state still remembers files. Otherwise it scans both sides and walks
 * every name found in either tree or in the remembered state. Each name becomes plan items, rows
 * in plan.Adopt or plan.Forget, or a skip. Order then sorts the items, and Guards totals what they
 * replace and need, which can set GuardTripped or Error.
 */
namespace Ferry.Core;

/// <summary>The plan is a plain list of everything a run would change. It is built without changing
/// anything.</summary>
public static class Planner
{
    /// <summary>
    /// Milliseconds in a day (86,400 s × 1000), used to turn DeleteAfterDays into milliseconds and
    /// elapsed milliseconds back into whole days.
    /// </summary>
    const long DayMs = 86_400_000L;

    public static Plan Build(Job job, string src, string dst, VolumeNow? sv, VolumeNow? dv,
        Dictionary<string, SyncRow> state, CancellationToken ct, Action<string>? say = null)
    {
        // A single timestamp for the whole plan, so the GoneSince stamps written and the deletion
        // ages checked below all measure from the same moment.
        long now = Clock.Now;
        var plan = new Plan { JobId = job.Id, JobHash = job.Hash(), Mode = job.Mode, At = now, Source = src, Dest = dst };
        bool twoWay = job.Mode == Mode.TwoWay;
        // Counts only remembered files, not folders; it feeds the error messages and the two-way
        // guard against a vanished destination.
        int last = state.Values.Count(r => !r.Dir);

        // Records the entry's current size and modified time as ToSize and ToMtime, describing the
        // copy that is about to be removed.
        PlanItem RemoveAt(Side side, string rel, Entry e, string why) => new() { Op = Op.Remove, To = side, Rel = rel, Size = e.Size, Why = why, ToSize = e.Size, ToMtime = e.Mtime };

        // Checked before any scanning, so a missing source never reaches the comparison, where
        // every remembered file would look deleted.
        if (!Native.DirExists(src))
        {
            plan.Error = $"The source folder {src} is not there. Ferry has stopped and changed nothing: a missing source is never treated as \"everything was deleted\".";
            return plan;
        }
        say?.Invoke("Reading the source…");
        Tree s = Scanner.Scan(src, Side.Source, job.Filters, job.IncludeCloud, ct, n => say?.Invoke($"Reading the source… {n:N0} files"));
        if (s.TopCount == 0)
        {
            // The count of files from last time is added only when state remembers at least one
            // file.
            plan.Error = $"The source folder {src} is empty. Ferry has stopped and changed nothing: an empty source is never treated as \"everything was deleted\"." + (last > 0 ? $" Last time it held {last:N0} files." : "");
            return plan;
        }
        say?.Invoke("Reading the destination…");
        // A destination that is missing or empty is not an error by itself. In the one-way modes
        // every source file simply becomes a copy.
        Tree d = Scanner.Scan(dst, Side.Dest, job.Filters, job.IncludeCloud, ct, n => say?.Invoke($"Reading the destination… {n:N0} files"));

        // In a two-way sync a destination that has vanished or been emptied while Ferry remembers
        // files would become deletions at the source, so it is stopped for a look instead.
        if (twoWay && last > 0 && (!d.Exists || d.TopCount == 0))
        {
            plan.Error = $"The destination folder {dst} is {(d.Exists ? "empty" : "not there")}, although Ferry synced {last:N0} files with it last time. " +
                "In a two-way sync that would delete them from the source too, so Ferry has stopped and changed nothing. If the folder really was emptied on purpose, use \"Forget the last synced state\" on the job and run Compare again.";
            return plan;
        }

        // These totals are the denominators for the percentage checks in Guards.
        plan.SrcFiles = s.Files; plan.SrcBytes = s.Bytes; plan.DstFiles = d.Files; plan.DstBytes = d.Bytes;
        plan.Excluded = s.Excluded;
        plan.Skipped.AddRange(s.Skips); plan.Skipped.AddRange(d.Skips);
        plan.TempFiles.AddRange(d.TempFiles);
        // Source temp files are listed only in two-way mode, the only mode whose items can target
        // the source.
        if (twoWay) plan.TempFiles.AddRange(s.TempFiles);

        // srcCoarse and dstCoarse are used when a side is compared with its own remembered values.
        // coarse, true if either side is coarse, is used when the two sides are compared with each
        // other.
        bool srcCoarse = Volumes.Coarse(src, sv), dstCoarse = Volumes.Coarse(dst, dv);
        bool coarse = srcCoarse || dstCoarse;
        // Only a known destination volume can trigger the FAT size check. The file system name is
        // matched without regard to case.
        bool fat = dv != null && (dv.Fs.Equals("FAT32", StringComparison.OrdinalIgnoreCase) || dv.Fs.Equals("FAT", StringComparison.OrdinalIgnoreCase));

        // A name that is a file on one side and a folder on the other must not be touched, and
        // neither must anything below it.
        var clash = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Sorted ordinal and case-insensitive, so names differing only in case share one key. A
        // parent always sorts before its children ("a" before "a\b"), so a clash found on a folder
        // is already in the set when its contents come up.
        var all = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        all.UnionWith(s.Items.Keys); all.UnionWith(d.Items.Keys); all.UnionWith(state.Keys);
        say?.Invoke("Comparing…");
        bool UnderClash(string rel)
        {
            // Walks each ancestor by cutting at backslashes from the right. For "a\b\c.txt" it
            // checks "a\b", then "a". i > 0 means a leading backslash never yields an empty
            // ancestor.
            if (clash.Count == 0) return false;
            for (int i = rel.LastIndexOf('\\'); i > 0; i = rel.LastIndexOf('\\', i - 1))
                if (clash.Contains(rel[..i])) return true;
            return false;
        }

        // Compares the two copies byte for byte; null when one of them is open in another program.
        bool? CompareContent(string rel, Entry a, Entry b)
        {
            say?.Invoke("Comparing contents: " + rel);
            // Each side is opened by its own spelling of the name, because the loop key may differ
            // from both in capitalisation.
            return Copier.SameContent(Paths.Join(src, a.Rel), Paths.Join(dst, b.Rel), ct);
        }

        // Records the pair as in sync, unless the remembered row already says exactly that.
        void Remember(string key, Entry a, Entry b, SyncRow? r)
        {
            // Nothing is added when the row already matches both sides, has no GoneSince and has
            // the same spelling. Otherwise a fresh row is written that keeps only Arrived from the
            // old one.
            if (r != null && !r.Dir && r.SSize == a.Size && r.SMtime == a.Mtime && r.DSize == b.Size && r.DMtime == b.Mtime
                && r.GoneSince == 0 && r.Rel == a.Rel)
                return;
            plan.Adopt.Add(new SyncRow { Rel = a.Rel, SSize = a.Size, SMtime = a.Mtime, DSize = b.Size, DMtime = b.Mtime, Arrived = r?.Arrived ?? 0 });
        }

        foreach (string rel in all)
        {
            ct.ThrowIfCancellationRequested();
            // Protected names and anything below a clash are left out entirely. They are not
            // copied, adopted or forgotten.
            if (s.Protected(rel) || d.Protected(rel) || UnderClash(rel)) continue;
            s.Items.TryGetValue(rel, out var S); d.Items.TryGetValue(rel, out var D); state.TryGetValue(rel, out var R);
            string shown = S?.Rel ?? D?.Rel ?? rel;

            // A name known only to the remembered state has nothing left on either side, so only
            // its row is dropped.
            if (S == null && D == null) { plan.Forget.Add(rel); continue; }

            // A file on one side and a folder on the other: a mirror replaces the destination's, other modes leave both.
            if (S != null && D != null && S.Dir != D.Dir)
            {
                if (job.Mode == Mode.Mirror)
                {
                    if (D.Dir)
                    {
                        // Order later runs RemoveDir before Copy and Remove before MakeDir, so the
                        // old item is cleared before its replacement arrives.
                        plan.Items.Add(new PlanItem { Op = Op.RemoveDir, To = Side.Dest, Rel = D.Rel, Why = "A file has this name at the source." });
                        plan.Items.Add(CopyItem(Side.Dest, S.Rel, S, null, "New at the source (replaces a folder of the same name)."));
                    }
                    else
                    {
                        plan.Items.Add(RemoveAt(Side.Dest, D.Rel, D, "A folder has this name at the source."));
                        plan.Items.Add(new PlanItem { Op = Op.MakeDir, To = Side.Dest, Rel = S.Rel, Why = "New folder at the source." });
                    }
                }
                else
                {
                    // Marking the name here makes UnderClash skip everything under it later in the
                    // sorted walk.
                    clash.Add(rel);
                    plan.Skipped.Add(new Skipped { Rel = shown, Side = Side.Dest, Why = "This name is a file on one side and a folder on the other. Ferry leaves both alone; rename one of them." });
                }
                continue;
            }

            // When both sides are present they agree on Dir here, because a mismatch was handled
            // just above.
            bool dir = S != null ? S.Dir : D!.Dir;
            // Name that only differs in capitalisation: follow the side whose name changed since last time.
            if (S != null && D != null && Paths.Leaf(S.Rel) != Paths.Leaf(D.Rel))
            {
                string newer = Paths.Leaf(S.Rel), atDest = Paths.Leaf(D.Rel), was = R == null ? "" : Paths.Leaf(R.Rel);
                // One-way modes always give the destination the source's spelling. In two-way mode
                // the side whose name still matches the remembered one is renamed. Example:
                // remembered "Report.txt", source "report.txt", destination "Report.txt" renames
                // the destination to "report.txt". With no record, or neither side matching,
                // nothing is renamed. Either way the name then goes on to the content checks
                // below.
                if (!twoWay || was == atDest)
                    plan.Items.Add(new PlanItem { Op = Op.CaseFix, To = Side.Dest, Rel = D.Rel, NewName = newer, Why = $"Renamed at the source: \"{atDest}\" is now \"{newer}\"." });
                else if (was == newer)
                    plan.Items.Add(new PlanItem { Op = Op.CaseFix, To = Side.Source, Rel = S.Rel, NewName = atDest, Why = $"Renamed at the destination: \"{newer}\" is now \"{atDest}\"." });
            }

            // ---- Folders ---------------------------------------------------
            if (dir)
            {
                if (S != null && D != null)
                {
                    // A folder present on both sides is adopted unless it is already remembered as
                    // a folder.
                    if (R == null || !R.Dir) plan.Adopt.Add(new SyncRow { Rel = S.Rel, Dir = true });
                }
                else if (S != null)
                {
                    // A folder remembered from the last two-way sync and now missing at the
                    // destination was removed there. Without such a record it is treated as new.
                    if (twoWay && R != null && R.Dir) plan.Items.Add(new PlanItem { Op = Op.RemoveDir, To = Side.Source, Rel = S.Rel, Why = "The folder was removed at the destination." });
                    else plan.Items.Add(new PlanItem { Op = Op.MakeDir, To = Side.Dest, Rel = S.Rel, Why = "New folder at the source." });
                }
                else
                {
                    // A plain one-way sync leaves a destination-only folder alone. A two-way sync
                    // without a record creates it at the source.
                    if (job.Mode == Mode.Mirror || (twoWay && R != null && R.Dir)) plan.Items.Add(new PlanItem { Op = Op.RemoveDir, To = Side.Dest, Rel = D!.Rel, Why = "The folder was removed at the source." });
                    else if (twoWay) plan.Items.Add(new PlanItem { Op = Op.MakeDir, To = Side.Source, Rel = D!.Rel, Why = "New folder at the destination." });
                }
                continue;
            }

            // ---- Files that are four gigabytes or larger on a FAT32 destination ---
            if (fat && S != null && S.Size >= 4294967295L && (D == null || D.Size != S.Size))
            {
                // A same-size copy already at the destination is not skipped here; it falls
                // through to the normal comparison.
                plan.Skipped.Add(new Skipped { Rel = shown, Side = Side.Source, Size = S.Size, Why = "This file is 4 GB or larger, and the destination drive's format (FAT32) cannot hold files that big. Formatting the drive as exFAT or NTFS removes the limit." });
                continue;
            }

            if (!twoWay)
            {
                // ---- One-way sync and mirror -----------------------------------
                if (S != null && D == null)
                    plan.Items.Add(CopyItem(Side.Dest, S.Rel, S, null, "New at the source."));
                else if (S != null && D != null)
                {
                    bool same;
                    // Contents are compared only when sizes match, because different sizes already
                    // show the files differ.
                    if (job.Checksum && S.Size == D.Size)
                    {
                        bool? equal = CompareContent(shown, S, D);
                        if (equal == null)
                        {
                            // Nothing is adopted or copied for this name, so the next run compares
                            // it again.
                            plan.Skipped.Add(new Skipped { Rel = shown, Side = Side.Source, Size = S.Size, Why = "The contents could not be compared because the file is open in another program. It will be looked at again next time." });
                            continue;
                        }
                        same = equal.Value;
                    }
                    else same = Volumes.Same(S.Size, S.Mtime, D.Size, D.Mtime, coarse);
                    // The reason text reports a size difference first, then contents or modified
                    // time depending on whether checksums are on.
                    if (same) Remember(rel, S, D, R);
                    else plan.Items.Add(CopyItem(Side.Dest, S.Rel, S, D, S.Size != D.Size ? "Changed at the source (the size differs)."
                        : job.Checksum ? "Changed at the source (the contents differ)." : "Changed at the source (the modified time differs)."));
                }
                else if (job.Mode == Mode.Mirror)
                    plan.Items.Add(RemoveAt(Side.Dest, D!.Rel, D, "Not at the source. It moves to the versions area."));
                else if (R != null && !R.Dir)
                {
                    // Deleted from the source: removed once the job's waiting time has passed, until then remembered as gone.
                    long obs = R.GoneSince > 0 ? R.GoneSince : now;
                    // A negative DeleteAfterDays never removes anything, and 0 removes at once.
                    // Example: a 7-day wait with GoneSince 10 days back gives 10 × DayMs ≥ 7 ×
                    // DayMs, so the file is removed as "10 days ago". Otherwise the first miss
                    // stamps GoneSince with now, and later misses leave the stamp as it is.
                    // Destination-only files with no record are never touched.
                    if (job.DeleteAfterDays >= 0 && now - obs >= job.DeleteAfterDays * DayMs)
                        plan.Items.Add(RemoveAt(Side.Dest, D!.Rel, D, job.DeleteAfterDays == 0
                            ? "Deleted from the source. It moves to the versions area."
                            : "Deleted from the source " + Fmt.Count((now - obs) / DayMs, "day", null) + " ago. It moves to the versions area."));
                    else if (R.GoneSince == 0)
                        plan.Adopt.Add(new SyncRow { Rel = R.Rel, SSize = R.SSize, SMtime = R.SMtime, DSize = D!.Size, DMtime = D.Mtime, Arrived = R.Arrived, GoneSince = now });
                }
                continue;
            }

            // ---- Two-way sync, a name with no record of the last sync -------------
            if (R == null || R.Dir)
            {
                if (S != null && D != null)
                {
                    // With no record, matching size and time count as equal, equal sizes are
                    // settled by content, and different sizes are different. A difference becomes
                    // a conflict whose Size covers both copies.
                    bool? same = Volumes.Same(S.Size, S.Mtime, D.Size, D.Mtime, coarse) ? true : S.Size == D.Size ? CompareContent(shown, S, D) : false;
                    if (same == null) plan.Skipped.Add(new Skipped { Rel = shown, Side = Side.Source, Size = S.Size, Why = "The two copies could not be compared because the file is open in another program. It will be looked at again next time." });
                    else if (same.Value) Remember(rel, S, D, null);
                    else plan.Items.Add(new PlanItem { Op = Op.Conflict, To = Side.Dest, Rel = S.Rel, Size = S.Size + D.Size, FromSize = S.Size, FromMtime = S.Mtime, ToSize = D.Size, ToMtime = D.Mtime, Why = "Different on the two sides, and Ferry has no record of either. Both are kept.", ConflictNote = "New on both sides with different contents" });
                }
                else if (S != null) plan.Items.Add(CopyItem(Side.Dest, S.Rel, S, null, "New at the source."));
                else plan.Items.Add(CopyItem(Side.Source, D!.Rel, D, null, "New at the destination."));
                continue;
            }

            // ---- Two-way sync ------------------------------------------------------
            bool srcChanged = S != null && !Volumes.Same(S.Size, S.Mtime, R.SSize, R.SMtime, srcCoarse);
            // Each side is compared with its own remembered values and uses its own coarseness. A
            // missing side counts as unchanged.
            bool dstChanged = D != null && !Volumes.Same(D.Size, D.Mtime, R.DSize, R.DMtime, dstCoarse);

            if (S != null && D != null)
            {
                // With only one side changed, that side's copy overwrites the other one, and both
                // directions use the source spelling S.Rel. With neither changed, a row is written
                // only when the remembered spelling differs.
                if (!srcChanged && !dstChanged) { if (R.Rel != S.Rel) Remember(rel, S, D, R); }
                else if (srcChanged && !dstChanged) plan.Items.Add(CopyItem(Side.Dest, S.Rel, S, D, "Changed at the source."));
                else if (dstChanged && !srcChanged) plan.Items.Add(CopyItem(Side.Source, S.Rel, D, S, "Changed at the destination."));
                else
                {
                    // When both sides changed but ended up identical, the pair is simply adopted
                    // instead of raising a conflict.
                    bool? same = Volumes.Same(S.Size, S.Mtime, D.Size, D.Mtime, coarse) ? true : S.Size == D.Size ? CompareContent(shown, S, D) : false;
                    if (same == null) plan.Skipped.Add(new Skipped { Rel = shown, Side = Side.Source, Size = S.Size, Why = "Changed on both sides, and the two copies could not be compared because the file is open in another program. It will be looked at again next time." });
                    else if (same.Value) Remember(rel, S, D, R);
                    else plan.Items.Add(new PlanItem { Op = Op.Conflict, To = Side.Dest, Rel = S.Rel, Size = S.Size + D.Size, FromSize = S.Size, FromMtime = S.Mtime, ToSize = D.Size, ToMtime = D.Mtime, Why = "Changed on both sides since the last sync. Both are kept.", ConflictNote = "Changed on both sides" });
                }
                continue;
            }

            // Gone from one side since the last sync: a copy changed since then is kept and copied back.
            if (S != null)
            {
                // The file is missing at the destination but has a record. If the source copy
                // changed since the last sync it wins and is copied back; otherwise the deletion
                // is carried to the source.
                if (srcChanged) plan.Items.Add(CopyItem(Side.Dest, S.Rel, S, null, "Deleted at the destination but changed at the source. The changed file is kept and copied back.", "Deleted at the destination, changed at the source"));
                else plan.Items.Add(RemoveAt(Side.Source, S.Rel, S, "Deleted at the destination. It moves to the versions area."));
            }
            else
            {
                // Mirror of the case above, with the roles of the two sides swapped.
                if (dstChanged) plan.Items.Add(CopyItem(Side.Source, D!.Rel, D, null, "Deleted at the source but changed at the destination. The changed file is kept and copied back.", "Deleted at the source, changed at the destination"));
                else plan.Items.Add(RemoveAt(Side.Dest, D!.Rel, D, "Deleted at the source. It moves to the versions area."));
            }
        }

        // With include filters, a new folder is only made when an included file is going to live in it.
        if (job.Filters.OnlyExtensions.Count > 0 || job.Filters.Include.Any(i => i.Trim() != ""))
        {
            HashSet<string> Homes(Tree t)
            {
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Collects every ancestor folder of each file in the tree. The inner loop stops
                // once an ancestor is already in the set, since everything above it was added
                // then. With "a\b\x" and then "a\y", the second file stops at "a".
                foreach (Entry e in t.Items.Values)
                    if (!e.Dir)
                        for (string p = Paths.Parent(e.Rel); p != "" && set.Add(p); p = Paths.Parent(p)) { }
                return set;
            }
            var inD = Homes(d); var inS = Homes(s);
            // A new folder is kept only when the other side, where its contents come from, holds a
            // file under it.
            plan.Items.RemoveAll(i => i.Op == Op.MakeDir && !(i.To == Side.Dest ? inS : inD).Contains(i.Rel));
        }

        // Guards must run after the folder filtering and sorting, because its counts and space
        // totals are taken over the final item list.
        Order(plan);
        Guards(job, plan, src, dst);
        return plan;
    }

    /// <summary>
    /// Sorts by rank: renames, then file removals, folder removals, new folders, copies and
    /// updates, and everything else (such as conflicts) last. Folder removals use negative depth,
    /// so "a\b" goes before "a". New folders and renames go shallowest first. Name and then side
    /// break ties.
    /// </summary>
    private static void Order(Plan plan)
    {
        // Renames first, then removals, then new folders, then copies.
        static int Rank(PlanItem i) => i.Op switch { Op.CaseFix => 0, Op.Remove => 1, Op.RemoveDir => 2,
            Op.MakeDir => 3, Op.Copy or Op.Update => 4, _ => 5 };
        // Folders are removed deepest first, and made and renamed parents first.
        plan.Items = plan.Items.OrderBy(Rank).ThenBy(i => i.Op == Op.RemoveDir ? -Depth(i.Rel) : i.Op is Op.MakeDir or Op.CaseFix ? Depth(i.Rel) : 0)
            .ThenBy(i => i.Rel, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.To).ToList();
    }

    private static void Guards(Job job, Plan plan, string src, string dst)
    {
        foreach (PlanItem i in plan.Items)
        {
            // Removals, updates and conflicts count as affecting an existing file. New copies and
            // folder operations do not.
            bool replaces = i.Op is Op.Remove or Op.Update or Op.Conflict;
            if (replaces && i.To == Side.Dest) plan.DestAffected++;
            if (replaces && i.To == Side.Source) plan.SrcAffected++;
            if (i.Op is Op.Copy or Op.Update)
            {
                // Copy and update sizes are charged to the side being written to.
                if (i.To == Side.Dest) plan.NeedDest += i.Size;
                else plan.NeedSrc += i.Size;
            }
            else if (i.Op == Op.Conflict)
            {
                // A conflict charges the source copy's size at the destination and the destination
                // copy's size at the source.
                plan.NeedDest += i.FromSize;
                plan.NeedSrc += i.ToSize;
            }
        }

        // Keeps the allowed percentage within 1 to 100 and the minimum file count non-negative.
        int percent = Math.Clamp(job.GuardPercent, 1, 100);
        int minFiles = Math.Max(0, job.GuardMinFiles);
        var over = new List<string>();
        // Trips only when the count is above the minimum and the share is strictly above the
        // percentage. Example: 1,000 files with a 10% limit and a minimum of 50 trip at 120
        // affected (12%) but not at 100 (exactly 10%). A zero file count skips the division
        // entirely.
        if (plan.DstFiles > 0 && plan.DestAffected > minFiles && plan.DestAffected * 100d / plan.DstFiles > percent)
            over.Add($"{plan.DestAffected:N0} of the {plan.DstFiles:N0} files at the destination ({plan.DestAffected * 100d / plan.DstFiles:0}%)");
        if (plan.SrcFiles > 0 && plan.SrcAffected > minFiles && plan.SrcAffected * 100d / plan.SrcFiles > percent)
            over.Add($"{plan.SrcAffected:N0} of the {plan.SrcFiles:N0} files at the source ({plan.SrcAffected * 100d / plan.SrcFiles:0}%)");
        if (over.Count > 0)
        {
            // Only flags the plan and sets the message; Error is left untouched.
            plan.GuardTripped = true;
            plan.GuardText = $"This run would remove or replace {string.Join(" and ", over)}. That is more than the {percent}% this job allows without asking. " +
                "Nothing is deleted outright (old copies go to the versions area), but check that this is what you expect.";
        }

        // A FreeBytes hook, when set, replaces the native query. A negative free value skips the
        // space check for that side.
        plan.FreeDest = Hooks.FreeBytes?.Invoke(dst) ?? Native.FreeSpace(dst);
        plan.FreeSrc = Hooks.FreeBytes?.Invoke(src) ?? Native.FreeSpace(src);
        // A little room is kept spare on each side.
        if (plan.NeedDest > 0 && plan.FreeDest >= 0 && plan.NeedDest + 8388608L > plan.FreeDest)
        {
            plan.Error = $"There is not enough free space at the destination: this run needs {Fmt.Size(plan.NeedDest)} and {Fmt.Size(plan.FreeDest)} is free. Nothing was changed. " +
                "Free some space, or shorten how long older versions are kept, and try again.";
            // Returning here keeps the destination error from being overwritten by the source
            // check.
            return;
        }
        if (plan.NeedSrc > 0 && plan.FreeSrc >= 0 && plan.NeedSrc + 8388608L > plan.FreeSrc)
            plan.Error = $"There is not enough free space at the source: this run needs {Fmt.Size(plan.NeedSrc)} there and {Fmt.Size(plan.FreeSrc)} is free. Nothing was changed.";
    }

    /// <summary>
    /// Depth is the number of backslashes, so "a\b\c" has depth 2 and a top-level name has depth 0.
    /// </summary>
    internal static int Depth(string rel) => rel.Count(c => c == '\\');

    /// <summary>
    /// Becomes an Update when an existing entry is overwritten and a Copy otherwise. With nothing
    /// to overwrite, ToSize is -1 and ToMtime is 0.
    /// </summary>
    internal static PlanItem CopyItem(Side to, string rel, Entry from, Entry? over, string why, string conflict = "") => new()
    {
        Op = over == null ? Op.Copy : Op.Update, To = to, Rel = rel, Size = from.Size, Why = why,
        FromSize = from.Size, FromMtime = from.Mtime, ToSize = over?.Size ?? -1, ToMtime = over?.Mtime ?? 0,
        ConflictNote = conflict
    };
}
