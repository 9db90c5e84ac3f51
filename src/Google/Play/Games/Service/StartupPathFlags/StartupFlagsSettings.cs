using System.Collections.Generic;
using System.Linq;
using Google.Hpe.Shared.V1;

namespace Google.Play.Games.Service.StartupPathFlags;

/// <summary>
/// Takes every flag of the snapshot, enabled or not, in the snapshot's order.
/// </summary>
public sealed class StartupFlagsSettings : IStartupFlagsSettings
{
    public IEnumerable<IStartupFlagsSettings.FlagDetails> GetFlags(ExperimentFlagSnapshot.Types.Features phenotypeFlags) =>
        phenotypeFlags.Flags.Select(f => new IStartupFlagsSettings.FlagDetails(f.Name, f.Enabled, f.ClNumber));
}
