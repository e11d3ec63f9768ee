/*
 * Backs the tray icon's commands for the Avalonia desktop app. Show brings the main window back,
 * or has App create it, and Hide takes it off screen and out of the taskbar. Exit shuts the app
 * down. Each command acts only under a classic desktop lifetime and does nothing otherwise.
 */
using Avalonia.Controls.ApplicationLifetimes;
using PeltaDor.Agent.Tray;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using System;

namespace PeltaDor.Agent.Tray.ViewModels;

public partial class ApplicationViewModel : ViewModelBase
{
    [RelayCommand]
    public void Show()
    {
        Log.Information("Tray. Show command called");
        // Under any other lifetime, or before Application.Current exists, the command does
        // nothing.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (desktop.MainWindow is not null)
            {
                Log.Information("Tray. Show command - showing existing MainWindow");
                desktop.MainWindow!.Show();
                // Restoring Normal un-minimizes a window that was minimized before it was hidden,
                // and showing it in the taskbar undoes what Hide did.
                desktop.MainWindow.WindowState = Avalonia.Controls.WindowState.Normal;
                desktop.MainWindow.ShowInTaskbar = true;
                // Force window to come to front and be visible
                desktop.MainWindow.Activate();
                desktop.MainWindow.Focus();
                // Setting Topmost and then clearing it raises the window above the others once
                // without pinning it there.
                desktop.MainWindow.Topmost = true;
                desktop.MainWindow.Topmost = false; // Then allow normal z-order
                return;
            }
            
            Log.Information("Tray. Show command - MainWindow is null, calling App.ShowMainWindow()");
            // With no main window yet, creating it is left to App.ShowMainWindow.
            App.ShowMainWindow();
        }
    }

    [RelayCommand]
    public void Hide()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (desktop.MainWindow is not null)
            {
                Log.Information("Tray. Hide command - hiding MainWindow");
                desktop.MainWindow!.Hide();
                // With ShowInTaskbar cleared, the tray is the only way back, and Show sets it
                // again.
                desktop.MainWindow.ShowInTaskbar = false;
            }
        }
    }

    [RelayCommand]
    public void Exit()
    {
        Log.Information("Tray. Exit command - shutting down application");
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            try
            {
                // A failure during shutdown is logged and not rethrown, so the exception does not
                // reach the tray menu.
                desktop.Shutdown();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Tray. Error during application shutdown");
            }
        }
    }
}
