/*
 * A WPF card that shows one job: the constructor builds the layout once and wires its buttons to
 * App.Engine and the main window, and Update is then called again and again with a fresh Job and
 * JobStatus to refresh text, colours and visibility. Only the job id is stored, so every click
 * handler looks the job up again at the moment it runs. The owner passes in three callbacks: edit
 * opens the editor, say shows a message, and changed asks for a redraw after enabling, disabling
 * or deleting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Ferry.Core;

namespace Ferry.Ui;

// One job as a card. The card shows only what a person wants to know at a glance:
// what the job does, what state it is in, and the one button that matters. Everything else
// waits behind a "More" menu.
public sealed class JobCard : Border
{
    /// <summary>
    /// The card's only tie to its job; handlers use it to read current engine state at click time
    /// rather than holding on to a Job.
    /// </summary>
    readonly string _id;
    readonly Ellipse _dot = Kit.Dot(Kit.Grey);
    readonly TextBlock _name = Kit.T("", 17, bold: true);
    readonly TextBlock _mode = Kit.T("", 12, Kit.Dim);
    readonly TextBlock _paths = Kit.T("", 12.5, Kit.Dim, mono: true);
    readonly TextBlock _last = Kit.T("", 12.5, null, false, true);
    readonly TextBlock _message = Kit.T("", 12, Kit.Dim, false, true);
    readonly TextBlock _next = Kit.T("", 12.5, null, false, true);
    readonly TextBlock _protects = Kit.T("", 12.5, null, false, true);
    readonly TextBlock _versions = Kit.T("", 12.5, null, false, true);
    readonly TextBlock _attention = Kit.T("", 12.5, Kit.Watch, false, true);
    /// <summary>
    /// Built in the constructor because it wraps _attention and _look; Update only toggles its
    /// visibility.
    /// </summary>
    readonly Border _attentionBox;
    readonly StackPanel _progress;
    readonly TextBlock _progressText = Kit.T("", 12, Kit.Dim);
    readonly Bar _bar = new(6);
    readonly Button _run, _look;

    public JobCard(string id, Action<Job> edit, Action<string> say, Action changed)
    {
        _id = id;
        Background = Kit.Panel;
        BorderBrush = Kit.Line;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(18, 16, 18, 16);

        var engine = App.Engine;

        var compare = Kit.Ghost("Compare", () => Mw().OpenCompare(_id, true));
        // One button serves as both start and stop: while the status is Running, Queued or
        // Comparing it cancels, which matches Update labelling it "Stop" in those same states.
        _run = Kit.Ghost("Run now", () =>
        {
            var st = engine.Status(_id);
            if (st.State == "Running" || st.State == "Queued" || st.State == "Comparing")
            {
                engine.Cancel(_id);
                say("Stopping. The file being copied is abandoned cleanly; nothing half-copied is left.");
                return;
            }

            // RunNow answers with a code: "review" opens Compare, "ok" clears the message line,
            // and any other answer is ignored here.
            switch (engine.RunNow(_id, "By hand"))
            {
                case "review": Mw().OpenCompare(_id, true); return;
                case "ok": say(""); return;
            }
        });
        var restore = Kit.Ghost("Restore", () => Mw().OpenRestore(_id));
        var hist = Kit.Ghost("History", () => Mw().OpenHistory(_id));
        // Its action is empty because the menu is built again on each Click, so labels such as
        // Switch on or off and the two-way items match the job at that moment.
        var more = Kit.Ghost("More ▾", () => { });
        more.Click += (_, _) =>
        {
            var job = engine.Find(_id);
            // The job may have been deleted since the card was drawn; in that case no menu opens.
            if (job == null) return;
            var cm = new ContextMenu();
            void Item(string text, Action click)
            {
                var it = new MenuItem { Header = text };
                it.Click += (_, _) => click();
                cm.Items.Add(it);
            }

            Item("Edit…", () => edit(engine.Find(_id)!));
            // The label and the new value both come from the job as it was when the menu opened;
            // changed() then lets the owner redraw.
            Item(job.Enabled ? "Switch off (no automatic runs)" : "Switch on", () =>
            {
                engine.SetEnabled(_id, !job.Enabled);
                changed();
            });
            cm.Items.Add(new Separator());
            Item("Open the source folder", () => App.Reveal(job.Source));
            Item("Open the backup folder", () => App.Reveal(job.Dest));
            Item("Open the versions area", () =>
            {
                // The versions area is derived from the backup path; if it does not exist yet, the
                // message tells the user where it will appear instead.
                var v = Paths.VersionsRoot(job.Dest);
                if (Native.DirExists(v)) App.Reveal(v);
                else say("Nothing has been replaced or removed yet, so there is no versions area. "
                       + "It will appear beside the backup: " + v);
            });
            // Only two-way jobs keep a synced state, so the Forget item appears only for them.
            if (job.Mode == Mode.TwoWay)
            {
                cm.Items.Add(new Separator());
                Item("Forget the last synced state…", () =>
                {
                    if (MessageBox.Show(Mw(), "Make \"" + job.Name + "\" forget what it synced last time?\n\n"
                        + "The next run then treats both folders as never compared: nothing is deleted on "
                        + "either side, files missing on one side are copied to it, and files that differ "
                        + "are kept as conflicts.", "Ferry", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                    engine.ForgetState(_id);
                    say("Done. The job waits for a Compare.");
                });
            }

            cm.Items.Add(new Separator());
            Item("Delete this job…", () =>
            {
                if (MessageBox.Show(Mw(), $"Delete the job \"{job.Name}\"?\n\n"
                    + "Only the job goes: its settings, its history and Ferry's record of what it synced.\n\n"
                    + $"No file is deleted. The backup in {job.Dest} and the kept versions beside it stay exactly as they are.",
                    "Ferry", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                // The job is deleted only after OK, and changed() lets the owner drop this card.
                engine.DeleteJob(_id);
                say("The job \"" + job.Name + "\" was deleted. Its backup and kept versions were not touched.");
                changed();
            });
            // Anchoring the menu to the button makes it open beside "More" rather than at the
            // mouse position.
            cm.PlacementTarget = more;
            cm.IsOpen = true;
        };
        more.Margin = new Thickness(0);

        var top = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        foreach (Button b in new[] { compare, _run, restore, hist, more })
            top.Children.Add(b);
        _dot.Margin = new Thickness(0, 0, 11, 0);
        _mode.Margin = new Thickness(12, 0, 0, 2);
        _mode.VerticalAlignment = VerticalAlignment.Bottom;
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        title.Children.Add(_dot);
        title.Children.Add(_name);
        title.Children.Add(_mode);
        var head = new DockPanel();
        // The buttons must be added before the title: a DockPanel lets its last child fill the
        // space that is left.
        DockPanel.SetDock(top, Dock.Right);
        head.Children.Add(top);
        head.Children.Add(title);

        // What the job needs you to deal with sits under the heading, and not in it.
        _look = Kit.Ghost("Open Compare", () => Mw().OpenCompare(_id, true));
        _look.Margin = new Thickness(14, 0, 0, 0);
        _look.VerticalAlignment = VerticalAlignment.Center;
        var alert = new DockPanel();
        DockPanel.SetDock(_look, Dock.Right);
        alert.Children.Add(_look);
        alert.Children.Add(_attention);
        _attentionBox = new Border
        {
            Child = alert, Background = Kit.Panel2, CornerRadius = new CornerRadius(7), Padding = new Thickness(12, 9, 12, 9),
        };

        // Puts a small upper-case label above the values, and also sets a 3-unit top margin on
        // each value block passed in.
        static StackPanel Fact(string label, params TextBlock[] values)
        {
            var p = new StackPanel();
            p.Children.Add(Kit.T(label.ToUpperInvariant(), 10.5, Kit.Faint, bold: true));
            foreach (var v in values)
            {
                v.Margin = new Thickness(0, 3, 0, 0);
                p.Children.Add(v);
            }

            return p;
        }

        // The four weights pair, in order, with the four facts that follow.
        var facts = Kit.Row(18, new[] { 1.7, 1.2, 0.9, 0.9 },
            Fact("Last run", _last, _message),
            Fact("Next run", _next),
            Fact("Protected", _protects),
            Fact("Older versions kept", _versions));

        _progress = Kit.Stack(6, _bar, _progressText);

        Child = Kit.Stack(12, head, _paths, _attentionBox, facts, _progress);
    }

    public void Update(Job j, JobStatus s)
    {
        _name.Text = j.Name;
        _mode.Text = j.ModeText + (j.Enabled ? "" : "  ·  switched off");
        _paths.Text = $"{j.Source}   {(j.Mode == Mode.TwoWay ? "⇄" : "→")}   {j.Dest}";

        // Queued counts separately from busy: it also shows "Stop", but the dot keeps its result
        // colour and the progress line reads as waiting.
        bool busy = s.State is "Running" or "Comparing";
        bool queued = s.State is "Queued";
        _run.Content = busy || queued ? "Stop" : "Run now";

        bool overdue = Engine.Overdue(j);
        // The checks run in priority order: busy, then a failed or interrupted result, then
        // anything needing a look (attention, overdue, unavailable, or a mixed result), then at
        // least one good run; a job with none of these stays grey.
        _dot.Fill = busy ? Kit.Accent
            : j.R.LastResult is "Failed" or "Interrupted" ? Kit.Bad
            : s.Attention != "" || overdue || !s.Available || j.R.LastResult is "Completed with problems" or "Stopped" or "Waiting for approval" ? Kit.Watch
            : j.R.LastOk > 0 ? Kit.Good : Kit.Grey;
        // A switched-off job shows grey even after a failure, unless a run is still going.
        if (!j.Enabled && !busy) _dot.Fill = Kit.Grey;

        // A job counts as never run only when it has no run time and also no result text.
        if (j.R.LastRun == 0 && j.R.LastResult == "")
        {
            _last.Text = "Not run yet";
            _last.Foreground = Kit.Dim;
        }
        else
        {
            // Duration is shown only for results that start with "Completed", and speed only when
            // it is above 0 and LastDuration is at least 2000; a LastDuration of 1500 shows the
            // time taken but no speed.
            _last.Text = j.R.LastResult + "  ·  " + Fmt.Ago(j.R.LastRun)
                + (j.R.LastDuration > 0 && j.R.LastResult.StartsWith("Completed", StringComparison.Ordinal)
                ? "  ·  took " + Fmt.Span(j.R.LastDuration) + (j.R.LastSpeed > 0 && j.R.LastDuration >= 2000 ? " at " + Fmt.Speed(j.R.LastSpeed) : "")
                : "");
            // Any other result, such as "Stopped" or "Completed with problems", is shown in the
            // watch colour.
            _last.Foreground = j.R.LastResult switch
            {
                "Completed" or "Nothing to do" => Kit.Good,
                "Failed" or "Interrupted" => Kit.Bad,
                _ => Kit.Watch,
            };
        }

        _message.Text = j.R.LastMessage;
        _message.Visibility = j.R.LastMessage == "" ? Visibility.Collapsed : Visibility.Visible;

        var next = App.Engine.NextRun(j);
        // Run state wins over the schedule. When no next time is known (next ≤ 0), the trigger
        // description is shown with its first letter made upper case; otherwise extra triggers are
        // listed, so having both gives "also when the drive is connected and as files change".
        _next.Text = busy ? "Running now"
            : queued ? "Waiting its turn"
            : !j.Enabled ? "Switched off"
            : j.NeedsReview ? "After you have looked at a Compare"
            : next <= 0 ? char.ToUpperInvariant(j.Trigger.Describe()[0]) + j.Trigger.Describe()[1..]
            : Fmt.When(next) + (j.Trigger.OnConnect || j.Trigger.Continuous
                ? "\nalso " + string.Join(" and ", new[] { j.Trigger.OnConnect ? "when the drive is connected" : "", j.Trigger.Continuous ? "as files change" : "" }.Where(x => x != ""))
                : "");

        _protects.Text = j.R.LastOk <= 0 ? "–" : $"{j.R.Files:N0} files\n{Fmt.Size(j.R.Bytes)}";
        // A limit of 0 or less means no limit: KeepDays 30 with KeepCount 0 gives "kept 30 days",
        // and both at 0 gives "kept for good".
        var keep = j.KeepDays <= 0 ? (j.KeepCount <= 0 ? "kept for good" : $"the last {j.KeepCount} per file")
                 : j.KeepCount <= 0 ? $"kept {j.KeepDays} days"
                 : $"kept {j.KeepDays} days, {j.KeepCount} per file";
        _versions.Text = (j.R.VersionCount <= 0 ? "None yet" : $"{j.R.VersionCount:N0} files, {Fmt.Size(j.R.VersionBytes)}") + "\n" + keep;

        // Only one notice is shown, in this order: approval, review, unavailable with a reason,
        // then overdue. Only the first two count as urgent and show the Open Compare button.
        string attn = "";
        bool urgent = false;
        if (s.Attention == "approve")
        {
            attn = s.AttentionText + " The job is paused until you say yes on the Compare screen.";
            urgent = true;
        }
        else if (s.Attention == "review" || (j.NeedsReview && j.Enabled))
        {
            // The first-run wording is used only when there is no successful run, no approved hash
            // and no run time at all.
            attn = j.R.LastOk == 0 && j.R.ApprovedHash == "" && j.R.LastRun == 0
                ? "This job has not run yet. Its first run goes through Compare, which shows exactly what "
                + "would be copied before anything is touched."
                : "This job's settings have changed (or a licence was entered after a break), so its next "
                + "run goes through Compare first.";
            urgent = true;
        }
        else if (!s.Available && s.Unavailable != "") attn = s.Unavailable + (j.Trigger.OnConnect ? " The job runs when it is connected." : "");
        else if (overdue) attn = j.R.LastOk <= 0 ? "This job has not completed a run yet."
            : $"This job has not completed a run since {Fmt.When(j.R.LastOk)} ({Fmt.Ago(j.R.LastOk)}).";

        _attention.Text = attn;
        // Only a pending approval is shown in the bad colour; every other notice uses the watch
        // colour.
        _attention.Foreground = s.Attention == "approve" ? Kit.Bad : Kit.Watch;
        _attentionBox.Visibility = attn == "" ? Visibility.Collapsed : Visibility.Visible;
        _look.Visibility = urgent ? Visibility.Visible : Visibility.Collapsed;

        var p = s.Progress;
        // The bar appears only while a job is busy or queued and its status carries progress.
        if (p != null && (busy || queued))
        {
            _progress.Visibility = Visibility.Visible;
            // The counters are read with Interlocked because another thread may be updating the
            // 64-bit values.
            var done = Interlocked.Read(ref p.BytesDone);
            var total = p.BytesTotal;
            // The fraction is taken from bytes where a total is known, otherwise from items,
            // otherwise 0; 250 of 1000 bytes gives 0.25.
            _bar.Set(total > 0 ? (double)done / total
                : p.FilesTotal > 0 ? (double)p.FilesDone / p.FilesTotal : 0);
            // Math.Min keeps the shown byte count from going past the total when done gets ahead
            // of it.
            _progressText.Text = queued ? "Waiting for another job to finish"
                : p.FilesTotal <= 0 ? $"{p.Phase}  ·  {p.Current}"
                : $"{p.Phase}  ·  {Interlocked.Read(ref p.FilesDone):N0} of {p.FilesTotal:N0} items  ·  "
                  + $"{Fmt.Size(Math.Min(done, total))} of {Fmt.Size(total)}  ·  {Fmt.Speed(p.Speed)}  ·  {p.Current}";
        }
        else _progress.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns the first open MainWindow; the card opens Compare, Restore and History through it
    /// and uses it as the owner of its message boxes.
    /// </summary>
    internal static MainWindow Mw() => Application.Current.Windows.OfType<MainWindow>().First();
}
