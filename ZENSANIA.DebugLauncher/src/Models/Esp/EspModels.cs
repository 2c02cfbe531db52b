/*
 * Data-contract types for generating a license. The request names a product and may add an access
 * key, a customer and a version. The response carries a license package and its license strings,
 * which default to an empty list rather than null.
 */
using ZENSANIA.DataTransfer.DTO.License;
using System.Runtime.Serialization;

namespace ZENSANIA.DebugLauncher.Models.Esp;

[Serializable]
[DataContract]
public class GenerateLicenseRequest
{
    [DataMember]
    public string? AccessKey { get; set; }

    [DataMember]
    public Guid? CustomerID { get; set; }

    [DataMember]
    public int? ForVersion { get; set; }

    [DataMember]
    public Guid ProductID { get; set; }
}

[Serializable]
[DataContract]
public class GenerateLicenseResponse
{
    [DataMember(Name = "package")]
    public LicensePackage? Package { get; set; }

    [DataMember(Name = "licenseStrings")]
    public List<string> LicenseStrings { get; set; } = new();
}
