using LensControlService.Host;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LensControlService.Tests;

/// <summary>
/// The service's host as its start builds it, over a ProgramData folder of its own.
/// </summary>
public sealed class StartedHost : IDisposable
{
    private readonly IHost host;

    public StartedHost(params string[] args)
    {
        ProgramDataPath = Directory.CreateTempSubdirectory("lcs-test-").FullName;
        host = Program.CreateHostBuilder([$"--ProgramDataPath={ProgramDataPath}", .. args], new List<string>()).Build();
    }

    public string ProgramDataPath { get; }

    public string ServiceProgramDataPath => Path.Combine(ProgramDataPath, "Lens Control Service");

    public T Get<T>() where T : notnull => host.Services.GetRequiredService<T>();

    public void Dispose()
    {
        host.Dispose();
        Directory.Delete(ProgramDataPath, recursive: true);
    }
}
