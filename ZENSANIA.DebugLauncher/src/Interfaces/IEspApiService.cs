using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DataTransfer.DTO.License;

namespace ZENSANIA.DebugLauncher.Interfaces;

/// <summary>
/// Provides privileged ES.PCO license generation for the launcher.
/// </summary>
public interface IEspApiService
{
    /// <summary>
    /// Logs into ES.PCO using the compatible JWT authentication endpoint.
    /// </summary>
    Task<Result> LoginAsync(string username, string password);

    /// <summary>
    /// Generates a license for a customer.
    /// </summary>
    /// <param name="customerId">Customer identifier to address.</param>
    /// <param name="forVersion">Version the license is generated for.</param>
    /// <returns>Generated license package.</returns>
    Task<Result<LicensePackage>> GenerateLicenseForCustomerAsync(Guid customerId, string forVersion);
}
