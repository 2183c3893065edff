namespace Ferry.Core;

/// <summary>A folder read for a run (or a plan), and what the walk had to leave out.</summary>
public sealed class Tree
{
    public Side Side;
    public string Root = "";
    public bool Exists;
    public readonly Dictionary<string, Entry> Items = new(StringComparer.OrdinalIgnoreCase);

    /// Names a built-in or user rule turned away - never managed, never protected, never removed.
    public readonly HashSet<string> IgnoredFiles = new(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> IgnoredDirs = new(StringComparer.OrdinalIgnoreCase);
    public int TopCount;
    public long Files, Bytes;
    public int Excluded;
    /// Every file left alone, and why.
    public readonly List<Skipped> Skips = new();
    public readonly List<string> TempFiles = new();

    /// True when the path or a folder above it is on the never-copy list (built-in or user rule).
    public bool Protected(string rel)
    {
        if (IgnoredFiles.Contains(rel) || IgnoredDirs.Contains(rel)) return true;
        if (IgnoredDirs.Count == 0) return false;
        // The path counts if any of its folders is on the list, however deep it sits.
        for (int i = rel.LastIndexOf('\\'); i > 0; i = rel.LastIndexOf('\\', i - 1))
            if (IgnoredDirs.Contains(rel[..i])) return true;
        return false;
    }
}
