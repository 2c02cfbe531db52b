/*
 * Connection settings for the ESP API: customer id, username, password, API base URL and two
 * download flags. Password stays in plain form in memory and is excluded from XML, data-contract
 * and JSON serialization. EncryptedPassword is the member that gets persisted: it encrypts
 * Password through Cryptor when read and decrypts into Password when written.
 */
using System.Buffers.Text;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using ZENSANIA.Cryptor;

namespace ZENSANIA.DebugLauncher.Models;

[DataContract]
[Serializable]
public class EspSettings
{
    [DataMember]
    public Guid? CustomerId { get; set; }

    [DataMember]
    public string EncryptedPassword
    {
        // Computed fresh on every read, so a serializer always writes the encrypted form of the
        // current Password.
        get => global::ZENSANIA.Cryptor.Cryptor.Encrypt(Password);
        set => Password = global::ZENSANIA.Cryptor.Cryptor.Decrypt(value);
    }

    [XmlIgnore]
    [IgnoreDataMember]
    [JsonIgnore]
    public string Password { get; set; }


    [DataMember]
    public string Username { get; set; }
    
    /// <summary>
    /// ESP API base URL
    /// </summary>
    [DataMember]
    public string ApiUrl { get; set; } = "https://esp-api.example/api";

    [DataMember]
    public bool AddCustomerIdToAppSettingsAfterDownload { get; set; } = true;

    [DataMember]
    public bool EnableLicenseDownload { get; set; } = true;
}
