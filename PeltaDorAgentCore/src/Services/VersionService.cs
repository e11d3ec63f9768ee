/*
 * Tracks the newest signer app and agent versions published by a remote API and compares them with
 * this assembly's version to decide whether an update is available. Versions come from three
 * tiers: an in-memory snapshot, a JSON cache file under the common application data folder with a
 * 12-hour expiry, and the server. GetPreferredVersionAsync reads only memory or the cache file and
 * never waits on the network; when data is missing or stale it starts a background download that
 * writes the cache and then replaces the snapshot, with a one-slot semaphore serializing
 * downloads. IsLatestVersionCachedAsync drives this path and returns null whenever either side is
 * unknown.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Serilog;

namespace PeltaDor.Agent.Core.Services;

public class VersionService
{
    private readonly HttpClient _httpClient;
    private readonly string _cacheFilePath;
    private  readonly TimeSpan _cacheExpiry;
    /// <summary>
    /// Shared between callers and the background refresh task; it is always replaced with a new
    /// object and never mutated in place.
    /// </summary>
    private VersionSnapshot? _snapshot;
    /// <summary>
    /// Allows only one download at a time; TriggerRefreshInBackground decides whether to wait for
    /// it or skip.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public VersionService()
    {
        // The five-second timeout bounds how long a background refresh can hold the refresh lock
        // when the server hangs.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALRILOR", "Cache");
        // Created up front so later cache writes don't fail on a missing folder; it does nothing
        // if the folder already exists.
        Directory.CreateDirectory(cacheDir);
        _cacheFilePath = Path.Combine(cacheDir, "versions.cache");
        _cacheExpiry = TimeSpan.FromHours(12);
    }

    private async Task<GetSignerAppVersionsResult?> DownloadFromServer()
    {
        try
        { 
            Serilog.Log.Information("VersionService. DownloadFromServer. Attempting to download Signer App Versions from server.");
            // Network errors, non-success status codes and JSON errors all land in the catch and
            // become null, which callers treat as "no fresh data".
            var versions = await _httpClient.GetFromJsonAsync<GetSignerAppVersionsResult>("https://api.signer-vendor.example/sign/GetSignerAppVersions");
            Serilog.Log.Information("VersionService. DownloadFromServer. Signer App Versions downloaded from server.");
            return versions;
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "DownloadFromServer. Error downloading Signer App Versions");
            return null;
        }
    }

    private async Task SaveToCacheAsync(GetSignerAppVersionsResult data)
    {
        try { 
            // Wraps the payload with an ISO 8601 round-trip UTC timestamp, which
            // TryLoadFromCacheAllowStaleAsync parses back to judge staleness.
            var cacheData = new
            {
                Timestamp = DateTime.UtcNow.ToString("o"),
                Data = data
            };
             
            var json = JsonSerializer.Serialize(cacheData);
            // Writing to a temp file and then swapping it in means a failure mid-write leaves the
            // previous cache intact rather than a truncated file.
            var tempPath = _cacheFilePath + ".tmp";
            await File.WriteAllTextAsync(tempPath, json);

            if (File.Exists(_cacheFilePath))
            {
                var backup = _cacheFilePath + ".bak";
                // File.Replace swaps the temp file in and keeps the previous cache as .bak; it
                // requires the destination to exist, hence the Move branch for the first write.
                File.Replace(tempPath, _cacheFilePath, backup);
            }
            else
            {
                File.Move(tempPath, _cacheFilePath);
            }

            Serilog.Log.Information("VersionService. SaveToCacheAsync. Cache successfully updated (atomic)");
        }
        catch(Exception e)
        { 
            Serilog.Log.Error(e, "VersionService. SaveToCacheAsync. Error saving cache");
        }
    }

    /// <summary>
    /// Returns the in-memory snapshot without loading or refreshing anything; it is null until
    /// GetPreferredVersionAsync or a background refresh has filled it.
    /// </summary>
    public SignerAppVersionResult? SignerAppVersionResult()
    {
        return _snapshot?.Data;
    }

    public async Task<bool?> IsLatestVersionCachedAsync()
    {
        try
        {
            // The return value is discarded; the call matters only because it fills or refreshes
            // _snapshot, which is read below.
            await GetPreferredVersionAsync();
            var localVersion = GetDllVersionAsDouble();
            // Zero is what GetDllVersionAsDouble returns when the assembly has no version.
            if (localVersion == 0d)
            {
                Serilog.Log.Information("VersionService. IsLatestVersionCached. Local version could not be determined");
                return null;
            }

            var cached = _snapshot?.Data;
            if (cached == null)
            {
                Serilog.Log.Information("VersionService. IsLatestVersionCached. No cached server version available");
                return null;
            }

            if (cached.signerAppWindowsVersion == 0 && cached.signerAgentWindowsVersion == 0)
            {
                Serilog.Log.Information("VersionService. IsLatestVersionCached. Cached server versions are zero/invalid");
                return null;
            }

            // Prefers the agent version and falls back to the app version only when the agent
            // field is zero.
            var remoteVersion = cached.signerAgentWindowsVersion != 0
                ? cached.signerAgentWindowsVersion
                : cached.signerAppWindowsVersion;

            // True means an update is available, matching the logged UpdateAvailable field; for
            // example, local 1020304 against remote 1020400 yields true.
            var result = localVersion < remoteVersion;
            Serilog.Log.Information("VersionService. IsLatestVersionCached. Local={Local} Remote={Remote} UpdateAvailable={Result}", localVersion, remoteVersion, result);
            return result;
        }
        catch(Exception e)
        {
            Serilog.Log.Error(e, "VersionService. IsLatestVersionCached. Error while evaluating cached state");
            return null;
        }
    }

    public string GetDllVersion()
    {
        try
        { 
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return version != null ? $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}" : "1.0.0.0";
        }
        catch 
        {
            return "1.0.0.0";
        }  
    }
    
    public double GetDllVersionAsDouble()
    {
        var version = GetType().Assembly.GetName().Version;
        return version != null ? (version.Major * 1000000) + (version.Minor *10000) + (version.Build * 100) + version.Revision : 0;
    }

    private bool IsSnapshotStale()
    {
        if (_snapshot == null) return true;
        // Age is measured from CachedAtUtc. For snapshots loaded from the cache this is the file's
        // stored timestamp rather than the load time, so a snapshot loaded from an old file is
        // already stale.
        return (DateTime.UtcNow - _snapshot.CachedAtUtc) >= _cacheExpiry;
    }

    /// <summary>
    /// Returns cached versions even when expired, together with the stored timestamp and a stale
    /// flag; any read or parse failure yields (null, null, true).
    /// </summary>
    private async Task<(SignerAppVersionResult? Result, DateTime? CacheTimestamp, bool IsStale)> TryLoadFromCacheAllowStaleAsync()
    {
        try
        {
            if (!File.Exists(_cacheFilePath))
                return (null, null, true);

            var cacheContent = await File.ReadAllTextAsync(_cacheFilePath);
            using var cacheData = JsonDocument.Parse(cacheContent);

            DateTime? timestamp = null;
            if (cacheData.RootElement.TryGetProperty("Timestamp", out var timestampElement))
            {
                var ts = timestampElement.GetString();
                if (!string.IsNullOrEmpty(ts))
                    timestamp = DateTime.Parse(ts, null, DateTimeStyles.RoundtripKind);
            }

            SignerAppVersionResult? result = null;
            if (cacheData.RootElement.TryGetProperty("Data", out var dataElement))
            {
                // Two Data layouts are accepted: an embedded object, which is what
                // SaveToCacheAsync writes, or a JSON string holding either the full wrapper or the
                // bare version object.
                if (dataElement.ValueKind == JsonValueKind.Object)
                {
                    try
                    {
                        result = dataElement.Deserialize<GetSignerAppVersionsResult>()?.result;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "VersionService. TryLoadFromCacheAllowStaleAsync. Failed to deserialize object Data to GetSignerAppVersionsResult");
                        result = null;
                    }
                }
                else if (dataElement.ValueKind == JsonValueKind.String)
                {
                    try
                    {
                        var inner = dataElement.GetString();
                        try
                        {
                            result = JsonSerializer.Deserialize<GetSignerAppVersionsResult>(inner!)?.result;
                        }
                        catch
                        {
                            // Reached only when parsing the string as a wrapper throws; it then
                            // tries the bare version object.
                            result = JsonSerializer.Deserialize<SignerAppVersionResult>(inner!);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "VersionService. TryLoadFromCacheAllowStaleAsync. Failed to deserialize string Data");
                        result = null;
                    }
                }
                else
                {
                    // Other kinds, such as null, leave result null, and callers treat that like a
                    // missing cache.
                    Serilog.Log.Information("VersionService. TryLoadFromCacheAllowStaleAsync. Data element is neither object nor string. Kind={Kind}", dataElement.ValueKind);
                }
            }

            // A missing or empty timestamp counts as stale, so that data is still returned but
            // triggers a refresh.
            var isStale = !timestamp.HasValue || ((DateTime.UtcNow - timestamp.Value) >= _cacheExpiry);
            return (result, timestamp, isStale);
        }
        catch (Exception ex)
        {
            // Log raw cache to help diagnose parse issues
            try
            {
                string? raw = null;
                if (File.Exists(_cacheFilePath))
                {
                    raw = await File.ReadAllTextAsync(_cacheFilePath);
                    if (raw != null && raw.Length > 5000) raw = raw.Substring(0, 5000); // cap logged length
                }
                Log.Error(ex, "VersionService. TryLoadFromCacheAllowStaleAsync. Error reading cache. CachePath={CachePath} CacheContent={CacheContent}", _cacheFilePath, raw ?? "<null>");
            }
            catch (Exception logEx)
            {
                // Logs both the dump failure and the original exception so neither is lost.
                Log.Error(logEx, "VersionService. TryLoadFromCacheAllowStaleAsync. Failed to dump cache content. CachePath={CachePath}", _cacheFilePath);
                Log.Error(ex, "VersionService. TryLoadFromCacheAllowStaleAsync. Original error (cache dump unavailable)");
            }

            return (null, null, true);
        }
    }

    /// <summary>
    /// With force=true it waits for any running download and then downloads again; with force=false
    /// it gives up at once if a download is in progress. Every caller in this class uses the
    /// default, true.
    /// </summary>
    private void TriggerRefreshInBackground(bool force = true)
    {
        try
        {
            // Fire-and-forget: the task is discarded so callers return immediately, and the task's
            // own catch is the only place its errors surface.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (!force)
                    {
                        if (!await _refreshLock.WaitAsync(TimeSpan.Zero)) return;
                    }
                    else
                    {
                        await _refreshLock.WaitAsync();
                    }

                    try
                    {
                        var freshData = await DownloadFromServer();
                        if (freshData != null)
                        {
                            await SaveToCacheAsync(freshData);
                            // The snapshot is replaced only after a successful download,
                            // timestamped now. A failed save is logged inside SaveToCacheAsync and
                            // does not stop this update.
                            _snapshot = new VersionSnapshot { Data = freshData.result, CachedAtUtc = DateTime.UtcNow };
                        }
                    }
                    finally
                    {
                        // Released in finally so that a failing download cannot leave later
                        // refreshes blocked.
                        _refreshLock.Release();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "VersionService. Background refresh failed");
                }
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "VersionService. Failed to start background refresh");
        }
    }

    /// <summary>
    /// Returns fresh memory data, otherwise cache data even if stale, otherwise null, and starts a
    /// background refresh whenever the result is stale or missing.
    /// </summary>
    private async Task<SignerAppVersionResult?> GetPreferredVersionAsync()
    {
        try
        {
            // 1) If we have a snapshot in memory
            if (_snapshot != null)
            {
                var stale = IsSnapshotStale();
                Serilog.Log.Information("VersionService. GetPreferredVersionAsync. Snapshot present. CachedAtUtc={CachedAtUtc:o} IsStale={IsStale}", _snapshot.CachedAtUtc, stale);
                if (!stale)
                {
                    Serilog.Log.Information("VersionService. GetPreferredVersionAsync. Returning snapshot from memory");
                    return _snapshot.Data;
                }

                // stale: try to get fresher data from cache
                var cacheInfo = await TryLoadFromCacheAllowStaleAsync();
                Serilog.Log.Information("VersionService. GetPreferredVersionAsync. Cache checked (with allow-stale). HasData={HasData} CacheTimestamp={CacheTimestamp:o} IsStale={IsStale}", cacheInfo.Result != null, cacheInfo.CacheTimestamp, cacheInfo.IsStale);
                if (cacheInfo.Result != null)
                {
                    // A missing cache timestamp falls back to now, so this in-memory copy then
                    // counts as fresh for the next 12 hours, even though a refresh is still
                    // triggered below.
                    _snapshot = new VersionSnapshot { Data = cacheInfo.Result, CachedAtUtc = cacheInfo.CacheTimestamp ?? DateTime.UtcNow };
                    Serilog.Log.Information("VersionService. GetPreferredVersionAsync. Snapshot updated from cache. CachedAtUtc={CachedAtUtc:o}", _snapshot.CachedAtUtc);
                    if (cacheInfo.IsStale)
                    {
                        Serilog.Log.Information("VersionService. GetPreferredVersionAsync. Cache is stale. Triggering background refresh");
                        TriggerRefreshInBackground();
                    }

                    return cacheInfo.Result;
                }

                // cache not available (maybe corrupted) -> trigger refresh in background and return null
                Serilog.Log.Information("VersionService. GetPreferredVersionAsync. No cache data available. Triggering background refresh and returning null");
                TriggerRefreshInBackground();
                // Returns null, but the stale snapshot stays in _snapshot, where
                // SignerAppVersionResult can still read it.
                return null;
            }

            // 2) No snapshot in memory -> try cache (allow stale)
            Serilog.Log.Information("VersionService. GetPreferredVersionAsync. No snapshot in memory. Trying cache");
            var cache = await TryLoadFromCacheAllowStaleAsync();
            if (cache.Result != null)
            {
                // initialize snapshot from cache and return it
                _snapshot = new VersionSnapshot { Data = cache.Result, CachedAtUtc = cache.CacheTimestamp ?? DateTime.UtcNow };
                Serilog.Log.Information("VersionService. GetPreferredVersionAsync. Snapshot initialized from cache. CachedAtUtc={CachedAtUtc:o}", _snapshot.CachedAtUtc);
                if (cache.IsStale)
                {
                    Serilog.Log.Information("VersionService. GetPreferredVersionAsync. Cache is stale. Triggering background refresh");
                    TriggerRefreshInBackground();
                }

                return cache.Result;
            }

            // 3) No cache -> trigger refresh in background and return null (no memory snapshot available)
            Serilog.Log.Information("VersionService. GetPreferredVersionAsync. No cache available. Triggering background refresh and returning null");
            TriggerRefreshInBackground();
            return null;
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "VersionService. GetPreferredVersionAsync. Error");
            return null;
        }
    }
}

/// <summary>
/// Only the Windows app and agent versions are compared in this class, against
/// GetDllVersionAsDouble's packed number; the other fields are carried along unread.
/// </summary>
public class SignerAppVersionResult
{
    public int signerAppWindowsVersion { get; set; }
    public int signerAppLinuxVersion { get; set; }
    public int signerAppMacVersion { get; set; }
    public string? signerAppWindowsUrl { get; set; }
    public string? signerAppLinuxUrl { get; set; }
    public string? signerAppMacUrl { get; set; }
    public string? signerAgentWindowsUrl { get; set; }
    public int signerAgentWindowsVersion { get; set; }
}

/// <summary>
/// Envelope of the server response and the shape stored under Data in the cache file; error is
/// never read here.
/// </summary>
public class GetSignerAppVersionsResult
{
    public SignerAppVersionResult? result { get; set; }
    public object? error { get; set; }
}

/// <summary>
/// Pairs the cached versions with the time they count as cached from, which IsSnapshotStale
/// measures against the 12-hour expiry.
/// </summary>
internal class VersionSnapshot
{
    public SignerAppVersionResult? Data { get; set; }
    public DateTime CachedAtUtc { get; set; }
}
