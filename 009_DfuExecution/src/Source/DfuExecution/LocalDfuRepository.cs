/*
 * Resolves file locations for DFU executors. Bundled executor files are looked up in an "eDfu"
 * folder under the configured NuGet root, and the local repository root sits under the
 * machine-wide application data folder.
 */
using System;
using System.IO;
using LensControlService.Executors;
using LensControlService.Interfaces.Configuration;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution;

public sealed class LocalDfuRepository : ILocalDfuRepository
{
    private readonly IOptions<ConstantsOptions> constantsOptions;

    private string BundledExecutorsPath
    {
        // Throws on every read while NugetRootPath is unset.
        get { return Path.Combine(constantsOptions.Value.NugetRootPath ?? throw new Exception("Failed to locate local DFU repository"), "eDfu"); }
    }

    public string LocalDfuRepoRootPath
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valnenex\\DFU"); }
    }

    public LocalDfuRepository(IOptions<ConstantsOptions> constantsOptions)
    {
        this.constantsOptions = constantsOptions;
    }

    /// <summary>
    /// Returns the full path when the executor file exists, otherwise null. It throws if the NuGet
    /// root is not configured.
    /// </summary>
    public string? CheckGetBundledExecutor(ExecutorData executorId)
    {
        var executorPath = Path.Combine(BundledExecutorsPath, executorId.FileName);
        if(!File.Exists(executorPath))
        {
            return null;
        }

        return executorPath;
    }
}
