using System.IO;
using System.IO.Enumeration;

namespace Ferry.Core;

/// <summary>A file or folder as a walk found it.</summary>
public sealed class Entry
{
    /// <summary>Its path below the root, as the disk spells it.</summary>
    public string Rel = "";
    public bool Dir;
    public long Size;

    /// <summary>The last write time, FILETIME.</summary>
    public long Mtime;
}

/// <summary>
/// Reads a folder tree through FindFirstFileExW, by long path. Links are listed, never followed;
/// online-only files are left alone unless asked for; the job's filters turn away what it leaves out.
/// </summary>
public static class Scanner
{
    private const uint Online = Native.Offline | Native.RecallOnOpen | Native.RecallOnDataAccess;

    /// <summary>Walks <paramref name="root"/>. With <paramref name="verify"/> online-only files are read as
    /// well, which downloads them. Progress hears the number of files found so far.</summary>
    public static Tree Scan(string root, Side side, Filters filters, bool verify, CancellationToken ct = default, Action<long>? progress = null)
    {
        var tree = new Tree { Side = side, Root = root, Exists = Native.DirExists(root) };
        if (!tree.Exists) return tree;
        var folders = new Stack<string>();
        folders.Push("");
        while (folders.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            string folder = folders.Pop();
            nint h = Native.FindFirstFileExW(Paths.Lp(Paths.Join(Paths.Join(root, folder), "*")), 1, out var d, 0, 0, 2);
            if (h == -1)
            {
                // A folder that cannot be read is never taken as empty: nothing under it is touched.
                if (folder == "") { tree.Exists = false; return tree; }
                tree.IgnoredDirs.Add(folder);
                tree.Skips.Add(new Skipped { Rel = folder, Side = side, Why = "This folder could not be read, so nothing in it was compared." });
                continue;
            }
            try
            {
                do
                {
                    if (d.Name is "." or "..") continue;
                    string rel = folder == "" ? d.Name : folder + "\\" + d.Name;
                    bool dir = (d.Attributes & Native.Dir) != 0;
                    if (!dir && Paths.IsTempName(d.Name))
                    {
                        tree.TempFiles.Add(Paths.Join(root, rel));
                        continue;
                    }
                    // A versions area kept inside a destination at the top of a drive is Ferry's own.
                    if (dir && folder == "" && d.Name == Paths.VersionsSuffix)
                    {
                        tree.IgnoredDirs.Add(rel);
                        continue;
                    }
                    if ((d.Attributes & Native.Reparse) != 0 && d.Reserved0 is Native.TagSymlink or Native.TagMountPoint)
                    {
                        tree.Skips.Add(new Skipped { Rel = rel, Side = side, Why = "A link to another place. Ferry does not follow links, so what it points at is not copied from here." });
                        (dir ? tree.IgnoredDirs : tree.IgnoredFiles).Add(rel);
                        continue;
                    }
                    if (LeftOut(filters, rel, dir, d.Attributes, d.Size))
                    {
                        (dir ? tree.IgnoredDirs : tree.IgnoredFiles).Add(rel);
                        tree.Excluded++;
                        continue;
                    }
                    if (!dir && !verify && (d.Attributes & Online) != 0)
                    {
                        tree.Skips.Add(new Skipped { Rel = rel, Side = side, Size = d.Size, Why = "An online-only cloud file. It is not downloaded to be copied unless the job asks for that." });
                        tree.IgnoredFiles.Add(rel);
                        continue;
                    }
                    tree.Items[rel] = new Entry { Rel = rel, Dir = dir, Size = dir ? 0 : d.Size, Mtime = d.Written };
                    if (folder == "") tree.TopCount++;
                    if (dir) folders.Push(rel);
                    else
                    {
                        tree.Files++;
                        tree.Bytes += d.Size;
                        if (tree.Files % 500 == 0) progress?.Invoke(tree.Files);
                    }
                }
                while (Native.FindNextFileW(h, out d));
            }
            finally { Native.FindClose(h); }
        }
        progress?.Invoke(tree.Files);
        return tree;
    }

    /// <summary>Whether the job's filters turn this away. A folder is only ever turned away by an
    /// exclusion or its flags; "take only" and the extension and size rules choose files.</summary>
    private static bool LeftOut(Filters f, string rel, bool dir, uint attributes, long size)
    {
        if (f.SkipHidden && (attributes & Native.Hidden) != 0 || f.SkipSystem && (attributes & Native.System) != 0) return true;
        if (f.Exclude.Any(p => Hit(p, rel))) return true;
        if (dir) return false;
        string ext = Path.GetExtension(rel).TrimStart('.');
        static string Bare(string e) => e.Trim().TrimStart('*').TrimStart('.');
        if (f.OnlyExtensions.Count > 0 && !f.OnlyExtensions.Any(e => Bare(e).Equals(ext, StringComparison.OrdinalIgnoreCase))) return true;
        if (f.SkipExtensions.Any(e => Bare(e).Equals(ext, StringComparison.OrdinalIgnoreCase))) return true;
        if (f.MinSize > 0 && size < f.MinSize || f.MaxSize > 0 && size > f.MaxSize) return true;
        // "Take only" keeps a file that a line names, or that sits in a folder a line names.
        if (!f.Include.Any(p => p.Trim() != "")) return false;
        for (string r = rel; r != ""; r = Paths.Parent(r))
            if (f.Include.Any(p => Hit(p, r))) return false;
        return true;
    }

    /// <summary>A line without a backslash is a name at any depth; one with a backslash a path from the top.</summary>
    private static bool Hit(string pattern, string rel)
    {
        string p = pattern.Trim().Trim('\\');
        if (p == "") return false;
        return FileSystemName.MatchesSimpleExpression(p, p.Contains('\\') ? rel : Paths.Leaf(rel), ignoreCase: true);
    }
}

/// <summary>Reads files afresh before a step that failed on what it read is tried again.</summary>
public static class Probe
{
    public static void Read(string root, IEnumerable<string> rels)
    {
        foreach (string rel in rels)
        {
            using var f = new FileStream(Paths.Lp(Paths.Join(root, rel)), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
            f.CopyTo(Stream.Null);
        }
    }
}
