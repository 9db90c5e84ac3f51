/*
 * Turns flag states into recorder events and crash-report annotations. LogFlagState handles a
 * single flag change, updating its annotation and sending a state event whose metric is the
 * observed crash count; the module also sends one event listing all flags at start and one once
 * all are final. FlagState values are collapsed to the smaller proto enum for events and, by a
 * separate mapping, to annotation values stored under the key StartupPathFlag- plus the flag name.
 */
using System;
using System.Linq;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.Recorder.API;

namespace Google.Play.Games.Service.StartupPathFlags
{
    public sealed class StartupPathFlagsReporter
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        
        private readonly IRecorderLogger _recorderLogger;
        private readonly IBssCrashReporter _crashReporter;

        public StartupPathFlagsReporter(
            IRecorderModule recorderModule,
            IBssCrashReporter crashReporter)
        {
            // Only the global recorder logger is kept; the recorder module itself is not stored.
            _recorderLogger = Require.NotNull(recorderModule).GlobalRecorderLogger;
            _crashReporter = Require.NotNull(crashReporter);
        }

        public void LogFlagState(ParsedFlagInfo flagInfo)
        {
            _log.Info($"Logging flag status for {flagInfo.FlagName}.v{flagInfo.Version}: {flagInfo.State}");
            
            // Update crash annotation
            UpdateFlagCrashAnnotation(flagInfo.FlagName, flagInfo.State);

            var details = new RecordDetails
            {
                StartupPathFlagStateDetails = new StartupPathFlagStateDetails
                {
                    FlagName = flagInfo.FlagName,
                    Version = flagInfo.Version,
                    State = MapToProtoState(flagInfo.State),
                }
            };

            // The crash count is passed as the event's metric value, with name, version and mapped
            // state in the details.
            _recorderLogger.LogInstantEventWithMetric(
                BattlestarEventCode.BssEnvironmentStartupPathFlagState,
                flagInfo.CrashesObserved,
                details
            );
        }

        /// <summary>
        /// Unlike the final report, this also refreshes the crash annotation of every flag, so
        /// annotations match the states loaded at startup.
        /// </summary>
        public void LogAllInitialFlagsDetails(ParsedFlagInfo[] flagsInfo)
        {
            var details = BuildStartupPathAllFlagsDetails(flagsInfo);
            
            _log.Info($"Logging initial status of all flags: {details}");

            // Update crash annotations for all flags
            foreach (var flag in flagsInfo)
            {
                UpdateFlagCrashAnnotation(flag.FlagName, flag.State);
            }

            _recorderLogger.LogInstantEvent(
                BattlestarEventCode.BssEnvironmentStartupPathAllInitialFlagsState,
                new RecordDetails { StartupPathAllFlagsDetails = details }
            );
        }

        public void LogAllFinalFlagsDetails(ParsedFlagInfo[] flagsInfo)
        {
            var details = BuildStartupPathAllFlagsDetails(flagsInfo);

            _log.Info($"Logging final status of all flags: {details}");

            _recorderLogger.LogInstantEvent(
                BattlestarEventCode.BssEnvironmentStartupPathAllFinalFlagsState,
                new RecordDetails { StartupPathAllFlagsDetails = details }
            );
        }

        public void MarkFlagDisabled(string flagName)
        {
            _log.Info($"Marking flag {flagName} as disabled in crash annotations.");
            // Uses the same key as UpdateFlagCrashAnnotation, so DISABLED replaces any earlier
            // state value for the flag.
            _crashReporter.UpdateAnnotation(
                "StartupPathFlag-" + flagName, 
                "DISABLED");
        }

        /// <summary>
        /// A null mapping leaves the existing annotation unchanged; for example
        /// TentativeForNextSession keeps whatever the flag was annotated with before.
        /// </summary>
        private void UpdateFlagCrashAnnotation(string flagName, FlagState state)
        {
            var mappedState = MapToCrashAnnotationState(state);
            
            if (mappedState == null) return;
            
            _log.Info($"Updating crash annotation for {flagName} to {mappedState} ({state})");
            _crashReporter.UpdateAnnotation(
                "StartupPathFlag-" + flagName, 
                mappedState.ToString().ToUpperInvariant());
        }

        private static StartupPathAllFlagsDetails BuildStartupPathAllFlagsDetails(ParsedFlagInfo[] flagsInfo)
        {
            var details = new StartupPathAllFlagsDetails();

            details.Flags.Add(
                flagsInfo.Select(flag => new StartupPathFlagStateDetails
                {
                    FlagName = flag.FlagName,
                    Version = flag.Version,
                    State = MapToProtoState(flag.State)
                }));

            return details;
        }

        /// <summary>
        /// Both suspended states map to Disabled and both tentative states to Unattempted; any
        /// value not listed maps to Unknown.
        /// </summary>
        private static StartupPathFlagState MapToProtoState(FlagState state)
        {
            return state switch
            {
                FlagState.Suspended or FlagState.SuspendedNewlyPenalized => StartupPathFlagState.Disabled,
                FlagState.Tentative or FlagState.TentativeForNextSession => StartupPathFlagState.Unattempted,
                FlagState.Attempted => StartupPathFlagState.Attempted,
                FlagState.AttemptedDeferred => StartupPathFlagState.Deferred,
                FlagState.Committed => StartupPathFlagState.Committed,
                FlagState.Failed => StartupPathFlagState.Failed,
                _ => StartupPathFlagState.Unknown
            };
        }

        /// <summary>
        /// SuspendedNewlyPenalized is reported as plain Suspended, TentativeForNextSession yields
        /// null so no annotation is written, and every other state maps to itself.
        /// </summary>
        private static FlagState? MapToCrashAnnotationState(FlagState state)
        {
            return state switch
            {
                FlagState.SuspendedNewlyPenalized => FlagState.Suspended,
                FlagState.TentativeForNextSession => null,
                _ => state
            };
        }
    }
}
