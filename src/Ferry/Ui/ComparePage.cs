/*
 * Lets the user pick a job, asks the engine for a plan of what a run would do, and shows it as a
 * summary, five count tiles, a warning card and a filterable list, without changing any files.
 * Start awaits App.Engine.Compare, and Render turns the plan into tiles and rows. ShowRows filters
 * those rows by kind, and Run hands that same plan back to the engine. _plan and _rows hold the
 * last result, and Clear empties them whenever the job changes, so a plan is never approved for a
 * job other than the one it was made for. Tick polls progress and enables the compare button.
 */
using System.Windows;
using System.Windows.Controls;
using Ferry.Core;

namespace Ferry.Ui;

/// <summary>
/// Compare a job: what would a run do, without doing it.
/// </summary>
public sealed class ComparePage : PageBase
{
    readonly JobPicker _picker = new(withAll: false);
    readonly Button _go = new() { Content = "Compare now" };
    readonly TextBlock _status = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly TextBlock _summary = Kit.T("", 14, wrap: true);
    readonly Button _run = new() { Content = "Run this now", HorizontalAlignment = HorizontalAlignment.Left };
    readonly TextBlock _guardText = Kit.T("", 13, wrap: true);
    readonly Border _guard;
    readonly Stat _copy = new("To copy", 24), _update = new("To update", 24),
                  _remove = new("To remove", 24), _conflict = new("Conflicts", 24), _skip = new("Left alone", 24);
    /// <summary>
    /// The five column headers here must stay in the same order as the five strings ShowRows builds
    /// for each row.
    /// </summary>
    readonly Lines _lines = new(430, ("What", .95, false), ("Where", .85, false), ("File or folder", 3.2, false),
        ("Size", .6, true), ("Why", 2.6, false));
    readonly StackPanel _filters;
    readonly TextBlock _errorText = Kit.T("", 13.5, wrap: true);
    readonly Border _error;
    readonly Border _result;
    readonly TextBlock _runNote = Kit.T("", 12.5, Kit.Dim, wrap: true);

    /// <summary>
    /// Set by Render even when the plan carries an error; Run only uses it while the result card,
    /// and so the run button, is visible.
    /// </summary>
    Plan? _plan;
    List<Row> _rows = [];
    /// <summary>
    /// 0 shows every row; 1 to 5 match the Kind numbers that Render gives each row.
    /// </summary>
    int _filter;
    /// <summary>
    /// Stops a second Start from overlapping a running compare, and tells Tick to show progress.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Set by Choose so the compare waits until the page is actually shown.
    /// </summary>
    bool _startOnShow;

    public override string Title => "Compare";

    public ComparePage()
    {
        _go.Click += async (_, _) => await Start();
        _run.Click += (_, _) => Run();
        // Drops a shown plan when another job is picked, so the run button cannot approve it for
        // the wrong job.
        _picker.Changed += () => { if (_plan is not null && _plan.JobId != _picker.Selected) Clear(); };

        // Pill values match Row.Kind, so a pill shows exactly one kind, or all of them for 0.
        _filters = Kit.Pills([("Everything", 0), ("Copy", 1), ("Update", 2), ("Remove", 3), ("Conflicts", 4), ("Left alone", 5)], 0, v =>
        {
            _filter = v;
            ShowRows();
        });

        _guard = Kit.Card(Kit.Stack(8, Kit.T("This run needs your yes", 16, Kit.Bad, bold: true), _guardText), 18);
        _guard.BorderBrush = Kit.Bad;
        _guard.BorderThickness = new Thickness(2);

        _error = Kit.Card(Kit.Stack(8, Kit.T("The job cannot run", 16, Kit.Bad, bold: true), _errorText), 18);
        _error.BorderBrush = Kit.Bad;
        _error.BorderThickness = new Thickness(2);

        // Guardrail before the run button: the line that protects is seen first.
        _result = new Border
        {
            Child = Kit.Stack(14,
                Kit.Card(_summary, 16),
                Kit.Tiles(_copy, _update, _remove, _conflict, _skip),
                _guard,
                Kit.Card(Kit.Stack(12, Form.Row(_run, _runNote), Kit.T(
                    "Nothing has been touched yet. The run does exactly what is listed below; a file that changes in the meantime is left alone and picked up next time. Anything removed or replaced goes to the versions area first.",
                    12, Kit.Faint, wrap: true)), 16),
                Kit.Card(Kit.Stack(12, _filters, _lines), 16))
        };

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(12,
                Kit.T("Compare shows what a job would do, and does none of it. A job's first run, and the first after its settings change, always starts here.", 12.5, Kit.Dim, wrap: true),
                _picker,
                Form.Row(_go, _status)), 16),
            _error,
            _result);

        // The page opens with no result or error card until a compare finishes.
        Clear();
    }

    public void Choose(string jobId, bool start)
    {
        _picker.Choose(jobId);
        Clear();
        // The compare is not started here; Shown starts it after refreshing the picker.
        _startOnShow = start;
    }

    void Clear()
    {
        _plan = null;
        _rows = [];
        _result.Visibility = _error.Visibility = Visibility.Collapsed;
        _status.Text = "";
    }

    public override void Shown()
    {
        _picker.Refresh();
        // The flag is cleared first so a later Shown does not compare again; Start catches its own
        // exceptions, so the discarded task cannot fault unseen.
        if (_startOnShow) { _startOnShow = false; _ = Start(); }
    }

    async Task Start()
    {
        // Also returns when no job is selected.
        if (_busy || _picker.Job is not { } job) return;
        _busy = true;
        Clear();
        _status.Text = "Comparing…";
        try
        {
            var plan = await App.Engine.Compare(job.Id);
            // The plan describes the job that was selected before, so it is not shown.
            if (_picker.Selected != job.Id) return; // they chose another job while it worked
            Render(plan);
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Stopped.";
        }
        catch (Exception ex)
        {
            Log.Write("Compare: " + ex);
            _status.Text = "Compare could not finish: " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// For Update the text names the side being written, so To == Dest gives "→ destination".
    /// Conflict always reads "both sides", and every other op names the side where the item already
    /// is.
    /// </summary>
    static string Where(PlanItem i) => i.Op switch
    {
        Op.Update => i.To == Side.Dest ? "→ destination" : "→ source",
        Op.Conflict => "both sides",
        _ => i.To == Side.Dest ? "at destination" : "at source"
    };

    void Render(Plan plan)
    {
        _plan = plan;
        _status.Text = $"Compared {Fmt.When(plan.At)}:  {plan.SrcFiles:N0} files at the source ({Fmt.Size(plan.SrcBytes)}),  {plan.DstFiles:N0} at the destination ({Fmt.Size(plan.DstBytes)})" +
                       (plan.Excluded > 0 ? $",  {plan.Excluded:N0} left out by the job's filters" : "") + ".";

        // The status line above still shows the file counts, but the error card replaces the
        // results.
        if (plan.Error != "")
        {
            _errorText.Text = plan.Error;
            _error.Visibility = Visibility.Visible;
            _result.Visibility = Visibility.Collapsed;
            return;
        }

        // An item goes under Conflicts (4) when it is a conflict or carries a conflict note, even
        // if its op is Copy. Otherwise Copy is 1, Update 2 and Remove 3, and any other op, such as
        // CaseFix, is 0, which appears only under Everything. A size of -1 leaves the Size cell
        // blank, and CaseFix rows show "old → new".
        _rows = [.. plan.Items.Select(i => new Row(i.Verb, Where(i),
            i.Rel + (i.Op == Op.CaseFix ? "  →  " + i.NewName : ""),
            i.Op is Op.Copy or Op.Update or Op.Conflict ? -1 : i.Size, i.Why,
            i.Op == Op.Conflict || i.ConflictNote != "" ? 4 : i.Op == Op.Copy ? 1 : i.Op == Op.Update ? 2 : i.Op == Op.Remove ? 3 : 0))];
        // Skipped entries become Kind 5, so they appear under "Left alone".
        _rows.AddRange(plan.Skipped.Select(s => new Row("Leave alone", s.Side == Side.Dest ? "at destination" : "at source", s.Rel, s.Size, s.Why, 5)));

        // Copies are counted from the items here, while conflicts come from the plan's own count.
        int copies = plan.Items.Count(i => i.Op == Op.Copy), conf = plan.Conflicts;
        _copy.Set(copies.ToString("N0"), Fmt.Size(plan.Bytes(Op.Copy)), copies > 0 ? Kit.Good : null);
        _update.Set(plan.Count(Op.Update).ToString("N0"), Fmt.Size(plan.Bytes(Op.Update)) + ", old copies to versions", plan.Count(Op.Update) > 0 ? Kit.Blue : null);
        _remove.Set(plan.Count(Op.Remove).ToString("N0"), Fmt.Size(plan.Bytes(Op.Remove)) + ", moved to versions", plan.Count(Op.Remove) > 0 ? Kit.Watch : null);
        _conflict.Set(conf.ToString("N0"), conf > 0 ? "both copies are kept" : null, conf > 0 ? Kit.Violet : null);
        _skip.Set(plan.Skipped.Count.ToString("N0"), plan.Skipped.Count > 0 ? "see the list for why" : null, null);

        // A negative FreeDest means the free space could not be found, so it reads "not known".
        _summary.Text = plan.NothingToDo
            ? "Everything is already up to date. A run would change nothing."
            : "A run would do this: " + plan.Summary() +
              $"\nSpace needed at the destination: {Fmt.Size(plan.NeedDest)} (free: {(plan.FreeDest >= 0 ? Fmt.Size(plan.FreeDest) : "not known")})." +
              (plan.NeedSrc > 0 ? " At the source: " + Fmt.Size(plan.NeedSrc) + "." : "");

        _guardText.Text = plan.GuardText;
        _guard.Visibility = plan.GuardTripped ? Visibility.Visible : Visibility.Collapsed;
        // With the guard tripped, the button names both sides' totals: for example 3 at the
        // destination plus 2 at the source reads "remove or replace 5 files".
        _run.Content = plan.GuardTripped
            ? $"Yes, run it: remove or replace {plan.DestAffected + plan.SrcAffected:N0} files"
            : plan.NothingToDo ? "Approve these settings" : "Run this now";
        _run.Style = plan.GuardTripped ? (Style)Application.Current.FindResource("DangerButton")
            : (Style)Application.Current.FindResource(typeof(Button));
        _runNote.Text = plan.NothingToDo ? "There is nothing to copy; this just lets the job run by itself from now on." : "";

        _result.Visibility = Visibility.Visible;
        _error.Visibility = Visibility.Collapsed;
        ((RadioButton)_filters.Children[0]).IsChecked = true;
        _filter = 0;
        ShowRows();
    }

    void ShowRows()
    {
        // Everything uses the row list itself; the other filters build a new list.
        var shown = _filter == 0 ? _rows : [.. _rows.Where(r => r.Kind == _filter)];
        // Column 0 takes its kind's colour and the path column the main text colour; the other
        // columns are dim.
        _lines.Set(shown, r => [r.Verb, r.Where, r.Path, r.Size < 0 ? "" : Fmt.Size(r.Size), r.Why],
            (r, c) => c == 0 ? (r.Kind switch { 1 => Kit.Good, 2 => Kit.Blue, 3 => Kit.Watch, 4 => Kit.Violet, 5 => Kit.Faint, _ => Kit.Dim }) : (c == 2 ? Kit.Fg : Kit.Dim),
            _filter == 0 ? "Nothing to do: the two folders already match." : "Nothing of this kind.");
    }

    // approving this plan IS the run, and it can never run a different one. The
    // plan's hash is checked against the job, so settings that have changed
    // since this Compare are refused rather than run.
    void Run()
    {
        if (_plan is not { } plan || _picker.Job is not { } job) return;
        // Settings edited after this compare change the job's hash, so the old plan is refused.
        if (plan.JobHash != job.Hash())
        {
            _runNote.Text = "The job's settings have changed since this Compare. Compare again.";
            return;
        }
        // The engine declines when the job is already running or queued; the plan stays so the
        // user can try again.
        if (!App.Engine.RunApproved(job.Id, plan))
        {
            _runNote.Text = "This job is already running, or waiting its turn.";
            return;
        }
        // Clearing removes the plan, so the same approval cannot be sent twice from this page.
        Clear();
        _status.Text = "Started. The Jobs page shows how it is getting on.";
        Kit.Navigate?.Invoke("Jobs");
    }

    public override void Tick()
    {
        _picker.Refresh();
        // While comparing, the engine's current step replaces the "Comparing…" text.
        if (_busy && _picker.Selected != "")
            if (App.Engine.Status(_picker.Selected).Progress is { } p && p.Current != "") _status.Text = p.Current;
        _go.IsEnabled = !_busy && _picker.Selected != "";
        _go.Opacity = _go.IsEnabled ? 1 : .5;
    }

    /// <summary>
    /// Kind is the filter number from Render: 0 other, 1 copy, 2 update, 3 remove, 4 conflict, 5
    /// left alone; a Size of -1 means blank.
    /// </summary>
    sealed record Row(string Verb, string Where, string Path, long Size, string Why, int Kind);
}
