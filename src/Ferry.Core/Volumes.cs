using System.Collections.Concurrent;
using System.IO;

namespace Ferry.Core;

public static class Hooks
{
	public static readonly HashSet<string> FatRoots = new(StringComparer.OrdinalIgnoreCase);
	public static long FatShift;
	/// <summary>
	/// A plain prefix match against roots such as "E:\".
	/// </summary>
	public static bool IsFat(string path) => FatRoots.Count > 0 && FatRoots.Any(r => path.StartsWith(r, StringComparison.OrdinalIgnoreCase));

	/// <summary>Up to the next two seconds, as a FAT disk keeps a time.</summary>
	public static long FatRound(long ft) => (ft + 19_999_999L) / 20_000_000L * 20_000_000L;

	/// <summary>Free bytes where a copy is about to be made.</summary>
	public static Func<string, long?>? FreeBytes;

	/// <summary>What a copy reports as it moves: path, bytes.</summary>
	public static Action<string, long>? CopyProgress;

	/// <summary>Called with the path of a file just copied.</summary>
	public static Action<string>? AfterCopy;
}

/// <summary>A drive, share or mapped folder as it reads now.</summary>
public sealed class VolumeNow
{
	public string Id = "";
	public string Label = "";
	public string Kind = "";
	public string Fs = "";
	public string Root = "";
	public VolumeRef Ref => new() { Id = Id, Label = Label, Kind = Kind };
}

public static class Volumes
{
	/// <summary>Two seconds, in file time.</summary>
	private const long TwoSeconds = 20_000_000L;

	/// <summary>An hour, which a time read on a coarse disk may be off by across daylight saving.</summary>
	private const long Hour = 36_000_000_000L;

	public static string RootOf(string path)
	{
		string r = Path.GetPathRoot(path) ?? "";
		// "C:" becomes "C:\" and "\\srv\share" becomes "\\srv\share\". A relative path's empty
		// root stays empty.
		return r.EndsWith('\\') || r == "" ? r : r + "\\";
	}

	public static VolumeNow? Identify(string root)
	{
		// Anything shorter cannot be "X:\" or a share.
		if (root.Length < 3) return null;
		if (root.StartsWith(@"\\", StringComparison.Ordinal))
			return Native.DirExists(root)
				? new VolumeNow { Id = "unc:" + root.TrimEnd('\\').ToLowerInvariant(), Label = root.TrimEnd('\\'), Kind = "network", Fs = Native.VolumeInfo(root)?.Fs ?? "", Root = root }
				: null;
		char letter = char.ToUpperInvariant(root[0]);
		string? sub = Native.SubstTarget(letter);
		if (sub != null)
		{
			// A letter fronting a folder is known by that folder.
			return Native.DirExists(root)
				? new VolumeNow { Id = "subst:" + sub.TrimEnd('\\').ToLowerInvariant(), Label = sub, Kind = "mapped folder", Fs = Native.VolumeInfo(root)?.Fs ?? "", Root = root }
				: null;
		}
		uint type = Native.GetDriveTypeW(root);
		// 0 and 1 are the Win32 "unknown" and "no root directory" drive types.
		if (type is 0 or 1) return null;
		if (type == 4) // DRIVE_REMOTE
		{
			string? share = Native.MappedShare(letter);
			if (share != null)
				// Two letters for the same share are the same drive. The label is the share, which
				// is comparable with the UNC a drive arrived as: "\\server\x", not "X:".
				return Native.DirExists(root)
					? new VolumeNow { Id = "unc:" + share.TrimEnd('\\').ToLowerInvariant(), Label = share, Kind = "network", Fs = Native.VolumeInfo(root)?.Fs ?? "", Root = root }
					: null;
		}
		var v = Native.VolumeInfo(root);
		if (v == null) return null;

		// The Id is the volume serial as eight hex digits, so it follows the disk, not the letter.
		// With no label, the label reads like "E: drive".
		VolumeNow n = new() { Id = $"vol:{v.Value.Serial:X8}", Label = v.Value.Label == "" ? $"{letter}: drive" : v.Value.Label, Fs = v.Value.Fs, Root = root };
		n.Kind = type switch { 2 => "removable", 3 => "fixed", 4 => "network", 5 => "disc", _ => "drive" };
		return n;
	}

	/// <summary>
	/// Where a folder of a job's is now. Null and an explanation when its drive is not connected, or
	/// is not the drive the job was set up on. A job with no drive recorded takes the drive that is
	/// there. A drive that has moved to another letter is looked for on the other letters, and "now"
	/// is the path rejoined onto it.
	/// </summary>
	public static VolumeNow? Resolve(string path, VolumeRef? expected, out string now, out string error)
	{
		now = path;
		error = "";
		string root = RootOf(path);
		if (root == "") { error = $"\"{path}\" is not a full path."; return null; }
		VolumeNow? here = Identify(root);
		// A job with no recorded drive accepts whatever is there.
		if (expected == null || expected.Id is not { Length: > 0 })
		{
			if (here == null) error = $"The drive or share {root.TrimEnd('\\')} is not connected.";
			return here;
		}
		if (here != null && here.Id == expected.Id) return here;

		// Letters are scanned only for local drives. A share is identified by its UNC path, not by
		// a letter.
		if (!root.StartsWith(@"\\", StringComparison.Ordinal) && !expected.Id.StartsWith("unc:", StringComparison.Ordinal))
		{
			uint drives = Native.GetLogicalDrives();
			for (int i = 0; i < 26; i++)
			{
				// Bit i of the mask is set when drive letter 'A' + i exists.
				if ((drives & 1 << i) == 0) continue;
				string other = $"{(char)('A' + i)}:\\";
				if (other.Equals(root, StringComparison.OrdinalIgnoreCase)) continue;
				if (Native.GetDriveTypeW(other) == 5) continue; // DRIVE_CDROM
				VolumeNow? v = Identify(other);
				if (v is { } && v.Id == expected.Id)
					{ now = other + path[root.Length..]; return v; }
			}
		}
		error = here == null
			? $"The drive that holds {path} (\"{expected.Label}\") is not connected."
			: $"{root.TrimEnd('\\')} is now a different drive (\"{here.Label}\"), not the one this job was set up with (\"{expected.Label}\"). Ferry will not touch it.";
		return null;
	}

	/// <summary>A disk that keeps times loosely: not NTFS or ReFS, a network share, or unknown.</summary>
	public static bool Coarse(string path, VolumeNow? v) =>
		Hooks.IsFat(path) || v == null || v.Kind == "network" || !(v.Fs.Equals("NTFS", StringComparison.OrdinalIgnoreCase) || v.Fs.Equals("ReFS", StringComparison.OrdinalIgnoreCase));

	public static bool SameTime(long a, long b, bool coarse)
	{
		if (a == b) return true;
		if (!coarse) return false;
		long d = Math.Abs(a - b);
		// Coarse times match within two seconds, or within two seconds of exactly one hour apart.
		// For example, a gap of 3,610 s matches and a gap of 5 s does not.
		return d <= TwoSeconds || Math.Abs(d - Hour) <= TwoSeconds;
	}

	/// <summary>Same size and, within what the disk keeps, the same time.</summary>
	public static bool Same(long sizeA, long timeA, long sizeB, long timeB, bool coarse) =>
		sizeA == sizeB && SameTime(timeA, timeB, coarse);

	/// <summary>
	/// A path as the disk spells it, lower-case, with one trailing backslash. The longest part that
	/// exists is resolved and the rest is joined back on.
	/// </summary>
	public static string Canon(string path)
	{
		path = Paths.Tidy(path);
		string tail = "";
		// Walks up until FinalPath resolves a part, then rejoins the unresolved tail. If nothing
		// resolves, the tidied path is used.
		for (string? at = path; !string.IsNullOrEmpty(at); )
		{
			string? real = Native.FinalPath(at);
			if (real != null)
			{
				path = tail == "" ? real : Paths.Join(real, tail);
				break;
			}
			string leaf = Path.GetFileName(at);
			string? up = Path.GetDirectoryName(at);
			if (up == null || leaf == "") break;
			tail = tail == "" ? leaf : leaf + "\\" + tail;
			at = up;
		}
		// Lower case with one trailing backslash is what Inside relies on: "c:\ab\" does not start
		// with "c:\a\".
		return path.TrimEnd('\\').ToLowerInvariant() + "\\";
	}

	/// <summary>
	/// Both arguments must be Canon results. Equal paths count as inside.
	/// </summary>
	private static bool Inside(string canon, string canonParent) => canon.StartsWith(canonParent, StringComparison.Ordinal);

	/// <summary>What a folder is when it is one Windows or the program itself keeps, or null.</summary>
	public static string? SystemFolder(string canon)
	{
		string Known(Environment.SpecialFolder f)
		{
			string p = Environment.GetFolderPath(f);
			// "?" never equals a Canon result, since those always end in a backslash.
			return p is { Length: > 0 } ? Canon(p) : "?";
		}
		string windows = Known(Environment.SpecialFolder.Windows);
		string profile = Known(Environment.SpecialFolder.UserProfile);
		// The Windows drive's root, with C:\ when the Windows folder is unknown.
		string top = Canon(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\");
		if (canon == top) return "the top of the Windows drive";
		if (Inside(canon, windows)) return "the Windows folder";
		if (Inside(canon, Known(Environment.SpecialFolder.ProgramFiles)) || Inside(canon, Known(Environment.SpecialFolder.ProgramFilesX86)))
			return "the Program Files folder";
		if (Inside(canon, Known(Environment.SpecialFolder.CommonApplicationData))) return "the ProgramData folder";
		if (canon == profile) return "your whole user folder";
		string? users = Path.GetDirectoryName(profile.TrimEnd('\\'));
		if (users != null && canon == Canon(users)) return "the Users folder";
		// Only the AppData folder under the profile is recognised.
		if (Inside(canon, profile + "appdata\\")) return "the AppData folder, where programs keep their settings";
		if (Inside(canon, Canon(Paths.DataDir))) return "Ferry's own data folder";
		return null;
	}

	/// <summary>Why a job's folders cannot be used, or null when they can.</summary>
	public static string? Check(Job job, IEnumerable<Job> others)
	{
		if (job.Name.Trim() == "") return "Give the job a name.";
		if (job.Source == "" || job.Dest == "") return "Choose both a source folder and a destination folder.";
		if (!Path.IsPathFullyQualified(job.Source) || !Path.IsPathFullyQualified(job.Dest))
			return @"Both folders must be full paths, such as D:\Photos or \\nas\backup\Photos.";
		string source = Canon(job.Source);
		string dest = Canon(job.Dest);
		if (source == dest) return "The source and the destination are the same folder.";
		if (Inside(dest, source)) return "The destination is inside the source folder. A backup inside the folder it backs up would copy itself.";
		if (Inside(source, dest)) return "The source is inside the destination folder.";
		// Checked on the paths as typed, not on the canonical forms.
		if (job.Source.TrimEnd('\\').EndsWith(Paths.VersionsSuffix, StringComparison.OrdinalIgnoreCase) || job.Dest.TrimEnd('\\').EndsWith(Paths.VersionsSuffix, StringComparison.OrdinalIgnoreCase))
			return "That folder is one of Ferry's own versions areas.";
		string? system = SystemFolder(dest);
		if (system != null) return "The destination is " + system + ". Ferry does not write there; choose a folder of your own.";
		if (job.Mode == Mode.TwoWay)
		{
			string? written = SystemFolder(source);
			if (written != null) return "A two-way sync also writes to the source, and the source is " + written + ". Choose a folder of your own.";
		}
		foreach (Job other in others)
		{
			if (other.Id == job.Id) continue;
			string theirs = Canon(other.Dest);
			// Destinations are compared in both directions. Other jobs' sources are not compared.
			if (theirs == dest || Inside(dest, theirs) || Inside(theirs, dest))
				return "The job \"" + other.Name + "\" already uses that destination, or a folder inside or around it. Each job needs a destination of its own.";
		}
		return null;
	}
}
