/*
 * Shows all jobs as cards under a toolbar of job actions, with one note line for messages and an
 * introduction card when there are no jobs. Each Tick ranks the jobs by severity, then by name,
 * and rebuilds the card list only when the ordering key changes. Otherwise it only refreshes each
 * card's contents. Cards are cached by job id, and setting _order to empty forces a rebuild on the
 * next Tick. Shown, a saved edit and each card's own callback all do this.
 */
using System.Windows;
using System.Windows.Controls;
using Ferry.Core;

namespace Ferry.Ui;

/// <summary>
/// The Jobs screen: every job as a card, problems first.
/// </summary>
public sealed class JobsPage : PageBase
{
    private readonly StackPanel _list = new();
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly Button _pause = new() { Content = "Pause all", Style = (Style)Application.Current.FindResource("GhostButton"), Margin = new(0, 0, 8, 0) };
    private readonly Border _empty;
    /// <summary>
    /// Cards are kept per job id so a reorder reuses them instead of building new ones. Entries for
    /// jobs that have gone are dropped when the list is rebuilt.
    /// </summary>
    private readonly Dictionary<string, JobCard> _cards = new();
    /// <summary>
    /// Key of the last built list order. An empty value means the list is rebuilt at the next Tick.
    /// </summary>
    private string _order = "";

    public override string Title => "Jobs";

    public JobsPage()
    {
        var newButton = new Button { Content = "New job", Margin = new Thickness(0, 0, 10, 0) };
        newButton.Click += (_, _) => Edit(null);
        var runAll = Kit.Ghost("Run all now", () => Say(App.RunAll()));
        _pause.Click += (_, _) =>
        {
            // This toggles the engine flag directly. The button label follows at the next Tick,
            // not here.
            App.Engine.Paused = !App.Engine.Paused;
            Say(App.Engine.Paused
                ? "Paused. Nothing will start, and a copy under way waits, until you resume."
                : "Resumed.");
        };
        var import = Kit.Ghost("Import…", Import);
        var export = Kit.Ghost("Export…", () =>
        {
            // A null path ends the export with no message.
            var path = Kit.AskFile("ferry-jobs", "json", "Ferry job definitions");
            if (path is null) return;
            try
            {
                File.WriteAllText(path, App.Engine.ExportJobs());
                Say($"Saved {Fmt.Count(App.Engine.Jobs().Count, "job definition")} to {path}. The file holds folders and settings only.");
            }
            catch (Exception e) { Say("Could not save: " + e.Message, true); }
        });
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var element in new[] { newButton, runAll, _pause, import, export }) bar.Children.Add(element);

        var firstJob = new Button { Content = "Make your first job", HorizontalAlignment = HorizontalAlignment.Left };
        firstJob.Click += (_, _) => Edit(null);
        _empty = Kit.Card(Kit.Stack(12,
            Kit.T("Pair a folder with another folder", 18, bold: true),
            Kit.T("A job is a source folder, a destination folder (on an external drive, a second disk or a network share), a mode and a trigger. Ferry keeps the destination up to date, keeps older versions of changed and deleted files for a while, and always shows you what it is going to do before the first run.", 13, color: Kit.Dim, wrap: true),
            Kit.T("The destination is plain files and folders. They open in Explorer with no special software.", 13, color: Kit.Dim, wrap: true),
            firstJob), 24);
        // The note stays hidden until Say gets non-empty text.
        _note.Visibility = Visibility.Collapsed;

        Content = Kit.Stack(14, bar, _note, _empty, _list);
    }

    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Dim;
        // Empty text hides the note, so Say("") clears it.
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Edit(Job? job)
    {
        var window = new JobWindow(job) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() != true) return;
        // A saved dialog forces a rebuild, because the edit may change the job's name or rank and
        // so move its card.
        _order = "";
        Job? fresh = window.Saved;
        // A saved job that needs review opens straight into Compare. The owner is the
        // application's main window or, if there is none, this page's window.
        if (fresh is not null && fresh.NeedsReview)
            ((MainWindow)Application.Current.MainWindow ?? (MainWindow)Window.GetWindow(this)!).OpenCompare(fresh.Id, true);
    }

    private void Import()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Ferry job definitions (*.json)|*.json|All files|*.*", Title = "Import job definitions" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var (added, skipped) = App.Engine.ImportJobs(File.ReadAllText(dialog.FileName));
            // The note is marked as a problem only when nothing was added. Skipped entries follow,
            // one per line.
            Say(Fmt.Count(added, "job") + " added. Each waits for a Compare before its first run." + (skipped.Count > 0 ? "\nNot added: " + string.Join("\n", skipped) : ""), added == 0);
        }
        catch (Exception e) { Say("Could not read that file: " + e.Message, true); }
    }

    public override void Shown() => _order = "";

    // Problems first, then warnings, then whatever is working, then the idle jobs.
    private static int Rank(Job j, JobStatus s) =>
        j.R.LastResult is "Failed" or "Interrupted" || s.Attention != "" || Engine.Overdue(j) ? 0
        : j.R.LastResult == "Completed with problems" || !s.Available ? 1
        : s.State != "Idle" ? 2 : 3;

    public override void Tick()
    {
        var engine = App.Engine;
        _pause.Content = engine.Paused ? "Resume" : "Pause all";
        // For example, a job whose last result was Failed ranks 0 and sorts ahead of an idle job
        // at rank 3, whatever their names. Jobs of equal rank fall back to case-insensitive name
        // order.
        var jobs = engine.Jobs().OrderBy(j => Rank(j, engine.Status(j.Id))).ThenBy(j => j.Name, StringComparer.OrdinalIgnoreCase).ToList();
        _empty.Visibility = jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Rebuild the list order only when it changes; otherwise just update the text inside it.
        var order = string.Join("|", jobs.Select(j => j.Id)) + Kit.IsDark;
        // Kit.IsDark is part of the key, so switching theme rebuilds the list even when the job
        // order is unchanged.
        if (order != _order)
        {
            _order = order;
            _list.Children.Clear();
            // ToList copies the stale ids first, because removing from _cards while enumerating
            // its Keys would throw.
            foreach (var id in _cards.Keys.Except(jobs.Select(j => j.Id)).ToList()) _cards.Remove(id);
            foreach (var j in jobs)
            {
                // The last callback lets a card force a rebuild in the same way.
                if (!_cards.TryGetValue(j.Id, out var card)) _cards[j.Id] = card = new JobCard(j.Id, job => Edit(job), text => Say(text), () => _order = "");
                card.Margin = new Thickness(0, 0, 0, 12);
                _list.Children.Add(card);
            }
        }
        // This runs on every Tick, whether or not the list was rebuilt. Every job here has a card,
        // because a new id changes the key and triggers the rebuild above.
        foreach (var j in jobs) _cards[j.Id].Update(j, engine.Status(j.Id));
    }
}
