using System.Windows;
using System.Windows.Controls;

namespace Ferry.Ui;

/// <summary>
/// What Ferry shows once the trial has ended with no licence: the licence page to enter a key, and
/// the three things that stay open without one (the backup folders, the job definitions, Restore).
/// </summary>
public sealed class LockScreen : UserControl
{
    private readonly Func<string, string> _action;
    private readonly TextBlock _state = Kit.T("The trial has ended", 22, bold: true);
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly LicencePage _licence = new();

    /// <summary><paramref name="action"/> is MainWindow.LockAction: "folders", "export" or "restore".</summary>
    public LockScreen(Func<string, string> action)
    {
        _action = action;
        Background = Kit.Bg;
        var offers = new StackPanel { Orientation = Orientation.Horizontal };
        offers.Children.Add(Kit.Ghost("Open the backup folders", () => Say(_action("folders"))));
        offers.Children.Add(Kit.Ghost("Export the job definitions…", () => Say(_action("export"))));
        offers.Children.Add(Kit.Ghost("Restore files…", () => _action("restore")));

        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(MainWindow.Logo(34));
        _state.Margin = new Thickness(14, 0, 0, 0);
        _state.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(_state);

        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(40, 30, 28, 30),
            Content = Kit.Stack(16, head,
                Kit.T("No job runs on this PC until a licence key is entered, so nothing is copied, changed or removed. Your backups are ordinary files and stay yours: open them, take your job definitions with you, or restore files from them.", 13.5, Kit.Dim, wrap: true),
                Kit.Card(Kit.Stack(12, offers, _note), 16),
                _licence),
        };
        Render();
    }

    private void Say(string text)
    {
        _note.Text = text;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Shows the licence as it stands now.</summary>
    public void Render() => _licence.Shown();
}
