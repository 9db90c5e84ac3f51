using System.Collections.Generic;


namespace Google.Play.Games.Service.StartupPathFlags;
using Google.Hpe.Shared.V1;

/// <summary>
/// Reads startup flag state out of an experiment snapshot, yielding one FlagDetails per flag found.
/// </summary>
public interface IStartupFlagsSettings {
    IEnumerable<FlagDetails> GetFlags(ExperimentFlagSnapshot.Types.Features phenotypeFlags);

    /// <summary>
    /// Value object storing the fields pertinent to the current state of a
    /// startup flag.
    /// </summary>
    public record FlagDetails(string FlagName, bool Enabled, long ClNumber);
}
