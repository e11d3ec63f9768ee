/*
 * Runs the Core's pipe server and the tray's client in one process. The tests check what the tray
 * holds once a snapshot arrives, and that the link drops and returns as either side stops and
 * starts. Each test polls client properties against a deadline rather than waiting on an event.
 * Each one stops the client and then the server in finally, leaving the single-instance pipe free
 * for the next test.
 */
using PeltaDor.Agent.Core.Services;
using PeltaDor.Agent.Tray.Services;

namespace PeltaDorAgent.Tests;

/// <summary>
/// The Core's real NamedPipeServer, joined to its real services as the Core's start joins them,
/// against the tray's real NamedPipeClient.
/// </summary>
public class PipeTests : IDisposable
{
    public PipeTests() => TestMachine.Reset();

    public void Dispose() => TestMachine.Reset();

    private static async Task<NamedPipeClient> ConnectTrayAsync(Func<NamedPipeClient, bool> applied)
    {
        var client = new NamedPipeClient();
        client.Start();
        // Polls every 100 ms until applied holds or 20 seconds pass. It returns the client either
        // way, so the test's own asserts report a timeout.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!applied(client) && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        return client;
    }

    private static NamedPipeServer StartCore(out VersionService versionService)
    {
        var sbbService = new SbbService();
        // The services are built in dependency order: SignService on SbbService, SignalRClient on
        // SignService, and UimService on that client.
        var uimService = new UimService(new SignalRClient(new SignService(sbbService)));
        versionService = new VersionService();
        // Started before the server, so the very first snapshot already carries the status this
        // test expects.
        sbbService.Start();
        var server = new NamedPipeServer(sbbService, uimService, versionService);
        server.Start();
        return server;
    }

    [Fact]
    public async Task TrayAppliesTheCoresPing()
    {
        var server = StartCore(out var versionService);
        // A non-empty CoreVersion is taken as proof that a snapshot has been applied.
        var client = await ConnectTrayAsync(c => c.CoreVersion != "");
        try
        {
            Assert.True(client.IsConnected);
            Assert.Equal(versionService.GetDllVersion(), client.CoreVersion);
            Assert.Equal(2, client.SbbServiceStatus);
            Assert.Equal("Çalışıyor", client.SbbServiceStatusString);
            // UIM shows as not set up because Reset deleted uim.dat before this test.
            Assert.Equal("Kurulmamış", client.UimStatusText);
            Assert.False(client.IsUimActive);
        }
        finally
        {
            await client.StopAsync();
            await server.StopAsync();
        }
    }

    [Fact]
    public async Task NewerAgentVersionInCacheMakesCoreNotLatest()
    {
        // Written before StartCore, so the first snapshot already carries the newer version and
        // its download URL.
        TestMachine.WriteVersionsCache(signerAgentWindowsVersion: 99000000, signerAppWindowsVersion: 0, signerAgentWindowsUrl: "http://127.0.0.1:8000/agent.msi");
        var server = StartCore(out _);
        // Waits for a non-null value, because null also means there is no version information.
        var client = await ConnectTrayAsync(c => c.IsCoreLatestVersion != null);
        try
        {
            // False because the cached check returned true (update available) and the server
            // negates it.
            Assert.False(client.IsCoreLatestVersion);
            Assert.Equal("http://127.0.0.1:8000/agent.msi", client.SignerAppVersionResultSignerAgentWindowsUrl);
        }
        finally
        {
            await client.StopAsync();
            await server.StopAsync();
        }
    }

    [Fact]
    public async Task TraySeesTheCoreStopAndReconnectsWhenItStartsAgain()
    {
        var server = StartCore(out _);
        var client = await ConnectTrayAsync(c => c.CoreVersion != "");
        try
        {
            // Stopping the server disposes its pipe. The client must notice the broken connection
            // within 10 seconds.
            await server.StopAsync();
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (client.IsConnected && DateTime.UtcNow < deadline)
                await Task.Delay(100);
            Assert.False(client.IsConnected);

            // Builds a new server instance with its own cancellation source, because the stopped
            // instance cannot run again.
            server = StartCore(out _);
            deadline = DateTime.UtcNow.AddSeconds(20);
            while (!client.IsConnected && DateTime.UtcNow < deadline)
                await Task.Delay(100);
            Assert.True(client.IsConnected);

            // The tray's client stopped and started again connects again.
            await client.StopAsync();
            Assert.False(client.IsConnected);
            client.Start();
            deadline = DateTime.UtcNow.AddSeconds(20);
            while (!client.IsConnected && DateTime.UtcNow < deadline)
                await Task.Delay(100);
            Assert.True(client.IsConnected);
        }
        finally
        {
            // The server here is the second instance; the first was already stopped above.
            await client.StopAsync();
            await server.StopAsync();
        }
    }
}
