/*
 * Lays out a text table on a WPF Grid. The constructor fixes star-sized columns and draws the
 * empty state; each SetRows call clears every child and row definition, then rebuilds the header
 * and either one spanning note or one grid row per entry. Row 0 is always reserved for the header,
 * even when no column is named, so data row r sits at grid row r+1.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Ferry.Ui;

/// <summary>A grid of text: one ruled header followed by rows that may be coloured, clickable, and wrapped.
/// Build it once with its columns, then feed rows to <see cref="SetRows"/>.</summary>
public sealed class Table : Grid
{
    /// <summary>
    /// Per column: header text, star weight (a share of the width, not pixels), and whether cells
    /// align right.
    /// </summary>
    private readonly (string name, double width, bool right)[] _cols;

    public Table(params (string name, double width, bool right)[] cols)
    {
        _cols = cols;
        foreach (var c in cols)
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.width, GridUnitType.Star) });
        SetRows([]);
    }

    /// <summary>Replace every row. The brush lookup colours a cell; null means the normal colour.</summary>
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush>? color = null, string empty = "Nothing to show yet.", Action<int>? click = null, bool wrap = false)
    {
        Children.Clear();
        RowDefinitions.Clear();
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        if (_cols.Any(c => c.name != ""))
        {
            for (int i = 0; i < _cols.Length; i++)
                Add(Kit.T(_cols[i].name, 11.5, Kit.Dim, bold: true), 0, i, top: 0, bottom: 8);
            var rule = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            SetColumnSpan(rule, _cols.Length);
            Children.Add(rule);
        }

        if (rows.Count == 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var note = Kit.T(empty, 12.5, Kit.Faint, italic: true);
            note.Margin = new Thickness(0, 10, 0, 4);
            SetRow(note, 1);
            SetColumnSpan(note, _cols.Length);
            Children.Add(note);
            return;
        }

        for (int r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            if (click is not null)
            {
                // Added before the cells, so it lies beneath them. Cells turn hit testing off when
                // click is set, so clicks fall through to it. The negative margins widen the
                // highlight past the text.
                var hit = new Border { Background = Brushes.Transparent, CornerRadius = new CornerRadius(4), Margin = new Thickness(-6, 3, -6, -4), Cursor = Cursors.Hand };
                // A copy of r, so each handler reports its own row rather than the loop's final
                // value.
                int row = r;
                hit.MouseEnter += (_, _) => hit.Background = Kit.Panel2;
                hit.MouseLeave += (_, _) => hit.Background = Brushes.Transparent;
                hit.MouseLeftButtonUp += (_, _) => click(row);
                SetRow(hit, r + 1);
                SetColumnSpan(hit, _cols.Length);
                Children.Add(hit);
            }

            // A row with fewer entries than columns leaves the trailing cells blank; extra entries
            // are ignored.
            for (int c = 0; c < _cols.Length && c < rows[r].Length; c++)
            {
                string text = rows[r][c];
                // A null brush from the lookup falls back to Fg for the first column and Dim for
                // the rest.
                var brush = color?.Invoke(r, c) ?? (c == 0 ? Kit.Fg : Kit.Dim);
                var t = Kit.T(text, 12.5, brush, false, wrap);
                t.IsHitTestVisible = click is null;
                Add(t, r + 1, c, top: 7, bottom: 0);
            }
        }
    }

    private void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        SetRow(t, row);
        SetColumn(t, col);
        Children.Add(t);
    }
}
