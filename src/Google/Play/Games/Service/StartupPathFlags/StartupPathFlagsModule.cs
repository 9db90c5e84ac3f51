/*
 * Keeps a set of startup-path flags as empty marker files in a folder under local app data, one
 * per flag, whose names ParsedFlagInfo converts to and from, mirrored by an in-memory dictionary.
 * The constructor loads the markers, collapses duplicates, applies startup processing, registers
 * shutdown processing as an exit task and reports the initial states. Phenotype snapshots from
 * UpdatePhenotypeFlags are chained onto ProcessingTask so they run one after another on the thread
 * pool, creating, upgrading or removing flags. Callers move a flag between states with the Set
 * methods. A per-flag lock guards each read-modify-write of one flag, and each accepted state goes
 * to the reporter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using IFile = Google.Hpe.Utils.IFile;
using IIoOperations = Google.Hpe.Utils.IIoOperations;

namespace Google.Play.Games.Service.StartupPathFlags;

public sealed class StartupPathFlagsModule : Module<TopLevelScope>, IStartupPathFlagsModule
{
    /// <summary>
    /// Joined to the environment's local app data directory in the constructor to form the marker
    /// folder.
    /// </summary>
    public static readonly string FlagsSubDirName = "startup_flags";

    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IIoOperations _ioOperations;
    private readonly IStartupFlagsSettings _flagSettings;
    private readonly StartupPathFlagsReporter _reporter;
    private readonly Hpe.Service.Launch.IExitService _exitService;
    private readonly string _flagsDirectory;
    /// <summary>
    /// Current state per flag name; marker files are written to match it, and when a disk write
    /// throws the previous value is put back.
    /// </summary>
    private readonly ConcurrentDictionary<string, ParsedFlagInfo> _inMemoryFlags = new();
    /// <summary>
    /// Guards _allFlagsFinalLogged so the all-final report is sent at most once per module
    /// instance.
    /// </summary>
    private readonly object _allFlagsFinalLock = new();
    private bool _allFlagsFinalLogged;
    /// <summary>
    /// One lock object per flag name, created on first use and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _flagLocks = new();
    /// <summary>
    /// Serializes chaining onto ProcessingTask and the active-version snapshot; the Set methods do
    /// not take it, they use the per-flag locks.
    /// </summary>
    private readonly object _processingLock = new();

    // Nullable external event, triggered when the set of active flags changes.
    public event Action OnActiveFlagsChanged;

    public StartupPathFlagsModule(
        IBattlestarEnvironment bssEnv,
        IIoOperations ioOperations,
        IStartupFlagsSettings flagSettings,
        StartupPathFlagsReporter reporter,
        Hpe.Service.Launch.IExitService exitService)
    {
        _ioOperations = ioOperations;
        _flagSettings = flagSettings;
        _reporter = Require.NotNull(reporter);
        _exitService = Require.NotNull(exitService);
        _flagsDirectory = Path.Combine(bssEnv.LocalAppDataDir, FlagsSubDirName);

        // Any failure is logged and swallowed, so the module still constructs, possibly with only
        // some flags loaded or processed.
        try
        {
            _log.Info($"Initializing StartupPathFlagsModule with directory: {_flagsDirectory}");
            _ioOperations.CreateDirectory(_flagsDirectory);

            // Loading must come first, because startup processing only walks flags already in
            // memory.
            LoadFlagsFromDisk();
            ProcessFlagsAtStartup();

            _exitService.AddExitTask(ProcessFlagsAtShutdownAsync);

            _reporter.LogAllInitialFlagsDetails(GetAllFlagsInfo());
            // Checked here too, since flags loaded from disk may already all be Committed or
            // Failed.
            CheckAndLogAllFlagsFinal();
        }
        catch (Exception e)
        {
            _log.Error($"Error initializing StartupFlagsModule: {e}");
        }
    }

    /// <summary>
    /// Returns a set, so two active flags with the same version number contribute one entry.
    /// </summary>
    public ISet<long> GetActiveFlagVersions()
    {
        using (Lock.On(_processingLock)) // Prevent any other lock-protected task from overlapping.
        {
            return GetAllFlagsInfo()
                .Where(f => f.IsActive)
                .Select(f => f.Version)
                .ToHashSet();
        }
    }

    /// <summary>
    /// Tail of the chain of phenotype updates; it starts completed so the first update runs at
    /// once, and awaiting it waits for every update queued so far.
    /// </summary>
    public Task ProcessingTask { get; private set; } = Task.CompletedTask;

    public void UpdatePhenotypeFlags(ExperimentFlagSnapshot serviceFlagsSnapshot)
    {
        using (Lock.On(_processingLock))
        {
            // ContinueWith without options runs whether the previous link succeeded or faulted, so
            // one failing update does not block later ones.
            ProcessingTask = ProcessingTask.ContinueWith(
                _ =>
                {
                    ProcessPhenotypeFlags(serviceFlagsSnapshot.Features);
                },
                TaskScheduler.Default); // Immediate execution with a pooled thread.
        }
    }

    private object GetLockObject(string flagName)
    {
        // GetOrAdd is thread-safe, creates a new lock object only if needed
        return _flagLocks.GetOrAdd(flagName, _ => new object());
    }

    private ParsedFlagInfo? GetFlagInfoLocked(string flagName)
    {
        // Caller *MUST* ensure the lock is held for the flagName
        
        return _inMemoryFlags.TryGetValue(flagName, out var flagInfo) ? flagInfo : null;
    }

    /// <summary>
    /// Returns true only when the new state was accepted and its marker written;
    /// OnActiveFlagsChanged fires after the flag lock is released, and only when the flag moved
    /// between active and inactive.
    /// </summary>
    private bool ChangeFlagState(string flagName, FlagState newState)
    {
        bool shouldFireEvent;
        bool changed;
        
        // Get a lock on the flag
        using (Lock.On(GetLockObject(flagName)))
        {
            changed = TryChangeFlagStateLocked(flagName, newState, out shouldFireEvent);
        }

        // Fire the event outside the lock to crossing outside the module.
        if (shouldFireEvent)
        {
            OnActiveFlagsChanged?.Invoke();
        }

        return changed;
    }

    private bool TryChangeFlagStateLocked(string flagName, FlagState newState, out bool shouldFireEvent)
    {
        shouldFireEvent = false;

        // Caller must ensure the lock is held for the flagName
        if (GetFlagInfoLocked(flagName) is not { } flagInfo)
        {
            _log.Info($"Couldn't get flag info for flag {flagName}");
            return false;
        }

        // A null result from WithState means the transition is not taken; this is treated as a
        // no-op, not an error.
        if (flagInfo.WithState(newState) is not { } newInfo)
        {
            _log.Info($"Not changing flag state of {flagName} from {flagInfo.State} to {newState}");
                
            // No state change needed; not an error.  We are likely recovering from an
            // error during a previous attempt to change state.
            return false;
        }

        // Temporarily update the in-memory state (we'll revert on a failure, to try to maintain
        // a single recoverable state).
        _inMemoryFlags[flagName] = newInfo;
            
        // Memory was updated before the disk write, so the catch below must restore flagInfo to
        // keep memory and disk in agreement.
        try
        {
            // If the filesystem operation succeeds, the state changed.  If the filesystem operation
            // fails, make no changes anywhere and return false.
            
            SyncFlagToDiskLocked(newInfo);
            
            _log.Info($"Flag {flagName} (v{flagInfo.Version}) state changed from ", $"{flagInfo.State} to {newState}");

            _reporter.LogFlagState(newInfo);
            // A successful change may be the one that leaves every flag final.
            CheckAndLogAllFlagsFinal();

            // Only fire an event if the active flags actually changed
            if (flagInfo.IsActive != newInfo.IsActive)
            {
                shouldFireEvent = true;
            }
                
            return true;
        }
        catch (Exception e)
        {
            _log.Error($"Error changing flag {flagName} from {flagInfo.State} to {newState}: {e}");
                
            // Revert to original state
            _inMemoryFlags[flagName] = flagInfo;
                
            return false;
        }
    }

    /// <summary>
    /// Removes each in-memory flag whose name the latest snapshot did not list, deleting its
    /// markers and annotating it DISABLED. Example: memory holds A and B and the snapshot lists
    /// only A, so B is removed; an empty list removes every flag.
    /// </summary>
    private void CleanupUnusedFlags(IReadOnlyCollection<string> knownFlagNames)
    {
        foreach (var flagName in _inMemoryFlags.Keys)
        {
            if (!knownFlagNames.Contains(flagName))
            {
                try
                {
                    using (Lock.On(GetLockObject(flagName)))
                    {
                        RemoveFlagAndReportDisabledLocked(flagName);
                        _log.Info($"Cleaned up unused flag: {flagName}");
                    }
                }
                catch (Exception e)
                {
                    _log.Error($"Error cleaning up unused flag {flagName}: {e}");
                }
            }
        }
    }

    private void ProcessFlagsAtStartup()
    {
        ProcessFlagsAt(
            "startup",
            f => f.NeedsStartupProcessing(),
            f => f.ApplyStartupProcessing());
    }

    /// <summary>
    /// The processing runs on a pool thread; the exit service receives the task to wait on.
    /// </summary>
    private Task ProcessFlagsAtShutdownAsync()
    {
        return Task.Run(() =>
        {
            ProcessFlagsAt(
                "shutdown",
                f => f.NeedsShutdownProcessing(),
                f => f.ApplyShutdownProcessing());
        });
    }

    /// <summary>
    /// The state change is worked out under the lock from the current value, so a change that
    /// another thread made to the toggle meanwhile is kept.
    /// </summary>
    private void ProcessFlagsAt(
        string timing,
        Func<ParsedFlagInfo, bool> needsProcessing,
        Func<ParsedFlagInfo, ParsedFlagInfo> applyProcessing)
    {
        // Keys returns a snapshot of names, so a flag removed meanwhile is found missing under its
        // lock and skipped.
        foreach (var flagName in _inMemoryFlags.Keys)
        {
            using (Lock.On(GetLockObject(flagName)))
            {
                if (GetFlagInfoLocked(flagName) is not { } flagInfo || !needsProcessing(flagInfo)) continue;

                var updatedFlag = applyProcessing(flagInfo);
                // Memory is updated before the disk write and restored in the catch if the write
                // throws.
                _inMemoryFlags[flagName] = updatedFlag;
                
                try
                {
                    SyncFlagToDiskLocked(updatedFlag);
                    
                    _log.Info(
                        $"Flag processing at {timing}: {flagName} (v{flagInfo.Version}),",
                        $"{flagInfo.State} => {updatedFlag.State},",
                        $"had {updatedFlag.CrashesObserved} crashes of {updatedFlag.CrashesAllowed} allowed");
                        
                    _reporter.LogFlagState(updatedFlag);
                }
                catch (Exception e)
                {
                    _log.Error($"Error moving flag {flagName} to FAILED: {e}");
                    // Revert to original state
                    _inMemoryFlags[flagName] = flagInfo;
                }
            }
        }
    }

    /// <summary>
    /// Per flag from settings: disabled removes it; enabled with no entry or a higher version
    /// replaces it with a fresh entry from NewTentativeFlagForNextSession, discarding the old
    /// state; an equal or lower version leaves it alone. Example: stored v3 Committed, snapshot
    /// enabled at v3, nothing changes; at v4 the flag restarts at v4.
    /// </summary>
    private void ProcessPhenotypeFlags(ExperimentFlagSnapshot.Types.Features phFlags)
    {
        var knownFlagNames = new List<string>();
        
        foreach (var (flagName, enabled, version) in _flagSettings.GetFlags(phFlags))
        {
            using (Lock.On(GetLockObject(flagName)))
            {
                // Disabled names are recorded too, so CleanupUnusedFlags does not remove them a
                // second time.
                knownFlagNames.Add(flagName);

                var currentFlag = GetFlagInfoLocked(flagName);

                try
                {
                    if (!enabled)
                    {
                        if (currentFlag.HasValue)
                        {
                            RemoveFlagAndReportDisabledLocked(flagName);
                            _log.Info($"Phenotype disabled, removed marker for {flagName}");
                        }

                        continue;
                    }
                    
                    // Create if absent or upgrade to a higher version
                    if (!currentFlag.HasValue || version > currentFlag.Value.Version)
                    {
                        var newFlag = ParsedFlagInfo.NewTentativeFlagForNextSession(flagName, version);
                        // Here the disk write comes before the memory update, so a failed write
                        // leaves the old entry in memory untouched.
                        SyncFlagToDiskLocked(newFlag);

                        _inMemoryFlags[flagName] = newFlag;
                        
                        var mode = currentFlag.HasValue ? "upgraded to" : "created at";
                        var fromVersion = currentFlag.HasValue ? $" from v{currentFlag.Value.Version}" : "";
                        _log.Info($"Phenotype enabled, {flagName} {mode} v{version}{fromVersion}");
                            
                        _reporter.LogFlagState(newFlag);
                    }
                }
                catch (Exception e)
                {
                    _log.Error($"Error processing phenotype flag {flagName}: {e}");
                }
            }
        }

        CleanupUnusedFlags(knownFlagNames);
        CheckAndLogAllFlagsFinal();
        
        // Fires after every snapshot, whether or not any flag changed.
        OnActiveFlagsChanged?.Invoke();
    }

    public bool HasTentativeFlags => GetAllFlagsInfo().Any(f => f.IsTentative);

    public bool IsFlagEnabled(string flagName)
    {
        using (Lock.On(GetLockObject(flagName)))
        {
            return GetFlagInfoLocked(flagName) is { IsEnabled: true };
        }
    }

    public bool SetAttempted(string flagName) => ChangeFlagState(flagName, FlagState.Attempted);

    /// <summary>
    /// If app exit was already requested the flag becomes AttemptedDeferred; otherwise it goes back
    /// to TentativeForNextSession.
    /// </summary>
    public bool SetDeferred(string flagName) =>
        ChangeFlagState(flagName, _exitService.ExitAppCalled ? FlagState.AttemptedDeferred : FlagState.TentativeForNextSession);

    public bool SetCommitted(string flagName) => ChangeFlagState(flagName, FlagState.Committed);
    
    public bool SetFailed(string flagName) => ChangeFlagState(flagName, FlagState.Failed);

    /// <summary>
    /// Rethrows after logging, so callers reach their own catch blocks and revert in-memory state.
    /// </summary>
    private void CreateEmptyFile(string path)
    {
        try
        {
            _ioOperations.CreateFile(path).Close();
        }
        catch (Exception e)
        {
            _log.Error($"Failed to create file {path}: {e}");
            throw;
        }
    }

    private ParsedFlagInfo[] GetAllFlagsInfo()
    {
        return _inMemoryFlags.Values.ToArray();
    }

    /// <summary>
    /// Names that FromFileName cannot parse are dropped by OfType; any IO error yields an empty
    /// array, so every flag then looks absent.
    /// </summary>
    private ParsedFlagInfo[] GetAllFlagsInfoFromDisk()
    {
        if (!_ioOperations.DirectoryExists(_flagsDirectory))
        {
            return Array.Empty<ParsedFlagInfo>();
        }

        try
        {
            return _ioOperations.GetFiles(_flagsDirectory)
                .Select(f => ParsedFlagInfo.FromFileName(_ioOperations.GetFileName(f)))
                .OfType<ParsedFlagInfo>()
                .ToArray();
        }
        catch (Exception e)
        {
            _log.Error($"Error getting all flags info from disk: {e}");
            return Array.Empty<ParsedFlagInfo>();
        }
    }

    /// <summary>
    /// Several markers for one flag are resolved by the highest version, ties broken by the larger
    /// FlagState value, and the winner is rewritten so the other markers are deleted. Example:
    /// markers at v2 and v3 keep v3 whatever their states.
    /// </summary>
    private void LoadFlagsFromDisk()
    {
        var flagsByFlagName = GetAllFlagsInfoFromDisk().GroupBy(f => f.FlagName);

        foreach (var flagGroup in flagsByFlagName)
        {
            var flagName = flagGroup.Key;

            // If there's only one file for the flag, we can simply load it into memory.

            if (flagGroup.Count() == 1)
            {
                _inMemoryFlags[flagName] = flagGroup.First();
                continue;
            }
            
            // If there's more than one file, we need to take the most recent version, according
            // to the precedence order of the state.

            var latestFlag = flagGroup
                .OrderByDescending(p => p.Version)
                .ThenByDescending(p => p.State)
                .First();

            _inMemoryFlags[flagName] = latestFlag;
            
            _log.Warn($"Multiple marker files found for {flagName} during load. Cleaning up duplicates.");

            using (Lock.On(GetLockObject(flagName)))
            {
                SyncFlagToDiskLocked(latestFlag);
            }
        }
    }

    private void DeleteAllFilesForFlagLocked(string flagName, string keepFileName = null)
    {
        if (!_ioOperations.DirectoryExists(_flagsDirectory))
        {
            return;
        }
        
        // Matches every marker of this flag name, across all versions and states.
        var filesToDelete = _ioOperations.GetFiles(_flagsDirectory, $"{flagName}.v*.*");
                 
        foreach (var file in filesToDelete)
        {
            // With keepFileName null every match is deleted; otherwise only the named marker
            // survives.
            if (keepFileName == null || _ioOperations.GetFileName(file) != keepFileName)
            {
                _ioOperations.DeleteFile(file);
            }
        }
    }

    /// <summary>
    /// Creates the new marker before deleting the others, so at least one marker for the flag
    /// exists throughout; an interruption between the two steps leaves duplicates, which
    /// LoadFlagsFromDisk resolves.
    /// </summary>
    private void SyncFlagToDiskLocked(ParsedFlagInfo flagInfo)
    {
        var fileName = flagInfo.ToFileName();
        var filePath = Path.Combine(_flagsDirectory, fileName);
        
        CreateEmptyFile(filePath);
        DeleteAllFilesForFlagLocked(flagInfo.FlagName, fileName);
    }

    /// <summary>
    /// Sends the all-final report once, the first time at least one flag exists and every flag is
    /// Committed or Failed; an empty set never qualifies.
    /// </summary>
    private void CheckAndLogAllFlagsFinal()
    {
        using (Lock.On(_allFlagsFinalLock))
        {
            if (_allFlagsFinalLogged) return;

            var allFlags = GetAllFlagsInfo();

            // Only report final flag status when all flags have a final status
            if (!allFlags.Any() || !allFlags.All(f => f.State is FlagState.Committed or FlagState.Failed))
            {
                return;
            }

            _reporter.LogAllFinalFlagsDetails(allFlags);
            _allFlagsFinalLogged = true;
        }
    }

    /// <summary>
    /// The caller must hold the lock for flagName; the crash annotation is overwritten with
    /// DISABLED rather than cleared.
    /// </summary>
    private void RemoveFlagAndReportDisabledLocked(string flagName)
    {
        // Removes all data about a flag: the in-memory representation, the disk representation,
        // and any crash annotations.
        
        _inMemoryFlags.TryRemove(flagName, out _);
        
        DeleteAllFilesForFlagLocked(flagName);
        
        _reporter.MarkFlagDisabled(flagName);
    }
}
