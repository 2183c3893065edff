/*
 * Formats times, durations, byte sizes and counts as display strings. When and Ago read local and
 * scaled time through Clock, and Speed and Ago build on Size and Count.
 */
namespace Ferry.Core;

public static class Fmt {
  /// <summary>
  /// Durations in milliseconds, matching Clock's epoch values.
  /// </summary>
  public const long Sec = 1_000, Min = 60 * Sec, Hour = 60 * Min, Day = 24 * Hour;
  public static string When(long ms) => ms <= 0 ? "never" : Clock.Local(ms).ToString("ddd d MMM yyyy, HH:mm");
  public static string Ago(long ms) {
    if (ms <= 0) return "never";
    var d = Clock.Now - ms;
    // A future timestamp gives a negative difference and also reads "just now".
    if (d < Min) return "just now";
    if (d < Hour) return Count((int)(d / Min), "minute") + " ago";
    if (d < Day) return Count((int)(d / Hour), "hour") + " ago";
    return Count((int)(d / Day), "day") + " ago";
  }

  public static string Size(long bytes) {
    if (bytes < 1024) return $"{bytes} B";
    double v = bytes;
    string[] u = { "KB", "MB", "GB", "TB" };
    var i = -1;
    // Divides until under 1024, stopping at TB, so 1,536,000 bytes gives 1500 KB, then 1.46 MB.
    do { v /= 1024; i++; } while (v >= 1024 && i < u.Length - 1);
    return v >= 100 ? $"{v:0} {u[i]}" : v >= 10 ? $"{v:0.0} {u[i]}" : $"{v:0.00} {u[i]}";
  }

  public static string Speed(double bytesPerSec) => bytesPerSec <= 0 ? "–" : Size((long)bytesPerSec) + "/s";

  public static string Span(long ms) {
    var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
    // Hours are not capped at a day: 90,000,000 ms reads "25 h 00 min".
    if (t.TotalHours >= 1) return $"{(int)t.TotalHours} h {t.Minutes:00} min";
    if (t.TotalMinutes >= 1) return $"{t.Minutes} min {t.Seconds:00} s";
    return t.TotalSeconds >= 10 ? $"{t.Seconds} s" : $"{t.TotalSeconds:0.0} s";
  }

  /// <summary>Singular/plural for counts the UI displays.</summary>
  public static string Count(long n, string one, string? many = null) =>
    n == 1 ? "1 " + one : $"{n:N0} {many ?? one + "s"}";

  /// <summary>A source's own timestamp (FILETIME, UTC) as the local wall-clock.</summary>
  public static string FileTime(long ft) {
    // An out-of-range FILETIME throws in the conversion and shows as empty.
    try { return ft > 0 ? DateTime.FromFileTimeUtc(ft).ToLocalTime().ToString("d MMM yyyy, HH:mm") : ""; }
    catch { return ""; }
  }
}
