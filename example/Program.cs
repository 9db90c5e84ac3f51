// Does the service's part for the startup path flags module: builds it over the local app-data
// folder given as the one argument, then makes one call a line from standard input and prints what
// it returns. Each run is one session; the end of the input exits the app.
using System;
using System.IO;
using System.Linq;
using Google.Hpe.Service.Launch;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.StartupPathFlags;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Example LOCAL_APP_DATA_DIR < calls");
    return 2;
}

var exitService = new ExitService();
var module = new StartupPathFlagsModule(
    new BattlestarEnvironment(args[0]),
    new IoOperations(),
    new StartupFlagsSettings(),
    new StartupPathFlagsReporter(new RecorderModule(), new BssCrashReporter()),
    exitService);
module.OnActiveFlagsChanged += () => Console.WriteLine($"active flags changed: {Versions()}");

string line;
while ((line = Console.ReadLine()) != null)
{
    var call = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (call.Length == 0) continue;
    var arg = call.Length > 1 ? call[1] : "";
    try
    {
        object result = call[0] switch
        {
            "update" => Update(arg),
            "enabled" => module.IsFlagEnabled(arg),
            "tentative" => module.HasTentativeFlags,
            "versions" => Versions(),
            "attempted" => module.SetAttempted(arg),
            "deferred" => module.SetDeferred(arg),
            "committed" => module.SetCommitted(arg),
            "failed" => module.SetFailed(arg),
            _ => $"unknown call: {line}",
        };
        Console.WriteLine($"{line} -> {result}");
    }
    catch (Exception e)
    {
        Console.WriteLine($"{line} -> error: {e.Message}");
    }
}

exitService.ExitApp();
return 0;

string Versions() => $"[{string.Join(", ", module.GetActiveFlagVersions().Order())}]";

string Update(string snapshotFile)
{
    module.UpdatePhenotypeFlags(ExperimentFlagSnapshot.Parser.ParseJson(File.ReadAllText(snapshotFile)));
    module.ProcessingTask.Wait();
    return "applied";
}
