using System;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Text.Json;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PeltaDor.Agent.Shared;
using PeltaDor.Agent.Tray.Services;
using PeltaDor.Agent.Tray.Views;

namespace PeltaDor.Agent.Tray.ViewModels;

public partial class UimDialogViewModel : ViewModelBase
{
    private readonly NamedPipeClient? _namedPipeClient;
    
    [ObservableProperty]
    private string _activationCodeInput = "";
    
    [ObservableProperty]
    private bool _isLoading;
    
    [ObservableProperty]
    private string _statusMessage = "Durum kontrol ediliyor...";
    
    [ObservableProperty]
    private bool _isActiveUimPanelVisible;
    
    [ObservableProperty]
    private bool _isActivationCodePanelVisible = true;
    
    [ObservableProperty]
    private bool _isActivateButtonVisible = true;
    
    [ObservableProperty]
    private bool _isDeactivateButtonVisible;
    
    [ObservableProperty]
    private string _apiUrl = "-";
    
    [ObservableProperty]
    private string _uniqueId = "-";
    
    [ObservableProperty]
    private string _statusIndicatorColor = "#A0AEC0";
    
    public event EventHandler? UimPanelClosed;
    
    public UimDialogViewModel()
    {
        // Throwing here means the client is never null afterwards, which the commands rely on when
        // they dereference it with '!'.
        _namedPipeClient = App.GetNamedPipeClient() ?? throw new InvalidOperationException("NamedPipeClient not available");
        
        // Subscribing before the first status read means a change the service reports from now on
        // is not missed.
        _namedPipeClient.PropertyChanged += OnNamedPipeClientPropertyChanged;
        UpdateUimStatus();
        
        // UIM credential'larını yükle
        _ = Task.Run(async () =>
        {
            try
            {
                if (_namedPipeClient?.IsConnected == true)
                {
                    var activationCode = _namedPipeClient.UimActivationCode;
                    if (!string.IsNullOrWhiteSpace(activationCode))
                    {
                        // UI thread'inde güncelle
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            ActivationCodeInput = activationCode;
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        });
    }
    
    [RelayCommand]
    public async Task CloseUimPanel()
    {
        UimPanelClosed?.Invoke(this, EventArgs.Empty);
    }
    
    [RelayCommand]
    public async Task ActivateUim()
    {
        if (string.IsNullOrWhiteSpace(ActivationCodeInput))
        {
            StatusMessage = "Aktivasyon kodu boş olamaz.";
            return;
        }
        
        try
        {
            IsLoading = true;
            StatusMessage = "UIM aktive ediliyor...";
            
            // True only means the message reached the service. The panels switch later, when the
            // service reports IsUimActive through PropertyChanged.
            if (await _namedPipeClient!.SendUimActivateAsync(ActivationCodeInput))
            {
                StatusMessage = "UIM aktivasyon işlemi başlatıldı. Lütfen bekleyin...";
                // UI durumu aktive edildiği zaman güncellenecek
            }
            else
            {
                // The client's own error text is preferred over the generic message.
                StatusMessage = !string.IsNullOrEmpty(_namedPipeClient.Error) ? _namedPipeClient.Error : "UIM aktivasyon mesajı gönderilemedi.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "UIM aktivasyonu sırasında hata oluştu.";
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    public bool CanActivateUim => !IsLoading && !string.IsNullOrWhiteSpace(ActivationCodeInput) && _namedPipeClient?.IsUimActive != true;
    
    [RelayCommand]
    public async Task DeactivateUim()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "UIM deaktive ediliyor...";
            
            if (await _namedPipeClient!.SendUimDeactivateAsync())
            {
                StatusMessage = "UIM deaktivasyon işlemi başlatıldı. Lütfen bekleyin...";
                // The code is cleared only after the deactivate message was sent.
                ActivationCodeInput = "";
                // UI durumu deactivated olduğu zaman güncellenecek
            }
            else
            {
                StatusMessage = !string.IsNullOrEmpty(_namedPipeClient.Error) ? _namedPipeClient.Error : "UIM deaktivasyon mesajı gönderilemedi.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "UIM deaktivasyonu sırasında hata oluştu.";
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    public bool CanDeactivateUim => !IsLoading && _namedPipeClient?.IsUimActive == true;
    
    /// <summary>
    /// Shows just the host, so a scheme, port or path in the URL stays hidden. A blank or
    /// non-absolute value gives "-".
    /// </summary>
    private string MaskUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return "-";
            
        return uri.Host;
    }
    
    private void OnNamedPipeClientPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these four properties refresh the status, but the Can* flags are re-raised for
        // every change on the client.
        if (e.PropertyName == nameof(NamedPipeClient.IsUimActive) ||
            e.PropertyName == nameof(NamedPipeClient.UimStatusText) ||
            e.PropertyName == nameof(NamedPipeClient.UimApiUrl) ||
            e.PropertyName == nameof(NamedPipeClient.UimUniqueId))
        {
            UpdateUimStatus();
        }
        
        OnPropertyChanged(nameof(CanActivateUim));
        OnPropertyChanged(nameof(CanDeactivateUim));
    }
    
    private void UpdateUimStatus()
    {
        // This is a nullable bool. Null is neither active nor passive and shows the grey
        // "checking" state.
        var isActive = _namedPipeClient?.IsUimActive;
        var statusText = _namedPipeClient?.UimStatusText ?? "";

        if (isActive == true)
        {
            StatusMessage = "Uzaktan imza aktif";
            StatusIndicatorColor = "#48BB78";
        }
        else if (isActive == false)
        {
            // The service's status text is used only in the passive state, with a fixed fallback
            // when it is blank.
            StatusMessage = string.IsNullOrWhiteSpace(statusText) ? "Uzaktan imza pasif" : statusText;
            StatusIndicatorColor = "#F56565";
        }
        else
        {
            StatusMessage = "Durum kontrol ediliyor...";
            StatusIndicatorColor = "#A0AEC0";
        }
        
        // The two panels and the two buttons are always mutually exclusive.
        IsActiveUimPanelVisible = isActive == true;
        IsActivationCodePanelVisible = isActive != true;
        IsActivateButtonVisible = isActive != true;
        IsDeactivateButtonVisible = isActive == true;
        
        if (isActive == true)
        {
            ApiUrl = MaskUrl(_namedPipeClient?.UimApiUrl);
            UniqueId = !string.IsNullOrWhiteSpace(_namedPipeClient?.UimUniqueId) ? _namedPipeClient.UimUniqueId : "-";
        }
        else
        {
            ApiUrl = "-";
            UniqueId = "-";
        }
    }
    
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        
        // CanActivateUim depends on the input text, so it is re-raised whenever the input changes.
        if (e.PropertyName == nameof(ActivationCodeInput))
        {
            OnPropertyChanged(nameof(CanActivateUim));
        }
    }
    
    public override void Dispose()
    {
        if (_namedPipeClient != null)
        {
            // Unsubscribing stops the client from calling into this view model after disposal.
            _namedPipeClient.PropertyChanged -= OnNamedPipeClientPropertyChanged;
        }
        base.Dispose();
    }
}
