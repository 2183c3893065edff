/*
 * Builds the main window: a sidebar of page buttons with backup and licence status, a page header,
 * and a scroll area that hosts one page at a time. The window's Content switches between the app
 * grid, a lock screen and a standalone restore browser, depending on Licensing.Full. ShowLicence
 * makes that switch. It runs at construction, on Licensing.Changed, and from Tick whenever the
 * licence state drifts from what was last shown. Go and Show place a page into the scroll area,
 * and the Open methods preset a page's job before navigating. Tick refreshes the sidebar status
 * and the visible page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ferry.Core;
using Ferry.Ui;
using Mint.Client;

namespace Ferry;

/// <summary>
/// The full-size window. Closing it only hides it; the tray keeps the jobs running. The
/// sidebar carries the backup state and the licence state at all times.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// _pages and _nav use the same keys and are filled together by Nav; Go looks keys up in _nav
    /// and Show looks them up in _pages.
    /// </summary>
    private readonly Dictionary<string, PageBase> _pages = new();
    private readonly Dictionary<string, RadioButton> _nav = new();
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _title;
    private readonly TextBlock _where;
    private readonly TextBlock _status;
    private readonly System.Windows.Shapes.Ellipse _statusDot;
    private readonly Grid _app;
    private readonly LockScreen _lock;
    private readonly Grid _lockRestore = new();
    /// <summary>
    /// Set only while the lock-screen restore browser is up; cleared on "back" and when a full
    /// licence returns.
    /// </summary>
    private RestorePage? _lockedRestorePage;
    private readonly TextBlock _licence;
    private PageBase? _current;
    /// <summary>
    /// The page to return to when the app is shown again after a lock; starts on Jobs.
    /// </summary>
    private string _currentKey = "Jobs";
    /// <summary>
    /// Whether ShowLicence last saw a full licence; Tick compares it against Licensing.Full to
    /// detect a change.
    /// </summary>
    private bool _wasFull = true;
    /// <summary>
    /// Must be set before Close for the window to really close; otherwise the Closing handler
    /// cancels and hides it.
    /// </summary>
    public bool Quitting;

    public string CurrentKey => _currentKey;

    public object LockView => _lock;

    public MainWindow()
    {
        Title = "Ferry";
        Width = 1280;
        Height = 840;
        MinWidth = 1000;
        MinHeight = 620;

        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        Background = Kit.Bg;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        Nav("Jobs", "\uE8F1", new JobsPage());
        Nav("Compare", "\uE8AB", new ComparePage());
        Nav("Restore", "\uE777", new RestorePage());
        Nav("Conflicts", "\uE7BA", new ConflictsPage());
        Nav("History", "\uE81C", new HistoryPage());
        Nav("Settings", "\uE713", new SettingsPage());
        Nav("Licence", "\uE8D7", new LicencePage());
        // Navigation requested from elsewhere goes through Go, so it passes the same licence check
        // as the sidebar.
        Kit.Navigate = Go;

        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(26, 0, 14, 0),
        };

        _title = Kit.T("", 22, bold: true);
        _where = Kit.T("Jobs run while you are signed in to Windows", 12.5, Kit.Dim);
        _status = Kit.T("Starting…", 12, Kit.Dim, wrap: true);
        _statusDot = Kit.Dot(Kit.Grey);

        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 22, 0, 22) };
        brand.Children.Add(Logo(26));
        var name = Kit.T("Ferry", 19, bold: true);
        name.Margin = new Thickness(11, 0, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(name);

        var side = new StackPanel();
        foreach (var nav in _nav.Values) side.Children.Add(nav);

        // The footer: backup state, and the licence label opening the Licence page.
        var foot = new DockPanel
        {
            Margin = new Thickness(22, 12, 14, 18),
        };
        _statusDot.VerticalAlignment = VerticalAlignment.Top;
        _statusDot.Margin = new Thickness(0, 4, 9, 0);
        DockPanel.SetDock(_statusDot, Dock.Left);
        foot.Children.Add(_statusDot);
        foot.Children.Add(_status);

        _licence = Kit.T("", 12, Kit.Dim, bold: true);
        _licence.Margin = new Thickness(22, 0, 14, 0);
        _licence.Cursor = System.Windows.Input.Cursors.Hand;
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");

        var sidebar = new DockPanel { Background = Kit.Side };
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        // Bottom-docked children stack upward in the order added, so the licence label sits just
        // above the status footer. The nav stack, added last, fills the space that remains.
        DockPanel.SetDock(_licence, Dock.Bottom);
        sidebar.Children.Add(brand);
        sidebar.Children.Add(foot);
        sidebar.Children.Add(_licence);
        sidebar.Children.Add(side);

        var head = new DockPanel { Margin = new Thickness(26, 22, 26, 14) };
        _where.VerticalAlignment = VerticalAlignment.Bottom;
        _where.Margin = new Thickness(0, 0, 0, 4);
        DockPanel.SetDock(_where, Dock.Bottom);
        head.Children.Add(_where);
        head.Children.Add(_title);

        var column = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        column.Children.Add(head);
        // As the last child, _scroll fills everything below the header.
        column.Children.Add(_scroll);

        _app = new Grid { Background = Kit.Bg };
        _app.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(212) });
        _app.ColumnDefinitions.Add(new ColumnDefinition());
        // The rule shares column 0 with the sidebar and hugs its right edge as a one-pixel
        // divider.
        var rule = new Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
        _app.Children.Add(sidebar);
        _app.Children.Add(rule);
        Grid.SetColumn(column, 1);
        _app.Children.Add(column);

        // The lock screen reports its button presses back through LockAction.
        _lock = new LockScreen(LockAction);
        _lockRestore.Background = Kit.Bg;

        // A licence change reaches this window whatever started it.
        Licensing.Changed += ShowLicence;
        // Content is still null here, so a full licence installs _app and shows Jobs, and any
        // other state puts up the lock screen.
        ShowLicence();
        if (Licensing.Full) Go("Jobs");

        // Match Windows' own title bar to the theme (DwmSetWindowAttribute 20, else 19).
        SourceInitialized += (_, _) => TitleBar();
        Kit.ThemeChanged += TitleBar;

        Closing += (_, e) =>
        {
            // Without Quitting, closing is cancelled and the window only hides.
            if (Quitting) return;
            e.Cancel = true;
            Hide();
        };

        // The window and taskbar wear the program's own icon.
        try
        {
            // Takes the icon associated with the running executable; any failure is swallowed,
            // leaving the default icon.
            using var ico = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            if (ico != null) Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        catch { }
    }

    /// <summary>The Ferry mark, loaded from the bundled logo image.</summary>
    public static UIElement Logo(double size)
    {
        var image = new System.Windows.Controls.Image
        {
            Width = size,
            Height = size,
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
        };
        // Smooths the downscaled bitmap instead of the default scaling.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }

    /// <summary>Shows either the lock screen or the app, per the current licence.</summary>
    private void ShowLicence()
    {
        var status = Licensing.Status;
        bool full = Licensing.Full;

        // The footer label: dim for an active licence, accent otherwise.
        _licence.Text = Licensing.ShortLabel(status);
        // Only LicenceState.Licensed gets the dim colour; every other state is drawn in the accent
        // colour.
        _licence.Foreground = status.State == LicenceState.Licensed ? Kit.Dim : Kit.Accent;

        if (full)
        {
            // Tear back down from a lock-screen restore before restoring the real app.
            if (!ReferenceEquals(Content, _app))
            {
                _lockRestore.Children.Clear();
                _lockedRestorePage = null;
                Content = _app;
                // Land the user somewhere ordinary rather than on the licence page.
                Go(_currentKey == "Licence" || !_wasFull ? "Jobs" : _currentKey);
            }
        }
        else if (ReferenceEquals(Content, _app) || Content == null)
        {
            _scroll.Content = null;
            _current = null;
            Content = _lock;
        }
        // Re-renders the lock screen on every call while not full, even when the restore browser
        // is covering it.
        if (!full) _lock.Render();
        _wasFull = full;
    }

    /// <summary>Lock-screen offers. "folders" opens the reachable backup folders and lists them;
    /// "export" writes the job definitions; "restore" opens the Restore browser in place, and
    /// "back" restores the lock screen. Returns the message to show, or "".</summary>
    public string LockAction(string what)
    {
        // With a full licence every lock action is refused, so the lock screen cannot change
        // Content.
        if (Licensing.Full) return "not locked";
        switch (what)
        {
            case "restore":
            {
                // Restoring has to work with no licence running, so the browser gets its
                // own host here.
                _lockedRestorePage = new RestorePage(locked: true);
                // The back link reenters LockAction with "back", which returns to the lock screen.
                var back = Kit.Link("‹  Back to the trial-ended screen",
                    () => LockAction("back"), 13);
                var head = new DockPanel { Margin = new Thickness(26, 22, 26, 14) };
                var title = Kit.T("Restore", 22, bold: true);
                back.VerticalAlignment = VerticalAlignment.Bottom;
                back.Margin = new Thickness(0, 0, 0, 4);
                DockPanel.SetDock(back, Dock.Bottom);
                head.Children.Add(back);
                head.Children.Add(title);
                var scroll = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Padding = new Thickness(26, 0, 14, 0),
                    Content = new Border { Child = _lockedRestorePage, Padding = new Thickness(0, 0, 12, 26) },
                };
                var wrap = new DockPanel();
                DockPanel.SetDock(head, Dock.Top);
                wrap.Children.Add(head);
                wrap.Children.Add(scroll);
                // Clearing first keeps a repeated "restore" from stacking a second browser in the
                // host.
                _lockRestore.Children.Clear();
                _lockRestore.Children.Add(wrap);
                Content = _lockRestore;
                // Shown is called only after the page is in the window's content.
                _lockedRestorePage.Shown();
                return "restore";
            }
            case "back":
                _lockRestore.Children.Clear();
                _lockedRestorePage = null;
                Content = _lock;
                return "back";
            case "folders":
            {
                var found = new List<string>();
                // Each job's destination is resolved through Volumes.Resolve; only existing
                // folders are kept, with case-insensitive duplicates dropped.
                foreach (var j in App.Engine.Jobs())
                {
                    Volumes.Resolve(j.Dest, j.DestVol, out var folder, out _);
                    if (Native.DirExists(folder) && !found.Contains(folder, StringComparer.OrdinalIgnoreCase)) found.Add(folder);
                }
                // At most eight folders are revealed, and none when App.Quiet; the returned text
                // still lists every folder found.
                if (!App.Quiet) foreach (var f in found.Take(8)) App.Reveal(f);
                return found.Count == 0
                    ? "None of the backup folders can be reached right now (is the drive connected?)."
                    : string.Join("\n", found);
            }
            case "export":
            {
                var path = Kit.AskFile("ferry-jobs", "json", "Ferry job definitions");
                // A null path means the file prompt was dismissed; the empty reply shows no
                // message.
                if (path == null) return "";
                try
                {
                    File.WriteAllText(path, App.Engine.ExportJobs());
                    return "Saved " + path;
                }
                catch (Exception e)
                {
                    // A write failure is reported as text rather than thrown to the lock screen.
                    return "Could not save: " + e.Message;
                }
            }
            default:
                return "";
        }
    }

    public IEnumerable<string> PageKeys => _pages.Keys;

    public void Go(string key)
    {
        // With no licence running every page is off: the lock screen shows instead.
        if (!Licensing.Full)
        {
            ShowLicence();
            return;
        }
        // An unknown key does nothing. Checking the button unchecks the others in the "Nav" group,
        // because it does not raise Click, Show is called explicitly.
        if (_nav.TryGetValue(key, out var n)) { n.IsChecked = true; Show(key); }
    }

    public void OpenCompare(string jobId, bool start)
    {
        if (!Licensing.Full) { ShowLicence(); return; }
        ((ComparePage)_pages["Compare"]).Choose(jobId, start);
        Go("Compare");
    }

    public void OpenHistory(string jobId)
    {
        if (!Licensing.Full) { ShowLicence(); return; }
        ((HistoryPage)_pages["History"]).Choose(jobId);
        Go("History");
    }

    public void OpenRestore(string jobId)
    {
        if (!Licensing.Full) { ShowLicence(); return; }
        ((RestorePage)_pages["Restore"]).Choose(jobId);
        Go("Restore");
    }

    /// <summary>
    /// There is no licence check here, and this acts on the main Restore page, not the lock-screen
    /// instance.
    /// </summary>
    public void RestoreGoTo(string rel) => ((RestorePage)_pages["Restore"]).GoTo(rel);

    private void Show(string key)
    {
        if (!Licensing.Full) { ShowLicence(); return; }
        _currentKey = key;
        var page = _pages[key];
        _current = page;
        _title.Text = page.Title;
        // Detach the page from its previous host before giving it a new one.
        if (page.Parent is Border previous) previous.Child = null;
        _scroll.Content = new Border { Child = page, Padding = new Thickness(0, 0, 12, 26) };
        _scroll.ScrollToTop();
        page.Shown();
        page.Tick();
    }

    public void Tick()
    {
        bool full = Licensing.Full;
        // ShowLicence also reruns when the label no longer starts with the current short label,
        // which catches a status change that did not flip Full.
        if (full != _wasFull || !_licence.Text.StartsWith(Licensing.ShortLabel(Licensing.Status)))
            ShowLicence();
        if (!full)
        {
            // While locked, only the restore browser is ticked, and only while it is on screen.
            if (ReferenceEquals(Content, _lockRestore)) _lockedRestorePage?.Tick();
            return;
        }

        var engine = App.Engine;
        var jobs = engine.Jobs();
        // The open conflict count drives both the nav label and the attention state below.
        var reviews = ((ConflictsPage)_pages["Conflicts"]).OpenCount;
        _nav["Conflicts"].Content = reviews > 0 ? $"Conflicts ({reviews})" : "Conflicts";

        // The tray dot, mirrored in words down here: Paused / Running / Needs attention / all well.
        if (engine.Paused)
        {
            _statusDot.Fill = Kit.Grey;
            _status.Text = "Paused: nothing will start, and a copy under way waits";
        }
        else if (engine.CurrentJob is { } running && engine.Find(running) is { } rj)
        {
            _statusDot.Fill = Kit.Accent;
            _status.Text = "Running: " + rj.Name;
        }
        else if (engine.AnyAttention || reviews > 0 || jobs.Any(Engine.Overdue))
        {
            _statusDot.Fill = Kit.Watch;
            _status.Text = "Something needs your attention";
        }
        else
        {
            _statusDot.Fill = jobs.Count == 0 ? Kit.Grey : Kit.Good;
            // For example, three jobs give Fmt.Count(3, "job") followed by ", all well".
            _status.Text = jobs.Count == 0 ? "No jobs yet" : Fmt.Count(jobs.Count, "job") + ", all well";
        }

        // A page is hosted whenever one has been shown under a full licence, so the current page
        // keeps ticking even while the window is hidden.
        if (IsVisible || _scroll.Content != null) _current?.Tick();
    }

    private void TitleBar()
    {
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // There is no handle before SourceInitialized, so an early theme change returns here
            // and the SourceInitialized handler applies the colour later.
            if (hwnd == IntPtr.Zero) return;
            // The value tells DWM to use a dark title bar (1) or a light one (0).
            int on = Kit.IsDark ? 1 : 0;
            // Attribute 20 from Windows 10 2004 on; older builds understood 19 instead.
            if (DwmSetWindowAttribute(hwnd, 20, ref on, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref on, sizeof(int));
        }
        catch { }
    }

    /// <summary>
    /// Registers the page and its radio button under one key. The glyph rides in Tag for the "Nav"
    /// style to draw, and that style must be in application resources or FindResource throws.
    /// </summary>
    private void Nav(string key, string glyph, PageBase page)
    {
        _pages[key] = page;
        var button = new RadioButton
        {
            Content = page.Title,
            Tag = glyph,
            Style = (Style)Application.Current.FindResource("Nav"),
            GroupName = "Nav",
        };
        // A click goes straight to Show, which does its own licence check.
        button.Click += (_, _) => Show(key);
        _nav[key] = button;
    }

    /// <summary>
    /// The call returns an HRESULT; any nonzero result triggers the attribute-19 retry in TitleBar.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
}
