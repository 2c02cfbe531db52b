using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZENSANIA.DataTransfer.DTO.License;

/// <summary>A licence as the licence server sends it, kept unchanged.</summary>
public class LicensePackage
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Data { get; set; }
}

public record LoginRequest(string Username, string Password);

public class LoginResponseValue
{
    public string? Token { get; set; }
}
