/*
 * Checks the CSV export of run history. The test switches the current culture to the invariant
 * one, so day names, month names and decimal points are fixed. It then writes two runs to a unique
 * temp file and compares every line exactly. The finally block puts the culture back and deletes
 * the file.
 */
using System.Globalization;
using Ferry.Core;
using Xunit;

namespace Ferry.Tests;

public sealed class HistoryTests
{
    [Fact]
    public void ExportRunsWritesAHeaderAndARowARunQuotingWhatNeedsIt()
    {
        // Kept so the finally block can restore the culture the rest of the process expects.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var file = Path.Combine(Path.GetTempPath(), "ferry-history-" + Guid.NewGuid().ToString("N") + ".csv");
        try
        {
            var started = Clock.FromLocal(new DateTime(2025, 1, 15, 10, 0, 0));
            RunRecord[] runs =
            [
                new()
                {
                    // The quotes in the name are doubled and the comma in the message forces
                    // quoting. An end 65,000 ms after the start prints as "1 min 05 s", and 1536
                    // bytes copied in 1000 ms give "1.50 KB" and "1.50 KB/s".
                    JobName = "Say \"cheese\"", Trigger = "By hand", Started = started, Ended = started + 65_000,
                    Result = "Completed", Message = "Copied 3 files, all fine.", Copied = 3, Errors = 1,
                    Bytes = 1536, CopyMs = 1000,
                },
                new() { JobName = "Docs", Trigger = "Schedule", Started = started, Result = "" },
            ];

            // The return value is the number of runs written. The second run, with an empty Result
            // and no end, prints as "Running…" with empty Took and Speed.
            Assert.Equal(2, Export.Runs(file, runs));

            Assert.Equal(
            [
                "When,Job,Started by,Result,Message,Copied,Updated,Removed,Left alone,Failed,Size,Took,Speed",
                "\"Wed 15 Jan 2025, 10:00\",\"Say \"\"cheese\"\"\",By hand,Completed,\"Copied 3 files, all fine.\",3,0,0,0,1,1.50 KB,1 min 05 s,1.50 KB/s",
                "\"Wed 15 Jan 2025, 10:00\",Docs,Schedule,Running…,,0,0,0,0,0,0 B,,",
            ], File.ReadAllLines(file));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            File.Delete(file);
        }
    }
}
