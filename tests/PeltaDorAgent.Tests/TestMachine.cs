/*
 * Writes and removes the on-disk state that the services read. The cache helpers use the same JSON
 * envelope the services expect, an ISO-8601 timestamp plus Data. A module initializer redirects
 * the per-user data folder before any test code runs.
 */
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeltaDorAgent.Tests;

/// <summary>
/// The machine-wide state the services share: the cache folder, the pipe and uim.dat. Tests run one
/// at a time, and uim.dat goes to a folder of the test run's own.
/// </summary>
public static class TestMachine
{
    /// <summary>
    /// The machine-wide common data folder. It is not redirected, so it is the real folder on this
    /// machine, and Reset creates it if absent.
    /// </summary>
    public static readonly string CacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALRILOR", "Cache");

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseOwnDataFolder()
    {
        // On Unix, LocalApplicationData follows XDG_DATA_HOME, so this moves uim.dat into a fresh
        // temporary folder. It has no effect on Windows.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("peltador-tests").FullName);
        Directory.CreateDirectory(Path.GetDirectoryName(UimFilePath)!);
    }

    /// <summary>
    /// Computed on every access, so it follows the folder set by the module initializer.
    /// </summary>
    public static string UimFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ONAYLARIM", "uim.dat");

    public static void WriteVersionsCache(int signerAgentWindowsVersion, int signerAppWindowsVersion, string? signerAgentWindowsUrl = null)
    {
        // The version fields sit under Data.result with error set to null. Their names are the
        // camelCase parameter names, and a null URL is written as null.
        File.WriteAllText(Path.Combine(CacheDir, "versions.cache"), JsonSerializer.Serialize(new
        {
            Timestamp = DateTime.UtcNow.ToString("o"),
            Data = new { result = new { signerAgentWindowsVersion, signerAppWindowsVersion, signerAgentWindowsUrl }, error = (object?)null }
        }));
    }

    public static void WriteSafeUrlsCache(string data)
    {
        File.WriteAllText(Path.Combine(CacheDir, "safeurls.cache"), JsonSerializer.Serialize(new { Timestamp = DateTime.UtcNow.ToString("o"), Data = data }));
    }

    public static void Reset()
    {
        Directory.CreateDirectory(CacheDir);
        foreach (var name in new[] { "versions.cache", "safeurls.cache" })
            File.Delete(Path.Combine(CacheDir, name));
        // File.Delete does not throw for a missing file, and its folder exists from the module
        // initializer, so Reset also works on a clean machine.
        File.Delete(UimFilePath);
    }
}
