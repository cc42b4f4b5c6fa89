using LensControlService.Host;

namespace LensControlService.Tests.Host;

public class ProgramTests
{
    [Fact]
    public void TheStartBuildsAHostThatResolvesEveryRegisteredService()
    {
        var programData = Directory.CreateTempSubdirectory("lcs-start-").FullName;
        var builder = Program.CreateHostBuilder([$"--ProgramDataPath={programData}"], new List<string>());
        using var host = builder.Build();

        foreach (var descriptor in builder.Services.Where(d => !d.ServiceType.ContainsGenericParameters))
        {
            Assert.NotNull(host.Services.GetService(descriptor.ServiceType));
        }
    }
}
