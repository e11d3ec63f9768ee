using System.Security.Cryptography;
using System.Text;

namespace PeltaDor.Agent.Core.Utilities;

/// <summary>
/// Decrypts the "NEW--" form of the downloaded safe-URL list: base64 of the 16-byte IV followed
/// by the AES-CBC (PKCS7) cipher text. The key is the SHA-256 of the shared secret.
/// </summary>
public static class AesOperation
{
    private const string Secret = "YOUR_AES_KEY";

    public static string Decrypt(string cipherText)
    {
        var data = Convert.FromBase64String(cipherText);
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Secret));
        var iv = data.AsSpan(0, aes.BlockSize / 8);
        var plain = aes.DecryptCbc(data.AsSpan(iv.Length), iv);
        return Encoding.UTF8.GetString(plain);
    }
}
