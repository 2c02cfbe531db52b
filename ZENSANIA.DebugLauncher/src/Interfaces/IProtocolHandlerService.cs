using ZENSANIA.DataTransfer.DTO.Common;

namespace ZENSANIA.DebugLauncher.Interfaces;

/// <summary>
/// Service for handling custom protocol registration and processing
/// </summary>
public interface IProtocolHandlerService
{
    /// <summary>
    /// Registers the custom protocol handler for the current user
    /// </summary>
    /// <returns>Result indicating success or failure</returns>
    Result RegisterProtocolHandler();

    /// <summary>
    /// Unregisters the custom protocol handler for the current user
    /// </summary>
    /// <returns>Result indicating success or failure</returns>
    Result UnregisterProtocolHandler();

    /// <summary>
    /// Checks if the protocol handler is registered for the current user
    /// </summary>
    /// <returns>Result indicating if registered or failure</returns>
    Result<bool> IsProtocolHandlerRegistered();

    /// <summary>
    /// Processes a protocol URL by extracting the zip URL, downloading it, and deploying
    /// </summary>
    /// <param name="protocolUrl">The full protocol URL (e.g., zensania-dbg://https://example.com/file.zip)</param>
    /// <returns>Result indicating success or failure</returns>
    Task<Result> ProcessProtocolRequestAsync(string protocolUrl);
}
