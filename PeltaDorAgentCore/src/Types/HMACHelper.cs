using System.Security.Cryptography;
using System.Text;

namespace PeltaDor.Agent.Core.Types;

public static class HMACHelper
{
    /// <summary>
    /// HMAC-SHA256 of the UTF-8 data with the UTF-8 key, as lowercase hex.
    /// </summary>
    public static string HashHMACHex(string key, string data)
    {
        var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(data));
        return Convert.ToHexStringLower(hash);
    }
}
