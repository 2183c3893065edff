/*
 * Builds the modal dialog that adds or edits one backup job. The constructor works on a `Clone()`
 * of the given job, or on a new `Job`, fills every control from it and lays the controls out in
 * titled sections. The mode and schedule pills keep their choice in `_mode` and `_schedule`, and
 * their callbacks rerun `ShowMode` and `ShowSchedule` to swap which fields are shown. `Save`
 * copies the controls back into that same object and checks the time and weekdays. It then hands
 * the job to `App.Engine.SaveJob`: an error keeps the dialog open with the message in the bottom
 * bar, and success sets `Saved` and closes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Ferry.Core;
using TextBox      = System.Windows.Controls.TextBox;
using Button       = System.Windows.Controls.Button;
using CheckBox     = System.Windows.Controls.CheckBox;
using ScrollViewer = System.Windows.Controls.ScrollViewer;

namespace Ferry.Ui;

/// <summary>Add or edit a backup job.</summary>
public sealed class JobWindow : Window
{
    /// <summary>
    /// The object every control is loaded from and written back into by `Save`; it is never the
    /// instance the caller passed in.
    /// </summary>
    private readonly Job _job;
    /// <summary>
    /// Chooses the window title and the save button's wording.
    /// </summary>
    private readonly bool _isNew;
    private readonly TextBox _name, _source, _dest, _deleteDays, _every, _time, _settle,
                             _keepDays, _keepCount, _guard, _guardMin, _overdue, _speed,
                             _exclude, _include, _onlyExt, _skipExt, _minSize, _maxSize;
    /// <summary>
    /// Lives inside `_backupOnly`, so it is only visible, and only saved as ticked, in Backup mode.
    /// </summary>
    private readonly CheckBox _deleteLater = new() { Content = "Move a file to the versions area once it has been gone from the source for" };
    private readonly CheckBox _onConnect   = new() { Content = "When the drive that holds the destination (or the source) is connected" };
    private readonly CheckBox _continuous  = new() { Content = "As files change, once they have been left alone for" };
    private readonly CheckBox _catchUp     = new() { Content = "Catch up at sign-in if a scheduled run was missed" };
    private readonly CheckBox _skipHidden  = new() { Content = "Skip hidden files and folders" };
    private readonly CheckBox _skipSystem  = new() { Content = "Skip system files and folders" };
    private readonly CheckBox _cloud       = new() { Content = "Download online-only cloud files in order to copy them (otherwise they are skipped and listed)" };
    private readonly CheckBox _checksum    = new() { Content = "Decide \"changed\" by comparing contents, not just size and modified time (reads every file; much slower)" };
    private readonly CheckBox _verify      = new() { Content = "Verify each copy by checksum before it is put in place (reads every copied file back)" };
    private readonly CheckBox _shadow      = new() { Content = "Copy files that are open in other programs, using Windows' shadow copy feature" };
    private readonly CheckBox _low         = new() { Content = "Run at low priority so the PC stays responsive" };
    /// <summary>
    /// Index i matches bit i of `Trigger.Weekdays`, with Sunday as 0 and Saturday as 6.
    /// </summary>
    private readonly CheckBox[] _days;
    /// <summary>
    /// Shows both local validation messages and any message returned by the engine.
    /// </summary>
    private readonly TextBlock _error   = Kit.T("", 12.5, Kit.Bad, false, true);
    private readonly TextBlock _modeHelp = Kit.T("", 12.5, Kit.Dim, false, true);
    private readonly StackPanel _backupOnly, _scheduleFields;

    /// <summary>
    /// Indexed by `_mode`, so the order must stay Backup, Mirror, Two-way, matching the pill values
    /// 0 to 2 and the cast to `Mode`.
    /// </summary>
    private static readonly string[] ModeHelp =
    {
        "One way. New and changed files are copied to the destination. A file you delete from " +
        "the source stays in the backup, unless you choose below to move it to the versions area " +
        "after some days.",
        "One way. The destination is made identical to the source, so files you delete from the " +
        "source are removed from the destination too. They are never destroyed outright: they go " +
        "to the versions area first.",
        "Changes on either side go to the other. Ferry remembers what it last synced, so it can " +
        "tell \"deleted here\" from \"new there\". When the same file has changed on both sides, " +
        "both copies are kept and listed as a conflict for you to settle.",
    };

    /// <summary>
    /// The current pill values (mode 0 to 2, schedule 0 to 4); `Save` casts them to `Mode` and
    /// `ScheduleKind`.
    /// </summary>
    private int _mode, _schedule;

    /// <summary>
    /// Stays null unless `Save` succeeds; it then holds what the engine returns for the job's Id,
    /// not the edited object itself.
    /// </summary>
    public Job? Saved { get; private set; }

    public JobWindow(Job? existing)
    {
        _isNew = existing is null;
        // Editing the result of `Clone()` means a cancelled dialog leaves the caller's job as it
        // was.
        _job   = existing?.Clone() ?? new Job();

        Title  = _isNew ? "New job" : "Edit job";
        Width  = 760; Height = 820; MinWidth = 700; MinHeight = 500;
        Background = Kit.Bg;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        UseLayoutRounding = true;
        ShowInTaskbar = false;
        System.Windows.Media.TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Display);

        var job = _job; var t = job.Trigger;

        _name   = Form.Box(360, job.Name);
        _source = Form.Box(520, job.Source);
        _dest   = Form.Box(520, job.Dest);
        // When the name is still blank, picking a source fills it from the folder's last segment:
        // "D:\Photos\" gives "Photos". A bare drive root such as "E:\" yields an empty name, so
        // the whole path is used instead.
        var browseSrc  = Kit.Ghost("Browse…", () => { var p = Form.AskFolder("Choose the source folder", _source.Text); if (p is not null) { _source.Text = p; if (_name.Text.Trim() == "") _name.Text = Path.GetFileName(p.TrimEnd('\\')) is { Length: > 0 } n ? n : p; } });
        var browseDest = Kit.Ghost("Browse…", () => { var p = Form.AskFolder("Choose the destination folder", _dest.Text); if (p is not null) _dest.Text = p; });

        _mode = (int)job.Mode;
        var modes = Kit.Pills(new[] { ("Backup", 0), ("Mirror", 1), ("Two-way sync", 2) }, _mode,
                              v => { _mode = v; ShowMode(); });
        // A negative `DeleteAfterDays` means the option is off.
        _deleteLater.IsChecked = job.DeleteAfterDays >= 0;
        // When the option is off the box still offers 30. For example, -1 shows unticked with
        // "30", and 10 shows ticked with "10".
        _deleteDays = Form.Box(50, Math.Max(0, job.DeleteAfterDays >= 0 ? job.DeleteAfterDays : 30).ToString());
        _backupOnly = Kit.Stack(6, Form.Row(_deleteLater, _deleteDays, Form.Label("days")),
            Form.Hint("Left unticked, files you delete from the source stay in the backup for good."));

        _schedule = (int)t.Schedule;
        var schedules = Kit.Pills(new[] { ("No schedule", 0), ("Every N minutes", 1), ("Hourly", 2),
                                          ("Daily", 3), ("Chosen weekdays", 4) }, _schedule,
                                  v => { _schedule = v; ShowSchedule(); });
        _every    = Form.Box(50, t.EveryMinutes.ToString());
        // `AtTime` is minutes since midnight, so 975 is shown as "16:15".
        _time     = Form.Box(60, $"{t.AtTime / 60:00}:{t.AtTime % 60:00}");
        var days  = new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
        // Weekdays 62 (binary 0111110) ticks Mon to Fri.
        var boxes = new List<CheckBox>(); for (int i = 0; i < 7; i++) boxes.Add(new CheckBox { Content = days[i], IsChecked = (t.Weekdays & (1 << i)) != 0, Margin = new Thickness(0, 0, 12, 0) });
        _days = boxes.ToArray();
        // Left empty here and filled by `ShowSchedule` for whichever schedule is selected.
        _scheduleFields = new StackPanel();

        _onConnect.IsChecked  = t.OnConnect;
        _continuous.IsChecked = t.Continuous;
        _settle      = Form.Box(50, t.SettleSeconds.ToString());
        _catchUp.IsChecked = t.CatchUp;

        _keepDays  = Form.Box(50, job.KeepDays.ToString());
        _keepCount = Form.Box(50, job.KeepCount.ToString());

        _exclude = Form.Area(330, 120, job.Filters.Exclude);
        _include = Form.Area(330, 120, job.Filters.Include);
        _onlyExt = Form.Box(300, string.Join(", ", job.Filters.OnlyExtensions));
        _skipExt = Form.Box(300, string.Join(", ", job.Filters.SkipExtensions));
        // Stored sizes are bytes and shown in MB (1048576 bytes each), so 5242880 shows as "5". A
        // zero, meaning no limit, is left blank.
        _minSize = Form.Box(70, job.Filters.MinSize > 0 ? (job.Filters.MinSize / 1048576.0).ToString("0.###") : "");
        _maxSize = Form.Box(70, job.Filters.MaxSize > 0 ? (job.Filters.MaxSize / 1048576.0).ToString("0.###") : "");
        _skipHidden.IsChecked = job.Filters.SkipHidden; _skipSystem.IsChecked = job.Filters.SkipSystem;
        _cloud.IsChecked      = job.IncludeCloud;
        _checksum.IsChecked   = job.Checksum; _verify.IsChecked = job.Verify; _shadow.IsChecked = job.ShadowCopy;
        _low.IsChecked        = job.LowPriority;
        // Zero means no limit and is shown as an empty box.
        _speed     = Form.Box(70, job.SpeedLimitKb > 0 ? job.SpeedLimitKb.ToString() : "");

        _guard      = Form.Box(50, job.GuardPercent.ToString());
        _guardMin   = Form.Box(50, job.GuardMinFiles.ToString());
        _overdue    = Form.Box(50, job.OverdueDays.ToString());

        // Replaces the current exclusion text with `Filters.DefaultExclude`, one entry per line,
        // discarding whatever was typed.
        var resetExclusions = Kit.Link("Put the usual exclusions back", () =>
            _exclude.Text = string.Join(Environment.NewLine, Ferry.Core.Filters.DefaultExclude), 12.5);

        var save   = new Button { Content = _isNew ? "Save and compare" : "Save", Margin = new Thickness(0, 0, 10, 0) };
        save.Click += (_, _) => Save();
        // Setting `DialogResult` closes a window opened with `ShowDialog`.
        var cancel = Kit.Ghost("Cancel", () => { DialogResult = false; });

        var content = Kit.Stack(14,
            Kit.Titled("The two folders", Kit.Stack(10,
                Form.Row(Form.Label("Name"), _name),
                Form.Label("Source folder"), Form.Row(_source, browseSrc),
                Form.Label("Destination folder"), Form.Row(_dest, browseDest),
                Form.Hint("The destination can be on an external drive, a second disk or a network " +
                          "share (\\\\server\\share\\folder). A share's sign-in is left to Windows; " +
                          "Ferry stores no passwords. An external drive is remembered by what it is, " +
                          "not by its letter, so the job still works when Windows gives it a different " +
                          "letter, and never runs against another drive that happens to get the old one."))),

            Kit.Titled("Mode", Kit.Stack(10, modes, _modeHelp, _backupOnly)),

            Kit.Titled("When it runs", Kit.Stack(10,
                Form.Hint("A job always runs when you press Run now. Tick any of these as well. " +
                          "Jobs run while you are signed in to Windows; there is no background service."),
                schedules, _scheduleFields,
                _catchUp,
                _onConnect,
                Form.Row(_continuous, _settle, Form.Label("seconds (so a file being saved is not copied half-written)")))),

            Kit.Titled("Older versions", Kit.Stack(10,
                Form.Hint("Before Ferry replaces or removes a file at the destination, the old copy is moved into a dated versions area beside the backup."),
                Form.Row(Form.Label("Keep versions for"), _keepDays, Form.Label("days (0 = no time limit)")),
                Form.Row(Form.Label("Keep at most the last"), _keepCount, Form.Label("versions of each file (0 = no limit)")))),

            Kit.Titled("What to leave out", Kit.Stack(10,
                Kit.Row(14, null,
                    Kit.Stack(6, Form.Label("Leave out (one per line)"), _exclude, resetExclusions),
                    Kit.Stack(6, Form.Label("Take only (one per line; empty = everything)"), _include)),
                Form.Hint("A line without a backslash is a name at any depth (*.bak, node_modules); a line " +
                          "with one is a path from the top of the source (Projects\\Old). * and ? are " +
                          "wildcards. Whatever is left out is never copied and never removed."),
                Form.Row(Form.Label("Only these extensions"), _onlyExt),
                Form.Row(Form.Label("Skip these extensions"), _skipExt),
                Form.Row(Form.Label("Skip files smaller than"), _minSize, Form.Label("MB, or larger than"), _maxSize, Form.Label("MB")),
                _skipHidden, _skipSystem, _cloud)),

            Kit.Titled("Copying", Kit.Stack(10,
                _checksum, _verify, _shadow,
                Form.Hint("Files that are open in another program are normally skipped, listed, and tried again later. " +
                          "Shadow copies need an administrator: when a run meets open files, Windows shows its own " +
                          "permission prompt (UAC), every time. If nobody says yes, the files are simply left for the next run."),
                Form.Row(Form.Label("Speed limit"), _speed, Form.Label("KB a second (empty = none)")),
                _low)),

            Kit.Titled("Safety", Kit.Stack(10,
                Form.Row(Form.Label("Pause and ask if a run would remove or replace more than"), _guard, Form.Label("% of the files,")),
                Form.Row(Form.Label("when that is more than"), _guardMin, Form.Label("files (0 = however few)")),
                Form.Row(Form.Label("Warn me when this job has not run for"), _overdue, Form.Label("days (0 = never)")),
                Form.Hint("Whatever is set here: a missing, empty or disconnected source always stops the job " +
                          "with an error and is never treated as \"everything was deleted\"; a run that would " +
                          "not fit in the free space does not start; and nothing is ever deleted without first " +
                          "going to the versions area."))));

        // The button bar is docked right inside this panel, so the error text takes the remaining
        // space to its left.
        var buttons = new DockPanel { Margin = new Thickness(26, 12, 26, 18) };
        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        bar.Children.Add(save); bar.Children.Add(cancel);
        DockPanel.SetDock(bar, Dock.Right);
        buttons.Children.Add(bar);
        _error.VerticalAlignment = VerticalAlignment.Center; _error.Margin = new Thickness(0, 0, 16, 0);
        buttons.Children.Add(_error);

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(26, 20, 14, 0),
                                        Content = new Border { Child = content, Padding = new Thickness(0, 0, 12, 12) } };
        // The buttons are added before the scroll viewer so the viewer, as the last child, fills
        // the space above them.
        DockPanel.SetDock(buttons, Dock.Bottom);
        Content = new DockPanel { Children = { buttons, scroll } };

        // Runs only after every control exists, so the first view matches the loaded mode and
        // schedule.
        ShowMode(); ShowSchedule();
    }

    private void ShowMode()
    {
        _modeHelp.Text = ModeHelp[_mode];
        // The delete-later option is only meaningful for Backup mode (0).
        _backupOnly.Visibility = _mode == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowSchedule()
    {
        // `_every`, `_time` and the day boxes are reused across the rows built on each call. A WPF
        // element can have only one parent, so each one is detached from the row it sat in last
        // time before being placed again.
        _scheduleFields.Children.Clear();
        foreach (var c in new FrameworkElement[] { _every, _time }.Concat(_days))
            if (c.Parent is System.Windows.Controls.Panel p) p.Children.Remove(c);
        switch (_schedule)
        {
            case 1: _scheduleFields.Children.Add(Form.Row(Form.Label("Every"), _every, Form.Label("minutes"))); break;
            // Hourly reuses the same `_time` box as Daily and Weekdays, and `Save` stores it the
            // same way, as hours times 60 plus minutes.
            case 2: _scheduleFields.Children.Add(Form.Row(Form.Label("Every hour, at the minutes of"), _time, Form.Label("(for example 00:15 for a quarter past)"))); break;
            case 3: _scheduleFields.Children.Add(Form.Row(Form.Label("Every day at"), _time, Form.Label("(24-hour clock)"))); break;
            case 4:
                var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                foreach (var d in _days) row.Children.Add(d);
                // The weekday row and the time row are stacked, so Chosen weekdays shows both the
                // days and the time.
                _scheduleFields.Children.Add(Kit.Stack(8, row, Form.Row(Form.Label("at"), _time, Form.Label("(24-hour clock)"))));
                break;
        }
        // Catch-up is hidden when there is no schedule, but its tick state is still saved.
        _catchUp.Visibility = _schedule == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Parses megabytes with the current culture. A blank, unreadable, zero or negative entry gives
    /// 0, which the loader treats as no limit; "1.5" gives 1572864 bytes.
    /// </summary>
    private static long Megabytes(TextBox box)
    {
        return double.TryParse(box.Text.Trim(), out var m) && m > 0 ? (long)(m * 1048576) : 0;
    }

    private void Save()
    {
        var j = _job;
        j.Name   = _name.Text.Trim();
        j.Source = _source.Text.Trim();
        j.Dest   = _dest.Text.Trim();
        j.Mode   = (Mode)_mode;
        // Outside Backup mode the value is always reset to -1, whatever the box says.
        j.DeleteAfterDays = _mode == 0 && _deleteLater.IsChecked == true ? Form.Int(_deleteDays, 30, 0, 36500) : -1;

        var t = j.Trigger;
        t.Schedule     = (ScheduleKind)_schedule;
        // Read for every schedule, so a value is stored even when the schedule is not Every N
        // minutes.
        t.EveryMinutes = Form.Int(_every, 30, 1, 100000);
        // Both ':' and '.' separate the parts, so "20.00" and "8:5" are accepted; "8:5" becomes 8
        // hours 5 minutes, stored as 485.
        var parsed = _time.Text.Trim().Split(':', '.');
        int hh = 0, mm = 0;
        // The time is only checked for schedules 2 to 4, which use it. Fields above this point
        // have already been written into the working clone, which is harmless because the next
        // `Save` rewrites them all.
        if (_schedule >= 2 && (parsed.Length != 2 || !int.TryParse(parsed[0], out hh) || !int.TryParse(parsed[1], out mm) || hh is < 0 or > 23 || mm is < 0 or > 59))
        { _error.Text = "Type the time as hours and minutes, for example 20:00."; return; }
        // For No schedule and Every N minutes, `AtTime` keeps its earlier value even if the box
        // holds text that would not parse.
        if (_schedule >= 2) t.AtTime = hh * 60 + mm;
        // Rebuilt from the boxes for every schedule, but an empty set is only rejected for Chosen
        // weekdays.
        t.Weekdays = 0;
        for (int i = 0; i < 7; i++) if (_days[i].IsChecked == true) t.Weekdays |= 1 << i;
        if (_schedule == 4 && t.Weekdays == 0) { _error.Text = "Tick at least one weekday."; return; }

        t.OnConnect    = _onConnect.IsChecked == true;
        t.Continuous   = _continuous.IsChecked == true;
        // The settle delay is read whether or not continuous copying is ticked.
        t.SettleSeconds = Form.Int(_settle, 15, 1, 3600);
        t.CatchUp      = _catchUp.IsChecked == true;

        j.KeepDays  = Form.Int(_keepDays, 30, 0, 36500);
        j.KeepCount = Form.Int(_keepCount, 0, 0, 10000);

        j.Filters.Exclude        = Form.Entries(_exclude, false);
        j.Filters.Include        = Form.Entries(_include, false);
        j.Filters.OnlyExtensions = Form.Entries(_onlyExt, true);
        j.Filters.SkipExtensions = Form.Entries(_skipExt, true);
        j.Filters.MinSize        = Megabytes(_minSize);
        j.Filters.MaxSize        = Megabytes(_maxSize);
        j.Filters.SkipHidden     = _skipHidden.IsChecked == true;
        j.Filters.SkipSystem     = _skipSystem.IsChecked == true;
        j.IncludeCloud           = _cloud.IsChecked == true;
        j.Checksum               = _checksum.IsChecked == true;
        j.Verify                 = _verify.IsChecked == true;
        j.ShadowCopy             = _shadow.IsChecked == true;
        j.LowPriority            = _low.IsChecked == true;
        j.SpeedLimitKb           = Form.Int(_speed, 0, 0, 10000000);

        j.GuardPercent  = Form.Int(_guard, 25, 1, 100);
        j.GuardMinFiles = Form.Int(_guardMin, 10, 0, 1000000);
        j.OverdueDays   = Form.Int(_overdue, 7, 0, 3650);

        // `SaveJob` returns null on success or a message to show; on a message the dialog stays
        // open for the user to correct it.
        var problem = App.Engine.SaveJob(j);
        if (problem is not null) { _error.Text = problem; return; }
        // Looks the job up again by Id so the caller gets the engine's instance.
        Saved = App.Engine.Find(j.Id);
        // Closes the dialog and reports success to whoever called `ShowDialog`.
        DialogResult = true;
    }
}
