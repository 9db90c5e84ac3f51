/*
 * Tests the pure value logic of ParsedFlagInfo in three theories: marker-name parsing and round
 * trip, the startup and shutdown rewrites, and the moves WithState allows. Each row builds one
 * value, applies a single method, and compares the result by record equality. The expected values
 * are usually written with `with` on the input, so only the changed fields are spelled out.
 */
using Google.Play.Games.Service.StartupPathFlags;
using Xunit;

namespace StartupPathFlags.Tests;

public class ParsedFlagInfoTests
{
    /// <summary>
    /// The dotted name "Fast.Start" survives because parsing takes the last three parts and joins
    /// the rest. The null rows each break one rule: three parts, no "v", a non-numeric version or
    /// count, or an unknown state. Enum.TryParse alone also accepts a numeric string such as "2",
    /// so that row expects the name comparison to reject it.
    /// </summary>
    [Theory]
    [InlineData("FastStart.v1234.Attempted.1", "FastStart")]
    [InlineData("Fast.Start.v7.TentativeForNextSession.0", "Fast.Start")]
    [InlineData("FastStart.v1234.Attempted", null)]
    [InlineData("FastStart.1234.Attempted.1", null)]
    [InlineData("FastStart.vX.Attempted.1", null)]
    [InlineData("FastStart.v1234.Attempted.x", null)]
    [InlineData("FastStart.v1234.Bogus.1", null)]
    [InlineData("FastStart.v1234.2.1", null)]
    public void FileNamesRoundTripAndOthersGiveNoValue(string fileName, string? expectedFlagName)
    {
        var parsed = ParsedFlagInfo.FromFileName(fileName);

        // `parsed?.FlagName` is null when there is no value, so one assert covers both the
        // accepted and the rejected rows.
        Assert.Equal(expectedFlagName, parsed?.FlagName);
        // Only accepted names reach this check, which requires ToFileName to rebuild the exact
        // input, dots included.
        if (parsed.HasValue) Assert.Equal(fileName, parsed.Value.ToFileName());
    }

    /// <summary>
    /// Attempted with 0 crashes becomes 1, which is not above CrashesAllowed (1), so it gives
    /// SuspendedNewlyPenalized. With 1 crash it becomes 2, which is above 1, so it gives Failed.
    /// Rows for Tentative, Committed and Failed check that states needing no processing are left
    /// unchanged.
    /// </summary>
    [Theory]
    [InlineData(FlagState.TentativeForNextSession, 0, FlagState.Tentative, 0, FlagState.TentativeForNextSession)]
    [InlineData(FlagState.AttemptedDeferred, 0, FlagState.Tentative, 0, FlagState.AttemptedDeferred)]
    [InlineData(FlagState.Suspended, 1, FlagState.Tentative, 1, FlagState.Suspended)]
    [InlineData(FlagState.SuspendedNewlyPenalized, 1, FlagState.Tentative, 1, FlagState.Suspended)]
    [InlineData(FlagState.Attempted, 0, FlagState.SuspendedNewlyPenalized, 1, FlagState.AttemptedDeferred)]
    [InlineData(FlagState.Attempted, 1, FlagState.Failed, 2, FlagState.AttemptedDeferred)]
    [InlineData(FlagState.Tentative, 0, FlagState.Tentative, 0, FlagState.Tentative)]
    [InlineData(FlagState.Committed, 0, FlagState.Committed, 0, FlagState.Committed)]
    [InlineData(FlagState.Failed, 2, FlagState.Failed, 2, FlagState.Failed)]
    public void StartupAndShutdownProcessing(
        FlagState state, int crashes, FlagState afterStartup, int crashesAfterStartup, FlagState afterShutdown)
    {
        var flag = new ParsedFlagInfo("FastStart", 1, state, crashes);

        // Startup and shutdown are each applied to the original flag, not chained, and each is
        // guarded by its Needs check as a caller would use it.
        var started = flag.NeedsStartupProcessing() ? flag.ApplyStartupProcessing() : flag;
        var shutDown = flag.NeedsShutdownProcessing() ? flag.ApplyShutdownProcessing() : flag;

        Assert.Equal(flag with { State = afterStartup, CrashesObserved = crashesAfterStartup }, started);
        Assert.Equal(flag with { State = afterShutdown }, shutDown);
    }

    /// <summary>
    /// The false rows show that a move to the same state gives no value and that Tentative cannot
    /// jump to Committed or AttemptedDeferred. They also show that Committed, Failed,
    /// TentativeForNextSession and Suspended have no way out.
    /// </summary>
    [Theory]
    [InlineData(FlagState.Tentative, FlagState.Attempted, true)]
    [InlineData(FlagState.Attempted, FlagState.Committed, true)]
    [InlineData(FlagState.Tentative, FlagState.Failed, true)]
    [InlineData(FlagState.Attempted, FlagState.Failed, true)]
    [InlineData(FlagState.Tentative, FlagState.TentativeForNextSession, true)]
    [InlineData(FlagState.Attempted, FlagState.TentativeForNextSession, true)]
    [InlineData(FlagState.Attempted, FlagState.AttemptedDeferred, true)]
    [InlineData(FlagState.Attempted, FlagState.Attempted, false)]
    [InlineData(FlagState.Tentative, FlagState.Committed, false)]
    [InlineData(FlagState.Tentative, FlagState.AttemptedDeferred, false)]
    [InlineData(FlagState.Committed, FlagState.Failed, false)]
    [InlineData(FlagState.Failed, FlagState.Attempted, false)]
    [InlineData(FlagState.TentativeForNextSession, FlagState.Attempted, false)]
    [InlineData(FlagState.Suspended, FlagState.Attempted, false)]
    public void WithStateAllowsOnlyTheListedMoves(FlagState from, FlagState to, bool allowed)
    {
        // A crash count of 1 makes the equality also prove that WithState leaves CrashesObserved
        // alone.
        var flag = new ParsedFlagInfo("FastStart", 1, from, 1);

        Assert.Equal(allowed ? flag with { State = to } : null, flag.WithState(to));
    }
}
