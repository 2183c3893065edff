/*
 * Turns rows of any type into Line records and shows them in a list under a header. The
 * constructor builds the header, a rule, an empty-list message and a ListBox whose template gives
 * each row the same star-width columns as the header, binding column i to Cells[i] and Brushes[i].
 * Set fills the list and swaps in the message when there are no rows. Picking a row raises Picked
 * with that row's original object.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Ferry.Ui;

/// <summary>One result: its cells, how each one reads, and a hidden key.</summary>
public sealed class Line
{
    public string[] Cells { get; init; } = [];
    public Brush[] Brushes { get; init; } = [];
    public object? Tag { get; init; }
}

/// <summary>Rows of records under a header: pick one and <see cref="Picked"/> fires with its key.</summary>
public sealed class Lines : DockPanel
{
    /// <summary>
    /// Column name, star width weight and right-align flag; their count fixes how many cells each
    /// row shows.
    /// </summary>
    private readonly (string name, double width, bool right)[] _cols;
    private readonly ListBox _list = new();
    private readonly TextBlock _empty = Kit.T("", 12.5, Kit.Faint, italic: true);

    public Lines(double height, params (string name, double width, bool right)[] cols)
    {
        _cols = cols;
        var head = new Grid { Margin = new Thickness(8, 0, 20, 6) };
        for (int i = 0; i < cols.Length; i++)
        {
            // Star widths share space by weight: weights 2 and 1 give two-thirds and one-third.
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cols[i].width, GridUnitType.Star) });
            var t = Kit.T(cols[i].name, 11.5, Kit.Dim, bold: true);
            t.Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 0);
            t.HorizontalAlignment = cols[i].right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            Grid.SetColumn(t, i);
            head.Children.Add(t);
        }
        var rule = new Border { Height = 1, Background = Kit.Line };
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(rule, Dock.Top);
        Children.Add(head);
        Children.Add(rule);

        // Docked to the top ahead of the list, so the list, added last, fills what is left.
        DockPanel.SetDock(_empty, Dock.Top);
        _empty.Margin = new Thickness(8, 10, 0, 4);
        Children.Add(_empty);

        // The row template is built in code; its columns repeat the header's widths so cells line
        // up under their headings.
        var grid = new FrameworkElementFactory(typeof(Grid));
        grid.SetValue(MarginProperty, new Thickness(0, 5, 0, 5));
        for (int i = 0; i < cols.Length; i++)
        {
            var column = new FrameworkElementFactory(typeof(ColumnDefinition));
            column.SetValue(ColumnDefinition.WidthProperty, new GridLength(cols[i].width, GridUnitType.Star));
            grid.AppendChild(column);
        }
        for (int i = 0; i < cols.Length; i++)
        {
            var t = new FrameworkElementFactory(typeof(TextBlock));
            t.SetBinding(TextBlock.TextProperty, new Binding($"Cells[{i}]"));
            t.SetBinding(TextBlock.ForegroundProperty, new Binding($"Brushes[{i}]"));
            // The tooltip shows the full text when trimming cuts it off.
            t.SetBinding(ToolTipProperty, new Binding($"Cells[{i}]"));
            t.SetValue(TextBlock.FontSizeProperty, 12.5);
            t.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            t.SetValue(MarginProperty, new Thickness(i == 0 ? 0 : 8, 0, 0, 0));
            t.SetValue(HorizontalAlignmentProperty, cols[i].right ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            t.SetValue(Grid.ColumnProperty, i);
            grid.AppendChild(t);
        }

        _list.ItemTemplate = new DataTemplate { VisualTree = grid };
        _list.Style = (Style)Application.Current.FindResource("RowList");
        _list.ItemContainerStyle = (Style)Application.Current.FindResource("RowItem");
        _list.MaxHeight = height;
        // Only a Line fires Picked, so ClearSelection's null does not.
        _list.SelectionChanged += (_, _) => { if (_list.SelectedItem is Line l) Picked?.Invoke(l.Tag); };
        Children.Add(_list);
    }

    public event Action<object?>? Picked;

    /// <summary>
    /// cells gives one string per column; colour picks a brush per row and column index.
    /// </summary>
    public void Set<T>(IReadOnlyList<T> rows, Func<T, string[]> cells, Func<T, int, Brush>? colour = null, string empty = "Nothing to show.")
    {
        var lines = new List<Line>(rows.Count);
        foreach (T row in rows)
        {
            string[] c = cells(row);
            var b = new Brush[_cols.Length];
            // Without colour, or when it returns null, column 0 uses Kit.Fg and the rest Kit.Dim.
            for (int i = 0; i < b.Length; i++) b[i] = colour?.Invoke(row, i) ?? (i == 0 ? Kit.Fg : Kit.Dim);
            // Tag keeps the source row, which Picked hands back.
            lines.Add(new Line { Cells = c, Brushes = b, Tag = row });
        }
        _list.ItemsSource = lines;

        // With no rows the list is hidden and the message is shown in its place.
        _empty.Text = rows.Count == 0 ? empty : "";
        _empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _list.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Takes the highlight off the picked row.</summary>
    public void ClearSelection() => _list.SelectedItem = null;
}
