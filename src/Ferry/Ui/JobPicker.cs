/*
 * Shows the jobs from App.Engine as radio-button pills, with an optional leading "All jobs" pill
 * whose id is "". Refresh rebuilds the pills only when a signature of job ids, names and the
 * selection differs from the last one. Choose and pill clicks set Selected, clear that signature
 * and raise Changed.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Ferry.Ui;

/// <summary>Every job as a pill; picking one raises <see cref="Changed"/>.</summary>
public sealed class JobPicker : WrapPanel
{
    /// <summary>
    /// A per-instance group name keeps the pills of two pickers from unchecking each other.
    /// </summary>
    private readonly string _group = Guid.NewGuid().ToString();
    private readonly bool _all;
    /// <summary>
    /// Signature of the last rebuild; "" forces the next Refresh to rebuild.
    /// </summary>
    private string _sig = "";

    /// <summary>"" while <c>withAll</c> and "every job" chosen.</summary>
    public string Selected { get; private set; } = "";

    public JobPicker(bool withAll = false)
    {
        _all = withAll;
        // The -8 bottom margin cancels the 8 each pill adds below itself.
        Margin = new Thickness(0, 0, 0, -8);
    }

    public Core.Job? Job => Selected == "" ? null : App.Engine.Find(Selected);
    public event Action? Changed;

    public void Choose(string id)
    {
        Selected = id;
        _sig = "";
        Refresh();
        Changed?.Invoke();
    }

    /// <summary>Rebuild the pills from the current jobs. Does nothing when the jobs and the selection are unchanged.</summary>
    public void Refresh()
    {
        var jobs = App.Engine.Jobs();
        // Jobs a "Copy" and b "Sync" with b selected give "aCopyb|bSyncb"... i.e. "aCopy|bSync#b".
        string sig = string.Join("|", jobs.Select(j => j.Id + j.Name)) + "#" + Selected;
        if (sig == _sig) return;
        _sig = sig;

        // A vanished selection resets; without the "All jobs" pill it then falls to the first job,
        // and Changed is queued to run after this rebuild.
        if (Selected != "" && jobs.All(j => j.Id != Selected)) Selected = "";
        if (Selected == "" && !_all && jobs.Count > 0) { Selected = jobs[0].Id; Dispatcher.BeginInvoke(() => Changed?.Invoke()); }

        Children.Clear();
        if (_all) Pill("All jobs", "");
        foreach (var job in jobs) Pill(job.Name, job.Id);
        if (jobs.Count == 0 && !_all)
            Children.Add(Kit.T("There are no jobs yet. Make one on the Jobs page.", 12.5, Kit.Faint));
    }

    private void Pill(string label, string id)
    {
        var b = new RadioButton
        {
            Content = label, Style = (Style)Application.Current.FindResource("Pill"),
            GroupName = _group, IsChecked = id == Selected,
            Margin = new Thickness(0, 0, 0, 8),
        };
        b.Click += (_, _) =>
        {
            // Clicking the pill already chosen does nothing.
            if (Selected == id) return;
            Selected = id;
            _sig = "";
            Changed?.Invoke();
        };
        Children.Add(b);
    }
}
