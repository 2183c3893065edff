using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Ferry.Core;
using Microsoft.Win32;

namespace Ferry.Ui;

/// <summary>The pieces of a form: a box to type into, a row to stand elements side by side, labels, hints and a folder dialog.</summary>
public static class Form
{
    public static TextBox Box(double width, string text = "") => new()
    {
        Width = width, Text = text,
        TextAlignment = TextAlignment.Left, HorizontalAlignment = HorizontalAlignment.Left,
    };

    public static TextBox Area(double width, double height, IEnumerable<string> lines) => new()
    {
        Width = width, Height = height, Text = string.Join(Environment.NewLine, lines),
        TextAlignment = TextAlignment.Left, HorizontalAlignment = HorizontalAlignment.Left,
        AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalContentAlignment = VerticalAlignment.Top,
    };

    /// <summary>The non-empty, de-duplicated lines of a box - one entry per row, commas and semicolons as well when told.</summary>
    public static List<string> Entries(TextBox box, bool commas = false)
    {
        // Entries are trimmed and empties dropped. Duplicates are removed ignoring case, keeping
        // the first spelling and the original order.
        return box.Text.Split(commas ? ['\r', '\n', ',', ';'] : ['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static int Int(TextBox box, int fallback, int min, int max)
        => int.TryParse(box.Text.Trim(), out int v) ? Math.Clamp(v, min, max) : fallback;

    /// <summary>Elements standing side by side, left to right, on a centre line - a label beside its box.</summary>
    public static StackPanel Row(params UIElement[] kids)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (UIElement k in kids)
        {
            if (k is FrameworkElement f)
            {
                f.VerticalAlignment = VerticalAlignment.Center;
                // These replace whatever margin and alignment each element had.
                f.Margin = new Thickness(0, 0, 8, 0);
            }
            row.Children.Add(k);
        }
        return row;
    }

    public static TextBlock Label(string text) => Kit.T(text, 13, bold: false);
    public static TextBlock Hint(string text)  => Kit.T(text, 12, Kit.Faint, italic: true);

    /// <summary>A folder dialog that starts in the given folder when it exists; null when cancelled.</summary>
    public static string? AskFolder(string title, string start)
    {
        var dialog = new OpenFolderDialog { Title = title };
        // Any error while checking the start folder is ignored, and the dialog opens in its
        // default folder.
        try { if (Native.DirExists(start)) dialog.InitialDirectory = start; } catch { }
        // ShowDialog returns bool?, so false and null both give null.
        return dialog.ShowDialog() != true ? null : dialog.FolderName;
    }
}
