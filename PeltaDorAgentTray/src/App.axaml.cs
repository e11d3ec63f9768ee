using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using PeltaDor.Agent.Tray.ViewModels;
using PeltaDor.Agent.Tray.Views;
using PeltaDor.Agent.Tray.Services;
using System.Linq;
using Serilog;


namespace PeltaDor.Agent.Tray;

public class App : Application
{
    private NamedPipeClient? _namedPipeClient;

    private bool _startMinimized;

    // Store reference to hidden MainWindow for later use
    private MainWindow? _hiddenMainWindow;

    public bool StartMinimized {
        set => _startMinimized = value;
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            DisableAvaloniaDataAnnotationValidation();

            // Parse command line arguments ONCE
            bool shouldStartHidden = false;
            // Only an exact, case-sensitive "minimized" as the first argument starts the app
            // hidden. Any other arguments are ignored.
            if (desktop.Args is { Length: > 0 } && desktop.Args[0] == "minimized")
            {
                StartMinimized = true;
                shouldStartHidden = true;
                Log.Information("Tray. Application started with 'minimized' parameter");
            }

            // Initialize Named Pipe Client only once
            InitializeNamedPipeClient();

            // Set main window based on startup mode
            if (shouldStartHidden)
            {
                // Don't set MainWindow - prevents auto-show
                desktop.MainWindow = null;
                
                // Change shutdown mode to allow app to continue running
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                
                // Create hidden MainWindow and store reference
                _hiddenMainWindow = new MainWindow
                {
                    DataContext = new MainWindowViewModel(),
                    ShowInTaskbar = false,
                    WindowState = WindowState.Minimized
                };
            }
            else
            {
                // Normal startup - show main window
                desktop.MainWindow = new MainWindow
                {
                    DataContext = new MainWindowViewModel(),
                    ShowInTaskbar = true
                };
            }

            // Handle application shutdown
            desktop.ShutdownRequested += OnApplicationShutdownRequested;
        }

        // Runs for every lifetime. Without a classic desktop lifetime, no window or pipe client is
        // created.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Named Pipe Client'ı başlatır
    /// </summary>
    private void InitializeNamedPipeClient()
    {
        try
        {
            _namedPipeClient = new NamedPipeClient();
            // Only logs property changes, so it can be attached before Start.
            _namedPipeClient.PropertyChanged += (sender, e) =>
            {
                Log.Debug("Tray. NamedPipeClient property changed: {PropertyName}", e.PropertyName);
            };
            
            _namedPipeClient.Start();
            Log.Information("Tray. Named Pipe Client started successfully");

        }
        catch (Exception ex)
        {
            // Startup goes on without a working pipe. The failure is only logged, and the field
            // stays null if the constructor threw.
            Log.Error(ex, "Tray. Failed to start Named Pipe Client");
        }
    }

    /// <summary>
    /// Uygulama kapanırken Named Pipe Client'ı temizler
    /// </summary>
    private async void OnApplicationShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        // Everything is caught here because an exception from an async void handler would be
        // raised on the UI context.
        try
        {
            Log.Information("Tray. Application shutdown requested");
            
            if (_namedPipeClient != null)
            {
                await _namedPipeClient.StopAsync();
                _namedPipeClient.Dispose();
                Log.Information("Tray. Named Pipe Client stopped and disposed");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Tray. Error stopping Named Pipe Client");
        }
    }

    /// <summary>
    /// Named Pipe Client instance'ını döndürür
    /// </summary>
    public static NamedPipeClient? GetNamedPipeClient()
    {
        // Returns null if the current application is not this App or the client was never
        // constructed.
        return (Current as App)?._namedPipeClient;
    }

    /// <summary>
    /// Main window'u göster (tray icon'dan çağrılır)
    /// </summary>
    public static void ShowMainWindow()
    {
        // Acts only when the app was started hidden. The reference is cleared below, so later
        // calls do nothing.
        if (Current is App app && app._hiddenMainWindow != null)
        {
            var window = app._hiddenMainWindow;
            
            // Restore window state
            window.Show();
            window.WindowState = WindowState.Normal;
            window.ShowInTaskbar = true;
            window.Activate();
            
            // Bring to foreground
            window.Focus();
            // Setting Topmost on and then off raises the window above others without leaving it
            // pinned on top.
            window.Topmost = true;
            window.Topmost = false;
            
            // Now properly assign as desktop.MainWindow
            if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // From here on, closing this window ends the application, as in a normal startup.
                desktop.MainWindow = window;
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            }
            
            // Clear reference since it's now the main window
            app._hiddenMainWindow = null;
            
            Log.Information("Hidden MainWindow shown and assigned as desktop.MainWindow");
        }
    }

    /// <summary>
    /// ToArray copies the matches first. Removing entries while enumerating the live collection
    /// would throw.
    /// </summary>
    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        // remove each entry found
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }
}
