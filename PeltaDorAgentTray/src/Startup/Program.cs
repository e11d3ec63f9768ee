using System;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using PeltaDor.Agent.Tray;
using Serilog;

namespace Startup;

sealed class Program
{
    /// <summary>
    /// Held in a static field so the mutex stays referenced and owned for the whole run.
    /// </summary>
    private static Mutex? _mutex;

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Configured before the try block so the fatal and shutdown entries can always be written.
        // CloseAndFlush in finally writes out anything buffered.
        ConfigureSerilog();
        
        try
        {
            Log.Information("-----------------------------------");
            Log.Information("PeltaDor Tray Application starting up");
            
            // Single instance check
            if (!CheckSingleInstance())
            {
                Log.Information("Another instance is already running. Exiting silently.");
                // Returning still runs the finally block, so a second instance also logs its
                // shutdown.
                return; // Exit silently without showing any UI
            }
            
            Log.Information("First instance detected. Starting application...");

            // Run UI on this thread
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Tray application terminated unexpectedly");
        }
        finally
        {
            Log.Information("PeltaDor Tray Application shut down");
            Log.CloseAndFlush();
        }
    }

    private static bool CheckSingleInstance()
    {
        try
        {
            // The Global prefix makes the mutex visible across all user sessions, so only one
            // instance runs per machine.
            const string mutexName = @"Global\PeltaDor.Agent.Tray";
            
            _mutex = new Mutex(true, mutexName, out bool createdNew);
            
            if (createdNew)
            {
                Log.Debug("Successfully created global mutex: {MutexName}", mutexName);
                return true;
            }
            else
            {
                Log.Information("Global mutex already exists. Another instance is running.");
                // This process does not own the existing mutex, so it only releases its handle.
                _mutex?.Dispose();
                _mutex = null;
                return false;
            }
        }
        catch (UnauthorizedAccessException uaEx)
        {
            // Both failure paths let startup continue, so more than one instance may run.
            Log.Warning(uaEx, "Insufficient permissions to create global mutex. Single instance protection disabled.");
            // If we can't create mutex due to permissions, assume first instance
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to create single instance mutex. Single instance protection disabled.");
            // If mutex creation fails for other reasons, assume first instance
            return true;
        }
    }

    private static void ConfigureSerilog()
    {
        // Always log into C:\ProgramData\PeltaDor\Logs
        const string logsDir = @"C:\ProgramData\PeltaDor\Logs";
        // Does nothing if the directory already exists.
        Directory.CreateDirectory(logsDir);
        // Daily rolling adds the date after the dash, as in peltador-tray-yyyyMMdd.log.
        var logPath = Path.Combine(logsDir, "peltador-tray-.log");

        // shared: true lets several processes write to the same file, for example if the mutex
        // check failed. Files are kept for 31 days, each capped at 1 GB.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.File(
                path: logPath,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1_073_741_824, // 1GB
                shared: true)
            .WriteTo.Console(
                outputTemplate: "{Timestamp:HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }
}
