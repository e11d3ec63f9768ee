/*
 * Makes the main window behave like a tray window. Every close request is cancelled and, when the
 * DataContext is MainWindowViewModel, turned into minimizing the lifetime's main window.
 * Minimizing hides the window and drops it from the taskbar, while a return to Normal puts it back
 * in the taskbar, activates it and gives it focus.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PeltaDor.Agent.Tray.ViewModels;
using Serilog;

namespace PeltaDor.Agent.Tray.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        Opened += MainWindow_Opened;
        Closed += MainWindow_Closed;
        Closing += MainWindow_Closing;
        PropertyChanged += MainWindow_PropertyChanged;
    }

    /// <summary>
    /// Only Minimized and Normal are handled, so Maximized and FullScreen leave taskbar visibility
    /// unchanged.
    /// </summary>
    private void MainWindow_PropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Window.WindowStateProperty)
        {
            if (e.NewValue is Avalonia.Controls.WindowState state)
            {
                if (state == Avalonia.Controls.WindowState.Minimized)
                {
                    ShowInTaskbar = false;
                    Hide();
                }
                else
                {

                    if (state == Avalonia.Controls.WindowState.Normal)
                    {
                        Log.Information("MainWindow_PropertyChanged. ShowCommand 5.");
                        ShowInTaskbar = true;
                        this.BringIntoView();
                        Activate();
                        Focus();
                    }
                }
            }
        }
    }

    private void MainWindow_Opened(object? sender, System.EventArgs e)
    {
        Log.Information("MainWindow opened");
    }

    private void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        // Pencereyi kapatma
        if (this.DataContext is MainWindowViewModel)
        {
            if (Avalonia.Application.Current is { } app)
            {
                if (app.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    // Opsiyonel! Her "kapat" işleminde son pencere otomatik kapanmayı engelle:
                    if (lifetime.MainWindow != null)
                    {
                        // If this window is the lifetime's main window, setting Minimized triggers
                        // MainWindow_PropertyChanged, which hides it.
                        lifetime.MainWindow.WindowState = WindowState.Minimized;                    
                    }
                }
            }
        }
        // Cancelled whatever the DataContext is, so a close request without the view model leaves
        // the window open and unchanged.
        e.Cancel = true;
    }

    private void MainWindow_Closed(object? sender, System.EventArgs e)
    {
        //Uygulama kapanmasın. Sadece pencere kapansın.
        // Serilog final flush
        Log.Information("MainWindow_Closed. Start.");
        // After CloseAndFlush, Serilog's static Log writes nowhere, so any later Log calls in the
        // app are lost.
        Log.CloseAndFlush();                
    }    
}
