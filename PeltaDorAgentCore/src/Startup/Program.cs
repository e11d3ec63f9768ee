using System.Runtime.InteropServices;
using PeltaDor.Agent.Core.Configuration;
using PeltaDor.Agent.Core.Services;
using Serilog;

namespace Startup;

sealed class Program
{
    public static async Task Main(string[] args)
    {
        // Configured before the try block so the fatal and shutdown entries can always be written.
        ConfigureSerilog();

        try
        {
            Log.Information("-----------------------------------");
            Log.Information("PeltaDor Core Service starting up");

            var sbbService = new SbbService();
            var signService = new SignService(sbbService);
            var signalRClient = new SignalRClient(signService);
            var uimService = new UimService(signalRClient);
            var versionService = new VersionService();
            var safeUrlService = new SafeUrlService();
            var namedPipeServer = new NamedPipeServer(sbbService, uimService, versionService);

            sbbService.Start();
            var safeUrls = await safeUrlService.GetSafeUrlsAsync();
            Log.Information("PeltaDor Core Service. {Count} safe URLs loaded.", safeUrls.Length);
            await uimService.CheckAndConnectToUim();
            namedPipeServer.Start();

            // Runs until Ctrl+C or SIGTERM.
            var stopRequested = new TaskCompletionSource();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopRequested.TrySetResult();
            };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stopRequested.TrySetResult();
            });
            Log.Information("PeltaDor Core Service started");
            await stopRequested.Task;

            Log.Information("PeltaDor Core Service stopping");
            await namedPipeServer.StopAsync();
            await signalRClient.Disconnect();
            sbbService.Stop();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Core service terminated unexpectedly");
        }
        finally
        {
            Log.Information("PeltaDor Core Service shut down");
            Log.CloseAndFlush();
        }
    }

    private static void ConfigureSerilog()
    {
        Directory.CreateDirectory(AppConfiguration.Logging.LogDirectory);
        var logPath = Path.Combine(AppConfiguration.Logging.LogDirectory, AppConfiguration.Logging.LogFilePattern);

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
}
