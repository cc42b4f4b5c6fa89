/*
 * Forwards to Task.Delay through ITaskHelper. Cancelling the token ends the returned task in the
 * Canceled state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers;

/// <inheritdoc cref="ITaskHelper"/>
public sealed class TaskHelper : ITaskHelper
{
    /// <inheritdoc cref="ITaskHelper.Delay"/>
    public Task Delay(TimeSpan delay, CancellationToken cancellationToken)
    {
        return Task.Delay(delay, cancellationToken);
    }
}
