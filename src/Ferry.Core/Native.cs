using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Ferry.Core;

/// <summary>
/// Win32 bindings used by the copy and scan code: directory enumeration and attributes over long paths,
/// volume identity and free space, SUBST and mapped drives, final paths, file times, moves, background
/// thread mode, sleep prevention, and classification of Win32 failures.
/// </summary>
public static class Native {
  // Attribute bits.
  public const uint Dir = 0x10, ReadOnly = 0x1, Hidden = 0x2, System = 0x4;
  public const uint Reparse = 0x400;               // points at another name: symlink, junction or mount
  public const uint Offline = 0x1000;              // OFFLINE: the bytes are not immediately available
  public const uint RecallOnOpen = 0x40000;        // opening it at all will recall the data
  public const uint RecallOnDataAccess = 0x400000; // reading it would recall the data
  // Reparse tags.
  public const uint TagSymlink = 0xA000000C, TagMountPoint = 0xA0000003;
  // Win32 errors we react to.
  public const int ErrFileNotFound = 2, ErrPathNotFound = 3, ErrAccessDenied = 5, ErrNotReady = 21,
    ErrSharing = 0x20, ErrLock = 0x21, ErrHandleDiskFull = 0x27, ErrDiskFull = 0x70, ErrFileTooLarge = 0xDF,
    ErrNotSameDevice = 17;

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  public static extern nint FindFirstFileExW(string name, int level, out FindData data,
    int searchOp, nint filter, int flags);

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  public static extern bool FindNextFileW(nint handle, out FindData data);

  [DllImport("kernel32.dll")]
  public static extern bool FindClose(nint handle);

  [DllImport("kernel32.dll", EntryPoint = "GetFileAttributesExW", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool GetFileAttributesExW(string name, int level, out AttrData data);

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool GetVolumeInformationW(string root, StringBuilder name, int nameLen,
    out uint serial, out uint maxComponent, out uint flags, StringBuilder fs, int fsLen);

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool GetDiskFreeSpaceExW(string dir, out ulong freeToCaller, out ulong total, out ulong free);

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern uint QueryDosDeviceW(string device, StringBuilder target, int max);

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
  public static extern uint GetDriveTypeW(string root);

  [DllImport("kernel32.dll")]
  public static extern uint GetLogicalDrives();

  [DllImport("mpr.dll", EntryPoint = "WNetGetConnectionW", CharSet = CharSet.Unicode)]
  static extern int WNetGetConnectionW(string local, StringBuilder remote, ref int length);

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security,
    uint disposition, uint flags, nint template);

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder path, uint max, uint flags);

  [DllImport("kernel32.dll", SetLastError = true)]
  static extern bool SetFileTime(SafeFileHandle handle, ref long created, nint accessed, ref long written);

  [DllImport("kernel32.dll")]
  static extern nint GetCurrentThread();

  [DllImport("kernel32.dll")]
  static extern bool SetThreadPriority(nint thread, int priority);

  [DllImport("kernel32.dll")]
  static extern uint SetThreadExecutionState(uint flags);

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool MoveFileExW(string from, string to, int flags);

  [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
  public struct FindData {
    public uint Attributes;
    public long Created, Accessed, Written; // FILETIME, UTC
    public uint SizeHigh, SizeLow, Reserved0, Reserved1;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string Name;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
    public string ShortName;
    public readonly long Size => ((long)SizeHigh << 32) | SizeLow;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 4)]
  public struct AttrData {
    public uint Attributes;
    public long Created, Accessed, Written;
    public uint SizeHigh, SizeLow;
    public readonly long Size => ((long)SizeHigh << 32) | SizeLow;
  }

  /// <summary>Everything about a path in one roundtrip, files and directories alike.</summary>
  public static AttrData? Stat(string path, out int error) {
    error = 0;
    if (GetFileAttributesExW(Paths.Lp(path), 0, out var data))
      return data;
    error = Marshal.GetLastWin32Error();
    return null;
  }
  public static AttrData? Stat(string path) => Stat(path, out _);
  public static bool DirExists(string path) => Stat(path) is { } d && (d.Attributes & Dir) != 0;
  public static bool FileExists(string path) => Stat(path) is { } d && (d.Attributes & Dir) == 0;

  public static (uint Serial, string Label, string Fs, long Total)? VolumeInfo(string root) {
    if (!root.EndsWith('\\')) root += "\\";
    var fs = new StringBuilder(261);
    var label = new StringBuilder(261);
    if (!GetVolumeInformationW(root, label, label.Capacity, out var serial, out _, out _, fs, fs.Capacity))
      return null; // a disconnected share or a missing volume
    GetDiskFreeSpaceExW(root, out _, out var total, out _);
    return (serial, label.ToString(), fs.ToString(), (long)total);
  }

  public static long FreeSpace(string dir) {
    for (var d = dir; !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
      if (GetDiskFreeSpaceExW(d.EndsWith('\\') ? d : d + "\\", out var free, out _, out _))
        return (long)free;
    return -1;
  }

  /// <summary>The folder a SUBST drive points at, e.g. <c>C:\dev\repo</c> for <c>R:</c>, or null for a drive
  /// that is not a SUBST.</summary>
  public static string? SubstTarget(char letter) {
    var target = new StringBuilder(1024);
    // Only a \??\ target is a SUBST onto a folder.
    if (QueryDosDeviceW($"{letter}:", target, target.Capacity) == 0) return null;
    var raw = target.ToString();
    return raw.StartsWith(@"\??\", StringComparison.Ordinal) ? raw[4..] : null;
  }

  /// <summary>The UNC path of the share mapped to <paramref name="letter"/> right now, or null.</summary>
  public static string? MappedShare(char letter) {
    var remote = new StringBuilder(1024);
    var length = remote.Capacity;
    return WNetGetConnectionW($"{letter}:", remote, ref length) == 0 ? remote.ToString() : null;
  }

  /// <summary>The resolved path of an existing folder, or null if it cannot be opened or resolved.</summary>
  public static string? FinalPath(string dir) {
    using var h = CreateFileW(Paths.Lp(dir), 0, 7, 0, 3 /* open existing */, 0x02000000 /* backup semantics */, 0);
    if (h.IsInvalid) return null; // folder gone, or no traverse rights
    var buffer = new StringBuilder(1024);
    var needed = GetFinalPathNameByHandleW(h, buffer, (uint)buffer.Capacity, 0);
    if (needed == 0) return null;
    if (needed > buffer.Capacity) {
      buffer = new StringBuilder((int)needed + 2);
      if (GetFinalPathNameByHandleW(h, buffer, (uint)buffer.Capacity, 0) == 0) return null;
    }
    return Paths.Plain(buffer.ToString());
  }

  /// <summary>Set a file's creation and write times. FILE_WRITE_ATTRIBUTES plus backup semantics so a
  /// folder can be done too.</summary>
  public static void SetTimes(string path, long created, long written) {
    using var h = CreateFileW(Paths.Lp(path), 0x100, 7, 0, 3, 0x02000000, 0);
    if (h.IsInvalid)
      throw new IOException($"The times of {Paths.Plain(path)} could not be set.", Hresult(Marshal.GetLastWin32Error()));
    if (created <= 0) created = written;
    if (!SetFileTime(h, ref created, 0, ref written))
      throw new IOException($"The times of {Paths.Plain(path)} could not be set.", Hresult(Marshal.GetLastWin32Error()));
  }

  /// <summary>Rename without replacing: fails if the destination already exists.</summary>
  public static void Move(string from, string to) {
    if (MoveFileExW(Paths.Lp(from), Paths.Lp(to), 0))
      return;
    var error = Marshal.GetLastWin32Error();
    throw new IOException($"{Paths.Plain(from)} could not be moved to {Paths.Plain(to)}: {new Win32Exception(error).Message}",
      Hresult(error));
  }

  /// <summary>Begin or end background mode for the calling thread (THREAD_MODE_BACKGROUND_BEGIN / END):
  /// lower I/O and memory priority.</summary>
  public static void Background(bool on) => SetThreadPriority(GetCurrentThread(), on ? 0x10000 : 0x20000);

  /// <summary>Keep the system from sleeping while on; the display may still turn off.</summary>
  public static void KeepAwake(bool on) =>
    SetThreadExecutionState(on ? 0x80000001u : 0x80000000u); // CONTINUOUS|SYSTEM_REQUIRED, or CONTINUOUS to release

  static int Hresult(int win32) => unchecked((int)0x80070000 | win32);

  /// <summary>An exception's Win32 code, from the low word of its HResult; 0 for other exceptions.</summary>
  public static int Code(Exception e) =>
    e is IOException or UnauthorizedAccessException ? e.HResult & 0xFFFF : 0;

  public static bool InUse(Exception e) =>
    e is IOException && Code(e) is ErrSharing or ErrLock;
  public static bool DiskFull(Exception e) =>
    e is IOException && Code(e) is ErrHandleDiskFull or ErrDiskFull;
}
