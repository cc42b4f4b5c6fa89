/*
 * Contract exposing the local DFU repository root and a bundled executor lookup.
 */
using LensControlService.Executors;

namespace LensControlService.DfuExecution;

public interface ILocalDfuRepository
{
    string? CheckGetBundledExecutor(ExecutorData executorId);
    string LocalDfuRepoRootPath { get; }
}
