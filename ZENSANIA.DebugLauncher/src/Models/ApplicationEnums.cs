namespace ZENSANIA.DebugLauncher.Models;

/// <summary>
/// Kind of component an appsettings profile belongs to
/// </summary>
public enum AppSettingsProfileType
{
    /// <summary>
    /// Desktop is not a Web component, and WebBuildLayout rejects it.
    /// </summary>
    Desktop,
    /// <summary>
    /// Resolved from a folder named BlazorServer, with port 5081 as the fallback.
    /// </summary>
    WebFrontend,
    /// <summary>
    /// Resolved from a folder named API, with port 5080 as the fallback.
    /// </summary>
    WebApi
}

/// <summary>
/// Application theme options
/// </summary>
public enum AppTheme
{
    System,
    Light,
    Dark
}

/// <summary>
/// Product contained in a build
/// </summary>
public enum BuildProduct
{
    Desktop,
    Web
}

/// <summary>
/// GitHub remote data source type
/// </summary>
public enum GitHubRemoteSourceType
{
    None,
    PullRequestArtifact,
    ReleaseAsset
}

/// <summary>
/// Web components to start
/// </summary>
public enum WebLaunchMode
{
    ApiAndFrontend,
    Api,
    Frontend
}
