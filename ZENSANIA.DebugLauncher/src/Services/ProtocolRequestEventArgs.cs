/*
 * Carries the action and the requested release or artifact name from ProtocolHandlerService to its
 * event subscribers.
 */
using System;

namespace ZENSANIA.DebugLauncher.Services
{
    public class ProtocolRequestEventArgs : EventArgs
    {
        public string Action { get; set; } = string.Empty;
        public string? GitHubArtifactName { get; set; }
        public string? ReleaseName { get; set; }
    }
}
