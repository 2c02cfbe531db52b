/*
 * Registers a per-user custom URL protocol in the Windows registry that launches the current
 * executable, and turns incoming protocol URLs into ProtocolRequestReceived events. Registration,
 * the check and the removal all work on the same key under HKEY_CURRENT_USER\SOFTWARE\Classes.
 * ProcessProtocolRequestAsync validates the scheme, reads the host as the action and the query
 * string as parameters, then raises the event synchronously. Errors and caught exceptions come
 * back as an Error result.
 */
using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Web;
using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DebugLauncher.Interfaces;
using Microsoft.Win32;

namespace ZENSANIA.DebugLauncher.Services
{
    /// <summary>
    /// Service for handling protocol registration and requests.
    /// </summary>
    public class ProtocolHandlerService : IProtocolHandlerService
    {
        /// <summary>
        /// The registry key uses this name, while incoming URLs are checked against ProtocolScheme,
        /// so the two must stay in step.
        /// </summary>
        private const string ProtocolName = "easdl";
        private const string ProtocolScheme = "easdl://";

        public event EventHandler<ProtocolRequestEventArgs>? ProtocolRequestReceived;

        /// <summary>
        /// Only tests that the key exists. It does not check which executable the command points
        /// to.
        /// </summary>
        public Result<bool> IsProtocolHandlerRegistered()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey($@"SOFTWARE\Classes\{ProtocolName}");
                return new Ok<bool>(key != null);
            }
            catch (Exception ex)
            {
                return new Error<bool>($"Failed to check protocol handler registration: {ex.Message}");
            }
        }

        public Task<Result> ProcessProtocolRequestAsync(string protocolUrl)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(protocolUrl))
                {
                    return Task.FromResult<Result>(new Error("Protocol URL cannot be null or empty"));
                }

                // Checked before parsing, so other schemes are rejected with a clear message.
                if (!protocolUrl.StartsWith(ProtocolScheme, StringComparison.OrdinalIgnoreCase))
                {
                    return Task.FromResult<Result>(new Error($"Invalid protocol scheme. Expected {ProtocolScheme}"));
                }

                var uri = new Uri(protocolUrl);
                var action = uri.Host?.ToLowerInvariant();
                var queryParams = HttpUtility.ParseQueryString(uri.Query);

                switch (action)
                {
                    case "open":
                        var releaseName = queryParams["release"];
                        var artifactName = queryParams["lb-g3-pr"];

                        // release wins when both parameters are present, so only ReleaseName is
                        // sent. The event runs on the calling thread, and the result is Ok even
                        // with no subscribers.
                        if (!string.IsNullOrEmpty(releaseName))
                        {
                            ProtocolRequestReceived?.Invoke(this, new ProtocolRequestEventArgs
                            {
                                Action = "open",
                                ReleaseName = releaseName
                            });
                            return Task.FromResult<Result>(new Ok());
                        }
                        else if (!string.IsNullOrEmpty(artifactName))
                        {
                            ProtocolRequestReceived?.Invoke(this, new ProtocolRequestEventArgs
                            {
                                Action = "open",
                                GitHubArtifactName = artifactName
                            });
                            return Task.FromResult<Result>(new Ok());
                        }
                        else
                        {
                            return Task.FromResult<Result>(new Error("Either the release or lb-g3-pr parameter is required for the 'open' action."));
                        }

                    default:
                        return Task.FromResult<Result>(new Error($"Unknown action: {action}"));
                }
            }
            catch (Exception ex)
            {
                // Also catches malformed URLs rejected by the Uri constructor and exceptions
                // thrown by event handlers.
                return Task.FromResult<Result>(new Error($"Failed to process protocol request: {ex.Message}"));
            }
        }

        public Result RegisterProtocolHandler()
        {
            try
            {
                var currentExePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(currentExePath))
                {
                    return new Error("Could not determine application path");
                }

                // CreateSubKey opens the key if it already exists, so registering again overwrites
                // the command with the current executable path.
                using var key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\Classes\{ProtocolName}");
                key.SetValue("", "URL:easdl Protocol");
                // The empty "URL Protocol" value marks the key as a URL protocol for Windows.
                key.SetValue("URL Protocol", "");

                using var commandKey = key.CreateSubKey(@"shell\open\command");
                // The executable and %1 are quoted, so paths with spaces work and the whole URL
                // arrives as one argument.
                commandKey.SetValue("", $"\"{currentExePath}\" \"%1\"");

                return new Ok();
            }
            catch (Exception ex)
            {
                return new Error($"Failed to register protocol handler: {ex.Message}");
            }
        }

        public Result UnregisterProtocolHandler()
        {
            try
            {
                // With false, a missing key is not an error, so unregistering twice succeeds.
                Registry.CurrentUser.DeleteSubKeyTree($@"SOFTWARE\Classes\{ProtocolName}", false);
                return new Ok();
            }
            catch (Exception ex)
            {
                return new Error($"Failed to unregister protocol handler: {ex.Message}");
            }
        }
    }
}
