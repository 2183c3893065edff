using Ferry.Core;
using Mint.Client;

namespace Ferry;

/// <summary>
/// The licence as the app sees it: the Mint client over Ferry's licence folder, and the status it
/// last gave. The status is read again as time passes, so the end of the trial is noticed while
/// Ferry is open.
/// </summary>
public static class Licensing
{
    public const string WebsiteBase = "https://ferry.example";
    public const string StoreUrl = WebsiteBase + "/buy";
    public const string ManageUrl = WebsiteBase + "/account";

    /// <summary>FERRY_DEV_EXPIRED=1 gives a trial of no days, to see the trial-ended screen.</summary>
    public static readonly MintClient Client = new(Paths.LicenceDir, Paths.DevExpired ? 0 : 14);

    private static LicenceStatus _status = Client.LocalStatus();
    private static long _read = Environment.TickCount64;

    /// <summary>Raised by <see cref="Set"/>, whatever changed the licence.</summary>
    public static event Action? Changed;

    public static LicenceStatus Status
    {
        get
        {
            if (Environment.TickCount64 - _read > 60_000) Reload();
            return _status;
        }
    }

    /// <summary>Whether jobs may run.</summary>
    public static bool Full => Status.CanRun;

    public static UpdateInfo? PendingUpdate;

    public static string Version => typeof(Licensing).Assembly.GetName().Version?.ToString(3) ?? "";

    public static void Reload()
    {
        _status = Client.LocalStatus();
        _read = Environment.TickCount64;
    }

    public static void Set(LicenceStatus status)
    {
        _status = status;
        _read = Environment.TickCount64;
        Changed?.Invoke();
    }

    public static string ShortLabel(LicenceStatus status) => status.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => "Trial: " + Fmt.Count(Math.Max(1, (long)Math.Ceiling((status.TrialEnds - DateTimeOffset.UtcNow).TotalDays)), "day") + " left",
        LicenceState.TrialExpired => "Trial ended",
        _ => "Licence problem",
    };
}
