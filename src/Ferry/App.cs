using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Ferry.Core;
using Ferry.Ui;
using Forms = System.Windows.Forms;

namespace Ferry;

/// <summary>
/// The program: one instance for each data folder, a window that closing only hides, an icon in the
/// notification area, and the engine running behind both.
/// </summary>
public sealed class App : Application
{
    public static Engine Engine { get; private set; } = null!;
    public static Db Data { get; private set; } = null!;

    /// <summary>A scratch instance (FERRY_DATA_DIR) opens no folders of its own accord.</summary>
    public static bool Quiet => Paths.Scratch;

    private MainWindow _window = null!;
    private Forms.NotifyIcon _tray = null!;

    [STAThread]
    public static int Main(string[] args)
    {
        // The elevated helper ShadowSession starts: it takes a shadow copy and does nothing else.
        if (args.Length == 5 && args[0] == "--shadow")
            return ShadowSession.Helper(args[1], args[2], args[3], int.Parse(args[4]));

        // A second start shows the window of the first, for the same data folder.
        using var one = new Mutex(true, "Ferry" + Paths.InstanceKey, out bool first);
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, "Ferry.Show" + Paths.InstanceKey);
        if (!first)
        {
            show.Set();
            return 0;
        }

        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Resources.MergedDictionaries.Add((ResourceDictionary)LoadComponent(new Uri("/Ferry;component/Styles.xaml", UriKind.Relative)));
        ThreadPool.RegisterWaitForSingleObject(show, (_, _) => app.Dispatcher.BeginInvoke(app.Open), null, -1, false);
        return app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Data = new Db(Paths.DbFile);
        Engine = new Engine(Data)
        {
            Allowed = () => Licensing.Full,
            OpenShadow = folder => ShadowSession.Open(folder, out _)!,
        };
        Engine.Notify = note => Dispatcher.BeginInvoke(() => _tray.ShowBalloonTip(8000, note.Title, note.Message, Forms.ToolTipIcon.Info));
        ThemeChanged();
        SettingsPage.AutostartFirstRun();

        _window = new MainWindow();
        MainWindow = _window;
        _tray = Tray();
        Engine.Start();
        var clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clock.Tick += (_, _) => _window.Tick();
        clock.Start();
        if (!e.Args.Contains("--tray")) Open();
    }

    private Forms.NotifyIcon Tray()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open Ferry", null, (_, _) => Open());
        menu.Items.Add("Run all now", null, (_, _) => _tray.ShowBalloonTip(5000, "Ferry", RunAll(), Forms.ToolTipIcon.Info));
        var pause = new Forms.ToolStripMenuItem("Pause all", null, (_, _) => Engine.Paused = !Engine.Paused);
        menu.Items.Add(pause);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => Quit());
        menu.Opening += (_, _) => pause.Text = Engine.Paused ? "Resume" : "Pause all";

        var tray = new Forms.NotifyIcon
        {
            Text = "Ferry",
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true,
        };
        tray.DoubleClick += (_, _) => Open();
        tray.BalloonTipClicked += (_, _) => Open();
        return tray;
    }

    private void Open()
    {
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    private void Quit()
    {
        _window.Quitting = true;
        _tray.Visible = false;
        _tray.Dispose();
        Engine.Dispose();
        Shutdown();
    }

    /// <summary>Opens a folder in Explorer, or the folder of a file with the file chosen.</summary>
    public static void Reveal(string path)
    {
        try
        {
            var args = Native.FileExists(path) ? "/select,\"" + path + "\"" : "\"" + path + "\"";
            Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) { Log.Write("Reveal: " + e.Message); }
    }

    /// <summary>Queues every job that can run, and says what happened.</summary>
    public static string RunAll()
    {
        if (!Licensing.Full) return "The trial has ended: no job runs until a licence key is entered.";
        var (queued, review) = Engine.RunAll();
        var said = queued > 0 ? Fmt.Count(queued, "job") + " queued; they run one after another."
            : "No job was queued: each one is switched off, already running or waiting its turn.";
        return review == 0 ? said : said + " " + Fmt.Count(review, "job") + " must be looked at in Compare first.";
    }

    /// <summary>Exits so the installer can replace the program.</summary>
    public static void QuitForUpdate() => ((App)Current).Quit();

    public static void ThemeChanged() => Kit.ApplyTheme(Engine.Settings.Theme);
}
