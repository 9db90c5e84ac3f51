// Stand-in for the service's exit service: tasks added during the session run when the app exits.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Launch;

public interface IExitService
{
    bool ExitAppCalled { get; }
    void AddExitTask(Func<Task> exitTask);
}

public sealed class ExitService : IExitService
{
    private readonly List<Func<Task>> _exitTasks = new();

    public bool ExitAppCalled { get; private set; }

    public void AddExitTask(Func<Task> exitTask)
    {
        lock (_exitTasks) _exitTasks.Add(exitTask);
    }

    /// <summary>
    /// Marks the exit as begun, then runs every added task and waits for them all.
    /// </summary>
    public void ExitApp()
    {
        ExitAppCalled = true;
        Func<Task>[] exitTasks;
        lock (_exitTasks) exitTasks = _exitTasks.ToArray();
        Task.WaitAll(exitTasks.Select(t => t()).ToArray());
    }
}
