// Stand-in for the service's telemetry recorder: each event is written through the Logger in place
// of the telemetry upload.
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.Recorder.API;

public interface IRecorderLogger
{
    void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails details);
    void LogInstantEventWithMetric(BattlestarEventCode eventCode, long metric, RecordDetails details);
}

public interface IRecorderModule
{
    IRecorderLogger GlobalRecorderLogger { get; }
}

public sealed class RecorderModule : IRecorderModule
{
    public IRecorderLogger GlobalRecorderLogger { get; } = new LoggingRecorderLogger();

    private sealed class LoggingRecorderLogger : IRecorderLogger
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        public void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails details) =>
            _log.Info($"Event {eventCode}:", details.ToString());

        public void LogInstantEventWithMetric(BattlestarEventCode eventCode, long metric, RecordDetails details) =>
            _log.Info($"Event {eventCode}, metric {metric}:", details.ToString());
    }
}
