/*
 * Keeps running tasks as dictionary keys. Add and both Run overloads insert a task and attach a
 * continuation that removes it and logs its fault, so the set shrinks as work ends. WaitAllAsync
 * awaits whatever is still present and logs, instead of throwing, when its token ends the wait.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace LensControlService.Events.Implementation;

/// <summary>
/// Keeps the fire-and-forget tasks of a component, logs their failures and lets its shutdown wait for them.
/// </summary>
public sealed class TasksTracker
{
    private readonly ILogger logger;
    private readonly ConcurrentDictionary<Task, bool> tasks = new();

    public TasksTracker(ILogger logger)
    {
        this.logger = logger;
    }

    public Task Add(Task task)
    {
        // The entry goes in before the continuation is attached; in the other order, a task that
        // had already finished could be removed before it was added and then stay in the set.
        this.tasks.TryAdd(task, true);
        task.ContinueWith(this.Completed, TaskScheduler.Default);
        return task;
    }

    public Task Run(Func<Task> work)
    {
        return this.Add(Task.Run(work));
    }

    public Task Run(Action work)
    {
        return this.Add(Task.Run(work));
    }

    public async Task WaitAllAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Keys is read once as a snapshot, so tasks added after this call starts are not
            // awaited.
            await Task.WhenAll(this.tasks.Keys).WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Count is read after the wait gave up, so it covers the tasks that had not finished
            // by then.
            this.logger.LogWarning("{Count} tasks were still running at shutdown", this.tasks.Count);
        }
        catch (Exception)
        {
            // Failures were logged as the tasks ended.
        }
    }

    private void Completed(Task task)
    {
        this.tasks.TryRemove(task, out _);
        if (task.IsFaulted)
        {
            this.logger.LogError(task.Exception!.GetBaseException(), "A background task failed");
        }
    }
}
