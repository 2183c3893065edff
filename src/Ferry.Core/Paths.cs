using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ferry.Core;

/// <summary>
/// Path mechanics: long-path prefixing, versions roots, version names, and the small invariants every other
/// layer leans on.
/// </summary>
public static class Paths {
  // The versions root: a sibling of the destination named "<dest> (Ferry versions)", one for each destination.
  public const string VersionsSuffix = "(Ferry versions)";

  // FERRY_DATA_DIR: a scratch folder to keep every run out of the real data directory.
  static string? Env(string name) => Environment.GetEnvironmentVariable(name)?.Length > 0
    ? Environment.GetEnvironmentVariable(name) : null;

  /// <summary>The data folder: ferry.db, the log, the licence folder.</summary>
  public static string DataDir =>
    Env("FERRY_DATA_DIR") ?? Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ferry");
  public static bool Scratch => Env("FERRY_DATA_DIR") is not null;

  // Derived from the data directory so a FERRY_DATA_DIR scratch instance and the installed one never
  // collide. An installed instance gets an empty key.
  public static string InstanceKey => Scratch
    ? "." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        Path.GetFullPath(DataDir).TrimEnd('\\').ToLowerInvariant()))).Substring(0, 10)
    : "";
  public static string DbFile => Path.Combine(DataDir, "ferry.db");
  public static string LogFile => Path.Combine(DataDir, "ferry.log");
  public static string LicenceDir => Path.Combine(DataDir, "Licence");
  public static string ShadowDir => Path.Combine(DataDir, "Shadow");

  /// <summary>Whether FERRY_DEV_EXPIRED is set to 1.</summary>
  public static bool DevExpired => Env("FERRY_DEV_EXPIRED") == "1";

  /// <summary>Development overrides; none are set in this build.</summary>
  public static string? Dev(string name) => null;

  public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);

  /// <summary>Temporary file names: ~ferry-&lt;10 hex digits&gt;.tmp.</summary>
  public static bool IsTempName(string name) =>
    name.StartsWith("~ferry-", StringComparison.OrdinalIgnoreCase) &&
    name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
  public static string NewTempName() => "~ferry-" + Guid.NewGuid().ToString("N")[..10] + ".tmp";

  /// <summary>Long-path form. Idempotent; UNC shares take \\?\UNC\.</summary>
  public static string Lp(string path) {
    if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;
    if (path.StartsWith(@"\\", StringComparison.Ordinal)) return @"\\?\UNC\" + path[2..];
    return @"\\?\" + path;
  }

  public static string Plain(string path) {
    if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + path[8..];
    return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
  }

  /// <summary>Join a root with a relative path; "" means the root itself.</summary>
  public static string Join(string root, string rel) =>
    rel == "" ? root : root.EndsWith('\\') ? root + rel : root + "\\" + rel;

  public static string Leaf(string rel) {
    var i = rel.LastIndexOf('\\');
    return i < 0 ? rel : rel[(i + 1)..];
  }

  public static string Parent(string rel) {
    var i = rel.LastIndexOf('\\');
    return i < 0 ? "" : rel[..i];
  }

  /// <summary>Normalise a user-supplied folder: absolute, no trailing backslash. Does not validate.</summary>
  public static string Tidy(string path) {
    path = path.Trim().Trim('"');
    if (path == "") return "";
    try { path = Path.GetFullPath(path); } catch { return path; }
    var root = Path.GetPathRoot(path) ?? "";
    return path.Length > root.Length ? path.TrimEnd('\\') : path;
  }

  /// <summary>The versions root for a destination, a sibling so nothing new appears inside the destination.</summary>
  public static string VersionsRoot(string dest) {
    var root = Path.GetPathRoot(dest) ?? "";
    return dest.TrimEnd('\\').Length <= root.TrimEnd('\\').Length
      ? Join(dest, VersionsSuffix) // at a drive root there is no parent folder: keep it inside rather than at the drive's top level
      : dest.TrimEnd('\\') + " " + VersionsSuffix;
  }
}
