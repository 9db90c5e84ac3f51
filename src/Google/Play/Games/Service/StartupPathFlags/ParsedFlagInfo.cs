using System;

namespace Google.Play.Games.Service.StartupPathFlags;

/// <summary>
/// One toggle as its marker file names it: "{FlagName}.v{Version}.{State}.{CrashesObserved}".
/// </summary>
public readonly record struct ParsedFlagInfo(string FlagName, long Version, FlagState State, int CrashesObserved)
{
    // One crash costs a penalized session; the next one fails the toggle.
    public int CrashesAllowed => 1;

    public bool IsTentative => State == FlagState.Tentative;

    public bool IsEnabled => State is FlagState.Attempted or FlagState.Committed;

    public bool IsActive => State is FlagState.Attempted or FlagState.AttemptedDeferred or FlagState.Committed;

    public static ParsedFlagInfo NewTentativeFlagForNextSession(string flagName, long version) =>
        new(flagName, version, FlagState.TentativeForNextSession, 0);

    public string ToFileName() => $"{FlagName}.v{Version}.{State}.{CrashesObserved}";

    /// <summary>
    /// Parses from the right, since a toggle's name may hold dots; gives no value for a name that
    /// ToFileName could not have written.
    /// </summary>
    public static ParsedFlagInfo? FromFileName(string fileName)
    {
        var parts = fileName.Split('.');
        if (parts.Length < 4) return null;

        var crashes = parts[^1];
        var state = parts[^2];
        var version = parts[^3];
        if (!version.StartsWith('v')
            || !long.TryParse(version[1..], out var parsedVersion)
            || !Enum.TryParse<FlagState>(state, out var parsedState)
            || parsedState.ToString() != state
            || !int.TryParse(crashes, out var parsedCrashes))
        {
            return null;
        }

        return new ParsedFlagInfo(string.Join('.', parts[..^3]), parsedVersion, parsedState, parsedCrashes);
    }

    public bool NeedsStartupProcessing() =>
        State is not (FlagState.Tentative or FlagState.Committed or FlagState.Failed);

    /// <summary>
    /// A toggle still Attempted at startup was being tried when the last session crashed.
    /// </summary>
    public ParsedFlagInfo ApplyStartupProcessing()
    {
        if (State != FlagState.Attempted)
        {
            return NeedsStartupProcessing() ? this with { State = FlagState.Tentative } : this;
        }

        var crashes = CrashesObserved + 1;
        return this with
        {
            CrashesObserved = crashes,
            State = crashes > CrashesAllowed ? FlagState.Failed : FlagState.SuspendedNewlyPenalized,
        };
    }

    public bool NeedsShutdownProcessing() => State is FlagState.Attempted or FlagState.SuspendedNewlyPenalized;

    public ParsedFlagInfo ApplyShutdownProcessing() => State switch
    {
        FlagState.Attempted => this with { State = FlagState.AttemptedDeferred },
        FlagState.SuspendedNewlyPenalized => this with { State = FlagState.Suspended },
        _ => this,
    };

    /// <summary>
    /// Gives the toggle in the new state, or no value when it is already there or the move is not
    /// allowed.
    /// </summary>
    public ParsedFlagInfo? WithState(FlagState newState)
    {
        var allowed = (State, newState) switch
        {
            (FlagState.Tentative, FlagState.Attempted) => true,
            (FlagState.Attempted, FlagState.Committed or FlagState.AttemptedDeferred) => true,
            (FlagState.Tentative or FlagState.Attempted, FlagState.Failed or FlagState.TentativeForNextSession) => true,
            _ => false,
        };
        return allowed ? this with { State = newState } : null;
    }
}
