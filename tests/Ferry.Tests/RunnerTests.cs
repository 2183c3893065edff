/*
 * Checks two parts of the runner. Runner.Plain must turn Windows errors into plain sentences and
 * otherwise fall back to the raw message. CopyControl.Pace must block long enough to keep to a
 * speed limit.
 */
using System.Runtime.InteropServices;
using Ferry.Core;
using Xunit;

namespace Ferry.Tests;

public sealed class RunnerTests
{
    [Theory]
    [InlineData("io", 32, "It is open in another program.")]
    [InlineData("io", 112, "The drive is full.")]
    [InlineData("io", 5, "Windows refused access to it.")]
    [InlineData("access", 0, "Windows refused access to it.")]
    [InlineData("io", 223, "It is too large for the drive's format.")]
    [InlineData("io", 3, "It is no longer there.")]
    [InlineData("io", 1117, "The drive reported a read or write error (it may be failing).")]
    [InlineData("io", 123, "The drive does not allow this name.")]
    [InlineData("io", 206, "The path is too long for this drive.")]
    [InlineData("plain io", 0, "Raw message.")]
    [InlineData("com", 32, "Raw message.")]
    public void PlainTurnsWindowsErrorsIntoSentences(string kind, int code, string expected)
    {
        // Each Windows code is ORed into 0x80070000 to form an HResult, e.g. 32 becomes
        // 0x80070020. UnauthorizedAccessException is covered with no code at all. An IOException
        // without a code, and a COMException even with code 32, fall back to the raw message with
        // a full stop added.
        Exception e = kind switch
        {
            "io" => new IOException("Raw message", unchecked((int)0x80070000 | code)),
            "access" => new UnauthorizedAccessException("Access to the path is denied"),
            "plain io" => new IOException("Raw message"),
            _ => new COMException("Raw message", unchecked((int)0x80070000 | code)),
        };
        Assert.Equal(expected, Runner.Plain(e));
    }

    [Fact]
    public void ASpeedLimitHoldsWhenOneBufferIsFarAheadOfIt()
    {
        // At 1,000,000 units a second, one call pacing 2,500,000 must block about 2.5 s; 2.4 s
        // leaves room for timer slack.
        var c = new CopyControl { Limit = 1_000_000 };
        var watch = System.Diagnostics.Stopwatch.StartNew();
        c.Pace(2_500_000);
        Assert.True(watch.Elapsed.TotalSeconds >= 2.4, $"paced for {watch.Elapsed.TotalSeconds:0.0} s");
    }
}
