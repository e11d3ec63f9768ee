/*
 * Supplies the main window's bindings from the shared named-pipe client taken from App. These are
 * text and color pairs for the connection, the core version, UIM and the smart card service
 * status, computed on every read from the client's properties. Any client property change
 * re-raises every derived property, so the view reads them all again. Two side panels, UIM and
 * update, are created on first show and after that only toggled visible. Ten seconds after
 * construction, a background task shows the update panel if the client reports the core as
 * outdated. Commands also open the web site and the newest service log.
 */
using Avalonia.Threading;
using PeltaDor.Agent.Tray.Services;
using CommunityToolkit.Mvvm.Input;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PeltaDor.Agent.Tray.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly NamedPipeClient _namedPipeClient;
    private bool _isUimPanelVisible = false;
    private UimDialogViewModel? _uimPanelViewModel;
    private bool _isUpdatePanelVisible = false;
    private UpdateAvailableViewModel? _updatePanelViewModel;

    public MainWindowViewModel()
    {
        // The client may be null, so every member reads it through ?. or behind a guard, and the
        // subscription and Dispose check it too.
        _namedPipeClient = App.GetNamedPipeClient()!;
        if (_namedPipeClient is not null)
            _namedPipeClient.PropertyChanged += OnNamedPipeClientPropertyChanged;
        
        // Start background task to check for updates
        _ = Task.Run(CheckForUpdatesAsync);
    }

    /// <summary>
    /// The changed property's name is ignored. Every derived property is raised because each is
    /// computed from client fields on read and none is stored here.
    /// </summary>
    private void OnNamedPipeClientPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(ServiceStatusText));
        OnPropertyChanged(nameof(ServiceStatusColor));
        OnPropertyChanged(nameof(SmartCardStatusText));
        OnPropertyChanged(nameof(SmartCardStatusColor));
        OnPropertyChanged(nameof(Version));
        OnPropertyChanged(nameof(VersionColor));
        OnPropertyChanged(nameof(IsUimActiveText));
        OnPropertyChanged(nameof(IsUimActiveColor));
        OnPropertyChanged(nameof(IsUimFeatureVisible));
    }

    public string ServiceStatusText => IsConnected ? "Çalışıyor" : "Bağlantı Yok";
    public string ServiceStatusColor => IsConnected ? "#48BB78" : "#E53E3E"; // Green or Red

    /// <summary>
    /// Empty when there is no client or it has reported no version yet; VersionColor depends on
    /// this.
    /// </summary>
    public string Version => _namedPipeClient?.CoreVersion ?? "";
    public string VersionColor
    {
        get
        {
            // This guard also covers a null client, because Version is then empty, so the next
            // line can read _namedPipeClient without ?..
            if (string.IsNullOrWhiteSpace(Version)) return "#666666";
            // Only an explicit true gives green. False, or a null result while a version is
            // present, gives red.
            if (_namedPipeClient.IsCoreLatestVersion == true) return "#48BB78"; // Green - version is latest
            return "#E53E3E"; // Red - version is outdated
        }
    }

    public string IsUimActiveText
    {
        get
        {
            // There are three states: null (no client, or nothing reported yet) gives empty text,
            // true gives connected and false gives not connected.
            if (_namedPipeClient?.IsUimActive is null) return "";
            if (_namedPipeClient?.IsUimActive is true) return "Bağlı";
            return "Bağlı Değil";
        }
    }
    public string IsUimActiveColor
    {
        get
        {
            if (_namedPipeClient?.IsUimActive is null) return "#666666";
            if (_namedPipeClient?.IsUimActive is true) return "#48BB78";
            return "#E53E3E";
        }
    }

    /// <summary>
    /// Null hides the UIM feature the same way false does.
    /// </summary>
    public bool IsUimFeatureVisible => _namedPipeClient?.IsUimActive is true;

    public bool IsConnected => _namedPipeClient?.IsConnected ?? false;

    public string SmartCardStatusText => _namedPipeClient?.SbbServiceStatusString ?? "Bilinmiyor";
    public string SmartCardStatusColor
    {
        get
        {
            // Null covers both a missing client and an unreported status, so the later checks can
            // drop ?.; codes outside 0 to 3 fall through to gray.
            if (_namedPipeClient?.SbbServiceStatus is null) return "#666666"; // Gray
            if (_namedPipeClient.SbbServiceStatus is 0) return "#666666"; // Gray (Unknown)
            if (_namedPipeClient.SbbServiceStatus is 1) return "#FF4D00"; // Orange (Started)
            if (_namedPipeClient.SbbServiceStatus is 2) return "#48BB78"; // Green (Running)
            if (_namedPipeClient.SbbServiceStatus is 3) return "#E53E3E"; // Red (Stopped)
            return "#666666"; // Gray (Default)
        }
    }

    [RelayCommand]
    public void OpenWebSite() 
        => OpenUrl("https://signer-portal.example");

    public bool IsUimPanelVisible
    {
        get => _isUimPanelVisible;
        // SetProperty raises PropertyChanged only when the value actually changes.
        set => SetProperty(ref _isUimPanelVisible, value);
    }

    public UimDialogViewModel? UimPanelViewModel
    {
        get => _uimPanelViewModel;
        set => SetProperty(ref _uimPanelViewModel, value);
    }

    [RelayCommand]
    public void ShowUimPanel()
    {
        // The panel is created once and reused, so it keeps its state between openings and the
        // closed handler is attached only once.
        if (UimPanelViewModel is null)
        {
            UimPanelViewModel = new UimDialogViewModel();
            UimPanelViewModel.UimPanelClosed += (sender, e) => HideUimPanel();
        }
        IsUimPanelVisible = true;
    }

    [RelayCommand]
    public void HideUimPanel()
    {
        IsUimPanelVisible = false;
    }

    public bool IsUpdatePanelVisible
    {
        get => _isUpdatePanelVisible;
        set => SetProperty(ref _isUpdatePanelVisible, value);
    }

    public UpdateAvailableViewModel? UpdatePanelViewModel
    {
        get => _updatePanelViewModel;
        set => SetProperty(ref _updatePanelViewModel, value);
    }

    [RelayCommand]
    public void ShowUpdatePanel()
    {
        if (UpdatePanelViewModel is null)
        {
            // The download URL is copied only when the panel is first created, so a later change
            // on the client does not reach a panel that already exists.
            UpdatePanelViewModel = new UpdateAvailableViewModel();
            // Get download URL from NamedPipeClient (server response)
            UpdatePanelViewModel.DownloadUrl = _namedPipeClient?.SignerAppVersionResultSignerAgentWindowsUrl;
            // Both the update and cancel outcomes just hide the panel, and the panel object is
            // kept for the next show.
            UpdatePanelViewModel.UpdateRequested += (sender, e) => HideUpdatePanel();
            UpdatePanelViewModel.UpdateCancelled += (sender, e) => HideUpdatePanel();
        }
        IsUpdatePanelVisible = true;
    }

    [RelayCommand]
    public void HideUpdatePanel()
    {
        IsUpdatePanelVisible = false;
    }

    /// <summary>
    /// Background task to check for updates after 10 seconds
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        // Runs on a thread pool thread, checks once after the delay, and does not repeat.
        await Task.Delay(TimeSpan.FromSeconds(10));
        CheckForUpdates();
    }

    private async void CheckForUpdates()
    {
        // Check if versions are different
        var isLatest = _namedPipeClient?.IsCoreLatestVersion;
        // Only a definite false opens the panel. Null, meaning no client or no comparison yet,
        // shows nothing. The show is sent to the UI thread because it sets bound properties.
        if (isLatest.HasValue && isLatest.Value == false)
        {
            // Versions are different, show update panel
            await Dispatcher.UIThread.InvokeAsync(() => ShowUpdatePanel());
        }
    }

    [RelayCommand]
    public void ShowLog()
    {
        // Any failure while opening the log is swallowed so the command cannot throw into the
        // view.
        try
        {
            OpenLastLogFileInTextEditor();
        }
        catch (Exception)
        {
        }
    }

    public static void OpenUrl(string url)
    {
        try
        {
            // Windows opens the URL through the shell, FreeBSD and Linux pass it to xdg-open, and
            // macOS passes it to open. On any other platform nothing is started.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
            {
                // Fix ampersand in URL for FreeBSD
                url = url.Replace(" & ", "^&");
                Process.Start("xdg-open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Fix ampersand in URL for Windows
                url = url.Replace(" & ", "^&");
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Fix ampersand in URL for Linux
                url = url.Replace(" & ", "^&");
                Process.Start("xdg-open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Fix ampersand in URL for macOS
                url = url.Replace(" & ", "^&");
                Process.Start("open", url);
            }
        }
        catch (Exception)
        {
            // Silently ignore URL opening errors
        }
    }

    private void OpenLastLogFileInTextEditor()
    {
        // Log klasör yolu (Windows - ProgramData)
        string logDir = @"C:\ProgramData\PeltaDor\Logs";
        
        // Every failure path below falls back to ShowLogDirectoryInExplorer instead of opening a
        // file.
        if (!Directory.Exists(logDir))
        {
            ShowLogDirectoryInExplorer("Log klasörü bulunamadı.");
            return;
        }

        // Windows için: peltador-service-*.log dosyalarını bul
        string[]? logFiles = null;
        try
        {
            // Only top-level files that match the pattern are listed; an exception such as denied
            // access leads to the folder fallback.
            logFiles = Directory.GetFiles(logDir, "peltador-service-*.log");
        }
        catch (Exception)
        {
            ShowLogDirectoryInExplorer("Log dosyaları listelenemedi.");
            return;
        }

        // Past this check the list has at least one entry. The chosen log is the one whose full
        // path sorts last, not the one written most recently, so it depends on file names sorting
        // in time order.
        if (logFiles == null || !logFiles.Any())
        {
            ShowLogDirectoryInExplorer("Log dosyası bulunamadı.");
            return;
        }

        // En son tarihli log dosyasını al
        var lastLog = logFiles
            .OrderByDescending(x => x)
            .FirstOrDefault();

        if (string.IsNullOrWhiteSpace(lastLog))
        {
            ShowLogDirectoryInExplorer("Son log dosyası bulunamadı.");
            return;
        }

        try
        {
            // Windows: notepad ile aç
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The Process object is disposed at once; this releases the handle without closing
                // notepad.
                Process.Start("notepad.exe", $"{lastLog}")?.Dispose();
            }
            else
            {
                // Linux/macOS için desteklenmiyor
                ShowLogDirectoryInExplorer("Bu platformda log görüntüleme desteklenmiyor.");
            }
        }
        catch (Exception ex)
        {
            // Dosya açılamadı, dosya yolunu göster
            ShowLogDirectoryInExplorer($"Log dosyası açılamadı.\nDosya: {lastLog}\nHata: {ex.Message}");
        }
    }

    private void ShowLogDirectoryInExplorer(string message)
    {
        string logDir = @"C:\ProgramData\PeltaDor\Logs";
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Explorer opens only on Windows; on other platforms this does nothing, and start
                // errors are ignored.
                Process.Start("explorer.exe", logDir)?.Dispose();
            }
        }
        catch (Exception)
        {
            // Sessizce yoksay
        }
    }
    
    public override void Dispose()
    {
        // Without this, the client's event would keep a reference to this view model and call into
        // it after disposal.
        if (_namedPipeClient != null)
            _namedPipeClient.PropertyChanged -= OnNamedPipeClientPropertyChanged;
        
        base.Dispose();
    }
}
