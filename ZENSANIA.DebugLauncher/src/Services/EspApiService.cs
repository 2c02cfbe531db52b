/*
 * Posts JSON to a configured ESP API to log in and to request license packages for customers.
 * LoginAsync must succeed first: it stores the returned token in an instance field, and
 * GenerateLicenseForCustomerAsync sends that token as a Bearer header and refuses to run while it
 * is blank. Both methods read the base URL from settings on every call, trim a trailing slash and
 * append a fixed path, and both unwrap a Result envelope from the response body. Every failure,
 * including HTTP errors and exceptions, comes back as an Error rather than being thrown.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ZENSANIA.DataTransfer.DTO.Common;
using ZENSANIA.DataTransfer.DTO.License;
using ZENSANIA.DataTransfer.DTO.Releaser;
using ZENSANIA.DebugLauncher.Interfaces;
using ZENSANIA.DebugLauncher.Models.Esp;

namespace ZENSANIA.DebugLauncher.Services;

/// <summary>
/// Handles ESP API communication for license generation and authentication
/// </summary>
public class EspApiService : IEspApiService
{
    /// <summary>
    /// Parsed with Guid.Parse and sent as ProductID in every license request.
    /// </summary>
    private const string Lbg3ProductId = "00000000-0000-0000-0000-000000000000";

    /// <summary>
    /// Sent as AccessKey in the body of every license request.
    /// </summary>
    private const string LicenseAccessKey = "<license-access-key>";

    /// <summary>
    /// One client per service instance, created in the constructor and reused for every request.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Null until LoginAsync succeeds; a later successful login replaces it, while a failed login
    /// leaves the previous token in place.
    /// </summary>
    private string? _jwtToken;
    private readonly ISettingsService _settingsService;

    /// <summary>
    /// Initializes a new instance of the <see cref="EspApiService"/> class
    /// </summary>
    /// <param name="settingsService">Settings service for retrieving API URL</param>
    public EspApiService(ISettingsService settingsService)
    {
        // The settings service is required because every request reads the API URL from it.
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _httpClient = new HttpClient();
    }

    /// <summary>
    /// Generates a license for a customer
    /// </summary>
    /// <param name="customerId">The customer identifier</param>
    /// <param name="forVersion">The version of the application the license is for</param>
    /// <returns>Result containing the generated license package</returns>
    public async Task<Result<LicensePackage?>> GenerateLicenseForCustomerAsync(
        Guid customerId,
        string forVersion
    )
    {
        try
        {
            // Checked before any network call, so no license request goes out without a token;
            // token expiry is not checked here and would show up as a non-success status.
            if (string.IsNullOrWhiteSpace(_jwtToken))
            {
                return new Error<LicensePackage?>("Not authenticated. Please login first.");
            }

            // Parse version string to ensure valid format
            int espVersion;
            try
            {
                // Parsing and conversion may throw; they are caught on their own so the error
                // names the version string that was given.
                espVersion = new ModuleVersion(forVersion).ToEspVersionInt();
            }
            catch (Exception ex)
            {
                return new Error<LicensePackage?>($"Invalid version format: {forVersion}. {ex.Message}");
            }

            var request = new GenerateLicenseRequest
            {
                AccessKey = LicenseAccessKey,
                ProductID = Guid.Parse(Lbg3ProductId),
                CustomerID = customerId,
                ForVersion = espVersion,
            };

            // A base of "base/" becomes "base/licensing/generatelicenseforcustomer"; trimming the
            // slash avoids a double slash.
            string endpoint = _settingsService.Settings.EspSettings.ApiUrl.TrimEnd('/') + "/licensing/generatelicenseforcustomer";
            var jsonContent = new StringContent(
                JsonSerializer.Serialize(request),
                Encoding.UTF8,
                "application/json");

            var httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = jsonContent,
            };
            // The token is set on this request only, not on DefaultRequestHeaders, so the shared
            // client carries no token.
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _jwtToken);

            var response = await _httpClient.SendAsync(httpRequest);

            // On a non-success status the response body is read and included in the error text.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                return new Error<LicensePackage?>($"License generation failed: {response.StatusCode} - {errorContent}");
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };
            // The body is expected as a Result envelope; matching is case-insensitive so property
            // casing from the server does not matter.
            var result = JsonSerializer.Deserialize<Result<GenerateLicenseResponse>>(responseContent, options);

            // A success status can still fail here when the envelope is missing, unsuccessful or
            // holds no package.
            if (result is null || !result.Successful || result.Value?.Package is null)
            {
                return new Error<LicensePackage?>("License generation returned no package");
            }

            return new Ok<LicensePackage?>(result.Value.Package);
        }
        catch (Exception ex)
        {
            return new Error<LicensePackage?>(ex);
        }
    }

    /// <summary>
    /// Authenticates with the ESP server using username and password
    /// </summary>
    /// <param name="username">ESP username</param>
    /// <param name="password">ESP password</param>
    /// <returns>Result indicating success/failure of login</returns>
    public async Task<Result> LoginAsync(string username, string password)
    {
        try
        {
            // Both inputs are validated before any request is built.
            if (string.IsNullOrWhiteSpace(username))
            {
                return new Error("Username is required");
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                return new Error("Password is required");
            }

            var loginRequest = new LoginRequest(username, password);

            string endpoint = _settingsService.Settings.EspSettings.ApiUrl.TrimEnd('/') + "/account/login";
            var jsonContent = new StringContent(
                JsonSerializer.Serialize(loginRequest),
                Encoding.UTF8,
                "application/json");

            // Login is sent without an Authorization header because no token exists yet.
            var response = await _httpClient.PostAsync(endpoint, jsonContent);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                return new Error($"Login failed: {response.StatusCode} - {errorContent}");
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };
            var result = JsonSerializer.Deserialize<Result<LoginResponseValue>>(responseContent, options);

            // The token is stored only after every check passes, so a bad response never clears or
            // replaces a working token.
            if (result is null || !result.Successful || result.Value == null || string.IsNullOrWhiteSpace(result.Value.Token))
            {
                return new Error("Login response did not contain a valid token");
            }

            // Store token in memory
            _jwtToken = result.Value.Token;

            // Success carries no value; the token stays inside the service for later license
            // calls.
            return new Ok();
        }
        catch (Exception ex)
        {
            return new Error(ex);
        }
    }
}
