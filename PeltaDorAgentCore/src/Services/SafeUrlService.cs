/*
 * Supplies a list of allowed URLs from three layers, in this order: an in-memory snapshot younger
 * than twelve hours, a JSON cache file under the machine-wide application data folder, and a
 * built-in default list. A stale or missing list starts a fire-and-forget refresh. That refresh
 * downloads an encrypted text from a series of endpoints, writes it to the cache file, decrypts
 * and splits it, and replaces the snapshot. Refreshes are serialized by a one-slot semaphore,
 * while both the caller path and the refresh task replace the snapshot field with a whole new
 * object. Every successfully processed list is also handed to SafeUrlUtil.Init, and progress lines
 * go both to SafeUrlUtil.Log and to Serilog.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using PeltaDor.Agent.Core.Types;
using PeltaDor.Agent.Core.Utilities;
using Serilog;

namespace PeltaDor.Agent.Core.Services
{
    /// <summary>
    /// The snapshot, lock and HttpClient all live on the instance, so a new instance starts with no
    /// snapshot and reads the cache file again on its first call.
    /// </summary>
    public class SafeUrlService
    {
        /// <summary>
        /// Shared by all download attempts; its five-second timeout applies to each request, so
        /// three failing endpoints cost at most about fifteen seconds of background time.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _cacheFilePath;
        /// <summary>
        /// Age limit for both the snapshot and the cache file; an entry is stale once its age
        /// reaches the limit exactly, e.g. data cached at 08:00 UTC is stale at 20:00 UTC.
        /// </summary>
        private readonly TimeSpan _cacheExpiry;

        /// <summary>
        /// Null until the first call; afterwards it is never set back to null, only replaced by a
        /// fully built new object.
        /// </summary>
        private SafeUrlsSnapshot? _snapshot;
        
       /// <summary>
       /// Writes each message twice: into the SafeUrlUtil.Log collection and into Serilog at
       /// information level with a class prefix.
       /// </summary>
       private void AddLog(string message)
        {
         SafeUrlUtil.Log.Add(message);
         Serilog.Log.Information("SafeUrlService. {Message}", message);
        }
        
        
        // Eşzamanlı indirmelerin önüne geçmek için kilit
        private readonly SemaphoreSlim _refreshLock = new(1, 1);

        /// <summary>
        /// Creates the cache folder up front so later saves can write the temp file without
        /// checking; if the folder cannot be created, the constructor throws.
        /// </summary>
        public SafeUrlService()
        {
            _httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(5) };

            // Artık roaming değil, machine-wide
            var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TALRILOR", "Cache");
            Directory.CreateDirectory(cacheDir);
            
            // The cache file holds JSON with a round-trip timestamp and the raw encrypted
            // download, not the decrypted list.
            _cacheFilePath = Path.Combine(cacheDir, "safeurls.cache");
            
            _cacheExpiry = TimeSpan.FromHours(12);
        }
        
        /// <summary>
        /// Public entry point; it does not throw from the lookup, because GetPreferredSafeUrlsAsync
        /// ends in a catch that returns the defaults.
        /// </summary>
        public async Task<string[]> GetSafeUrlsAsync()
        {
            return await GetPreferredSafeUrlsAsync();
        }
        
        /// <summary>
        /// Downloads, caches, decrypts and publishes a fresh list under the lock. Non-forced calls
        /// give up at once when a refresh is running; forced calls queue behind it, so several
        /// forced requests run one after another.
        /// </summary>
        private async Task TryRefreshSafeUrlsAsync(bool force = false)
        {
            // Eğer force değilse ve zaten bir istek devam ediyorsa çık
            if (!force)
            {
                // WaitAsync with a zero timeout returns false immediately instead of waiting; this
                // return sits before the try, so the finally never releases a slot this call did
                // not take.
                if (!await _refreshLock.WaitAsync(TimeSpan.Zero))
                {
                    return;
                }
            }
            else
            {
                // force ise  kilit açılana kadar bekle
                await _refreshLock.WaitAsync();
            }
            
            try
            {
                AddLog("Background refresh for SafeUrls started");
                var downloadedString = await DownloadSafeUrlsAsync();
                if (!string.IsNullOrEmpty(downloadedString))
                {
                    // The raw download is saved before decryption is tried, so the cache file is
                    // replaced even when processing later yields null. A save failure is caught
                    // inside SaveToCacheAsync and does not stop the snapshot update.
                    await SaveToCacheAsync(downloadedString);
                    AddLog( "Background refresh for SafeUrls completed");
                    var urls = await ProcessDownloadedString(downloadedString);
                    if (urls != null)
                    {
                        // The snapshot time is taken after processing, slightly later than the
                        // timestamp written into the file.
                        _snapshot = new SafeUrlsSnapshot
                        {
                            Urls = urls,
                            CachedAtUtc = DateTime.UtcNow
                        };
                    }
                }
                else
                {
                    AddLog("Background refresh for SafeUrls failed: no data");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SafeUrlService. TryRefreshSafeUrlsAsync. Background refresh error");
            }
            finally
            {
                _refreshLock.Release();
            }
        }
        
        
        /// <summary>
        /// Treats a missing snapshot as stale; otherwise it compares the snapshot's age with the
        /// twelve-hour limit, using UTC on both sides.
        /// </summary>
        private bool IsSnapshotStale()
        {
            if (_snapshot == null) return true;
            return DateTime.UtcNow - _snapshot.CachedAtUtc >= _cacheExpiry;
        }
        
        /// <summary>
        /// Reads the cache whatever its age and reports staleness separately, so callers can return
        /// old data while a refresh runs; a missing timestamp counts as stale.
        /// </summary>
        private async Task<(string? Data, DateTime? Timestamp, bool IsStale)> LoadFromCacheAllowStaleAsync()
        {
            var cacheResult = await LoadFromCacheIgnoreExpiryAsync();
            var timestamp = cacheResult.Timestamp;
            var isStale = !timestamp.HasValue || (DateTime.UtcNow - timestamp.Value) >= _cacheExpiry;
            return (cacheResult.Data, timestamp, isStale);
        }
        
        /// <summary>
        /// Starts a refresh on the thread pool and discards the task, so the caller returns its
        /// list without waiting for the network; refresh errors only reach the log.
        /// </summary>
        private void TriggerRefreshInBackground(bool force)
        {
            try
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await TryRefreshSafeUrlsAsync(force);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "SafeUrlService. Background refresh failed");
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SafeUrlService. Failed to start background refresh");
            }
        }
        
        /// <summary>
        /// Chooses which list to return. A fresh snapshot is returned with no I/O. Otherwise the
        /// cache file is read; if it decodes to a list, that list becomes the snapshot with the
        /// file's own timestamp, and a stale file also starts a forced refresh. If the cache is
        /// missing or undecodable, a refresh starts and the defaults are stored as the snapshot,
        /// timestamped now.
        /// </summary>
        private async Task<string[]> GetPreferredSafeUrlsAsync()
        {
            // Used when neither the snapshot nor the cache yields a list, and on any unexpected
            // error; unlike downloaded or cached lists, it is not passed to SafeUrlUtil.Init.
            var defaultUrls = new[]
            {
                "https://signer.vendor.example",
                "https://signertest.vendor.example",
                "https://app.vendor.example",
                "https://apptest.vendor.example",
                "https://uim.vendor.example",
                "http://portal-dev.customer-a.example",
                "http://portal-test.customer-a.example",
                "http://portal-uat.customer-a.example",
                "http://portal-preprod.customer-a.example",
                "http://portal.customer-a.example",

                "https://portal-dev.customer-a.example",
                "https://portal-test.customer-a.example",
                "https://portal-uat.customer-a.example",
                "https://portal-preprod.customer-a.example",
                "https://portal.customer-a.example",
                "https://sign.customer-b.example",
                "https://signtest.customer-b.example",
                "https://signportal.customer-b.example",
                "https://signportaltest.customer-b.example"
            };

            try
            {
                Log.Information("SafeUrlService. GetPreferredSafeUrlsAsync. Started");

                // 1. Try memory first
                if (_snapshot != null)
                {
                    var snapshotIsStale = IsSnapshotStale();
                    Log.Information("SafeUrlService. GetPreferredSafeUrlsAsync. Snapshot present. CachedAtUtc={CachedAtUtc:o} IsStale={IsStale}", _snapshot.CachedAtUtc, snapshotIsStale);
                    
                    if (!snapshotIsStale)
                    {
                        // Snapshot fresh; return immediately without cache read or network I/O
                        Log.Information("SafeUrlService. GetPreferredSafeUrlsAsync. Returning snapshot from memory");
                        return _snapshot.Urls;
                    }
                    
                    // Snapshot stale -> load cache explicitly and refresh asynchronously
                    var cacheResult = await LoadFromCacheAllowStaleAsync();
                    var hasCacheData = !string.IsNullOrEmpty(cacheResult.Data);
                    var cacheTimestamp = cacheResult.Timestamp;
                    var cacheIsStale = cacheResult.IsStale;
                    Log.Information("SafeUrlService. GetPreferredSafeUrlsAsync. Cache checked (with allow-stale). HasData={HasData} CacheTimestamp={CacheTimestamp:o} IsStale={IsStale}", hasCacheData, cacheTimestamp, cacheIsStale);
                    
                    // Otherwise process cache if available
                    if (hasCacheData)
                    {
                        // Decrypting the cached text again also calls SafeUrlUtil.Init again with
                        // the same list.
                        var cacheUrlsAgain = await ProcessDownloadedString(cacheResult.Data!);
                        if (cacheUrlsAgain != null)
                        {
                            // Update snapshot to reflect the cache data we just processed
                            _snapshot = new SafeUrlsSnapshot
                            {
                                Urls = cacheUrlsAgain,
                                CachedAtUtc = cacheTimestamp ?? DateTime.UtcNow
                            };
                            Log.Information("SafeUrlService. GetPreferredSafeUrlsAsync. Snapshot updated from cache. CachedAtUtc={CachedAtUtc:o}", _snapshot.CachedAtUtc);
                            if (cacheIsStale)
                            {
                                Log.Information("SafeUrlService. GetPreferredSafeUrlsAsync. Cache is stale. Triggering background refresh");
                                TriggerRefreshInBackground(force: true);
                            }
                            return cacheUrlsAgain;
                        }
                    }
                    
                    // If we reach here, memory snapshot is stale and cache missing/invalid
                    Log.Information("SafeUrlService. GetPreferredSafeUrlsAsync. No cache data available. Triggering background refresh and returning default URLs");
                    TriggerRefreshInBackground(force: true);
                    // Storing the defaults with the current time makes later calls return them
                    // from memory for up to twelve hours, unless the background refresh succeeds
                    // first and replaces the snapshot.
                    _snapshot = new SafeUrlsSnapshot
                    {
                        Urls = defaultUrls,
                        CachedAtUtc = DateTime.UtcNow
                    };
                    
                    AddLog("Using default URL list. No cache available.");
                    // DownloadSafeUrlsAsync overwrites this summary code when a later download
                    // succeeds.
                    SafeUrlUtil.LogSummary = "USINGDEFAULT.NOCACHE";
                    return defaultUrls;
                }
                
                // 2. No snapshot in memory -> load cache explicitly and refresh asynchronously on stale
                Log.Information("SafeUrlService. GetPreferredSafeUrlsAsync. No snapshot in memory. Trying cache");
                // Same cache handling as the stale-snapshot branch above, reached on the first
                // call of an instance.
                var cacheResult2 = await LoadFromCacheAllowStaleAsync();
                var hasCacheData2 = !string.IsNullOrEmpty(cacheResult2.Data);
                var cacheTimestamp2 = cacheResult2.Timestamp;
                var cacheIsStale2 = cacheResult2.IsStale;
                Log.Information("SafeUrlService. GetPreferredSafeUrlsAsync. Cache checked (no snapshot path). HasData={HasData} CacheTimestamp={CacheTimestamp:o} IsStale={IsStale}", hasCacheData2, cacheTimestamp2, cacheIsStale2);
                
                if (hasCacheData2)
                {
                    var cacheUrls = await ProcessDownloadedString(cacheResult2.Data!);
                    if (cacheUrls != null)
                    {
                        // Initialize snapshot from cache with its timestamp
                        _snapshot = new SafeUrlsSnapshot
                        {
                            Urls = cacheUrls,
                            CachedAtUtc = cacheTimestamp2 ?? DateTime.UtcNow
                        };
                        Log.Information("SafeUrlService. GetPreferredSafeUrlsAsync. Snapshot initialized from cache. CachedAtUtc={CachedAtUtc:o}", _snapshot.CachedAtUtc);
                        if (cacheIsStale2)
                        {
                            Log.Information("SafeUrlService. GetPreferredSafeUrlsAsync. Cache is stale. Triggering background refresh");
                            TriggerRefreshInBackground(force: true);
                        }
                        return cacheUrls;
                    }
                }
                
                // 3. No cache fallback → trigger background refresh and return defaults
                Log.Information("SafeUrlService. GetPreferredSafeUrlsAsync. No cache available. Triggering background refresh and returning default URLs");
                TriggerRefreshInBackground(force: true);
                _snapshot = new SafeUrlsSnapshot
                {
                    Urls = defaultUrls,
                    CachedAtUtc = DateTime.UtcNow
                };
                
                AddLog("Using default URL list. No cache available.");
                SafeUrlUtil.LogSummary = "USINGDEFAULT.NOCACHE";
                return defaultUrls;
            }
            catch (Exception ex)
            {
                // Any exception escaping the steps above falls back to the defaults without
                // touching the snapshot.
                Log.Error(ex, "SafeUrlService. GetPreferredSafeUrlsAsync. General error");
                SafeUrlUtil.Log.Add("General error: " + ex.Message);
                return defaultUrls;
            }
        }
        
        
        /// <summary>
        /// Tries each endpoint in turn and returns the first non-blank body. A blank body or any
        /// exception, including the timeout, moves on to the next endpoint, and null means all
        /// three failed.
        /// </summary>
        private async Task<string?> DownloadSafeUrlsAsync()
        {
            // Public endpoints, tried in order
            var endpoints = new[]
            {
                "https://storage-primary.vendor.example/safeurls.txt", // Primary
                
                "https://storage-secondary.vendor.example/safeurls.txt", // Secondary
                
                "https://setup.vendor.example/safeurls.txt"  // Tertiary
            };

            foreach (var endpoint in endpoints)
            {
                try
                {
                    this.AddLog("Attempting to download SafeUrls from: " + endpoint);
                    
                    var data = await _httpClient.GetStringAsync(endpoint);
                    if (string.IsNullOrWhiteSpace(data))
                    {
                        this.AddLog("Empty response from: " + endpoint);
                        continue;
                    }
                    
                    // A match on the first host yields the PRIMARY summary code; any other
                    // successful endpoint gives FALLBACK.
                    this.AddLog($"SafeUrls downloaded from: {endpoint}");
                    
                    // Map endpoint to stable summary code
                    SafeUrlUtil.LogSummary = endpoint.Contains("storage-primary.vendor.example", StringComparison.OrdinalIgnoreCase) 
                        ? "DOWNLOADEDFROMSERVER.PRIMARY" 
                        : "DOWNLOADEDFROMSERVER.FALLBACK";
                    
                    return data;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "SafeUrlService. DownloadSafeUrlsAsync. Error downloading safe URLs from {Endpoint}", endpoint);
                    this.AddLog($"SafeUrls cannot be downloaded from {endpoint}. Error: {ex.Message}");
                    // Continue with next endpoint in the hierarchy
                }
            }

            // All endpoints failed
            return null;
        }

        /// <summary>
        /// Writes the full JSON to a side file first and only then swaps it in, keeping the
        /// previous version as .bak. Errors are logged and swallowed, so callers cannot tell
        /// whether the save worked.
        /// </summary>
        private async Task SaveToCacheAsync(string data)
        {
            try
            {
                var cacheData = new
                {
                    Timestamp = DateTime.UtcNow.ToString("o"),
                    Data = data
                };

                var json = JsonSerializer.Serialize(cacheData);

                var tempPath = _cacheFilePath + ".tmp";
                await File.WriteAllTextAsync(tempPath, json);

                // File.Replace needs an existing destination, hence the plain move on the very
                // first save.
                if (File.Exists(_cacheFilePath))
                {
                    var backupPath = _cacheFilePath + ".bak";
                    File.Replace(tempPath, _cacheFilePath, backupPath); // atomic
                }
                else
                {
                    File.Move(tempPath, _cacheFilePath); // ilk seferde move
                }

                Log.Information("SafeUrlService. Cache successfully updated (atomic)");
                AddLog($"Cache file updated at: {DateTime.Now}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SafeUrlService. SaveToCacheAsync. Error saving cache");
                AddLog("Cache file cannot be updated. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the raw stored text and its UTC timestamp. It returns (null, null) when the file
        /// is missing, is not valid JSON, lacks either property, or has a Timestamp that is not a
        /// parsable date string.
        /// </summary>
        private async Task<(string? Data, DateTime? Timestamp)> LoadFromCacheIgnoreExpiryAsync()
        {
            try
            {
                if (!File.Exists(_cacheFilePath))
                    return (null, null);

                var json = await File.ReadAllTextAsync(_cacheFilePath);

                // JSON validity check
                using var doc = JsonDocument.Parse(json);

                if (doc.RootElement.TryGetProperty("Timestamp", out var tsElem) && 
                    doc.RootElement.TryGetProperty("Data", out var dataElem))
                {
                    // RoundtripKind keeps the UTC marker written by the "o" format, so the result
                    // is a UTC DateTime comparable with DateTime.UtcNow.
                    var timestamp = DateTime.Parse(tsElem.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    var safeUrls = dataElem.GetString();
                    return (safeUrls, timestamp);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SafeUrlService. LoadFromCacheIgnoreExpiryAsync. Error reading cache");
            }

            return (null, null);
        }

        /// <summary>
        /// Runs synchronously and wraps its result in a completed task. It returns null on empty
        /// decryption or any error. Otherwise it removes every occurrence of a fixed marker text
        /// and splits on single spaces, dropping empty pieces, e.g. "a  b " gives ["a", "b"]; line
        /// breaks are not separators, so entries must be space-separated.
        /// </summary>
        private Task<string[]?> ProcessDownloadedString(string downloadedString)
        {
            try
            {
                // Safe decryption
                var decrypted = this.DecryptSafeUrls(downloadedString);
                if (string.IsNullOrWhiteSpace(decrypted))
                {
                    this.AddLog("Decryption resulted in empty string.");
                    return Task.FromResult((string[]?)null);
                }

                // meaningless remove
                var cleaned = decrypted.Replace("KKTC", "");
                
                var safeUrls = cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                
                // Every successful parse, whether from a download or the cache, pushes the list
                // into SafeUrlUtil before it is returned.
                SafeUrlUtil.Init(safeUrls);
                AddLog("SafeUrls: " + string.Join(", ", safeUrls));
                Log.Information("ProcessDownloadedString. Processed {count} URLs", safeUrls.Length);
                
                return Task.FromResult<string[]?>(safeUrls);
                
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SafeUrlService. ProcessDownloadedString. Error processing downloaded string");
                AddLog("Processing failed. Error: " + ex.Message);
                return Task.FromResult((string[]?)null);
            }
        }

        /// <summary>
        /// Picks the cipher by prefix: text starting with NEW-- goes to AesOperation after every
        /// NEW-- occurrence is removed, and anything else goes to StringCipher. Any failure returns
        /// an empty string, which ProcessDownloadedString turns into null.
        /// </summary>
        private string DecryptSafeUrls(string encryptedString)
        {
            try
            {
                //encrypted string is the result of encryption process which is implemented in the server
                if (encryptedString.StartsWith("NEW--")) //aes encryption
                {
                    return AesOperation.Decrypt(encryptedString.Replace("NEW--", ""));
                }
                
                //rc2 encryption
                return StringCipher.Decrypt(encryptedString, ""); //rc2 decryption

            }
            catch (Exception ex)
            {
                Log.Error(ex, "SafeUrlService. DecryptSafeUrls. Decryption error");
                this.AddLog("Decryption failed. Error: " + ex.Message);
                return string.Empty;
            }
        }
        
        
        
        /// <summary>
        /// Releases the HttpClient. After this, downloads throw and are caught per endpoint, so
        /// refreshes end as "no data" while cached and default lists still work.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }

    // 🔒 Brief in-memory snapshot to survive transient cache failures within process lifetime
    internal class SafeUrlsSnapshot
    {
        /// <summary>
        /// When loaded from the cache, this is the file's save time rather than the load time, so
        /// staleness follows the age of the data itself.
        /// </summary>
        public DateTime CachedAtUtc { get; set; }
        /// <summary>
        /// Starts as an empty array, and every assignment in the service sets a non-null list, so
        /// Urls is never null.
        /// </summary>
        public string[] Urls { get; set; } = Array.Empty<string>();
    }
}
