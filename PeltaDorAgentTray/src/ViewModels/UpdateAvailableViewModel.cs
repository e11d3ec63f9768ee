/*
 * Downloads a new agent MSI over HTTP into the temp folder, reports progress through bindable
 * properties, then launches msiexec on the file and shuts the desktop app down. The Update command
 * resets state and creates the cancellation source, and DownloadAndInstallNewVersion then streams
 * the file through DownloadFileAsync. Its progress callback updates the UI, and a successful
 * download leads to StartInstallation. Cancel signals the same token source, and the download path
 * checks it before any installer starts. Failures at each level are logged, shown in StatusMessage
 * and clear IsDownloading.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using PeltaDor.Agent.Tray.Services;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace PeltaDor.Agent.Tray.ViewModels;

public partial class UpdateAvailableViewModel : ViewModelBase
{
    public event EventHandler? UpdateRequested;
    public event EventHandler? UpdateCancelled;

    private EventHandler<ProgressEventArgs>? progressChanged;
    private CancellationTokenSource? downloadCancellation;

    private bool isDownloading;
    private int progressPercentage;
    private string statusMessage = "";

    /// <summary>
    /// SetProperty from ObservableObject raises change notification only when the value actually
    /// differs, so bound views refresh without redundant events.
    /// </summary>
    public bool IsDownloading { get => isDownloading; set => SetProperty(ref isDownloading, value); }
    public int ProgressPercentage { get => progressPercentage; set => SetProperty(ref progressPercentage, value); }
    public string StatusMessage { get => statusMessage; set => SetProperty(ref statusMessage, value); }
    public string DownloadUrl { get; set; }

    [RelayCommand]
    public async Task Update()
    {
        if (string.IsNullOrWhiteSpace(DownloadUrl))
        {
            StatusMessage = "İndirme URL'si bulunamadı.";
            return;
        }

        IsDownloading = true;
        StatusMessage = "Yeni sürüm indiriliyor...";
        ProgressPercentage = 0;
        // A fresh source is created for every run, and DownloadAndInstallNewVersion reads its
        // token with a null-forgiving operator, so this assignment must come before that call.
        downloadCancellation = new CancellationTokenSource();

        try
        {
            await DownloadAndInstallNewVersion();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Update process failed");
            StatusMessage = "Güncelleme hatası: " + ex.Message;
            IsDownloading = false;
        }
    }

    private async Task DownloadAndInstallNewVersion()
    {
        var cancellationToken = downloadCancellation!.Token;
        string tempPath = Path.GetTempPath();
        // The yyyyMMddHHmmss stamp has 14 digits with second resolution, so runs in different
        // seconds write to different files.
        string msiFilePath = Path.Combine(tempPath, $"PeltaDorAgentUpdate_{DateTime.Now:yyyyMMddHHmmss}.msi");

        try
        {
            var success = await DownloadFileAsync(DownloadUrl, msiFilePath, (totalFileSize, totalBytesDownloaded, progressPercentage) =>
            {
                 // Update UI
                 if (progressPercentage.HasValue)
                 {
                    // The percentage is truncated, for example 42.9 becomes 42. It only has a
                    // value when the server sent a Content-Length.
                    ProgressPercentage = (int)progressPercentage.Value;
                    StatusMessage = $"İndiriliyor... %{ProgressPercentage}";
                    progressChanged?.Invoke(this, new ProgressEventArgs(totalFileSize, totalBytesDownloaded, progressPercentage.Value));
                 }
            }, cancellationToken);

            // Cancel has already said so; a cancelled download starts no installer.
            if (cancellationToken.IsCancellationRequested)
                return;

            // DownloadFileAsync catches its own errors, including the cancellation exception from
            // the token, and returns false. A cancelled run is therefore stopped by the check
            // above before it reaches this branch.
            if (success)
            {
                StatusMessage = "İndirme tamamlandı. Kurulum başlatılıyor...";
                StartInstallation(msiFilePath);
            }
            else
            {
                StatusMessage = "İndirme başarısız oldu.";
                IsDownloading = false;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "DownloadAndInstallNewVersion error");
            StatusMessage = "Güncelleme hatası: " + ex.Message;
            IsDownloading = false;
        }
    }

    private void StartInstallation(string msiFilePath)
    {
        try
        {
            // The path is wrapped in quotes so a temp folder containing spaces stays a single
            // argument to msiexec.
            var processInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "msiexec",
                Arguments = $"/i \"{msiFilePath}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            Log.Information("Starting MSI installation: {msiFilePath}", msiFilePath);

            // The using block only releases this process handle. Disposing the Process object does
            // not stop msiexec, which keeps running after the app shuts down.
            using (var process = System.Diagnostics.Process.Start(processInfo))
            {
                StatusMessage = "Kurulum başlatıldı. Uygulama kapatılıyor...";

                // Close the current application to allow the installer to update files
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    try
                    {
                        // Shutdown errors are only logged here, so the outer catch does not report
                        // an installer that has already started as failed.
                        lifetime.Shutdown(0);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error during application shutdown");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "StartInstallation error");
            StatusMessage = "Kurulum başlatılamadı: " + ex.Message;
            IsDownloading = false;
        }
    }

    private async Task<bool> DownloadFileAsync(string fileUrl, string destinationPath, Action<long?, long, double?> onProgressChanged, CancellationToken cancellationToken)
    {
        try
        {
            using (var client = new HttpClient())
            {
                // A longer timeout may be necessary for larger files
                client.Timeout = TimeSpan.FromMinutes(10);

                // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
                // chunks rather than buffered in memory. A non-success status throws at
                // EnsureSuccessStatusCode and ends up as a false return.
                using (var response = await client.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();

                    // This is null when the server sends no Content-Length, and progress then
                    // stays null for every chunk.
                    long? totalFileSize = response.Content.Headers.ContentLength;
                    // FileMode.Create overwrites any existing file at that path, and
                    // FileShare.None keeps other processes out while it is being written.
                    using (var stream = await response.Content.ReadAsStreamAsync(cancellationToken))
                    using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        long totalBytesDownloaded = 0;
                        byte[] buffer = new byte[8192];
                        int bytesRead;
                        
                        while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                            totalBytesDownloaded += bytesRead;

                            // For example, 4096 of 16384 bytes gives 4096 / 16384 * 100 = 25.0.
                            double? progress = totalFileSize.HasValue ? (double)totalBytesDownloaded / totalFileSize.Value * 100 : null;
                            onProgressChanged(totalFileSize, totalBytesDownloaded, progress);
                        }
                    }
                }
            }
            Log.Information("Download completed successfully: {destinationPath}", destinationPath);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "DownloadFileAsync error");
            return false;
        }
    }

    [RelayCommand]
    public void Cancel()
    {
        // Cancelling only signals the token. The running download notices it at its next read or
        // write.
        if (IsDownloading)
        {
            downloadCancellation?.Cancel();
            StatusMessage = "İndirme iptal edildi.";
            IsDownloading = false;
        }

        // UpdateCancelled is raised whether or not a download was in progress.
        UpdateCancelled?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Carries total size, bytes received and percentage for one chunk, stored in readonly fields set
/// once by the constructor.
/// </summary>
public class ProgressEventArgs : EventArgs
{
    private readonly long? totalFileSize;
    private readonly long totalBytesDownloaded;
    private readonly double progressPercentage;

    public ProgressEventArgs(long? totalFileSize, long totalBytesDownloaded, double progressPercentage)
    {
        this.totalFileSize = totalFileSize;
        this.totalBytesDownloaded = totalBytesDownloaded;
        this.progressPercentage = progressPercentage;
    }
}
