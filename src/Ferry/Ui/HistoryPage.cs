using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Ferry.Core;

namespace Ferry.Ui;

/// <summary>The past runs, per job, with what each one did.</summary>
public sealed class HistoryPage : PageBase
{
    public override string Title => "History";

    /// <summary>
    /// The picker's selection decides which job's runs Tick loads. An empty selection means every
    /// job.
    /// </summary>
    readonly JobPicker _picker = new(true);
    /// <summary>
    /// Eleven column headers, each with a width weight. The count, size, time and speed columns
    /// carry true as the third value.
    /// </summary>
    readonly Lines _runs = new(330, ("When", 1.7, false), ("Job", 1.1, false), ("Started by", 0.9, false),
        ("Result", 1.2, false), ("Copied", 0.5, true), ("Updated", 0.55, true), ("Removed", 0.6, true),
        ("Left / failed", 0.75, true), ("Size", 0.65, true), ("Took", 0.65, true), ("Speed", 0.7, true));

    readonly Lines _items = new(360, ("What", 0.9, false), ("File or folder", 3, false), ("Size", 0.6, true),
        ("Result", 0.6, false), ("Why, or what went wrong", 3, false));

    readonly Border _detail = new() { Visibility = Visibility.Collapsed };
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim);
    List<RunRecord> _rows = new();
    List<RunItem> _shown = new();
    RunRecord? _open;
    /// <summary>
    /// _rev holds the last rendered revision, and -1 forces the next Tick to reload. _itemFilter is
    /// 0 for every item and 1 for items whose result is not "Done".
    /// </summary>
    int _rev = -1, _itemFilter;

    public HistoryPage()
    {
        var export = new Button { Content = "Export CSV" };
        export.Click += (_, _) => Kit.RunExport(_note, "ferry-history", "runs", file => Export.Runs(file, _rows));
        // Resetting _rev makes the next Tick reload runs for the new job. The detail panel is
        // hidden because the open run may belong to the previous job.
        _picker.Changed += () => { _rev = -1; _detail.Visibility = Visibility.Collapsed; };
        _runs.Picked += tag => { if (tag is RunRecord r) Open(r); };

        Content = Kit.Stack(14,
            Kit.Card(Kit.Bar(_picker, export, _note), 16),
            Kit.Card(Kit.Stack(10, _runs, Kit.T("Click a run for the list of what it copied, updated, removed and left alone, and why.",
                12, Kit.Faint)), 16),
            _detail);
    }

    public void Choose(string jobId)
    {
        _picker.Choose(jobId);
        // The forced reload lets the run list follow the chosen job on the next Tick, without
        // waiting for an engine change.
        _rev = -1;
    }

    public override void Shown()
    {
        _rev = -1;
        _picker.Refresh();
    }

    public override void Tick()
    {
        _picker.Refresh();
        // Doubling the engine revision and adding 1 for dark theme gives one number that changes
        // on either event. For example, revision 7 gives 15 when dark and 14 when light, so a
        // theme switch alone still redraws the coloured cells.
        var revision = App.Engine.Revision * 2 + (Kit.IsDark ? 1 : 0);
        if (revision == _rev) return;
        _rev = revision;
        // At most 1,000 runs are loaded. _rows is kept so the CSV export writes exactly what the
        // table shows.
        _rows = App.Data.Runs(_picker.Selected == "" ? null : _picker.Selected, 1_000);
        // Ended of 0 marks a run still in progress, so its duration stays blank. Speed appears
        // only when copying took over 200 ms and moved bytes, otherwise a dash. Column 3 takes its
        // colour from the result, with an empty result in the accent colour.
        _runs.Set(_rows, r => new[]
        {
            Fmt.When(r.Started), r.JobName, r.Trigger, r.Ended == 0 ? "Running…" : r.Result,
            r.Copied.ToString("N0"), r.Updated.ToString("N0"), r.Removed.ToString("N0"),
            $"{r.Skipped:N0} / {r.Errors:N0}", Fmt.Size(r.Bytes), r.Ended == 0 ? "" : Fmt.Span(r.Ms),
            r.CopyMs > 200 && r.Bytes > 0 ? Fmt.Speed(r.Speed) : "–"
        }, (r, c) => c == 3
            ? r.Result switch { "Completed" or "Nothing to do" => Kit.Good, "Failed" or "Interrupted" => Kit.Bad, "" => Kit.Accent, _ => Kit.Watch }
            : c == 0 ? Kit.Fg : Kit.Dim, "No job has run yet.");
    }

    /// <summary>
    /// The run's items are read once here. The filter pills and both Fill calls reuse that same
    /// list, and the filter always starts at Everything.
    /// </summary>
    void Open(RunRecord r)
    {
        _open = r;
        _itemFilter = 0;
        var all = App.Data.RunItems(r.Id);
        // Switching the filter re-runs Fill on the already loaded items rather than querying
        // again.
        var filters = Kit.Pills(new[] { ("Everything", 0), ("Problems and things left alone", 1) }, 0,
            v => { _itemFilter = v; Fill(all); });

        var export = Kit.Ghost("Export this list", () =>
        {
            var file = Kit.AskCsvFile("ferry-run");
            if (file == null) return;
            // Exporting _shown makes the file match the current filter. A failure is only written
            // to the log.
            try { Export.Items(file, _shown); }
            catch (Exception ex) { Log.Write("Export: " + ex.Message); }
        });

        var message = Kit.T(r.Message, 13, r.Ok ? Kit.Fg : r.Result is "Failed" or "Interrupted" ? Kit.Bad : Kit.Watch, false, true);
        // The note about the first 20,000 lines appears once the item count reaches 20,000.
        var when = Kit.T($"{Fmt.When(r.Started)}  ·  started by: {r.Trigger.ToLowerInvariant()}  ·  took {Fmt.Span(r.Ms)}"
            + (r.CopyMs > 200 && r.Bytes > 0 ? $"  ·  {Fmt.Size(r.Bytes)} at {Fmt.Speed(r.Speed)}" : "")
            + (all.Count >= 20_000 ? $"  ·  the list shows the first {20_000:N0} lines, problems first" : ""), 12, Kit.Dim, false, true);

        // The close action hides the panel and clears the run selection together.
        _detail.Child = Kit.Detail(r.JobName + ": " + r.Result, () =>
        {
            _detail.Visibility = Visibility.Collapsed;
            _runs.ClearSelection();
        }, message, when, Form.Row(filters, export), _items);

        Fill(all);
        _detail.Visibility = Visibility.Visible;
        Kit.Reveal(_detail);
    }

    void Fill(List<RunItem> all)
    {
        // With filter 1, every item whose Result is not "Done" is kept, failures included. With
        // filter 0, the full list is used as is.
        _shown = _itemFilter == 0 ? all : new(all.Where(i => i.Result != "Done"));
        _items.Set(_shown, i => new[] { i.Verb, i.Rel, i.Size > 0 ? Fmt.Size(i.Size) : "", i.Result, i.Detail },
            (i, c) => c == 3 ? i.Result switch { "Done" => Kit.Good, "Failed" => Kit.Bad, _ => Kit.Watch }
                : c == 1 ? Kit.Fg : Kit.Dim,
            _itemFilter == 0 ? "This run had nothing to do." : "No problems, and nothing was left alone.");
    }
}

/// <summary>The conflicts register: two-way pairs whose two versions both changed.</summary>
public sealed class ConflictsPage : PageBase
{
    public override string Title => "Conflicts";

    /// <summary>Conflicts still waiting for a choice.</summary>
    public int OpenCount
    {
        // The conflict list is cached for two seconds. Setting _loaded to 0 makes the next read
        // query again, which Shown and Settle rely on.
        get
        {
            if (Environment.TickCount64 - _loaded > 2_000)
            {
                _rows = App.Data.Conflicts(true);
                _loaded = Environment.TickCount64;
            }
            return _rows.Count;
        }
    }

    /// <summary>
    /// The Environment.TickCount64 value, in milliseconds, at the last load of _rows.
    /// </summary>
    long _loaded;
    readonly StackPanel _list = new();
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, false, true);
    List<ConflictRow> _rows = new();
    /// <summary>
    /// The signature of the last rendered list. Clearing it makes the next Tick rebuild the cards.
    /// </summary>
    string _sig = "";

    public ConflictsPage()
    {
        _note.Visibility = Visibility.Collapsed;
        Content = Kit.Stack(14,
            Kit.Card(Kit.T("When the same file has changed on both sides of a two-way sync, Ferry never picks a winner by itself. "
                + "It keeps both: the source's copy under the file's own name and the destination's copy beside it, "
                + "renamed with the date and \"destination copy\", on both sides. Choose here which to keep. The one you do not keep "
                + "is moved to the versions area, not deleted.", 12.5, Kit.Dim, false, true), 16),
            _note,
            _list);
    }

    public override void Shown()
    {
        _loaded = 0;
        _sig = "";
    }

    /// <summary>
    /// ResolveConflict returns an error message or null. Null hides the note, and a message is
    /// shown in the bad colour.
    /// </summary>
    void Settle(ConflictRow c, string keep)
    {
        var error = App.Engine.ResolveConflict(c, keep);
        _note.Text = error ?? "";
        _note.Foreground = Kit.Bad;
        _note.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        // Both caches are cleared so the next Tick reloads conflicts and redraws without the
        // settled one.
        _loaded = 0;
        _sig = "";
    }

    public override void Tick()
    {
        var open = OpenCount;
        // The signature joins the conflict ids, the theme flag and the job ids. The cards are
        // rebuilt only when one of them changes, for example when a job is deleted and its cards
        // must say so.
        var sig = string.Join("|", _rows.Select(r => r.Id)) + Kit.IsDark + string.Join("|", App.Engine.Jobs().Select(j => j.Id));
        if (sig == _sig) return;
        _sig = sig;

        _list.Children.Clear();
        if (open == 0)
        {
            _list.Children.Add(Kit.Card(Kit.T("No conflicts are waiting.", 13, Kit.Dim, false, false), 16));
            return;
        }

        // Only the first 200 conflicts get cards. The rest are counted in the line added at the
        // end.
        foreach (var c in _rows.Take(200))
        {
            var job = App.Engine.Find(c.JobId);
            var buttons = new WrapPanel();
            void Btn(string text, Action click)
            {
                var b = Kit.Ghost(text, click);
                b.Margin = new Thickness(0, 0, 8, 6);
                buttons.Children.Add(b);
            }

            string detail;
            // A non-empty OtherRel means both copies exist, offering "main", "other" or "both".
            // Otherwise one side had deleted the file, and the choices are "both" or "remove".
            if (c.OtherRel != "")
            {
                detail = "Source's copy:  " + c.Rel + "\nDestination's copy:  " + c.OtherRel;
                Btn("Keep the source's copy", () => Settle(c, "main"));
                Btn("Keep the destination's copy", () => Settle(c, "other"));
                Btn("Keep both as they are", () => Settle(c, "both"));
            }
            else
            {
                detail = c.Rel + "\nOne side had deleted this file, but the other had changed it since the last sync, so the changed file was kept and copied back.";
                Btn("Fine, keep it", () => Settle(c, "both"));
                Btn("Remove it on both sides (to versions)", () => Settle(c, "remove"));
            }
            // The button appears only while the job still exists. It opens the file if it is
            // present in the source, otherwise the source folder itself.
            if (job != null)
                Btn("Show in the source folder", () => App.Reveal(
                    Native.FileExists(Paths.Join(job.Source, c.Rel)) ? Paths.Join(job.Source, c.Rel) : job.Source));

            // A conflict whose job no longer exists is labelled "(a deleted job)" instead of a job
            // name.
            var card = Kit.Card(Kit.Stack(8,
                Kit.T($"{job?.Name ?? "(a deleted job)"}  ·  {c.Kind}  ·  {Fmt.When(c.Ts)}", 12, Kit.Dim, false, false),
                Kit.T(detail, 13, null, false, true),
                buttons), 16);
            card.Margin = new Thickness(0, 0, 0, 10);
            _list.Children.Add(card);
        }

        if (_rows.Count > 200)
            _list.Children.Add(Kit.T($"… and {_rows.Count - 200:N0} more.", 12.5, Kit.Faint));
    }
}
