/*
 * Tests the cached version check and the safe-URL list against cache files written straight into
 * the machine-wide cache folder. TestMachine.Reset clears those files before and after each test.
 * The safe-URL data is built in the layout the service reads: base64 of an IV followed by CBC
 * ciphertext, with the NEW-- prefix used for AES data and no prefix for RC2.
 */
using System.Security.Cryptography;
using System.Text;
using PeltaDor.Agent.Core.Services;
using PeltaDor.Agent.Core.Utilities;

namespace PeltaDorAgent.Tests;

public class CoreCacheTests : IDisposable
{
    public CoreCacheTests() => TestMachine.Reset();

    public void Dispose() => TestMachine.Reset();

    [Fact]
    public async Task VersionCacheWithNewerAgentVersionMeansUpdateAvailable()
    {
        // With a cached agent version newer than the running one, the check returns true, meaning
        // an update is available. That is the reverse of the tray's IsCoreLatestVersion.
        TestMachine.WriteVersionsCache(signerAgentWindowsVersion: 99000000, signerAppWindowsVersion: 0);

        Assert.True(await new VersionService().IsLatestVersionCachedAsync());
    }

    [Fact]
    public async Task VersionCacheWithZeroVersionsGivesNull()
    {
        TestMachine.WriteVersionsCache(signerAgentWindowsVersion: 0, signerAppWindowsVersion: 0);

        // Zero versions give null, and BuildPingMessageAsync passes that on as a null
        // IsCoreLatestVersion.
        Assert.Null(await new VersionService().IsLatestVersionCachedAsync());
    }

    [Fact]
    public async Task SafeUrlsWithoutCacheAreTheDefaults()
    {
        // Reset has deleted the cache file, so the built-in list is used and the log summary
        // records that.
        var urls = await new SafeUrlService().GetSafeUrlsAsync();

        Assert.Contains("https://signer.vendor.example", urls);
        Assert.Equal(19, urls.Length);
        Assert.Equal("USINGDEFAULT.NOCACHE", SafeUrlUtil.LogSummary);
    }

    [Fact]
    public async Task SafeUrlsFromAesCacheAreDecryptedWithoutKktc()
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("YOUR_AES_KEY"));
        // AES data behind the NEW-- prefix. The KKTC token and the spaces around it are expected
        // to disappear, leaving two URLs.
        TestMachine.WriteSafeUrlsCache("NEW--" + Encrypt(aes, "https://a.example KKTC https://b.example"));

        var urls = await new SafeUrlService().GetSafeUrlsAsync();

        Assert.Equal(new[] { "https://a.example", "https://b.example" }, urls);
    }

    [Fact]
    public async Task SafeUrlsFromRc2CacheAreDecryptedWithoutKktc()
    {
#pragma warning disable SYSLIB0021
        using var rc2 = RC2.Create();
#pragma warning restore SYSLIB0021
        rc2.Key = SHA256.HashData(Array.Empty<byte>()).AsSpan(0, 16).ToArray();
        // No prefix, so this is read as RC2 data. Here KKTC is joined to the next URL and still
        // splits the two.
        TestMachine.WriteSafeUrlsCache(Encrypt(rc2, "https://c.example KKTChttps://d.example"));

        var urls = await new SafeUrlService().GetSafeUrlsAsync();

        Assert.Equal(new[] { "https://c.example", "https://d.example" }, urls);
        // The result is also kept in the static SafeUrlUtil.SafeUrls.
        Assert.Equal(urls, SafeUrlUtil.SafeUrls);
    }

    private static string Encrypt(SymmetricAlgorithm algorithm, string text)
    {
        // A fresh IV is made per call and placed in front of the ciphertext, so the reader takes
        // the first block as the IV. EncryptCbc pads with PKCS7 by default.
        algorithm.GenerateIV();
        var cipher = algorithm.EncryptCbc(Encoding.UTF8.GetBytes(text), algorithm.IV);
        return Convert.ToBase64String(algorithm.IV.Concat(cipher).ToArray());
    }
}
