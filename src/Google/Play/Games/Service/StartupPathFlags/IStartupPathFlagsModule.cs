namespace Google.Play.Games.Service.StartupPathFlags;
using Google.Protobuf.Collections;
using System.Collections.Generic;
using System;
using Google.Hpe.Shared.V1;

/// <summary>
/// Members have no explicit values, so their numbers follow declaration order; inserting or
/// reordering members renumbers the rest.
/// </summary>
public enum FlagState {
    // Has not been done for some reason. Could be due to frequency,
    // crashes, or something else.
    Suspended,
    // Should be done, but has not been done yet.
    Tentative,
    // Done but has not succeeded or failed yet.
    Attempted,
    // Done successfully.
    Committed,
    // Done and stopped due to a failure.
    Failed,
    // Not done due to penalties.
    SuspendedNewlyPenalized,
    // Should be done, but only next time. For example, if a new flag is added
    // for heuristics, then it should be enabled only when the app is started
    // for the next time.
    // Due to heuristics, we cannot determine whether the flag should be set
    // Attempted or not.
    TentativeForNextSession,
    AttemptedDeferred
}

public interface IStartupPathFlagsModule {
    // When a tentative flag is present, the startup path flags module returns
    // flags as false immediately. After the completion, these flags become
    // attempted or failed depending on the result to the scheduled operation.
    bool HasTentativeFlags { get; }
    bool IsFlagEnabled(string flagName);
    /// <summary>
    /// The Set methods each report success as a bool; what makes one return false is left to the
    /// implementation.
    /// </summary>
    bool SetAttempted(string flagName);
    bool SetDeferred(string flagName);
    bool SetCommitted(string flagName);
    bool SetFailed(string flagName);
    void UpdatePhenotypeFlags(ExperimentFlagSnapshot serviceFlagsSnapshot);
    /// <summary>
    /// Returned as a set, so a version shared by several active flags appears once.
    /// </summary>
    ISet<long> GetActiveFlagVersions();

    /// <summary>
    /// Nullable because there may be no subscribers when it is raised.
    /// </summary>
    event Action? OnActiveFlagsChanged;
}
