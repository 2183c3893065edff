namespace Ferry.Core;

/// <summary>What the window shows while a run is going, without the run knowing anything about
/// windows. The byte counts and the elapsed time are kept here rather than in the window so that the
/// percentage, the speed and the estimate can never disagree with one another.</summary>
public sealed class RunProgress
{
    readonly System.Diagnostics.Stopwatch _watch = System.Diagnostics.Stopwatch.StartNew();
    public long FilesTotal, FilesDone, BytesTotal, BytesDone;
    long _lastBytes, _lastMs;
    double _speed;
    /// <summary>Bytes per second, measured over at least 800 milliseconds.</summary>
    public double Speed
    {
        get
        {
            long ms = _watch.ElapsedMilliseconds, b = Interlocked.Read(ref BytesDone);
            if (ms - _lastMs >= 800) { _speed = (b - _lastBytes) * 1000d / (ms - _lastMs); _lastBytes = b; _lastMs = ms; }
            return _speed;
        }
    }
    public volatile string Phase = "Starting";
    public volatile string Current = "";       // the file being copied right now
}

/// <summary>What a run is given: its plan, how it was started, and the controls and progress it
/// reports to.</summary>
public sealed class RunOptions
{
    public Plan Plan = null!;
    public bool GuardApproved;
    public Func<string?>? StopBetweenFiles;

    public string Trigger = "By hand";
    public CopyControl Control = new();
    public RunProgress Progress = new();
    public int RetryDelayMs = 2500;

    public Func<string, ShadowSession?>? OpenShadow;
}
