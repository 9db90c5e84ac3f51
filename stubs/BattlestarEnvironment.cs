// Stand-in for the service's environment: only the local app-data folder, given by whoever starts
// the service.
namespace Google.Play.Games.Service.BattlestarEnvironment.API;

public interface IBattlestarEnvironment
{
    string LocalAppDataDir { get; }
}

public sealed class BattlestarEnvironment : IBattlestarEnvironment
{
    public BattlestarEnvironment(string localAppDataDir) => LocalAppDataDir = localAppDataDir;

    public string LocalAppDataDir { get; }
}
