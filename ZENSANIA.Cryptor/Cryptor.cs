using System.Security.Cryptography;
using System.Text;

namespace ZENSANIA.Cryptor;

/// <summary>
/// Encrypts secrets for storage in settings files: AES with a key hashed from the user and machine
/// names, so the text stays readable across runs. Those names are not secret, so this keeps the
/// text from a casual reader only.
/// </summary>
public static class Cryptor
{
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes(
        $"ZENSANIA.Cryptor|{Environment.UserName}|{Environment.MachineName}"));

    /// <summary>Base64 of IV and cipher text; null and empty give an empty string.</summary>
    public static string Encrypt(string? plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return string.Empty;
        }

        using var aes = Aes.Create();
        aes.Key = Key;
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String([.. aes.IV, .. cipher]);
    }

    /// <summary>The plain text; null, empty and text that cannot be decrypted give an empty string.</summary>
    public static string Decrypt(string? cipherText)
    {
        if (string.IsNullOrEmpty(cipherText))
        {
            return string.Empty;
        }

        try
        {
            var data = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = Key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or ArgumentException)
        {
            return string.Empty;
        }
    }
}
