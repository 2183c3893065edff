/*
 * Restore lets the user pick a job, browse the items it keeps, and copy a chosen copy, file or
 * folder back. Load is the one refresher, called on a job change, a view change, Up, Choose, GoTo,
 * Shown and after each restore. It clears the selection, resolves the destination and source
 * paths, and reads a snapshot with Versions.Snapshot on a worker thread; the _loads counter drops
 * results that arrive after a newer request. Show lists only the shown folder's direct children
 * from that snapshot. Restore runs Versions.Restore in the background, and _cts is both its cancel
 * handle and the flag that a restore is under way.
 */
using System.Windows;
using System.Windows.Controls;
using Ferry.Core;

namespace Ferry.Ui;

/// <summary>
/// Restore: browse what a job keeps (as it is now, as it was at a moment, or with deleted files),
/// see a file's kept copies, and bring a file, a copy or a whole folder back, to where it came from
/// or to another folder.
/// </summary>
public sealed class RestorePage : PageBase
{
    public override string Title => "Restore";

    readonly JobPicker _picker = new(withAll: false);
    readonly TextBlock _where = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly TextBox _moment = Form.Box(150, Clock.LocalNow.ToString("yyyy-MM-dd HH:mm"));
    readonly StackPanel _momentRow;
    readonly Lines _files = new(380, ("Name", 2.6, false), ("Size", .6, true), ("Modified", 1.1, false), ("Copies", .5, true), ("", 1.6, false));
    readonly Lines _copies = new(200, ("Copy", 1.8, false), ("Size", .6, true), ("Modified", 1.1, false), ("Why it was kept", 2.2, false));
    readonly Border _history = new() { Visibility = Visibility.Collapsed };
    readonly TextBlock _chosen = Kit.T("", 13, wrap: true);
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly Button _up, _here, _elsewhere, _stop;

    /// <summary>
    /// _dest and _source are filled by Volumes.Resolve in Load; a non-empty _sourceProblem blocks
    /// restoring to where files came from but not to another folder.
    /// </summary>
    string _folder = "", _dest = "", _source = "", _sourceProblem = "";
    /// <summary>
    /// _view is 0, 1 or 2, matching the three pills; _loads is bumped once per Load so older reads
    /// can tell they are stale.
    /// </summary>
    int _view, _loads;
    List<SnapItem> _items = [];
    SnapItem? _file, _copy;
    /// <summary>
    /// Non-null only while a restore runs, which disables the restore buttons and makes Restore
    /// return early.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// Written from the worker thread by the progress callback and read on the window's thread in
    /// Tick, hence volatile.
    /// </summary>
    volatile string _progress = "";

    public RestorePage(bool locked = false)
    {
        _picker.Changed += () => { _folder = ""; Load(); };
        var views = Kit.Pills([("As it is now", 0), ("As it was at a moment", 1), ("With deleted files", 2)], 0, v =>
        {
            _view = v;
            // The lambda is built before _momentRow is assigned, but it runs only on a later
            // click, after the constructor has set it.
            _momentRow!.Visibility = v == 1 ? Visibility.Visible : Visibility.Collapsed;
            Load();
        });
        _momentRow = Form.Row(Form.Label("The moment"), _moment, Kit.Ghost("Show", Load), Form.Hint("a date and time, such as 2026-03-01 18:00"));
        _momentRow.Visibility = Visibility.Collapsed;

        // Up is disabled at the top folder (see Show), so it is only used when _folder is
        // non-empty.
        _up = Kit.Ghost("‹  Up one folder", () => { _folder = Paths.Parent(_folder); Load(); });
        _here = new Button { Content = "Restore to where it came from", Margin = new Thickness(0, 0, 8, 0) };
        _here.Click += (_, _) => Restore(false);
        _elsewhere = Kit.Ghost("Restore to another folder…", () => Restore(true));
        _stop = Kit.Danger("Stop", () => _cts?.Cancel());
        _stop.Visibility = Visibility.Collapsed;

        _files.Picked += tag => { if (tag is SnapItem i) Pick(i); };
        _copies.Picked += tag => { if (tag is SnapItem i) { _copy = i; Describe(); } };
        _history.Child = Kit.Card(Kit.Stack(10, Kit.Caption("Every copy of this file, the current one first"), _copies), 16);

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(12,
                Kit.T("Restore copies files back from a job's destination and its versions area. A file it replaces is moved to the versions area first; restored to another folder, a file already there is kept and the restored one is named beside it."
                    + (locked ? " Restoring works with no licence." : ""), 12.5, Kit.Dim, wrap: true),
                _picker, views, _momentRow), 16),
            Kit.Card(Kit.Stack(10, Form.Row(_up, _where), _files), 16),
            _history,
            Kit.Card(Kit.Stack(10, _chosen, Form.Row(_here, _elsewhere, _stop), _note), 16));
        Load();
    }

    public void Choose(string jobId)
    {
        _picker.Choose(jobId);
        _folder = "";
        Load();
    }

    /// <summary>Opens the folder that holds <paramref name="rel"/>.</summary>
    public void GoTo(string rel)
    {
        _folder = Paths.Parent(rel);
        Load();
    }

    public override void Shown()
    {
        _picker.Refresh();
        Load();
    }

    public override void Tick()
    {
        _picker.Refresh();
        // Progress text is shown only during a restore and once the worker has reported a path.
        if (_cts != null && _progress != "") _note.Text = "Restoring " + _progress;
    }

    /// <summary>Reads the folder shown, away from the window's thread.</summary>
    async void Load()
    {
        // Taking the number first lets the checks after the await compare it with _loads, which
        // any newer Load has raised.
        int load = ++_loads;
        _file = _copy = null;
        _history.Visibility = Visibility.Collapsed;
        _items = [];
        // Showing the emptied list at once blanks the old folder while the new one is read.
        Show();
        if (_picker.Job is not { } job) { _where.Text = "Choose a job."; return; }
        if (Volumes.Resolve(job.Dest, job.DestVol, out _dest, out var problem) == null) { _where.Text = problem; return; }
        // A source that cannot be resolved is only recorded, since browsing and restoring
        // elsewhere need just the destination.
        _sourceProblem = Volumes.Resolve(job.Source, job.SourceVol, out _source, out var why) == null ? why : "";

        long? asOf = null;
        if (_view == 1)
        {
            if (!DateTime.TryParse(_moment.Text.Trim(), out var at)) { _where.Text = "Type the moment as a date and a time, such as 2026-03-01 18:00."; return; }
            asOf = Clock.FromLocal(at);
        }
        _where.Text = "Reading " + Paths.Join(_dest, _folder) + "…";
        // Copies of the fields go to the worker, so a later change to _folder or _dest cannot
        // alter the read in progress.
        string folder = _folder, dest = _dest;
        try
        {
            var items = await Task.Run(() => Versions.Snapshot(job, App.Data, dest, folder, asOf, _view == 2));
            if (load != _loads) return;   // another folder was asked for meanwhile
            _items = items;
            _where.Text = Paths.Join(dest, folder) + (asOf is { } a ? "  ·  as it was at " + Fmt.When(a) : "");
        }
        catch (Exception e)
        {
            // A stale failure is dropped too, so it cannot overwrite the newer folder's text.
            if (load != _loads) return;
            _where.Text = Runner.Plain(e);
        }
        Show();
    }

    /// <summary>The folder's own content: its folders first, then its files.</summary>
    void Show()
    {
        // Only direct children match: with _folder "a", the item "a\b\c.txt" has parent "a\b" and
        // is left out. OrderBy(!Dir) puts folders first because false sorts before true.
        var here = _items.Where(i => Paths.Parent(i.Rel).Equals(_folder, StringComparison.OrdinalIgnoreCase))
            .OrderBy(i => !i.Dir).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // The last column is empty for a current item, else gives when it was set aside, or "not
        // there now" if there is no archive time.
        _files.Set(here, i => [i.Dir ? i.Name + "\\" : i.Name, i.Dir ? "" : Fmt.Size(i.Size), Fmt.FileTime(i.Mtime),
                i.Versions > 0 ? i.Versions.ToString("N0") : "",
                i.Current ? "" : (i.Archived > 0 ? "set aside " + Fmt.When(i.Archived) : "not there now")],
            (i, c) => c == 0 ? (i.Current ? Kit.Fg : Kit.Watch) : Kit.Dim,
            _picker.Job == null ? "Choose a job." : "Nothing is kept here.");
        _up.IsEnabled = _folder != "";
        Describe();
    }

    void Pick(SnapItem item)
    {
        // Choosing a folder opens it instead of selecting it.
        if (item.Dir)
        {
            _folder = item.Rel;
            Load();
            return;
        }
        _file = item;
        _copy = null;
        // History is read on the window's thread, using the _dest resolved by the last Load.
        if (_picker.Job is { } job)
            _copies.Set(Versions.History(job, App.Data, _dest, item.Rel), i => [i.Current ? "The current copy" : "Set aside " + Fmt.When(i.Archived),
                Fmt.Size(i.Size), Fmt.FileTime(i.Mtime), i.Reason], null, "No copy of this file is kept.");
        _history.Visibility = Visibility.Visible;
        Describe();
    }

    /// <summary>What the restore buttons would bring back: the chosen copy, else the chosen file, else the folder shown.</summary>
    List<SnapItem> Chosen() => _copy != null ? [_copy] : _file != null ? [_file] : _items.Where(i => !i.Dir).ToList();

    void Describe()
    {
        int n = Chosen().Count;
        // With no file or copy chosen, n counts every file in the snapshot, which covers the
        // folder shown and everything below it, not only the listed rows.
        _chosen.Text = _copy != null ? $"To restore: {_copy.Rel}, " + (_copy.Current ? "the current copy." : $"the copy set aside {Fmt.When(_copy.Archived)}.")
            : _file != null ? $"To restore: {_file.Rel}."
            : $"To restore: everything shown in {(_folder == "" ? "the top folder" : _folder)} and below it ({Fmt.Count(n, "file")}).";
        // Both buttons stay off while a restore runs or when there is nothing to restore.
        _here.IsEnabled = _elsewhere.IsEnabled = n > 0 && _cts == null;
    }

    async void Restore(bool elsewhere)
    {
        if (_cts != null || _picker.Job is not { } job) return;
        string? target = null;
        // A cancelled folder dialog gives null, which ends the restore here.
        if (elsewhere && (target = Form.AskFolder("Restore into which folder?", "")) == null) return;
        if (!elsewhere && _sourceProblem != "") { Say(_sourceProblem, true); return; }
        // Restoring over the source while the job is copying from it would race the run.
        if (!elsewhere && App.Engine.CurrentJob == job.Id) { Say("The job is running. Try again when it has finished.", true); return; }

        var files = Chosen();
        // The folder of the chosen file, or else the folder shown, is passed to Versions.Restore
        // with the file list.
        string under = _file != null ? Paths.Parent(_file.Rel) : _folder;
        string source = _source, dest = _dest;
        // _cts is set before Describe so the buttons are disabled for the whole run.
        _cts = new CancellationTokenSource();
        var control = new CopyControl { Ct = _cts.Token };
        _progress = "";
        _stop.Visibility = Visibility.Visible;
        Describe();
        Say("Restoring…");
        try
        {
            // The progress callback runs on the worker thread and only stores the path; Tick
            // displays it.
            var report = await Task.Run(() => Versions.Restore(job, App.Data, source, dest, files, under, target, control, rel => _progress = rel));
            Say(report.Summary() + (report.Problems.Count > 0 ? "\n" + string.Join("\n", report.Problems) : ""), report.Failed > 0);
        }
        catch (OperationCanceledException) { Say("Stopped. The files already restored are complete."); }
        catch (Exception e) { Say(Runner.Plain(e), true); }
        finally
        {
            // The finally block clears the busy state whatever the outcome, so a failed restore
            // does not leave the buttons disabled.
            _cts.Dispose();
            _cts = null;
            _stop.Visibility = Visibility.Collapsed;
        }
        // Reloading rereads the snapshot so the restored files show up, and this also clears the
        // selection.
        Load();
    }

    void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Dim;
    }
}
