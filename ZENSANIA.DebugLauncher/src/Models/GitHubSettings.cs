/*
 * Describes one GitHub repository that builds come from and decides which artifact and
 * release-asset names belong to it. The token is held in plain text only in PersonalAccessToken.
 * Serializers see EncryptedPersonalAccessToken, which encrypts on read and decrypts on write
 * through Cryptor. Web products apply strict name patterns, while other products accept any name
 * that passes the prefix or .zip check.
 */
using ZENSANIA.Cryptor;
using System.Runtime.Serialization;

namespace ZENSANIA.DebugLauncher.Models;

using System.Text.Json.Serialization;
using System.Xml.Serialization;

[Serializable]
[DataContract]
public class GitHubSettings
{
    [DataMember(Order = 10)]
    public bool Enabled { get; set; }

    [DataMember(Order = 20)]
    public string RepositoryOwner { get; set; } = "zensania-solutions";

    [DataMember(Order = 30)]
    public string RepositoryName { get; set; } = "lb-g3-desktop";

    [DataMember(Order = 40)]
    public string ArtifactPrefix { get; set; } = "lb-desktop-";

    [DataMember(Order = 50)]
    public string EncryptedPersonalAccessToken
    {
        // The encrypted form is computed on every read from the current token; a null token is
        // encrypted as an empty string.
        get => ZENSANIA.Cryptor.Cryptor.Encrypt(PersonalAccessToken ?? string.Empty);
        // A blank or whitespace value clears the token instead of being passed to Decrypt.
        set => PersonalAccessToken = string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : ZENSANIA.Cryptor.Cryptor.Decrypt(value);
    }

    [XmlIgnore]
    [IgnoreDataMember]
    [JsonIgnore]
    public string? PersonalAccessToken { get; set; }

    [DataMember(Order = 60)]
    public BuildProduct Product { get; set; }

    /// <summary>
    /// Address of the GitHub REST API; another address points the client at a GitHub Enterprise
    /// server or a stand-in.
    /// </summary>
    [DataMember(Order = 65)]
    public string ApiAddress { get; set; } = "https://api.github.com/";

    [XmlIgnore]
    [IgnoreDataMember]
    [JsonIgnore]
    public string ProductLabel => Product == BuildProduct.Web ? "LB Web" : "LB Desktop";

    public bool MatchesArtifactName(string name)
    {
        if (!name.StartsWith(ArtifactPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Example: prefix lb-desktop- and name LB-Desktop-pr-42-publish pass the case-insensitive
        // prefix test and leave the suffix pr-42-publish, which matches the Web pattern. For other
        // products any suffix is accepted.
        var suffix = name[ArtifactPrefix.Length..];
        return Product != BuildProduct.Web ||
               System.Text.RegularExpressions.Regex.IsMatch(
                   suffix,
                   @"^pr-\d+-publish$",
                   System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    public bool MatchesReleaseAssetName(string name)
    {
        if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return Product != BuildProduct.Web ||
               System.Text.RegularExpressions.Regex.IsMatch(
                   name,
                   @"^lb-web-(api|blazor-server)-\d+\.\d+\.\d+(?:\.\d+)?(?:-[0-9A-Za-z.-]+)?(?:\+[0-9A-Za-z.-]+)?\.zip$",
                   System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
