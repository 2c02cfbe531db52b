/*
 * Finds the runnable API or BlazorServer build of a Web product anywhere below a build root,
 * however deeply the output is nested, by searching for its *.runtimeconfig.json.
 * CreateStartInfoAsync and ResolveApplicationDirectory both begin with
 * ResolveApplicationRuntimeConfig and pass its errors on unchanged. CreateStartInfoAsync then
 * builds a ProcessStartInfo that prefers the .exe apphost and otherwise runs the .dll through
 * dotnet. It reads the app's own appsettings layers and adds a fixed --urls only when no address
 * is configured anywhere. Exceptions are caught and returned as Error results.
 */
using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DebugLauncher.Models;
using Microsoft.Extensions.Configuration;
using System.Diagnostics;
using System.IO;

namespace ZENSANIA.DebugLauncher.Helpers;

/// <summary>
/// Resolves runnable products independently of the SDK-specific depth of a build output.
/// </summary>
public static class WebBuildLayout
{
    public static async Task<Result<ProcessStartInfo>> CreateStartInfoAsync(
        string rootPath,
        AppSettingsProfileType type)
    {
        Result<string> runtimeConfig = ResolveApplicationRuntimeConfig(rootPath, type);
        if (!runtimeConfig.Successful)
        {
            return new Error<ProcessStartInfo>(runtimeConfig);
        }

        try
        {
            string? applicationDirectory = Path.GetDirectoryName(runtimeConfig.Value);
            // Strips the suffix from the file name, e.g. "App.runtimeconfig.json" (22 characters)
            // minus 19 leaves "App", which gives App.exe and App.dll in the same directory.
            string applicationName = Path.GetFileName(runtimeConfig.Value).Substring(
                0,
                Path.GetFileName(runtimeConfig.Value).Length - ".runtimeconfig.json".Length);
            string executablePath = Path.Combine(applicationDirectory!, applicationName + ".exe");
            string applicationPath = Path.Combine(applicationDirectory!, applicationName + ".dll");

            // An error is returned only when both entry points are missing; either file alone is
            // enough to start.
            if (!File.Exists(executablePath) && !File.Exists(applicationPath))
            {
                return new Error<ProcessStartInfo>($"Application entry point not found: {applicationName}");
            }

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = File.Exists(executablePath) ? executablePath : "dotnet",
                WorkingDirectory = applicationDirectory!,
                UseShellExecute = true
            };

            // Without an apphost, dotnet needs the .dll path as its first argument, so it is added
            // before any --urls pair appended below.
            if (!File.Exists(executablePath))
            {
                startInfo.ArgumentList.Add(applicationPath);
            }

            // Mirrors the host's environment lookup so the same appsettings.<env>.json is read
            // that the started app would read; the web host gives the ASP.NET Core variable
            // precedence.
            string environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                ?? "Production";
            // Later files override earlier ones, so appsettings.local.json beats the environment
            // file. For WebApi, config/appsettings.local.json is added last and wins. All files
            // are optional, so a missing one is skipped rather than failing the build.
            IConfigurationBuilder configurationBuilder = new ConfigurationBuilder()
                .SetBasePath(applicationDirectory!)
                .AddJsonFile("appsettings.json", optional: true)
                .AddJsonFile("appsettings." + environment + ".json", optional: true)
                .AddJsonFile("appsettings.local.json", optional: true);
            if (type == AppSettingsProfileType.WebApi)
            {
                configurationBuilder.AddJsonFile(Path.Combine("config", "appsettings.local.json"), optional: true);
            }
            using ConfigurationRoot configuration = (ConfigurationRoot)await Task.Run(
                () => configurationBuilder.Build());

            // Any URL or port environment variable, any Urls/HTTP_PORTS/HTTPS_PORTS key, or any
            // child under Kestrel:Endpoints counts as an address the app picks for itself, and the
            // launcher then adds nothing.
            bool hasConfiguredUrls =
                new[]
                {
                    "ASPNETCORE_URLS", "DOTNET_URLS", "URLS", "ASPNETCORE_HTTP_PORTS",
                    "ASPNETCORE_HTTPS_PORTS", "DOTNET_HTTP_PORTS", "DOTNET_HTTPS_PORTS",
                    "HTTP_PORTS", "HTTPS_PORTS"
                }.Any(name => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name))) ||
                !string.IsNullOrWhiteSpace(configuration["Urls"]) ||
                !string.IsNullOrWhiteSpace(configuration["HTTP_PORTS"]) ||
                !string.IsNullOrWhiteSpace(configuration["HTTPS_PORTS"]) ||
                configuration.GetSection("Kestrel:Endpoints").GetChildren().Any();
            if (!hasConfiguredUrls)
            {
                startInfo.ArgumentList.Add("--urls");
                // The two components get different ports, 5080 for the API and 5081 for the
                // frontend, so both can listen at the same time when started together.
                startInfo.ArgumentList.Add(type == AppSettingsProfileType.WebApi
                    ? "http://localhost:5080"
                    : "http://localhost:5081");
            }
            return new Ok<ProcessStartInfo>(startInfo);
        }
        catch (Exception exception)
        {
            return new Error<ProcessStartInfo>(exception);
        }
    }

    /// <summary>
    /// Yields the folder holding the resolved runtimeconfig, which is the same folder
    /// CreateStartInfoAsync uses as the working directory.
    /// </summary>
    public static Result<string> ResolveApplicationDirectory(string rootPath, AppSettingsProfileType type)
    {
        Result<string> runtimeConfig = ResolveApplicationRuntimeConfig(rootPath, type);
        return runtimeConfig.Successful
            ? new Ok<string>(Path.GetDirectoryName(runtimeConfig.Value)!)
            : new Error<string>(runtimeConfig);
    }

    private static Result<string> ResolveApplicationRuntimeConfig(string rootPath, AppSettingsProfileType type)
    {
        try
        {
            // Desktop builds have no API or BlazorServer component, so they are rejected before
            // any disk access.
            if (type == AppSettingsProfileType.Desktop)
            {
                return new Error<string>("A Web component type is required.");
            }

            if (!Directory.Exists(rootPath))
            {
                return new Error<string>("Build directory not found: " + rootPath);
            }

            string componentName = type == AppSettingsProfileType.WebApi ? "API" : "BlazorServer";
            // Matches directories named API or BlazorServer case-insensitively at any depth, then
            // collects every runtimeconfig beneath each one. Distinct drops files reached twice
            // through nested matches, such as API/bin/API.
            List<string> candidates = Directory
                .GetDirectories(rootPath, "*", SearchOption.AllDirectories)
                .Where(directory => string.Equals(Path.GetFileName(directory), componentName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(directory => Directory.GetFiles(directory, "*.runtimeconfig.json", SearchOption.AllDirectories))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With several candidates, only those whose frameworks, includedFrameworks
            // (self-contained output) or single framework name include Microsoft.AspNetCore.App
            // are kept. If that filter leaves none, the full list stays so the error below can
            // show every file.
            if (candidates.Count > 1)
            {
                List<string> aspnetCandidates = candidates.Where(application =>
                {
                    using ConfigurationRoot configuration = (ConfigurationRoot)new ConfigurationBuilder()
                        .AddJsonFile(application)
                        .Build();
                    IEnumerable<string?> runtimeFrameworks = configuration.GetSection("runtimeOptions:frameworks").GetChildren()
                        .Concat(configuration.GetSection("runtimeOptions:includedFrameworks").GetChildren())
                        .Select(framework => framework["name"]);
                    return runtimeFrameworks.Append(configuration["runtimeOptions:framework:name"])
                        .Contains("Microsoft.AspNetCore.App", StringComparer.OrdinalIgnoreCase);
                }).ToList();
                if (aspnetCandidates.Count > 0)
                {
                    candidates = aspnetCandidates;
                }
            }

            // Zero matches, or two or more ASP.NET matches, both end here; the message lists each
            // candidate relative to the root.
            if (candidates.Count != 1)
            {
                return new Error<string>(
                    $"Expected one runnable {componentName} application, found {candidates.Count} in {rootPath}. Candidates: " +
                    string.Join(", ", candidates.Select(application => Path.GetRelativePath(rootPath, application))));
            }

            return new Ok<string>(candidates[0]);
        }
        catch (Exception exception)
        {
            return new Error<string>(exception);
        }
    }
}
