/*
 * Serves the tray over a local named pipe. Start runs an accept loop on a worker task: it creates
 * a single-instance pipe, waits for one client and serves it until that client leaves, then builds
 * a fresh pipe. While a client is connected, a read loop hands each received chunk to
 * HandleMessageAsync and a separate ping loop sends status snapshots. Both loops write through
 * WriteAsync, whose one-permit semaphore keeps the two from interleaving bytes on the stream.
 * StopAsync cancels the shared token and waits for the loop to end.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using PeltaDor.Agent.Shared;
using Serilog;

namespace PeltaDor.Agent.Core.Services;

/// <summary>
/// Server side of the tray's pipe. One client at a time; it waits again when the tray goes away.
/// Every request is answered with one PingMessage, and one more is sent every few seconds while the
/// tray is connected. Each message is one write.
/// </summary>
public class NamedPipeServer
{
    private const string PipeName = "PeltaDorAgentPipe";
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Types serialised or deserialised with these options are resolved only through
    /// PeltaDorJsonContext, so both PingMessage and UimActivateRequest must be known to that
    /// context.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        TypeInfoResolver = PeltaDorJsonContext.Default
    };

    private readonly SbbService _sbbService;
    private readonly UimService _uimService;
    private readonly VersionService _versionService;
    /// <summary>
    /// Shared by the ping loop and the reply path of HandleMessageAsync, which run at the same time
    /// on one pipe; its single permit keeps each message's bytes contiguous.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Cancelled once by StopAsync and never replaced. After that, the loop condition in RunAsync
    /// is already false, so a later Start would exit at once.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Stays null until Start. StopAsync awaits it, so the caller resumes only after the current
    /// pipe has been disposed.
    /// </summary>
    private Task? _serverTask;

    public NamedPipeServer(SbbService sbbService, UimService uimService, VersionService versionService)
    {
        _sbbService = sbbService;
        _uimService = uimService;
        _versionService = versionService;
    }

    public void Start()
    {
        // Runs the loop on the thread pool, so Start returns at once and the log line is written
        // before any client has connected.
        _serverTask = Task.Run(() => RunAsync(_cancellationTokenSource.Token));
        Log.Information("NamedPipeServer. Start. Listening on {PipeName}.", PipeName);
    }

    public async Task StopAsync()
    {
        // Cancelling ends WaitForConnectionAsync or the pending read. The accept loop then leaves
        // through its OperationCanceledException filter, and the linked ping token is cancelled
        // with it.
        _cancellationTokenSource.Cancel();
        // If Start was never called, there is no task to await.
        if (_serverTask != null)
            await _serverTask;
        Log.Information("NamedPipeServer. StopAsync. Stopped.");
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Each iteration builds a new instance, and await using disposes it at the end of
                // that iteration, which also closes the client's connection. The instance limit of
                // 1 means only one server end of this name exists at a time.
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(cancellationToken);
                Log.Information("NamedPipeServer. RunAsync. Client connected.");
                // Returns when the client closes its end or when cancellation arrives. A
                // broken-pipe exception falls to the general catch below, and the loop then offers
                // a new pipe.
                await ServeClientAsync(pipe, cancellationToken);
                Log.Information("NamedPipeServer. RunAsync. Client disconnected.");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only a cancellation caused by StopAsync ends the loop. An
                // OperationCanceledException that arrives while the token is unset is handled as
                // an ordinary error.
                break;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "NamedPipeServer. RunAsync. Error.");
                // Waits a second before building the next pipe, so a failure that keeps repeating
                // does not spin the loop. Because the delay uses CancellationToken.None, StopAsync
                // waits out this pause.
                await Task.Delay(1000, CancellationToken.None);
            }
        }
    }

    private async Task ServeClientAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        // This token is cancelled by the finally below when the client is done, or together with
        // the server token. That way the ping loop stops with the client without stopping the
        // server.
        using var clientCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Started before the first read and not awaited here, so it runs alongside the read loop.
        var pingTask = SendPingsAsync(pipe, clientCancellation.Token);
        try
        {
            // Each read is parsed as one complete message, so every client message must arrive in
            // a single read of at most 4096 UTF-8 bytes.
            var buffer = new byte[4096];
            while (pipe.IsConnected)
            {
                // Uses the server token, so StopAsync also ends a read that is still waiting.
                var bytesRead = await pipe.ReadAsync(buffer, cancellationToken);
                // A zero-byte read means the client closed its end.
                if (bytesRead == 0)
                    break;
                // Each message is handled before the next read, so requests are served one at a
                // time. The reply write may wait on the lock while a ping is being written.
                await HandleMessageAsync(pipe, Encoding.UTF8.GetString(buffer, 0, bytesRead));
            }
        }
        finally
        {
            // Stops the ping loop and waits for it, so no ping is written after the caller's await
            // using disposes the pipe.
            clientCancellation.Cancel();
            await pingTask;
        }
    }

    private async Task SendPingsAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The delay comes first, so the first unprompted ping arrives one interval (5 s)
                // after connecting.
                await Task.Delay(PingInterval, cancellationToken);
                // The snapshot is rebuilt on every tick, so it always reflects the services'
                // current state.
                await WriteAsync(pipe, await BuildPingMessageAsync());
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any write failure, such as a pipe broken after the client left, ends pinging for
            // this client only. The read loop goes on, and cancellation ends the loop silently.
            Log.Warning(ex, "NamedPipeServer. SendPingsAsync. Ping could not be sent.");
        }
    }

    private async Task HandleMessageAsync(NamedPipeServerStream pipe, string messageJson)
    {
        try
        {
            // The text is parsed once just to read MessageType. The activate case deserialises the
            // same text a second time into its typed request.
            using var doc = JsonDocument.Parse(messageJson);
            // When MessageType is missing, messageType is null and falls to the default case.
            var messageType = doc.RootElement.TryGetProperty("MessageType", out var typeElement) ? typeElement.GetString() : null;
            Log.Information("NamedPipeServer. HandleMessageAsync. MessageType: {MessageType}.", messageType);

            switch (messageType)
            {
                // Ping needs no action here. It still gets the reply snapshot below, so it works
                // as a status request.
                case "Ping":
                    break;
                case "UimActivate":
                    var activateRequest = JsonSerializer.Deserialize<UimActivateRequest>(messageJson, _jsonOptions);
                    // The result is only logged. The tray learns the outcome through the UIM
                    // fields of the snapshot sent below.
                    var activateResult = await _uimService.ActivateUimAsync(activateRequest?.ActivationCode ?? "");
                    Log.Information("NamedPipeServer. HandleMessageAsync. UimActivate: {Success} {Message}", activateResult.Success, activateResult.Message);
                    break;
                case "UimDeactivate":
                    var deactivateResult = await _uimService.DeactivateUimAsync();
                    Log.Information("NamedPipeServer. HandleMessageAsync. UimDeactivate: {Success} {Message}", deactivateResult.Success, deactivateResult.Message);
                    break;
                default:
                    Log.Warning("NamedPipeServer. HandleMessageAsync. Unknown message type: {MessageType}.", messageType);
                    // Return rather than break, so an unknown type gets no reply snapshot.
                    return;
            }

            // Every known type, including Ping, is answered with one full snapshot.
            await WriteAsync(pipe, await BuildPingMessageAsync());
        }
        catch (JsonException ex)
        {
            // Malformed JSON is logged and gets no reply, and the connection stays open.
            Log.Error(ex, "NamedPipeServer. HandleMessageAsync. Message cannot be parsed.");
        }
    }

    public async Task<PingMessage> BuildPingMessageAsync()
    {
        // IsLatestVersionCachedAsync is true when an update is available, so the tray's
        // IsCoreLatestVersion is its negation; null stays null.
        var updateAvailable = await _versionService.IsLatestVersionCachedAsync();
        // Every field is read from the services at call time, with nothing cached here. A missing
        // version result gives an empty download URL rather than null.
        return new PingMessage
        {
            Timestamp = DateTime.UtcNow,
            SbbServiceStatus = _sbbService.Status,
            SbbServiceStatusString = _sbbService.StatusString,
            CoreVersion = _versionService.GetDllVersion(),
            IsCoreLatestVersion = !updateAvailable,
            SignerAppVersionResultSignerAgentWindowsUrl = _versionService.SignerAppVersionResult()?.signerAgentWindowsUrl ?? "",
            IsUimActive = _uimService.IsUimActive,
            UimStatusText = _uimService.GetUimStatusText(),
            UimActivationCode = _uimService.GetUimActivationCode(),
            UimApiUrl = _uimService.GetUimApiUrl(),
            UimUniqueId = _uimService.GetUimUniqueId()
        };
    }

    private async Task WriteAsync(NamedPipeServerStream pipe, PingMessage message)
    {
        // The message is serialised before the lock is taken, so only the write and flush happen
        // under the lock.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, _jsonOptions));
        await _writeLock.WaitAsync();
        try
        {
            await pipe.WriteAsync(bytes);
            // The flush happens inside the lock, so each message is fully pushed before the other
            // writer starts.
            await pipe.FlushAsync();
        }
        finally
        {
            // Released in finally so that a failed write cannot block the other loop's later
            // writes.
            _writeLock.Release();
        }
    }
}
