/*
 * Exercises the launcher services one at a time against files in the redirected app-data folder
 * and against loopback ports with no server behind them. Each test builds its own service objects,
 * and most use Settings() for a private local data folder. Some data outlives a test because the
 * app-data folder is shared for the whole run: the favourites XML, the profiles and the saved
 * settings and state. Randomised profile names keep such leftovers from clashing. The tests check
 * both the result values and the exact ShortMessage texts the services return on refusal.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ZENSANIA.DataTransfer.DTO.Launcher;
using ZENSANIA.DebugLauncher.Helpers;
using ZENSANIA.DebugLauncher.Models;
using ZENSANIA.DebugLauncher.Services;
using static ZENSANIA.DebugLauncher.Tests.TestEnvironment;

namespace ZENSANIA.DebugLauncher.Tests;

public class ServiceTests
{
    /// <summary>
    /// Takes a port the OS reports as free and releases it, giving a loopback address with no
    /// listener for the unreachable-server cases.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Profiles persist in the shared app-data folder for the whole run, so eight hex digits of a
    /// new Guid keep each test's names apart.
    /// </summary>
    private static string NewProfileName(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task DatabaseSelection_ReadsFavouritesAndReportsUnreachableServer()
    {
        var favouriteId = Guid.NewGuid();
        // This path lies under the redirected app-data folder, so the service reads this XML; its
        // server address uses a closed port.
        WriteFile(Path.Combine(AppData, "LB.Net", "LauncherSettings", "LauncherSettings.xml"), $"""
            <LauncherSettings>
              <Language>de</Language>
              <Favourites>
                <ConnectionFavourite>
                  <FavouriteId>{favouriteId}</FavouriteId>
                  <Description>Local test</Description>
                  <SqlServer>
                    <ServerName>127.0.0.1,{ClosedPort()}</ServerName>
                    <SqlExecutionTimeout>30</SqlExecutionTimeout>
                    <Authentication><IntegratedSecurity>false</IntegratedSecurity><Username>sa</Username><Password>secret</Password></Authentication>
                  </SqlServer>
                  <Database><DatabaseName>LB</DatabaseName></Database>
                </ConnectionFavourite>
              </Favourites>
            </LauncherSettings>
            """);
        var service = new DatabaseConnectionService();

        var favourites = await service.LoadDatabaseConnectionsAsync();
        var favourite = Assert.Single(favourites.Value!);
        var accessible = await service.CheckConnectionAccessibilityAsync(favourite);

        Assert.Equal(favouriteId, favourite.FavouriteId);
        Assert.Equal("Local test", favourite.Description);
        Assert.Equal("LB", favourite.Database!.DatabaseName);
        Assert.Equal("sa", favourite.SqlServer!.Authentication!.Username);
        // An unreachable server yields a successful check whose value is false, not a failed
        // result.
        Assert.True(accessible.Successful);
        Assert.False(accessible.Value);
    }

    [Fact]
    public async Task DatabaseSelection_ReportsUnreadableFavourites()
    {
        // Well-formed XML without a Favourites element must make loading fail rather than return
        // an empty list.
        WriteFile(Path.Combine(AppData, "LB.Net", "LauncherSettings", "LauncherSettings.xml"), "<LauncherSettings><Other /></LauncherSettings>");

        var result = await new DatabaseConnectionService().LoadDatabaseConnectionsAsync();

        Assert.False(result.Successful);
        Assert.StartsWith("Failed to deserialize favourites", result.ShortMessage);
    }

    /// <summary>
    /// Builds a published web layout: publish/API holds a runtimeconfig and a dll, and
    /// publish/BlazorServer holds a runtimeconfig, an exe and an appsettings.json with its own
    /// Urls.
    /// </summary>
    private static string WebBuild()
    {
        var root = NewFolder();
        WriteFile(Path.Combine(root, "publish", "API", "Lb.Api.runtimeconfig.json"), """{ "runtimeOptions": { "framework": { "name": "Microsoft.AspNetCore.App" } } }""");
        WriteFile(Path.Combine(root, "publish", "API", "Lb.Api.dll"));
        WriteFile(Path.Combine(root, "publish", "BlazorServer", "Lb.Web.runtimeconfig.json"), "{}");
        WriteFile(Path.Combine(root, "publish", "BlazorServer", "Lb.Web.exe"));
        WriteFile(Path.Combine(root, "publish", "BlazorServer", "appsettings.json"), """{ "Urls": "http://localhost:7000" }""");
        return root;
    }

    [Fact]
    public async Task WebStart_WritesConnectionStringAndBuildsStartInfos()
    {
        var root = WebBuild();
        var favourite = new ConnectionFavourite
        {
            SqlServer = new SqlServer { ServerName = "db", Instance = "SQL1", SqlExecutionTimeout = 30, Authentication = new SqlAuthentication { IntegratedSecurity = true } },
            Database = new Database { DatabaseName = "LB" }
        };
        // Built from an integrated-security favourite, so the string carries no user name or
        // password from the favourite.
        var connectionString = new DatabaseConnectionService().CreateWebConnectionString(favourite).Value!;

        // Stores the string in the API folder's appsettings.local.json under
        // ConnectionStrings:default, as the JSON check below reads it.
        var written = await new AppSettingsLocalService(Settings()).SetWebDatabaseConnectionAsync(root, connectionString);
        var api = await WebBuildLayout.CreateStartInfoAsync(root, AppSettingsProfileType.WebApi);
        var frontend = await WebBuildLayout.CreateStartInfoAsync(root, AppSettingsProfileType.WebFrontend);
        // Wraps the API start info so that a PowerShell executable runs it.
        var shell = WebProcessLauncher.CreateStartInfo(api.Value!, AppSettingsProfileType.WebApi);

        Assert.True(written.Successful, written.ShortMessage);
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "publish", "API", "appsettings.local.json")));
        Assert.Equal(connectionString, json.RootElement.GetProperty("ConnectionStrings").GetProperty("default").GetString());
        // Server name and instance are joined with a backslash into Data Source.
        Assert.Contains(@"Data Source=db\SQL1", connectionString);
        // The expected Connect Timeout is 60, while the favourite's SqlExecutionTimeout is 30.
        Assert.Contains("Connect Timeout=60", connectionString);
        Assert.Equal("dotnet", api.Value!.FileName);
        // The API ships as a dll, so it runs through dotnet with the dll path followed by a --urls
        // argument.
        Assert.Equal([Path.Combine(root, "publish", "API", "Lb.Api.dll"), "--urls", "http://localhost:5080"], api.Value.ArgumentList);
        // The frontend ships as an exe, so it starts directly and gets no arguments.
        Assert.Equal(Path.Combine(root, "publish", "BlazorServer", "Lb.Web.exe"), frontend.Value!.FileName);
        Assert.Empty(frontend.Value.ArgumentList);
        Assert.EndsWith("powershell.exe", shell.Value!.FileName);
        // A launcher-logs folder exists in the API directory once these calls have run.
        Assert.True(Directory.Exists(Path.Combine(root, "publish", "API", "launcher-logs")));
    }

    [Fact]
    public void WebLayout_RejectsDesktopTypeAndAmbiguousApplications()
    {
        var root = WebBuild();
        // Two extra API folders holding only runtimeconfig files; the API still resolves to
        // publish/API.
        WriteFile(Path.Combine(root, "other", "API", "Tool.runtimeconfig.json"), "{}");
        WriteFile(Path.Combine(root, "third", "API", "Tool2.runtimeconfig.json"), "{}");
        // A second BlazorServer runtimeconfig makes the frontend ambiguous, and the error counts
        // both candidates.
        WriteFile(Path.Combine(root, "second", "BlazorServer", "Lb.Web2.runtimeconfig.json"), "{}");

        var api = WebBuildLayout.ResolveApplicationDirectory(root, AppSettingsProfileType.WebApi);
        var frontend = WebBuildLayout.ResolveApplicationDirectory(root, AppSettingsProfileType.WebFrontend);
        var desktop = WebBuildLayout.ResolveApplicationDirectory(root, AppSettingsProfileType.Desktop);

        Assert.Equal(Path.Combine(root, "publish", "API"), api.Value);
        Assert.False(frontend.Successful);
        Assert.StartsWith("Expected one runnable BlazorServer application, found 2", frontend.ShortMessage);
        Assert.False(desktop.Successful);
    }

    [Fact]
    public async Task LbCache_IsClearedWhenNoInstanceRuns()
    {
        var service = new LbCacheService();
        WriteFile(Path.Combine(AppData, "LB.Net", "LeegooBuilder.LAC", "cache.bin"));

        // The running-instance check must report none here before the cache is cleared.
        Assert.False(service.IsLeegooBuilderClientGuiShellRunning().Value);
        var cleared = await service.ClearLeegooBuilderCacheAsync();
        var again = await service.ClearLeegooBuilderCacheAsync();

        Assert.True(cleared.Successful);
        Assert.StartsWith("Deleted cache folder", cleared.ShortMessage);
        // The whole cache folder is removed, not only the file inside it.
        Assert.False(Directory.Exists(Path.Combine(AppData, "LB.Net", "LeegooBuilder.LAC")));
        // A second clear finds no folder and says so instead of deleting anything.
        Assert.Equal("Cache folder not found. Nothing to delete.", again.ShortMessage);
    }

    [Fact]
    public async Task Profiles_CreateEditSetDefaultAndDelete()
    {
        var settings = Settings();
        var service = new AppSettingsLocalService(settings);
        var name = NewProfileName("Api");

        var created = await service.CreateProfileAsync(name, AppSettingsProfileType.WebApi);
        var saved = await service.SaveProfileJsonAsync(name, """{ "Key": 1 }""");
        // The default is kept in the settings' DefaultAppSettingsProfiles, keyed by profile type.
        var madeDefault = await service.SetDefaultProfileAsync(name, AppSettingsProfileType.WebApi);
        var listed = (await service.LoadProfilesAsync()).Value!.Single(p => p.Name == name);

        Assert.True(created.Successful && saved.Successful && madeDefault.Successful);
        Assert.Contains("\"Key\": 1", (await service.LoadProfileJsonAsync(name)).Value);
        Assert.Equal(AppSettingsProfileType.WebApi, listed.Type);
        Assert.True(listed.IsDefault);
        Assert.True((await service.DeleteProfileAsync(name)).Successful);
        // Deleting the default profile also removes its entry from that map.
        Assert.False(settings.Settings.DefaultAppSettingsProfiles!.ContainsKey(AppSettingsProfileType.WebApi));
        Assert.DoesNotContain((await service.LoadProfilesAsync()).Value!, p => p.Name == name);
    }

    [Fact]
    public async Task Profiles_RejectBadNamesDuplicatesWrongTypesAndInvalidJson()
    {
        var service = new AppSettingsLocalService(Settings());
        var name = NewProfileName("Desk");
        // Created without a type argument; the checks below show this type is neither WebFrontend
        // nor WebApi.
        await service.CreateProfileAsync(name);

        Assert.False((await service.CreateProfileAsync("bad name!")).Successful);
        // The same name in upper case counts as a duplicate, so names are compared regardless of
        // case.
        Assert.False((await service.CreateProfileAsync(name.ToUpperInvariant())).Successful);
        Assert.Equal("The default profile must match the selected type.", (await service.SetDefaultProfileAsync(name, AppSettingsProfileType.WebFrontend)).ShortMessage);
        Assert.StartsWith("Invalid JSON", (await service.SaveProfileJsonAsync(name, "{ not json")).ShortMessage);
        // Well-formed JSON that is an array rather than an object is refused too.
        Assert.False((await service.SaveProfileJsonAsync(name, "[1, 2]")).Successful);
        // Deleting a profile that was never created fails.
        Assert.False((await service.DeleteProfileAsync(NewProfileName("Missing"))).Successful);
    }

    [Fact]
    public async Task VersionSettings_AreEditedAndFilledFromAProfile()
    {
        var service = new AppSettingsLocalService(Settings());
        var version = NewFolder();
        var name = NewProfileName("Copy");
        await service.CreateProfileAsync(name);
        await service.SaveProfileJsonAsync(name, """{ "FromProfile": true }""");

        // A version folder without settings loads as an empty JSON object.
        Assert.Equal("{}", (await service.LoadVersionJsonAsync(version)).Value);
        Assert.True((await service.SaveVersionJsonAsync(version, """{ "Edited": true }""")).Successful);
        Assert.Contains("Edited", (await service.LoadVersionJsonAsync(version)).Value);
        Assert.True((await service.CopyProfileToVersionAsync(name, version)).Successful);
        // Copying a profile writes it to Binaries/bin/appsettings.local.json inside the version
        // folder.
        Assert.Contains("FromProfile", File.ReadAllText(Path.Combine(version, "Binaries", "bin", "appsettings.local.json")));
        // Asking for WebApi with a profile of another type fails.
        Assert.False((await service.CopyProfileToVersionAsync(name, version, AppSettingsProfileType.WebApi)).Successful);
    }

    [Fact]
    public async Task Settings_SaveAndLoadRoundTripWithEncryptedSecrets()
    {
        var service = new SettingsService();
        // Edits go to a detached copy; the next assertion shows the live Settings stay unchanged
        // until SaveSettingsAsync.
        var copy = service.GetSettingsCopy();
        copy.RemoteBuildsLocation = @"\\share\builds";
        copy.Theme = AppTheme.Dark;
        copy.GitHubSettings!.PersonalAccessToken = "ghp_secret-token";
        copy.EspSettings!.Password = "esp-password";
        copy.AdditionalGitHubRepositories!.Add(new GitHubSettings { RepositoryName = "web", Product = BuildProduct.Web });

        Assert.NotEqual(copy.RemoteBuildsLocation, service.Settings.RemoteBuildsLocation);
        await service.SaveSettingsAsync(copy);
        // A fresh service reloads from disk, so the round trip really goes through the file.
        var loaded = new SettingsService();
        await loaded.LoadSettingsAsync();

        var file = File.ReadAllText(Path.Combine(AppData, "ZENSANIA", "ZENSANIA.DebugLauncher", "LauncherSettings.json"));
        // The token and the password must not appear as plain text in the file, yet the fresh
        // service reads them back.
        Assert.DoesNotContain("ghp_secret-token", file);
        Assert.DoesNotContain("esp-password", file);
        Assert.Equal(@"\\share\builds", loaded.Settings.RemoteBuildsLocation);
        Assert.Equal(AppTheme.Dark, loaded.Settings.Theme);
        Assert.Equal("ghp_secret-token", loaded.Settings.GitHubSettings!.PersonalAccessToken);
        Assert.Equal("esp-password", loaded.Settings.EspSettings!.Password);
        Assert.Equal("web", Assert.Single(loaded.Settings.AdditionalGitHubRepositories!).RepositoryName);
    }

    [Fact]
    public async Task ProtocolLinks_RaiseOpenRequests()
    {
        var service = new ProtocolHandlerService();
        var requests = new List<ProtocolRequestEventArgs>();
        service.ProtocolRequestReceived += (_, request) => requests.Add(request);

        var release = await service.ProcessProtocolRequestAsync("easdl://open?release=Release-5.3");
        // The scheme is matched regardless of case, and an lb-g3-pr link fills GitHubArtifactName
        // while ReleaseName stays null.
        var artifact = await service.ProcessProtocolRequestAsync("EASDL://open?lb-g3-pr=lb-desktop-pr-42");

        Assert.True(release.Successful && artifact.Successful);
        // One event per accepted request, in call order, so the indexes match the two calls above.
        Assert.Equal("Release-5.3", requests[0].ReleaseName);
        Assert.Equal("lb-desktop-pr-42", requests[1].GitHubArtifactName);
        Assert.Null(requests[1].ReleaseName);
    }

    /// <summary>
    /// Each case fails at a different check: empty input, wrong scheme, unknown action, and an open
    /// action with neither parameter.
    /// </summary>
    [Theory]
    [InlineData("", "Protocol URL cannot be null or empty")]
    [InlineData("https://open?release=x", "Invalid protocol scheme. Expected easdl://")]
    [InlineData("easdl://close?release=x", "Unknown action: close")]
    [InlineData("easdl://open?other=x", "Either the release or lb-g3-pr parameter is required for the 'open' action.")]
    public async Task ProtocolLinks_RejectInvalidRequests(string url, string message)
    {
        var service = new ProtocolHandlerService();
        var raised = false;
        service.ProtocolRequestReceived += (_, _) => raised = true;

        var result = await service.ProcessProtocolRequestAsync(url);

        Assert.False(result.Successful);
        Assert.Equal(message, result.ShortMessage);
        // A refused link raises no event.
        Assert.False(raised);
    }

    [Fact]
    public async Task Esp_RefusesWithoutLoginOrCredentialsAndWhenTheServerIsUnreachable()
    {
        // The ESP address points at a closed loopback port.
        var service = new EspApiService(Settings(s => s.EspSettings!.ApiUrl = $"http://127.0.0.1:{ClosedPort()}/api"));

        // Asking for a license before any login fails with the not-authenticated message.
        var license = await service.GenerateLicenseForCustomerAsync(Guid.NewGuid(), "5.3.1");
        // A username of only whitespace counts as missing.
        var noUser = await service.LoginAsync(" ", "password");
        var noPassword = await service.LoginAsync("user", "");
        var unreachable = await service.LoginAsync("user", "password");

        Assert.Equal("Not authenticated. Please login first.", license.ShortMessage);
        Assert.Equal("Username is required", noUser.ShortMessage);
        Assert.Equal("Password is required", noPassword.ShortMessage);
        // Valid input still fails because nothing answers on that port.
        Assert.False(unreachable.Successful);
    }

    [Fact]
    public async Task ApplicationState_SaveAndLoadRoundTrip()
    {
        var service = new ApplicationStateService();
        var databaseId = Guid.NewGuid();
        service.CurrentApplicationState.SelectedBuildConfiguration = new BuildConfiguration { Name = "main", BuildCategory = new BuildCategory { Name = "Branches" } };
        service.CurrentApplicationState.SelectedDatabaseConnectionID = databaseId;
        service.CurrentApplicationState.WebLaunchMode = WebLaunchMode.Api;

        Assert.True((await service.SaveStateAsync()).Successful);
        var loaded = new ApplicationStateService();
        // A fresh service reads the state saved by the first one back from the shared folder.
        Assert.True((await loaded.LoadStateAsync()).Successful);

        Assert.Equal("main", loaded.CurrentApplicationState.SelectedBuildConfiguration!.Name);
        Assert.Equal(databaseId, loaded.CurrentApplicationState.SelectedDatabaseConnectionID);
        Assert.Equal(WebLaunchMode.Api, loaded.CurrentApplicationState.WebLaunchMode);
    }

    /// <summary>
    /// Name "main", path "/data/builds/main" and product Desktop are fixed. "MAIN" matches despite
    /// case and "builds" matches through the path. "lb desktop" matches while "lb web" does not,
    /// though neither name nor path contains those words. A Web product filter rejects the
    /// configuration.
    /// </summary>
    [Theory]
    [InlineData(null, null, true)]
    [InlineData("MAIN", null, true)]
    [InlineData("lb web", null, false)]
    [InlineData("lb desktop", BuildProduct.Desktop, true)]
    [InlineData("builds", null, true)]
    [InlineData(null, BuildProduct.Web, false)]
    public void ConfigurationFilter_MatchesNamePathAndProduct(string? search, BuildProduct? product, bool expected)
    {
        var configuration = new BuildConfiguration { Name = "main", Path = "/data/builds/main", Product = BuildProduct.Desktop };

        Assert.Equal(expected, configuration.MatchesFilter(search, product));
    }
}
