/*
 * Drives the licence screen, which shows the current licence status and runs activation,
 * re-checking, deactivation, update checks and update installs against Licensing.Client. Each
 * button handler goes through Busy, so only one network action runs at a time and any unexpected
 * exception is logged and shown in the note line. After an action, the new status is passed to
 * Licensing.Set. Render rebuilds the status card from Licensing.Status, both when the page is
 * built and whenever Licensing.Changed fires. The update section keeps the offered update in
 * Licensing.PendingUpdate between the check and the install.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Mint.Client;

namespace Ferry.Ui;

/// <summary>
/// The Licence screen: entering a key, the plain-English status, buying one, checking for one, getting an
/// update.
/// </summary>
public sealed class LicencePage : PageBase
{
    /// <summary>
    /// _note holds the result of the last action; it survives re-renders and is cleared only when
    /// the page is shown again or by Say("").
    /// </summary>
    private readonly TextBlock _state, _message, _detail, _note;
    private readonly TextBox _key;
    private readonly Button _activate, _buy, _check, _deactivate, _manage;
    private readonly StackPanel _keyPanel, _ownerPanel;
    private readonly TextBlock _updateText;
    private readonly Button _updateCheck, _install;
    /// <summary>
    /// Re-entry guard for Busy; while an action is awaiting, further clicks or Enter presses are
    /// dropped rather than queued.
    /// </summary>
    private bool _busy;

    public override string Title => "Licence";

    public LicencePage()
    {
        _state = Kit.T("", 24, bold: true);
        _message = Kit.T("", 13.5, wrap: true);
        _detail = Kit.T("", 12.5, color: Kit.Dim, wrap: true);
        _note = Kit.T("", 12.5, color: Kit.Dim, wrap: true);

        // Upper casing means a key typed in lower case is sent to ActivateAsync in capitals.
        _key = new TextBox { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
        _activate = Btn("Activate");
        _buy = Btn("Buy a licence");
        _check = Btn("Check licence now");
        _deactivate = Btn("Deactivate this PC");
        _manage = Btn("Manage licence online");

        _updateText = Kit.T("", 13, wrap: true);
        _updateCheck = Btn("Check for updates");
        _install = Btn("Download and install");

        _key.Margin = new Thickness(0, 0, 10, 0);
        _keyPanel = Kit.Stack(12, Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, color: Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));
        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Enter in the key box runs the same path as the Activate button, so the busy guard also
        // blocks a double submit.
        _key.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        var included = new Table(("", 1d, false));
        included.SetRows(new[]
        {
            new[] { "Ferry keeps working on this PC after the 14-day trial: every job, every trigger, versions, Compare and Restore" },
            new[] { "One PC, one payment, no subscription" },
            new[] { "Every version released in the following 12 months; the version you have keeps working after that" },
            new[] { "The jobs, the kept versions and the history from the trial, carried straight on" },
        }, (_, _) => Kit.Fg);

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail), 16),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note), 16),
            Kit.Titled("What a licence includes", Kit.Stack(12,
                included,
                Kit.T("Ferry is free to try for 14 days with every feature. After that this PC needs a licence: without one no job runs, so nothing is copied, changed or removed, and Ferry shows only a trial-ended screen. Your backups are ordinary files and stay yours: the Restore screen, your backup folders and your job definitions remain open on that screen, and nothing is cleared out of the versions area while there is no licence.",
                    12, color: Kit.Faint, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        _updateText.Text = "You have version " + Licensing.Version + ".";
        _install.Visibility = Visibility.Collapsed;
        // Subscribing before the first Render means any status published later through
        // Licensing.Changed redraws this card, even while another page is showing.
        Licensing.Changed += Render;
        Render();
    }

    public override void Shown()
    {
        // The old note is cleared before Render, because Render keeps the note visible whenever
        // its text is non-empty.
        _note.Text = "";
        Render();
        // Fills the update section from a PendingUpdate stored by an earlier check, so a found
        // update is still offered after leaving and returning.
        ShowPendingUpdate();
    }

    private void Render()
    {
        var status = Licensing.Status;
        _state.Text = Licensing.ShortLabel(status);
        // Licensed shows Good; any other state that can still run (for example Trial) shows
        // Accent; a state that cannot run shows Watch.
        _state.Foreground = status.State == LicenceState.Licensed ? Kit.Good : status.CanRun ? Kit.Accent : Kit.Watch;

        _message.Text = status.State switch
        {
            LicenceState.Trial => "Everything works during the trial. When it ends, jobs stop running on this PC until a licence key is entered. Restore stays open.",
            LicenceState.TrialExpired => "The trial has ended, so no job runs. Enter a licence key to start them again. Your backups, kept versions and jobs are untouched.",
            LicenceState.Licensed => status.Message,
            _ => status.Message + " No job runs until this is sorted out; your backups, kept versions and jobs are untouched."
        };

        var detail = new List<string>();
        // Both detail lines appear only when a licence is present. A null OfflineUntil is shown as
        // unlimited offline use.
        if (status.Licence is { } info)
        {
            detail.Add($"Covers versions released until {info.UpdatesUntil:d MMM yyyy}.");
            detail.Add(info.OfflineUntil is { } until
                ? $"Works without reaching the licence server until {until.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (status.LicenceFileRejected) detail.Add("A licence file on this PC was not genuine and was ignored.");
        // The parts are joined with spaces into one paragraph, and the block is collapsed when
        // there is nothing to say.
        _detail.Text = string.Join(" ", detail);
        _detail.Visibility = detail.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Having licence info switches the card from key entry to the owner buttons; exactly one
        // of the two panels is visible.
        var owned = status.Licence is not null;
        _keyPanel.Visibility = owned ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = owned ? Visibility.Visible : Visibility.Collapsed;
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        // Colour follows the problem flag: Bad for failures, Good otherwise. Empty text hides the
        // line.
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A browser launch failure is only logged; the user sees no note.
    /// </summary>
    private static void Open(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); } catch (Exception e) { Ferry.Core.Log.Write("Open link: " + e.Message); } }

    private async Task Busy(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        // Exceptions not handled inside the action end up here, are logged in full and shown as a
        // red note; finally clears the guard even after a failure.
        try { await action(); }
        catch (Exception e) { Ferry.Core.Log.Write("Licence action: " + e); Say("Something went wrong: " + e.Message, true); }
        finally { _busy = false; }
    }

    private Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        // A blank or whitespace-only key is refused locally, with no server call.
        if (key == "") { Say("Enter your licence key first.", true); return; }
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // The key box is cleared only on success, so a rejected key can be corrected in place.
        if (result.Success) _key.Clear();
        // The status is published even when activation fails, since the result carries a status
        // either way.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
    });

    private Task Check() => Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(true);
        Licensing.Set(result.Status);
        // Outcomes other than these three leave the previous note unchanged.
        switch (result.Outcome)
        {
            case CheckOutcome.Refreshed:
                Say("Confirmed with the licence server just now.");
                break;
            case CheckOutcome.ServerUnreachable:
                Say("The licence server could not be reached, so nothing changed.", true);
                break;
            case CheckOutcome.Rejected:
                Say(result.Status.Message, true);
                break;
        }
    });

    private Task Deactivate() => Busy(async () =>
    {
        // Cancelling the confirmation returns before any server call.
        if (MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?", "Ferry", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        var ok = await Licensing.Client.DeactivateAsync();
        // The status is re-read from disk and passed to Set whatever the outcome, so the screen
        // shows the local state after the attempt.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(ok ? "This PC is deactivated. The licence can now be used on another PC." : "The licence server could not be reached, so this PC is still activated.", !ok);
    });

    private void ShowPendingUpdate()
    {
        if (Licensing.PendingUpdate is not { } info) return;
        // Size is divided by 1,048,576, for example 52,428,800 gives "50.0 MB". TrimEnd drops the
        // trailing newline when Notes is empty.
        _updateText.Text = $"Version {info.Version} is available ({info.Size / 1_048_576.0:0.0} MB). You have {Licensing.Version}.\n{info.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    private Task CheckUpdate() => Busy(async () =>
    {
        // The Install button and the stored update are cleared first, so a failed check cannot
        // leave an older offer installable.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            var result = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = result.Update;
            // With no update offered, Entitled tells "out but not covered" apart from "already up
            // to date".
            if (result.Update is not null) ShowPendingUpdate();
            else if (!result.Entitled) _updateText.Text = $"Version {result.LatestVersion} is out, but your licence's update period has ended. Renew at {result.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
            else _updateText.Text = "You have the latest version (" + Licensing.Version + ").";
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    /// <summary>
    /// Install acts only on the update stored by the last successful check, and does nothing if
    /// none is stored.
    /// </summary>
    private Task Install() => Busy(async () =>
    {
        if (Licensing.PendingUpdate is not { } update) return;
        try
        {
            // Progress is created on the UI thread, so its callback updates the text there; p is
            // read as a fraction, for example 0.375 shows "38%".
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            var file = await Licensing.Client.DownloadUpdateAsync(update, progress);
            _updateText.Text = "Verified. Installing…";
            // The app quits only after the installer has started; if the launch throws,
            // QuitForUpdate is skipped and Ferry keeps running.
            Licensing.Client.LaunchInstaller(file, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART");
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (System.ComponentModel.Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });

    /// <summary>
    /// The right margin spaces the buttons apart when they sit in a Line row.
    /// </summary>
    private static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };
    private static StackPanel Line(params UIElement[] kids)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // Each element that is a FrameworkElement is centred vertically, so the text box and
        // buttons line up in the horizontal row.
        foreach (var kid in kids) { if (kid is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(kid); }
        return row;
    }
}
