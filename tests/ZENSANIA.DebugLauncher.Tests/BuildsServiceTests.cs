using ZENSANIA.DataTransfer.DTO.Releaser;
using ZENSANIA.DebugLauncher.Models;

namespace ZENSANIA.DebugLauncher.Tests;

public class BuildsServiceTests
{
    [Fact]
    public async Task LoadLocalVersions_ListsConfigurationsWithTheirVersions()
    {
        var settings = TestEnvironment.Settings();
        var configurationPath = Path.Combine(settings.Settings.LocalDataPath!, "Branches", "main");
        TestEnvironment.WriteJson(Path.Combine(configurationPath, "Configuration.json"),
            new { Name = "main", BuildCategory = new { Name = "Branches" }, Product = BuildProduct.Desktop });
        TestEnvironment.WriteJson(Path.Combine(configurationPath, "20240131-142500", "BuildInfo.json"),
            new BuildInfo { Name = "main", Version = "5.3.1", Created = new DateTime(2024, 1, 31, 14, 25, 0) });

        var result = await TestEnvironment.Builds(settings).LoadLocalVersionsAsync();

        Assert.True(result.Successful, result.ShortMessage);
        var configuration = Assert.Single(result.Value!);
        Assert.Equal("main", configuration.Name);
        Assert.True(configuration.IsLocal);
        var version = Assert.Single(configuration.BuildVersions);
        Assert.Equal("5.3.1", version.BuildInfo.Version);
        Assert.Equal(Path.Combine(configurationPath, "20240131-142500"), version.LocalPath);
    }
}
