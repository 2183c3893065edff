using System.IO;

namespace Ferry.Core;

/// <summary>The history as CSV files, in the words and numbers the History page shows.</summary>
public static class Export
{
    /// <summary>One row a run. Returns how many were written.</summary>
    public static int Runs(string file, IEnumerable<RunRecord> runs) => Write(file,
        ["When", "Job", "Started by", "Result", "Message", "Copied", "Updated", "Removed", "Left alone", "Failed", "Size", "Took", "Speed"],
        runs.Select(r => new[]
        {
            Fmt.When(r.Started), r.JobName, r.Trigger, r.Ended == 0 ? "Running…" : r.Result, r.Message,
            r.Copied.ToString("N0"), r.Updated.ToString("N0"), r.Removed.ToString("N0"), r.Skipped.ToString("N0"),
            r.Errors.ToString("N0"), Fmt.Size(r.Bytes), r.Ended == 0 ? "" : Fmt.Span(r.Ms),
            r.CopyMs > 200 && r.Bytes > 0 ? Fmt.Speed(r.Speed) : "",
        }));

    /// <summary>One row for each thing a run did.</summary>
    public static int Items(string file, IEnumerable<RunItem> items) => Write(file,
        ["What", "File or folder", "Size", "Result", "Why, or what went wrong"],
        items.Select(i => new[] { i.Verb, i.Rel, i.Size > 0 ? Fmt.Size(i.Size) : "", i.Result, i.Detail }));

    private static int Write(string file, string[] header, IEnumerable<string[]> rows)
    {
        using var w = new StreamWriter(file, false, new System.Text.UTF8Encoding(true));
        w.WriteLine(Line(header));
        int n = 0;
        foreach (var row in rows)
        {
            w.WriteLine(Line(row));
            n++;
        }
        return n;
    }

    /// <summary>A field with a comma, a quote or a line break is quoted, its quotes doubled.</summary>
    private static string Line(string[] fields) => string.Join(",", fields.Select(f =>
        f.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + f.Replace("\"", "\"\"") + "\"" : f));
}
