namespace Ferry.Core;

/// <summary>
/// Where "now" comes from. A development time scale compresses real time: a 10,080 minute week becomes
/// 10,080 seconds at 60x.
/// </summary>
public static class Clock {
  static readonly long RealStart;
  static readonly double Scale;

  static Clock() {
    RealStart = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    Scale = double.TryParse(Paths.Dev("TIMESCALE"), out var s) && s >= 1 ? s : 1;
  }

  /// <summary>An injected absolute clock, which outranks the time scale.</summary>
  public static Func<long>? Override;

  /// <summary>Unix epoch milliseconds, scaled in development.</summary>
  public static long Now {
    get {
      if (Override is not null) return Override();
      return Scale == 1 ? Real : RealStart + (long)((Real - RealStart) * Scale);
    }
  }

  public static long Real => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

  /// <summary>The multiplier Now applies.</summary>
  public static double Speed => Override is not null ? 1 : Scale;

  public static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
  public static DateTime LocalNow => Local(Now);

  /// <summary>A local wall-clock time as epoch milliseconds.</summary>
  public static long FromLocal(DateTime local) =>
    new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local)).ToUnixTimeMilliseconds();
}
