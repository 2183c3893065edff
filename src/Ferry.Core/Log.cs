using System.IO;

namespace Ferry.Core;

/// <summary>
/// A plain local error log, never telemetry. It starts over once it grows past about 2 MB.
/// </summary>
public static class Log {
  static readonly object Gate = new();

  public static void Write(string message) {
    try {
      lock (Gate) {
        Paths.EnsureDataDir();
        var file = new FileInfo(Paths.LogFile);
        if (file.Exists && file.Length > 2_000_000) file.Delete(); // a bounded history
        File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
      }
    } catch {
      // a log that cannot be written must never become the failure
    }
  }
}
