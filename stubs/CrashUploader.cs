// Stand-in for the service's crash reporter: annotations are kept in memory and each update is
// written through the Logger in place of the crash upload.
using System.Collections.Concurrent;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Service.CrashUploader.Api;

public interface IBssCrashReporter
{
    void UpdateAnnotation(string key, string value);
}

public sealed class BssCrashReporter : IBssCrashReporter
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly ConcurrentDictionary<string, string> _annotations = new();

    public void UpdateAnnotation(string key, string value)
    {
        _annotations[key] = value;
        _log.Info($"Crash annotation {key} = {value}");
    }
}
