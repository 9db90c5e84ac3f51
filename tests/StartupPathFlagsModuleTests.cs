/*
 * Runs StartupPathFlagsModule end to end over real files in a temporary folder. Each test starts
 * one or more sessions by writing empty marker files and then building the module. It drives the
 * module with snapshots, state calls and ExitService.ExitApp. It then checks the marker names left
 * on disk, the telemetry events and crash annotations caught by Recording, and how many times
 * OnActiveFlagsChanged fired. Later sessions in one test see the markers earlier ones left, which
 * is how crash-and-restart sequences are played out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Hpe.Service.Launch;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.StartupPathFlags;
using Xunit;

namespace StartupPathFlags.Tests;

/// <summary>
/// Each test is one or more sessions of the service over its own temporary app-data folder, with
/// the module built as the example builds it.
/// </summary>
public sealed class StartupPathFlagsModuleTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder; Dispose
    /// deletes it with everything inside.
    /// </summary>
    private readonly string _appDataDir = Directory.CreateTempSubdirectory().FullName;
    private readonly Recording _recording = new();
    /// <summary>
    /// Each StartSession replaces this, so ExitApp reaches only the latest session's exit tasks. A
    /// session that is replaced without ExitApp stands for one that crashed.
    /// </summary>
    private ExitService _exitService;
    /// <summary>
    /// Never reset, so it counts signals from every session of a test.
    /// </summary>
    private int _activeFlagsChanges;

    private string FlagsDir => Path.Combine(_appDataDir, StartupPathFlagsModule.FlagsSubDirName);

    public void Dispose() => Directory.Delete(_appDataDir, true);

    /// <summary>
    /// The markers must exist before the module is built, because the tests expect construction
    /// itself to load, resolve and rewrite them. The first test checks the files right after this
    /// call returns.
    /// </summary>
    private StartupPathFlagsModule StartSession(params string[] markerFiles)
    {
        Directory.CreateDirectory(FlagsDir);
        // Only the names matter; the files stay empty, and Dispose closes each handle at once.
        foreach (var file in markerFiles) File.Create(Path.Combine(FlagsDir, file)).Dispose();

        _exitService = new ExitService();
        var module = new StartupPathFlagsModule(
            new BattlestarEnvironment(_appDataDir),
            new IoOperations(),
            new StartupFlagsSettings(),
            new StartupPathFlagsReporter(_recording, _recording),
            _exitService);
        module.OnActiveFlagsChanged += () => _activeFlagsChanges++;
        return module;
    }

    /// <summary>
    /// Sorted so that comparisons do not depend on the order of the directory listing. GetFiles
    /// lists files only, so a folder inside FlagsDir never appears here.
    /// </summary>
    private string[] Markers() => Directory.GetFiles(FlagsDir).Select(Path.GetFileName).Order().ToArray();

    /// <summary>
    /// Waiting on ProcessingTask makes the assertions see a finished update, since applying a
    /// snapshot is expected to run as a task.
    /// </summary>
    private static void Update(StartupPathFlagsModule module, params (string Name, bool Enabled, long ClNumber)[] flags)
    {
        var features = new ExperimentFlagSnapshot.Types.Features();
        features.Flags.Add(flags.Select(f => new ExperimentFlagSnapshot.Types.Flag { Name = f.Name, Enabled = f.Enabled, ClNumber = f.ClNumber }));
        module.UpdatePhenotypeFlags(new ExperimentFlagSnapshot { Features = features });
        module.ProcessingTask.Wait();
    }

    [Fact]
    public void StartingASessionLoadsResolvesAndProcessesMarkers()
    {
        // A has two versions and only the newer v2 is expected to survive. B has one version in
        // two states and Committed is kept. C moves from TentativeForNextSession to Tentative as
        // ApplyStartupProcessing does. notes.txt cannot be parsed and is left untouched. The
        // initial report shows Tentative as Unattempted.
        StartSession(
            "A.v1.Committed.0", "A.v2.Tentative.0",
            "B.v5.Tentative.0", "B.v5.Committed.0",
            "C.v3.TentativeForNextSession.0",
            "notes.txt");

        Assert.Equal(new[] { "A.v2.Tentative.0", "B.v5.Committed.0", "C.v3.Tentative.0", "notes.txt" }, Markers());
        var initial = Assert.Single(_recording.Events, e => e.Code == BattlestarEventCode.BssEnvironmentStartupPathAllInitialFlagsState);
        Assert.Equal(
            new[] { "A:Unattempted", "B:Committed", "C:Unattempted" },
            initial.Details.StartupPathAllFlagsDetails.Flags.Select(f => $"{f.FlagName}:{f.State}").Order());
    }

    [Fact]
    public void ApplyingASnapshotCreatesUpgradesAndRemovesToggles()
    {
        // A is unchanged because its version matches. B goes from 100 to 200 and gets a new
        // TentativeForNextSession marker. C, which is disabled, and D, which is absent from the
        // snapshot, are removed and annotated DISABLED. E is new. F's upgrade is blocked by the
        // folder, so F keeps its v1 marker and stays enabled. The whole update raises one signal.
        var module = StartSession("A.v100.Committed.0", "B.v100.Committed.0", "C.v100.Committed.0", "D.v1.Committed.0", "F.v1.Committed.0");
        // A folder in the way of F's new marker makes its upgrade fail.
        Directory.CreateDirectory(Path.Combine(FlagsDir, "F.v2.TentativeForNextSession.0"));

        Update(module, ("A", true, 100), ("B", true, 200), ("C", false, 100), ("E", true, 5), ("F", true, 2));

        Assert.Equal(new[] { "A.v100.Committed.0", "B.v200.TentativeForNextSession.0", "E.v5.TentativeForNextSession.0", "F.v1.Committed.0" }, Markers());
        Assert.True(module.IsFlagEnabled("F"));
        Assert.Equal("DISABLED", _recording.Annotations["StartupPathFlag-C"]);
        Assert.Equal("DISABLED", _recording.Annotations["StartupPathFlag-D"]);
        Assert.Equal(1, _activeFlagsChanges);
    }

    [Fact]
    public void SettlingAnAttemptRewritesReportsAndSignalsActiveChanges()
    {
        // Only SetAttempted changes the active set; committing A and deferring B leave the count
        // at 1. B is Tentative, and WithState allows Tentative to TentativeForNextSession but not
        // to AttemptedDeferred, hence B's marker. A is Committed and so cannot fail. An unknown
        // name gives false.
        var module = StartSession("A.v1.Tentative.0", "B.v2.Tentative.0");

        Assert.True(module.SetAttempted("A"));
        Assert.Equal(1, _activeFlagsChanges);
        Assert.True(module.SetCommitted("A"));
        Assert.True(module.SetDeferred("B"));
        Assert.Equal(1, _activeFlagsChanges);
        Assert.False(module.SetFailed("A"));
        Assert.False(module.SetAttempted("Unknown"));

        Assert.Equal(new[] { "A.v1.Committed.0", "B.v2.TentativeForNextSession.0" }, Markers());
        Assert.Equal(
            new[] { "A:Attempted", "A:Committed", "B:Unattempted" },
            _recording.Events.Where(e => e.Code == BattlestarEventCode.BssEnvironmentStartupPathFlagState)
                .Select(e => $"{e.Details.StartupPathFlagStateDetails.FlagName}:{e.Details.StartupPathFlagStateDetails.State}"));
        Assert.Equal("COMMITTED", _recording.Annotations["StartupPathFlag-A"]);
    }

    [Fact]
    public void AnswersFollowTheTogglesStates()
    {
        // F is Failed, so it is neither enabled nor active. After ExitApp, B is AttemptedDeferred:
        // IsEnabled excludes that state but IsActive includes it, so B stops being enabled while
        // version 2 stays among the active versions.
        var module = StartSession("A.v1.Committed.0", "B.v2.Tentative.0", "F.v4.Failed.0");

        Assert.Equal(new[] { true, false, false, false }, new[] { "A", "B", "F", "Unknown" }.Select(module.IsFlagEnabled));
        Assert.True(module.HasTentativeFlags);
        Assert.Equal(new HashSet<long> { 1 }, module.GetActiveFlagVersions());

        module.SetAttempted("B");

        Assert.True(module.IsFlagEnabled("B"));
        Assert.False(module.HasTentativeFlags);
        Assert.Equal(new HashSet<long> { 1, 2 }, module.GetActiveFlagVersions());

        _exitService.ExitApp();

        Assert.False(module.IsFlagEnabled("B"));
        Assert.Equal(new HashSet<long> { 1, 2 }, module.GetActiveFlagVersions());
    }

    [Fact]
    public void EndingASessionDefersAttemptedToggles()
    {
        // A is deferred by the exit task. B is attempted after exit and then deferred by hand, and
        // both end as AttemptedDeferred.
        var module = StartSession("A.v1.Tentative.0", "B.v2.Tentative.0");
        module.SetAttempted("A");

        _exitService.ExitApp();
        module.SetAttempted("B");

        Assert.True(module.SetDeferred("B"));
        Assert.Equal(new[] { "A.v1.AttemptedDeferred.0", "B.v2.AttemptedDeferred.0" }, Markers());
    }

    [Fact]
    public void ASecondCrashWhileAttemptedFailsTheToggle()
    {
        // The first start counts a crash: 1 is not above the one allowed, so A becomes
        // SuspendedNewlyPenalized, and ExitApp turns that into Suspended. The next session turns
        // Suspended into Tentative and attempts it, but never exits. The third start then sees
        // Attempted with 1 crash, counts 2, and fails A.
        StartSession("A.v1.Attempted.0");
        Assert.Equal(new[] { "A.v1.SuspendedNewlyPenalized.1" }, Markers());
        _exitService.ExitApp();
        Assert.Equal(new[] { "A.v1.Suspended.1" }, Markers());

        StartSession().SetAttempted("A");
        StartSession();

        Assert.Equal(new[] { "A.v1.Failed.2" }, Markers());
    }

    [Fact]
    public void TheFinalReportIsSentOnceWhenEveryToggleIsSettled()
    {
        // B is already Failed and counts as settled. No final report is expected while A is only
        // Attempted. One is expected after A is committed and the update is applied, and it lists
        // both toggles.
        var module = StartSession("A.v1.Tentative.0", "B.v2.Failed.0");
        module.SetAttempted("A");
        Assert.DoesNotContain(_recording.Events, e => e.Code == BattlestarEventCode.BssEnvironmentStartupPathAllFinalFlagsState);

        module.SetCommitted("A");
        Update(module, ("A", true, 1), ("B", true, 2));

        var final = Assert.Single(_recording.Events, e => e.Code == BattlestarEventCode.BssEnvironmentStartupPathAllFinalFlagsState);
        Assert.Equal(2, final.Details.StartupPathAllFlagsDetails.Flags.Count);
    }

    /// <summary>
    /// Keeps the telemetry events and crash annotations that the reporter sends.
    /// </summary>
    private sealed class Recording : IRecorderModule, IRecorderLogger, IBssCrashReporter
    {
        /// <summary>
        /// Writes to both collections lock the collection itself; assertions read them without a
        /// lock, after the calls and waits have returned.
        /// </summary>
        public readonly List<(BattlestarEventCode Code, RecordDetails Details)> Events = new();
        public readonly Dictionary<string, string> Annotations = new();

        public IRecorderLogger GlobalRecorderLogger => this;

        public void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails details)
        {
            lock (Events) Events.Add((eventCode, details));
        }

        /// <summary>
        /// The metric is dropped; the tests compare only the event code and the details.
        /// </summary>
        public void LogInstantEventWithMetric(BattlestarEventCode eventCode, long metric, RecordDetails details) =>
            LogInstantEvent(eventCode, details);

        public void UpdateAnnotation(string key, string value)
        {
            lock (Annotations) Annotations[key] = value;
        }
    }
}
