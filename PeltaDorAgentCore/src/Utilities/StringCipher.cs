using System.Security.Cryptography;
using System.Text;

namespace PeltaDor.Agent.Core.Utilities;

/// <summary>
/// Decrypts the older form of the downloaded safe-URL list: base64 of the 8-byte IV followed by
/// the RC2-CBC (PKCS7) cipher text. The 128-bit key is the first 16 bytes of the SHA-256 of the
/// pass phrase.
/// </summary>
public static class StringCipher
{
    public static string Decrypt(string cipherText, string passPhrase)
    {
        var data = Convert.FromBase64String(cipherText);
#pragma warning disable SYSLIB0021 // RC2 is what the list's older form is encrypted with
        using var rc2 = RC2.Create();
#pragma warning restore SYSLIB0021
        rc2.Key = SHA256.HashData(Encoding.UTF8.GetBytes(passPhrase)).AsSpan(0, 16).ToArray();
        var iv = data.AsSpan(0, rc2.BlockSize / 8);
        var plain = rc2.DecryptCbc(data.AsSpan(iv.Length), iv);
        return Encoding.UTF8.GetString(plain);
    }
}
