/*
 * Builds the settings page, whose check boxes and theme pills write to App.Engine's settings on
 * each click, while Shown refills every control from those settings. A _loading flag is raised
 * during that refill so the settings handlers return early and do not write back. Starting with
 * Windows is kept in a per-user registry Run value rather than in the settings: AutostartOn reads
 * it, SetAutostart writes it, and AutostartFirstRun turns it on once for an installed copy.
 * Clearing the history asks first, then reports through the status line at the top of the page.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Ferry.Core;
using Microsoft.Win32;

namespace Ferry.Ui;

/// <summary>The page about Ferry itself: how it opens with Windows, what it notifies you about, the
/// look, and clearing the history.</summary>
public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    readonly TextBlock _saved;
    readonly TextBlock _about;
    readonly CheckBox _autostart;
    readonly CheckBox _finished;
    readonly CheckBox _failed;
    readonly CheckBox _conflicts;
    readonly CheckBox _overdue;
    readonly CheckBox _safe;
    readonly StackPanel _themes;
    /// <summary>
    /// Raised only for the length of Shown; the theme callback and each Bind handler check it and
    /// return without saving while it is set.
    /// </summary>
    bool _loading;

    public SettingsPage()
    {
        _saved = Kit.T("", 12.5, Kit.Good, bold: true);
        _about = Kit.T("", 12.5, Kit.Dim, wrap: true);

        _autostart = new CheckBox { Content = "Start Ferry when I sign in to Windows (in the notification area)" };
        _finished = new CheckBox { Content = "A job finished and copied, updated or removed something" };
        _failed = new CheckBox { Content = "A job failed, or finished with problems" };
        _conflicts = new CheckBox { Content = "A two-way sync found conflicts to review" };
        _overdue = new CheckBox { Content = "A backup has not run for the number of days set in its job (7 unless changed)" };
        _safe = new CheckBox { Content = "\"Safe to remove the drive\" when a run that plugging the drive in set going has finished" };

        // The pill value indexes ThemeNames, so picking "Dark" gives 2 and stores "dark";
        // App.ThemeChanged is called only after the update has been made.
        _themes = Kit.Pills(new[] { ("Match Windows", 0), ("Light", 1), ("Dark", 2) }, 0, v =>
        {
            if (_loading) return;
            App.Engine.UpdateSettings(s => s.Theme = ThemeNames[v]);
            App.ThemeChanged();
        });

        // After writing, the box is reset from the registry, so a write that SetAutostart skipped
        // or that failed and was only logged shows the real state instead of the click.
        _autostart.Click += (_, _) => { SetAutostart(_autostart.IsChecked == true); _autostart.IsChecked = AutostartOn(); };
        // Each box writes only its own field on every click; an IsChecked of null counts as false.
        void Bind(CheckBox box, Action<Settings, bool> set) =>
            box.Click += (_, _) => { if (!_loading) App.Engine.UpdateSettings(s => set(s, box.IsChecked == true)); };
        Bind(_finished, (s, v) => s.NotifyFinished = v);
        Bind(_failed, (s, v) => s.NotifyFailed = v);
        Bind(_conflicts, (s, v) => s.NotifyConflicts = v);
        Bind(_overdue, (s, v) => s.NotifyOverdue = v);
        Bind(_safe, (s, v) => s.NotifySafeToRemove = v);

        var history = Kit.Ghost("Clear the history of runs", () =>
        {
            var win = Window.GetWindow(this);
            // Any answer other than OK, including closing the box, returns without touching the
            // history.
            if (MessageBox.Show(win!, "Remove every line of the history of runs?\n\nNo backed-up file, no kept version and no job is touched.", "Ferry",
                MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            App.Data.ClearHistory();
            Say("History cleared.");
        });
        history.HorizontalAlignment = HorizontalAlignment.Left;

        var data = Kit.Ghost("Open Ferry's data folder", () => App.Reveal(Paths.DataDir));
        data.HorizontalAlignment = HorizontalAlignment.Left;

        Content = Kit.Stack(14, _saved,
            Kit.Titled("Start-up", Kit.Stack(8, _autostart,
                Kit.T("Ferry has no Windows service and never asks for administrator rights for normal use. Jobs run while you are signed in to Windows and Ferry is in the notification area. Closing the window leaves it there; Exit in its menu stops it. With \"catch up\" ticked on a job, a scheduled run missed while you were signed out is made at your next sign-in.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Notifications", Kit.Stack(8, _finished, _failed, _conflicts, _overdue, _safe,
                Kit.T("A job that is waiting for you to look at a Compare, or to approve a run that would remove or replace a large share of its files, always tells you.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Appearance", _themes),
            Kit.Titled("Files that are open in other programs", Kit.Stack(8,
                Kit.T("By default Ferry skips a file that another program has open, lists it in the run's history, tries it again at the end of the run, and again on the next ones.", 12.5, Kit.Dim, wrap: true),
                Kit.T("A job can instead be set to \"copy open files\" (in the job's settings). That uses Windows' shadow copy feature, which only an administrator may use: each time a run meets open files, Windows shows its own permission prompt, and Ferry copies them only if it is approved. Ferry never works around that prompt, and it does not work for network shares.", 12.5, Kit.Dim, wrap: true))),
            Kit.Titled("History", history),
            Kit.Titled("About this installation", Kit.Stack(10, _about, data)));

        // Hidden until Say is given non-empty text.
        _saved.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Order must match the pill values 0, 1 and 2 given to Kit.Pills and the child order of
    /// _themes, because both index this array.
    /// </summary>
    static readonly string[] ThemeNames = { "system", "light", "dark" };

    void Say(string text, bool problem = false)
    {
        _saved.Text = text;
        // A problem shows in the Bad colour, anything else in Good.
        _saved.Foreground = problem ? Kit.Bad : Kit.Good;
        // Passing an empty string hides the line again, which is how Shown clears an old message.
        _saved.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    public override void Shown()
    {
        // A message from an earlier visit, such as "History cleared.", is removed each time the
        // page is shown.
        Say("");
        _loading = true;
        var s = App.Engine.Settings;
        _autostart.IsChecked = AutostartOn();
        _finished.IsChecked = s.NotifyFinished;
        _failed.IsChecked = s.NotifyFailed;
        _conflicts.IsChecked = s.NotifyConflicts;
        _overdue.IsChecked = s.NotifyOverdue;
        _safe.IsChecked = s.NotifySafeToRemove;
        // An unknown or missing theme name gives -1, and Math.Max turns it into 0, so "Match
        // Windows" is selected.
        int theme = Array.IndexOf(ThemeNames, s.Theme);
        ((RadioButton)_themes.Children[Math.Max(0, theme)]).IsChecked = true;
        // Added only when Clock.Speed is above 1; at a speed of 60 the line reads "60x faster".
        var dev = Clock.Speed > 1 ? $"\nDevelopment build: the clock runs {Clock.Speed:0}x faster than real time." : "";
        _about.Text = $"Ferry {Licensing.Version}\n" +
                      $"Jobs, sync records and history are kept in {Paths.DataDir}. The backups themselves are ordinary files in each job's destination folder, with older versions in a \"… {Paths.VersionsSuffix}\" folder beside it.\n" +
                      $"No cloud, no account, no telemetry, and no passwords stored. Ferry contacts only the network shares you set up as job folders, and {new Uri(Licensing.WebsiteBase).Host} for the licence and update check." + dev;
        // Lowered only after every control has its value; an exception earlier in Shown would
        // leave it raised.
        _loading = false;
    }

    // ----- Start with Windows -----
    // A per-user Run entry: one registry value that needs no administrator rights. The entry starts
    // Ferry with "--tray", so it opens in the notification area rather than the window.
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Whether Ferry opens with Windows: true if its entry in the Run key exists.</summary>
    public static bool AutostartOn()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // A missing key or missing value gives false; what the value holds is not checked.
        return key?.GetValue("Ferry") != null;
    }

    /// <summary>Opens Ferry with Windows, or leaves it alone. The entry is the current executable, so
    /// if Ferry is later installed somewhere else it just moves there when this is switched on again.</summary>
    public static void SetAutostart(bool on)
    {
        // With Paths.Scratch set, nothing is written, so the check box handler reads back the
        // unchanged state.
        if (Paths.Scratch) return;
        // Any registry failure is logged rather than thrown, so a click on the check box never
        // stops on it.
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so a folder with spaces still forms one command, followed by
            // --tray.
            if (on) key.SetValue("Ferry", $"\"{Environment.ProcessPath}\" --tray");
            else key.DeleteValue("Ferry", false);
        }
        catch (Exception e) { Log.Write("Autostart: " + e.Message); }
    }

    /// <summary>Turns the option on the first time an installed copy of Ferry runs. The mark keeps a
    /// turning-off from turning it back on.</summary>
    public static void AutostartFirstRun()
    {
        try
        {
            if (Paths.Scratch) return;
            // Only a folder holding unins000.exe beside the program counts as installed; other
            // copies are left alone.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"))) return;
            using var marker = Registry.CurrentUser.CreateSubKey(@"Software\Ferry");
            // Once the mark exists this returns, even if the Run entry has since been removed by
            // the user.
            if (marker.GetValue("AutostartSet") != null) return;
            // The mark is written before SetAutostart, so a failed write is not tried again on
            // later starts.
            marker.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch { /* no registry: nothing to set up */ }
    }
}
