// A stand-in for Mint.Client, the licence and update client Ferry is built against, which no
// package registry serves. It keeps the trial for real (its days run from the first start, recorded in
// a folder of its own under the user's local application data, which no setting of Ferry's moves) and
// answers as a licence server that refuses everything: no key is accepted, no
// licence file is taken as genuine, no update can be had. It makes no key and grants nothing.
using System.Diagnostics;
using System.Globalization;

namespace Mint.Client;

public enum LicenceState { Trial, TrialExpired, Licensed }

public enum CheckOutcome { Refreshed, ServerUnreachable, Rejected }

/// <summary>How the licence stands on this PC.</summary>
public sealed record LicenceStatus(LicenceState State, string Message, DateTimeOffset TrialEnds)
{
    /// <summary>Whether jobs may run.</summary>
    public bool CanRun => State is LicenceState.Trial or LicenceState.Licensed;

    /// <summary>The licence held, if any.</summary>
    public LicenceInfo? Licence { get; init; }

    /// <summary>A licence file was found and was not genuine.</summary>
    public bool LicenceFileRejected { get; init; }
}

public sealed record LicenceInfo(DateTime UpdatesUntil, DateTimeOffset? OfflineUntil);

public sealed record ActivationResult(bool Success, LicenceStatus Status, string Message);

public sealed record RefreshResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintUnreachableException() : Exception("The licence and update server could not be reached.");

/// <summary>The client, over the folder that holds any licence file.</summary>
public sealed class MintClient(string folder, int trialDays)
{
    private static readonly string TrialFile =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mint.Client", "trial");

    /// <summary>The status as this PC holds it, without asking the server.</summary>
    public LicenceStatus LocalStatus()
    {
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(Path.GetDirectoryName(TrialFile)!);
        var now = DateTimeOffset.UtcNow;
        // The trial's start, then the latest time seen; a missing record is a first start.
        string[] kept = File.Exists(TrialFile) ? File.ReadAllLines(TrialFile) : [now.ToString("O"), now.ToString("O")];
        var start = DateTimeOffset.Parse(kept[0], CultureInfo.InvariantCulture);
        var seen = DateTimeOffset.Parse(kept[1], CultureInfo.InvariantCulture);
        File.WriteAllLines(TrialFile, [kept[0], (now > seen ? now : seen).ToString("O")]);
        var ends = start.AddDays(trialDays);
        // A clock set back more than a day behind the latest time seen ends the trial.
        bool over = now >= ends || now < start || now < seen.AddDays(-1);
        return new LicenceStatus(over ? LicenceState.TrialExpired : LicenceState.Trial,
            over ? "The trial has ended." : "The trial ends on " + ends.LocalDateTime.ToString("d MMM yyyy") + ".", ends)
        {
            LicenceFileRejected = Directory.EnumerateFiles(folder, "licence*").Any(),
        };
    }

    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, LocalStatus(), "That licence key was not accepted."));

    public Task<RefreshResult> RefreshAsync(bool force) =>
        Task.FromResult(new RefreshResult(CheckOutcome.Rejected, LocalStatus() with { Message = "The licence server holds no licence for this PC." }));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() => throw new MintUnreachableException();

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) => throw new MintUnreachableException();

    public void LaunchInstaller(string file, UpdateInfo update, string arguments) =>
        Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true })?.Dispose();
}
