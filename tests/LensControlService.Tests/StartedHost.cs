using System.Collections.Concurrent;
using LensControlService.DeviceLibraries.PolyBus.Dll;
using LensControlService.Events;
using LensControlService.Host;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LensControlService.Tests;

/// <summary>
/// The service's host as its start builds it, over a ProgramData folder of its own and the PolyBus stand-in,
/// with a bus subscription that records the events a test waits for and publishes its requests.
/// </summary>
public sealed class StartedHost : IAsyncDisposable
{
    private readonly IHost host;
    private readonly ConcurrentQueue<IEvent> events = new();
    private readonly CancellationTokenSource stop = new();
    private ISubscription? probe;

    public StartedHost(params string[] args)
        : this(_ => { }, args)
    {
    }

    /// <summary>The host with the test's replacements of services that the start registers.</summary>
    public StartedHost(Action<IServiceCollection> replace, params string[] args)
    {
        // Every host gets its own temporary folder, which is deleted on dispose, so tests share no
        // state.
        ProgramDataPath = Directory.CreateTempSubdirectory("lcs-test-").FullName;
        var builder = Program.CreateHostBuilder([$"--ProgramDataPath={ProgramDataPath}", .. args], new List<string>());
        // The container resolves the last registration of a service, so this replaces the start's
        // PolyBus library.
        builder.Services.AddSingleton<IPolyBusDll>(Bus);
        replace(builder.Services);
        host = builder.Build();
    }

    public string ProgramDataPath { get; }

    public string ServiceProgramDataPath => Path.Combine(ProgramDataPath, "Lens Control Service");

    /// <summary>The PolyBus library as the service calls it, with the stand-in's simulator requests.</summary>
    public SimulatedPolyBus Bus { get; } = new();

    public T Get<T>() where T : notnull => host.Services.GetRequiredService<T>();

    /// <summary>Starts the host, recording the events of the given types from then on.</summary>
    public async Task StartAsync(params Type[] recorded)
    {
        // Subscribing before the host starts keeps events raised during startup.
        probe = Get<IBus>().Subscribe("test");
        var register = typeof(ISubscription).GetMethod(nameof(ISubscription.RegisterBlocking))!;
        foreach (var type in recorded)
        {
            // The types are known only at run time, so Record is closed over each type through
            // reflection.
            var handler = typeof(StartedHost).GetMethod(nameof(Record), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .MakeGenericMethod(type).CreateDelegate(typeof(Action<>).MakeGenericType(type), this);
            register.MakeGenericMethod(type).Invoke(probe, [handler]);
        }

        // Not awaited. It runs until DisposeAsync cancels the token.
        _ = probe.WaitForEventsAsync(stop.Token);
        await host.StartAsync();
    }

    public void Publish(IEvent request) => probe!.Publish(request);

    /// <summary>The recorded events of one type so far.</summary>
    public IEnumerable<T> Events<T>() where T : IEvent => events.OfType<T>();

    public async Task<T> WaitFor<T>(Func<T, bool>? match = null) where T : IEvent
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            // Without a match function, the first event of the type is returned.
            if (events.OfType<T>().FirstOrDefault(e => match?.Invoke(e) ?? true) is { } found)
            {
                return found;
            }

            await Task.Delay(20);
        }

        throw new TimeoutException($"No {typeof(T).Name} arrived");
    }

    public async ValueTask DisposeAsync()
    {
        // The host stops first, then the event loop and the subscription end, and only then is the
        // folder deleted.
        await host.StopAsync();
        stop.Cancel();
        probe?.Dispose();
        host.Dispose();

        // A write that the stopped service had begun can still add a file while the folder is deleted.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                Directory.Delete(ProgramDataPath, recursive: true);
                return;
            }
            catch (IOException) when (attempt < 10)
            {
                await Task.Delay(100);
            }
        }
    }

    private void Record<T>(T incoming) where T : IEvent => events.Enqueue(incoming);
}
