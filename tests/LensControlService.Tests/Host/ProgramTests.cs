/*
 * Builds the service host from Program's builder on a fresh data directory, with and without a
 * GraphQL endpoint setting, then resolves every registered service to catch missing dependencies.
 */
using LensControlService.Host;

namespace LensControlService.Tests.Host;

public class ProgramTests
{
    [Theory]
    [InlineData]
    [InlineData("--Lens:Production:GraphQlEndPoint=http://127.0.0.1:9/graphql")]
    public void TheStartBuildsAHostThatResolvesEveryRegisteredService(params string[] settings)
    {
        var programData = Directory.CreateTempSubdirectory("lcs-start-").FullName;
        var builder = Program.CreateHostBuilder([$"--ProgramDataPath={programData}", .. settings], new List<string>());
        using var host = builder.Build();

        // Open generic registrations are skipped, since they cannot be resolved without type
        // arguments.
        foreach (var descriptor in builder.Services.Where(d => !d.ServiceType.ContainsGenericParameters))
        {
            Assert.NotNull(host.Services.GetService(descriptor.ServiceType));
        }
    }
}
