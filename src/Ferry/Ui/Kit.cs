using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Ferry.Core;
using WinClip = System.Windows.Clipboard;
using GdiIcon = System.Drawing.Icon;
using Grid = System.Windows.Controls.Grid;
using Colors = System.Windows.Media.Colors;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace Ferry.Ui;

/// <summary>
/// The app's look: a dark console base with a blue accent, or its light counterpart. Every
/// widget is defined once and reused so pages cannot drift apart.
/// </summary>
public static class Kit
{
    // Whether the dark half of the palette is the one in use.
    public static bool IsDark { get; private set; } = true;

    /// <summary>
    /// Each brush is one shared, unfrozen instance. Apply changes its Color in place, so every
    /// element holding it repaints without being rebuilt.
    /// </summary>
    public static readonly SolidColorBrush Bg = new(), Side = new(), Panel = new(), Panel2 = new();
    public static readonly SolidColorBrush Line = new(), Fg = new(), Dim = new(), Faint = new();
    public static readonly SolidColorBrush Accent = new(), Good = new(), Watch = new(), Bad = new();
    public static readonly SolidColorBrush Blue = new(), Violet = new(), Grey = new();

    // The canonical palette, written twice: the first value is the dark theme, the second the
    // light one. Editing a value here is the whole of restyling the app.
    private static readonly (string Name, SolidColorBrush Live, string Dark, string Light)[] Palette =
    {
        ("Bg",      Bg,      "#0D1417", "#F3F5F8"),
        ("Side",    Side,    "#101A1E", "#FBFCFD"),
        ("Panel",   Panel,   "#152126", "#FFFFFF"),
        ("Panel2",  Panel2,  "#1D2C32", "#E8ECF1"),
        ("Line",    Line,    "#243840", "#D6DDE4"),
        ("Fg",      Fg,      "#E7EFF1", "#17222B"),
        ("Dim",     Dim,     "#8AA0A8", "#586A76"),
        ("Faint",   Faint,   "#5D737B", "#8696A1"),   // readable: used for real text, not just marks
        ("Accent",  Accent,  "#4DA3FF", "#1565C0"),   // the main interactive colour
        ("Good",    Good,    "#3CCB7F", "#1A9A57"),
        ("Watch",   Watch,   "#F0B429", "#B37400"),
        ("Bad",     Bad,     "#EF5B5B", "#D23F3F"),
        ("Blue",    Blue,    "#5AA9FF", "#1F6FD1"),
        ("Violet",  Violet,  "#B08CFF", "#6B4BD8"),
        ("Grey",    Grey,    "#6B8088", "#8A99A3"),
        // Resource-only shades that can never be animated.
        ("OnAccent",    null,"#04203D", "#FFFFFF"),   // text that sits on a filled Accent button
        ("AccentHover", null,"#7DBBFF", "#1E78D6"),
        ("Selected",    null,"#152638", "#DDEBFA"),   // a calm tint of the accent
        ("Hover",       null,"#17252A", "#EBEFF3"),
        ("Danger",      null,"#D64545", "#C93636"),
        ("Input",       null,"#0D1417", "#FFFFFF"),
        ("Thumb",       null,"#2C434B", "#C3CDD6"),
    };

    /// <summary>
    /// Runs before any member is first used, so the shared brushes never show their default
    /// transparent colour.
    /// </summary>
    static Kit() => Apply(true);

    /// <summary>Recolour the app. Meant for a handful of switches, not animation frames.</summary>
    public static void Apply(bool dark)
    {
        IsDark = dark;
        foreach (var (name, brush, darkHex, lightHex) in Palette)
        {
            // A malformed hex throws here, and inside the static constructor that fails every
            // later use of Kit.
            var color = (Color)ColorConverter.ConvertFromString(dark ? darkHex : lightHex);
            if (brush != null) brush.Color = color;
            // Every entry, including those with no live brush, is also stored as an application
            // resource under its name, as a new frozen brush. Without a running Application, only
            // the live brushes change.
            if (Application.Current != null) Application.Current.Resources[name] = B(color);
        }
        ThemeChanged?.Invoke();
    }

    /// <summary>Apply a saved setting: dark, light, or whatever the system uses.</summary>
    public static void ApplyTheme(string theme) =>
        Apply(theme == "dark" || theme != "light" && !SystemIsLight());

    /// <summary>Windows' own light-or-dark setting, for when the app follows the system.</summary>
    private static bool SystemIsLight()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, a missing value or a non-integer value all count as not light, as
            // does any failure reading the registry. The theme then falls to dark.
            return key?.GetValue("AppsUseLightTheme") is int light && light != 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// The app's one source icon for a path, cached. An empty path or any failure yields the
    /// generic application icon.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Icons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed without regard to case, and null and "" share the empty key. Failures are cached too,
    /// so a failing path is not tried again.
    /// </summary>
    public static ImageSource IconFor(string? path)
    {
        path ??= "";
        if (Icons.TryGetValue(path, out var cached)) return cached;

        ImageSource? image = null;
        // The shared system icon is cloned because the using block disposes whatever it holds. On
        // failure, a real path falls back to the generic icon.
        try
        {
            using GdiIcon? icon = path == "" ? (GdiIcon)System.Drawing.SystemIcons.Application.Clone()
                                             : GdiIcon.ExtractAssociatedIcon(path);
            if (icon != null)
            {
                image = Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Frozen, so one cached image can be used by any element on any thread.
                image.Freeze();
            }
        }
        catch { image = path == "" ? null : IconFor(null); }
        return Icons[path] = image;
    }

    /// <summary>
    /// The result is frozen, so it keeps the colour the brush had at the time and does not follow a
    /// later theme switch.
    /// </summary>
    public static SolidColorBrush Alpha(SolidColorBrush b, byte a) => B(b.Color with { A = a });
    private static SolidColorBrush B(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>Raised after every recolour, so an open dialog can repaint from the new palette.</summary>
    public static event System.Action? ThemeChanged;

    public static System.Action<string>? Navigate;

    /// <summary>A search box: the field with its own placeholder over it.</summary>
    public static Grid SearchBox(string hint, System.Action<string> changed)
    {
        var box = new TextBox { Width = 250, TextAlignment = TextAlignment.Left };
        var ghost = T(hint, 12.5, Faint);
        ghost.IsHitTestVisible = false;
        ghost.VerticalAlignment = VerticalAlignment.Center;
        ghost.Margin = new Thickness(10, 0, 0, 0);
        // The hint shows only while the box is empty. changed receives every edit, including a
        // clear.
        box.TextChanged += (_, _) =>
        {
            ghost.Visibility = box.Text == "" ? Visibility.Visible : Visibility.Collapsed;
            changed(box.Text);
        };
        var g = new Grid { Width = 250 };
        g.Children.Add(box);
        g.Children.Add(ghost);
        return g;
    }

    public static Button Ghost(string text, System.Action click)
    {
        var b = new Button { Content = text, Style = (Style)Application.Current.FindResource("GhostButton"), Margin = new Thickness(0, 0, 8, 0) };
        b.Click += (_, _) => click();
        return b;
    }

    public static Button Danger(string text, System.Action click)
    {
        var b = new Button { Content = text, Style = (Style)Application.Current.FindResource("DangerButton"), Margin = new Thickness(0, 0, 8, 0) };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Put text on the clipboard, logging rather than throwing on failure — the clipboard is
    /// held exclusively and another app can refuse the write at any moment.
    /// </summary>
    public static void Copy(string text)
    {
        // Passing true keeps the text on the clipboard after the app exits.
        try { WinClip.SetDataObject(text, true); }
        catch (System.Exception ex) { Log.Write("Clipboard: " + ex.Message); }
    }

    public static TextBlock T(string text, double size = 13, Brush? color = null, bool bold = false, bool wrap = false, bool italic = false, bool mono = false)
    {
        // Unwrapped text is cut with an ellipsis instead of overflowing. The default colour is the
        // live Fg brush, so it follows theme switches.
        var t = new TextBlock { Text = text, FontSize = size, Foreground = color ?? Fg,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap };
        if (mono) t.FontFamily = new FontFamily("Consolas");
        return t;
    }

    public static TextBlock Caption(string text)
        => new() { Text = text.ToUpperInvariant(), FontSize = 11, Foreground = Dim,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) };

    public static Border Card(UIElement child, double pad = 16)
        => new() { Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(pad), Child = child };

    public static Border Titled(string title, UIElement body) => Titled(Caption(title), body);

    /// <summary>A titled card whose title can update, or carry a toggle as well as its words.</summary>
    public static Border Titled(TextBlock caption, UIElement body)
    {
        var panel = new StackPanel();
        panel.Children.Add(caption);
        panel.Children.Add(body);
        return Card(panel);
    }

    public static StackPanel Stack(double gap, params UIElement[] kids)
    {
        var panel = new StackPanel();
        for (int i = 0; i < kids.Length; i++)
        {
            // The gap is added to each later child's existing top margin, and the other sides are
            // kept: a child with top 3 in a gap-12 stack ends at 15. Passing the same element
            // twice adds the gap twice.
            if (i > 0 && kids[i] is FrameworkElement fe) fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top + gap, fe.Margin.Right, fe.Margin.Bottom);
            panel.Children.Add(kids[i]);
        }
        return panel;
    }

    public static Grid Row(double gap, double[]? weights, params UIElement[] kids)
    {
        var grid = new Grid();
        for (int i = 0; i < kids.Length; i++)
        {
            // When given, weights needs at least one entry per child.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weights != null ? weights[i] : 1, GridUnitType.Star) });
            // Margins are replaced outright. With gap 18 and three children they become (0,0,9,0),
            // (9,0,9,0) and (9,0,0,0).
            if (kids[i] is FrameworkElement fe) fe.Margin = new Thickness(i == 0 ? 0 : gap / 2, 0, i == kids.Length - 1 ? 0 : gap / 2, 0);
            Grid.SetColumn(kids[i], i);
            grid.Children.Add(kids[i]);
        }
        return grid;
    }

    public static Grid Row(params UIElement[] kids) => Row(14, null, kids);

    /// <summary>A left-aligned caption with its own button at the right, for stacking cards.</summary>
    public static DockPanel Bar(UIElement left, Button button, TextBlock note)
    {
        // Docked children are placed in the order added, so the button sits at the far right, the
        // note left of it, and left fills what remains.
        var dock = new DockPanel();
        button.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(button, Dock.Right);
        dock.Children.Add(button);
        note.VerticalAlignment = VerticalAlignment.Center;
        note.Margin = new Thickness(0, 0, 14, 0);
        DockPanel.SetDock(note, Dock.Right);
        dock.Children.Add(note);
        dock.Children.Add(left);
        return dock;
    }

    public static Grid Tiles(params Stat[] stats) => Row(stats.Select(s => (UIElement)Card(s)).ToArray());
    public static Ellipse Dot(Brush fill, double size = 10) => new() { Width = size, Height = size, Fill = fill, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>A set of mutually exclusive choices, shown as pills - the app's one choice control.</summary>
    public static StackPanel Pills((string Text, int Value)[] options, int initial, System.Action<int> pick)
    {
        var host = new StackPanel { Orientation = Orientation.Horizontal };
        // A fresh group name per call keeps separate pill sets from unchecking each other.
        string group = System.Guid.NewGuid().ToString();
        foreach (var (text, value) in options)
        {
            var p = new RadioButton { Content = text, Style = (Style)Application.Current.FindResource("Pill"), GroupName = group, IsChecked = value == initial, Tag = value };
            // Attached after IsChecked is set, so the initial choice does not call pick.
            p.Checked += (_, _) => pick(value);
            host.Children.Add(p);
        }
        return host;
    }

    /// <summary>Pills that wrap onto extra rows, for when there are more choices than fit.</summary>
    public static WrapPanel Wrap(StackPanel pills)
    {
        // The negative bottom margin cancels the 8 below the last row of pills.
        var wrap = new WrapPanel { Margin = new Thickness(0, 0, 0, -8) };
        // Children are copied to a list first, since each one is removed from the source panel as
        // it moves.
        foreach (FrameworkElement child in pills.Children.Cast<FrameworkElement>().ToList())
        {
            pills.Children.Remove(child);
            child.Margin = new Thickness(0, 0, 0, 8);
            wrap.Children.Add(child);
        }
        return wrap;
    }

    /// <summary>Ask for a place to save a CSV, or null if cancelled.</summary>
    public static string? AskCsvFile(string name)
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"{name}-{System.DateTime.Now:yyyy-MM-dd}.csv",
            Filter = "CSV file (*.csv)|*.csv",
            DefaultExt = ".csv",
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// The shape of every page's Export button: ask where, write, and say so either way. Each
    /// page supplies only its own rows, so the file always holds display values, not raw
    /// instance codes.
    /// </summary>
    public static void RunExport(TextBlock note, string name, string what, System.Func<string, int> write)
    {
        string? path = AskCsvFile(name);
        if (path == null) return;
        try
        {
            int n = write(path);
            note.Foreground = Good;
            note.Text = $"Saved {n:N0} {what}.";
        }
        catch (System.Exception ex)
        {
            note.Foreground = Bad;
            note.Text = "Could not save: " + ex.Message;
        }
    }

    /// <summary>A details card: a small "Close" link at its right and a title, over its lines.</summary>
    public static Border Detail(string title, System.Action close, params UIElement[] body)
    {
        var shut = T("Close", 12.5, Accent);
        shut.Cursor = System.Windows.Input.Cursors.Hand;
        shut.MouseLeftButtonUp += (_, _) => close();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(shut, Dock.Right);
        head.Children.Add(shut);
        head.Children.Add(T(title, 16, bold: true));
        var inner = new StackPanel();
        inner.Children.Add(head);
        foreach (var item in body)
        {
            // The count starts at 1 with the heading, so the first body item keeps its own margin.
            // Each later one gets 16 above it, replacing its margin.
            if (item is FrameworkElement fe && inner.Children.Count > 1) fe.Margin = new Thickness(0, 16, 0, 0);
            inner.Children.Add(item);
        }
        var card = Card(inner, 20);
        card.BorderBrush = Accent;
        return card;
    }

    /// <summary>
    /// Scroll a details panel into view once WPF has laid it out. Doing this immediately would
    /// land before the panel is measured and appear to do nothing at all.
    /// </summary>
    public static void Reveal(FrameworkElement card)
        => card.Dispatcher.BeginInvoke((System.Action)card.BringIntoView, DispatcherPriority.Loaded);

    /// <summary>A label/value table, aligned - for "Known facts" style cards.</summary>
    public static Table Facts(System.Collections.Generic.IEnumerable<string[]> rows, bool withSource = false)
    {
        var table = withSource ? new Table(("", 1.5, false), ("", 1.2, false), ("", 1.5, false))
                               : new Table(("", 1.0, false), ("", 2.7, false));
        // Rows with no second column, or with an empty or "–" value, are left out.
        table.SetRows(rows.Where(r => r.Length > 1 && !string.IsNullOrEmpty(r[1]) && r[1] != "–").ToList(),
                      (_, c) => c == 1 ? Fg : c == 0 ? Dim : Faint,
                      "Nothing to show yet.", null, true);
        return table;
    }

    /// <summary>A text link - a blue, clickable label.</summary>
    public static TextBlock Link(string text, System.Action click, double size = 12.5)
    {
        var t = T(text, size, Accent);
        t.Cursor = System.Windows.Input.Cursors.Hand;
        t.MouseLeftButtonUp += (_, _) => click();
        return t;
    }

    /// <summary>Open something with its own tools - a web page, an app, a file.</summary>
    public static void Open(string url)
    {
        // The process handle is released at once, while the started program keeps running.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (System.Exception e) { Log.Write("Open link: " + e.Message); }
    }

    /// <summary>The standard "pick a place to save" dialog for one of the app's export formats.</summary>
    public static string? AskFile(string name, string ext, string kind)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"{name}-{System.DateTime.Now:yyyy-MM-dd}.{ext}",
            Filter = $"{kind} (*.{ext})|*.{ext}",
            DefaultExt = "." + ext,
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>Raw, tightly spaced, selectable text - a manifest to read and copy.</summary>
    public static TextBox Raw(string text) => new()
    {
        Text = text, IsReadOnly = true, TextAlignment = TextAlignment.Left, TextWrapping = TextWrapping.Wrap,
        FontFamily = new FontFamily("Consolas"), FontSize = 12, AcceptsReturn = true, MaxHeight = 320,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
}

/// <summary>One screen. Stateless across ticks where possible; Tick() is called by the shell.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }
    public virtual void Tick() { }
    public virtual void Shown() { }
}

/// <summary>A progress bar that fills without animating its width - just column weights.</summary>
public sealed class Bar : Grid
{
    private readonly ColumnDefinition _done = new() { Width = new GridLength(0, GridUnitType.Star) };
    private readonly ColumnDefinition _rest = new() { Width = new GridLength(1, GridUnitType.Star) };
    private readonly Border _fill;

    public Bar(double height = 6)
    {
        Height = height;
        ColumnDefinitions.Add(_done);
        ColumnDefinitions.Add(_rest);
        // The live Panel2 brush, so the track follows theme switches.
        var track = new Border { Background = Kit.Panel2, CornerRadius = new CornerRadius(height / 2) };
        SetColumnSpan(track, 2);
        Children.Add(track);
        Children.Add(_fill = new Border { Background = Kit.Accent, CornerRadius = new CornerRadius(height / 2) });
    }

    public void Set(double fraction, Brush? color = null)
    {
        // NaN becomes 0, and anything else is clamped to 0–1: 0.25 gives star widths 0.25 and
        // 0.75.
        fraction = double.IsNaN(fraction) ? 0 : Math.Clamp(fraction, 0, 1);
        _done.Width = new GridLength(fraction, GridUnitType.Star);
        _rest.Width = new GridLength(1 - fraction, GridUnitType.Star);
        // Without a colour the fill goes back to Accent, so a one-off colour does not stick.
        _fill.Background = color ?? Kit.Accent;
    }
}

/// <summary>A number, its label above it and an optional note under it - a stat tile.</summary>
public sealed class Stat : StackPanel
{
    private readonly TextBlock _value;
    private readonly TextBlock _sub;

    public Stat(string label, double size = 24)
    {
        Children.Add(Kit.T(label, 12, Kit.Dim));
        // The value shows a dash until it is first set.
        Children.Add(_value = Kit.T("–", size, bold: true));
        Children.Add(_sub = Kit.T("", 12, Kit.Dim, wrap: true)); _sub.Visibility = Visibility.Collapsed;
    }

    public void Set(string value, string? sub = null, Brush? color = null)
    {
        _value.Text = value;
        _value.Foreground = color ?? Kit.Fg;
        _sub.Text = sub ?? "";
        // The note collapses when null or empty.
        _sub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
    }
}
