using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Win32;

namespace Ferry.Core;

/// <summary>One rung of the folder tree they restore by.</summary>
public sealed class SnapItem
{
	/// <summary>Its path within the kept copy.</summary>
	public string Rel = "";
	public string Name = "";
	public bool Dir;
	public long Size;
	public long Mtime;

	/// <summary>On disk right now.</summary>
	public bool Current = true;

	/// <summary>Number of kept copies in its history.</summary>
	public int Versions;

	/// <summary>When it was set aside. 0 while it is still there.</summary>
	public long Archived;
	public string Reason = "";

	/// <summary>The file itself, or the folder on disk, or the one stored copy.</summary>
	public string Path = "";
}

/// <summary>What a restore did.</summary>
public sealed class RestoreReport
{
	public int Restored;
	public int Same;
	public int Failed;
	public long Bytes;

	/// <summary>Existing copies moved into the versions areas first. The restore never deletes one.</summary>
	public int Versioned;

	public string Summary()
	{
		List<string> parts = new() { Fmt.Count(Restored, "file", null) + " restored (" + Fmt.Size(Bytes) + ")" };
		if (Same > 0) parts.Add($"{Same:N0} already the same");
		if (Versioned > 0) parts.Add(Fmt.Count(Versioned, "existing file", null) + " moved to the versions area first");
		if (Failed > 0) parts.Add($"{Failed:N0} could not be restored");
		return string.Join(", ", parts) + ".";
	}

	public List<string> Problems = new();
}

/// <summary>Keeping the copies a file keeps losing.</summary>
public static class Versions
{
	public const string SourceSide = " (source side)";

	public static string Stamp(long ms) => Clock.Local(ms).ToString("yyyy-MM-dd HH.mm.ss");

	/// <summary>
	/// Returns the path unchanged when nothing is there. Otherwise it tries "stem (2).ext", "stem
	/// (3).ext" and so on until a name is free. A leading dot (dot == 0) counts as no extension, so
	/// ".profile" becomes ".profile (2)". The loop has no upper bound.
	/// </summary>
	private static string Unique(string path)
	{
		if (Native.Stat(path) == null) return path;
		string dir = Path.GetDirectoryName(path) ?? "";
		string leaf = Paths.Leaf(path);
		int dot = leaf.LastIndexOf('.');
		string stem = dot > 0 ? leaf[..dot] : leaf;
		string ext = dot > 0 ? leaf[dot..] : "";
		for (int n = 2; ; n++)
		{
			string p = Paths.Join(dir, $"{stem} ({n}){ext}");
			if (Native.Stat(p) == null) return p;
		}
	}

	/// <summary>
	/// Set one copy aside into the versions area. The name does not depend on a database row,
	/// and the database is written only once that has worked.
	/// </summary>
	public static VersionRow? Archive(Job job, Db db, Side side, string root, string vroot, string stamp, string rel, string reason, long arrived, CopyControl c)
	{
		string src = Paths.Join(root, rel);
		var s = Native.Stat(src);
		if (s == null || (s.Value.Attributes & (uint)FileAttributes.Directory) != 0) return null;
		// The stored name is the stamp, " (source side)" for source-side copies, then the relative
		// path. For example, "{stamp} (source side)\docs\a.txt".
		string store = stamp + (side == Side.Dest ? "" : SourceSide) + @"\" + rel;
		string dst = Unique(Paths.Join(vroot, store));
		// Recomputed from the path Unique picked, so the row records the name actually taken, such
		// as "...\a (2).txt". The +1 skips the backslash after vroot.
		store = dst[(vroot.TrimEnd('\\').Length + 1)..];
		Directory.CreateDirectory(Paths.Lp(Path.GetDirectoryName(dst)));

		Copier.Unprotect(src, s.Value.Attributes);
		// A plain rename is tried first. Only a move across volumes takes the copy-and-check path
		// below.
		try { Native.Move(src, dst); }
		catch (IOException ex) when (Native.Code(ex) == Native.ErrNotSameDevice)
		{
			// The temp file sits in the target folder, so the final move is a rename on the same
			// volume. If the hashes differ, the temp file is removed and the original stays in
			// place.
			string tmp = Paths.Join(Path.GetDirectoryName(dst)!, Paths.NewTempName());
			byte[] h = Copier.CopyTo(src, tmp, verify: true, c);
			if (!h.AsSpan().SequenceEqual(Copier.HashFile(tmp, c)))
			{
				Copier.TryDelete(tmp);
				throw new IOException("The old copy of " + rel + " could not be moved to the versions area intact, so it was left where it is.");
			}
			Native.SetTimes(tmp, s.Value.Created, s.Value.Written);
			Native.Move(tmp, dst);
			// The source is deleted last, after the checked copy is in place. Any failure before
			// this point leaves the original where it was.
			File.Delete(Paths.Lp(src));
		}
		// The row is added only after the file has moved. If anything above throws, no row exists
		// for a copy that was never made.
		var v = new VersionRow { JobId = job.Id, Side = side, Rel = rel, Archived = Clock.Now, Arrived = arrived, Size = s.Value.Size, Mtime = s.Value.Written, Reason = reason, Store = store };
		db.AddVersion(v);
		return v;
	}

	/// <summary>Throw away what the plan allows, and the database rows with it.</summary>
	public static (int, long) Expire(Job job, Db db, string vroot)
	{
		// Both limits off means every copy is kept.
		if (job.KeepDays <= 0 && job.KeepCount <= 0) return (0, 0);
		if (!Native.DirExists(vroot)) return (0, 0);
		// With KeepDays off, the cutoff is long.MinValue, so age never expires anything.
		long cutoff = job.KeepDays > 0 ? Clock.Now - job.KeepDays * Fmt.Day : long.MinValue;
		Dictionary<string, int> seen = new(StringComparer.OrdinalIgnoreCase);
		int files = 0;
		long bytes = 0;
		HashSet<string> dirs = new(StringComparer.OrdinalIgnoreCase);
		foreach (var v in db.Versions(job.Id))
		{
			// Copies are counted per side and path, in the order db.Versions yields them. With
			// KeepCount 3, the fourth and later copies of the same side and path expire.
			string key = (int)v.Side + "|" + v.Rel;
			int position = seen[key] = seen.GetValueOrDefault(key) + 1;
			bool dead = v.Archived < cutoff || job.KeepCount > 0 && position > job.KeepCount;
			if (!dead) continue;

			// On the disk first, row after. A copy Windows will not let go of keeps its row,
			// so the disk space it still uses is not forgotten.
			string file = Paths.Join(vroot, v.Store);
			// A stored file that is already gone still has its row removed and counted.
			if (Native.Stat(file) != null)
			{
				Copier.TryDelete(file);
				if (Native.Stat(file) != null) continue;
			}
			db.DeleteVersion(v.Id);
			files++;
			bytes += v.Size;
			dirs.Add(Path.GetDirectoryName(file) ?? "");
		}
		// Folders are handled deepest first. Each walk removes empty folders upward and stops at
		// the first one that will not go. It never reaches vroot itself.
		foreach (string d in dirs.OrderByDescending(d => d.Length))
			for (string? p = d; p != null && p.Length > vroot.TrimEnd('\\').Length; p = Path.GetDirectoryName(p))
				try { Directory.Delete(Paths.Lp(p), false); }
				catch { break; }
		return (files, bytes);
	}

	// ----- Restore -----------------------------------------------------------

	/// <summary>
	/// Everything kept under a folder, a moment back, or now.
	/// </summary>
	public static List<SnapItem> Snapshot(Job job, Db db, string dest, string folder, long? asOf, bool includeDeleted, CancellationToken ct = default)
	{
		string vroot = Paths.VersionsRoot(dest);
		// An empty folder means the whole job.
		string prefix = folder == "" ? "" : folder + "\\";
		var all = db.Versions(job.Id).Where(v => v.Side == Side.Dest && (prefix == "" || v.Rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))).ToList();
		var counts = all.GroupBy(v => v.Rel, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
		var sync = db.LoadSync(job.Id);
		List<SnapItem> shown = new();
		HashSet<string> have = new(StringComparer.OrdinalIgnoreCase);

		string root = Paths.Join(dest, folder);
		if (Native.DirExists(root))
		{
			var live = Scanner.Scan(root, Side.Dest, new Filters { Exclude = new List<string>() }, verify: true, ct: ct);
			foreach (var e in live.Items.Values)
			{
				string rel = prefix + e.Rel;
				if (e.Dir)
				{
					// Live folders are listed only for the "now" view. For a past moment, folders
					// come from the parent pass below.
					if (asOf == null) shown.Add(new SnapItem { Rel = rel, Name = Paths.Leaf(rel), Dir = true, Path = Paths.Join(dest, rel) });
					continue;
				}
				// A file with no sync row gets 0, so it counts as present at any moment.
				long arrived = sync.TryGetValue(rel, out var row) ? row.Arrived : 0;
				if (asOf is { } a && arrived > a) continue; // did not exist yet
				have.Add(rel);
				shown.Add(new SnapItem { Rel = rel, Name = Paths.Leaf(rel), Size = e.Size, Mtime = e.Mtime, Path = Paths.Join(dest, rel), Versions = counts.GetValueOrDefault(rel) });
			}
		}

		// have.Add lets a live copy win. It also lets only the first matching version of a path be
		// shown.
		if (asOf is { } at)
		{
			// The copy an earlier moment had is the one that was set aside once the moment came.
			foreach (var v in all)
				if (v.Arrived <= at && v.Archived > at && have.Add(v.Rel))
					shown.Add(new SnapItem { Rel = v.Rel, Name = Paths.Leaf(v.Rel), Size = v.Size, Mtime = v.Mtime, Path = Paths.Join(vroot, v.Store), Current = false, Versions = counts.GetValueOrDefault(v.Rel), Archived = v.Archived, Reason = v.Reason });
		}
		else if (includeDeleted)
		{
			// Adds the first row of each path that is not on disk, which is how deleted files
			// appear.
			foreach (var v in all)
				if (have.Add(v.Rel))
					shown.Add(new SnapItem { Rel = v.Rel, Name = Paths.Leaf(v.Rel), Size = v.Size, Mtime = v.Mtime, Path = Paths.Join(vroot, v.Store), Current = false, Versions = counts.GetValueOrDefault(v.Rel), Archived = v.Archived, Reason = v.Reason });
		}

		// Folders that hold only versioned files still need to be restorable as folders.
		HashSet<string> folders = new(shown.Where(i => i.Dir).Select(i => i.Rel), StringComparer.OrdinalIgnoreCase);
		// ToList is needed because the loop adds to shown.
		foreach (var i in shown.Where(i => !i.Dir).ToList())
			for (string parent = Paths.Parent(i.Rel); parent.Length > folder.Length; parent = Paths.Parent(parent))
			{
				// When a parent is already known, its ancestors were added with it, so the walk
				// stops.
				if (!folders.Add(parent)) break;
				shown.Add(new SnapItem { Rel = parent, Name = Paths.Leaf(parent), Dir = true, Path = Paths.Join(dest, parent), Current = Native.DirExists(Paths.Join(dest, parent)) });
			}
		return shown;
	}

	/// <summary>Every copy one file has, current one first.</summary>
	public static List<SnapItem> History(Job job, Db db, string dest, string rel)
	{
		string vroot = Paths.VersionsRoot(dest);
		List<SnapItem> found = new();
		string current = Paths.Join(dest, rel);
		var s = Native.Stat(current);
		// Only a file counts as the current copy. A folder by that name does not.
		if (s is { } st && (st.Attributes & (uint)FileAttributes.Directory) == 0)
			found.Add(new SnapItem { Rel = rel, Name = Paths.Leaf(rel), Size = st.Size, Mtime = st.Written, Path = current });
		foreach (var v in db.VersionsOf(job.Id, rel))
		{
			if (v.Side != Side.Dest) continue;
			string file = Paths.Join(vroot, v.Store);
			// Rows whose stored file has gone are left out.
			if (Native.Stat(file) == null) continue;
			found.Add(new SnapItem { Rel = rel, Name = Paths.Leaf(rel), Size = v.Size, Mtime = v.Mtime, Path = file, Current = false, Archived = v.Archived, Reason = v.Reason });
		}
		return found;
	}

	/// <summary>
	/// Bring copies back. The copy coming back is checked as it lands. Existing files are set aside
	/// into the versions area, or kept under their name when restoring elsewhere, never deleted.
	/// A file already the same, by size and time, is skipped.
	/// </summary>
	public static RestoreReport Restore(Job job, Db db, string source, string dest,
		IEnumerable<SnapItem> files, string baseFolder, string? elsewhere, CopyControl c, Action<string>? say = null)
	{
		RestoreReport report = new();
		string vroot = Paths.VersionsRoot(dest);
		string stamp = Stamp(Clock.Now);
		string under = baseFolder == "" ? "" : baseFolder + "\\";
		foreach (var f in files)
		{
			// Folders are not restored as items. Their parents are created as files land.
			if (f.Dir) continue;
			c.Ct.ThrowIfCancellationRequested();
			say?.Invoke(f.Rel);
			string tmp = "";
			try
			{
				var s = Native.Stat(f.Path) ?? throw new IOException("The kept copy is no longer there.");
				// Restored elsewhere, the folder hierarchy is kept from the base folder down.
				string rel = elsewhere == null ? f.Rel
					: f.Rel.StartsWith(under, StringComparison.OrdinalIgnoreCase) ? f.Rel[under.Length..] : Paths.Leaf(f.Rel);
				string target = Paths.Join(elsewhere ?? source, rel);
				var existing = Native.Stat(target);
				// This is an exact size and time match, not Volumes.SameTime.
				if (existing is { } e && (e.Attributes & (uint)FileAttributes.Directory) == 0 && e.Size == s.Size && e.Written == s.Written)
				{
					report.Same++;
					continue;
				}
				string tdir = Path.GetDirectoryName(target)!;
				Directory.CreateDirectory(Paths.Lp(tdir));
				// The temp file is created in the target folder, so the final Move is a rename on
				// one volume.
				tmp = Paths.Join(tdir, Paths.NewTempName());
				byte[] h = Copier.CopyTo(f.Path, tmp, verify: true, c);
				if (!h.AsSpan().SequenceEqual(Copier.HashFile(tmp, c)))
					throw new IOException("The restored copy did not match the kept one when read back. It was thrown away.");
				// Times are set before the move, so a later restore finds the file "already the
				// same".
				Native.SetTimes(tmp, s.Created, s.Written);
				if (existing != null)
				{
					if (elsewhere == null)
					{
						// The file being replaced is set aside before it goes, in this job's own
						// versions area, never thrown away.
						if (Archive(job, db, Side.Source, source, vroot, stamp, rel, "Replaced by a restore", 0, c) != null) report.Versioned++;
					}
					else
					{
						// A restore elsewhere leaves the file already there alone and takes a new name.
						string leaf = Paths.Leaf(target), dir = Path.GetDirectoryName(target)!;
						int dot = leaf.LastIndexOf('.');
						string stem = dot > 0 ? leaf[..dot] : leaf, ext = dot > 0 ? leaf[dot..] : "";
						// For example "report (restored {time}).pdf", passed through Unique if
						// that name is also taken.
						target = Unique(Paths.Join(dir, $"{stem} (restored {Clock.LocalNow:yyyy-MM-dd HH.mm}){ext}"));
					}
				}
				Native.Move(tmp, target);
				// Cleared so the catch blocks never delete a file that has already been placed.
				tmp = "";
				File.SetAttributes(Paths.Lp(target), Copier.Carry(s.Attributes));
				report.Restored++;
				report.Bytes += s.Size;
			}
			catch (OperationCanceledException)
			{
				// Cancellation removes the temp file and propagates. The report built so far is
				// not returned.
				if (tmp != "") Copier.TryDelete(tmp);
				throw;
			}
			catch (Exception ex)
			{
				if (tmp != "") Copier.TryDelete(tmp);
				report.Failed++;
				// Only the first 200 messages are kept. Failed still counts every failure.
				if (report.Problems.Count < 200) report.Problems.Add(f.Rel + ": " + Runner.Plain(ex));
			}
		}
		return report;
	}
}
