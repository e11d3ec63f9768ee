/*
 * Keeps a client connection to a local named pipe served by the agent service and exposes the
 * state the service reports as bindable properties. Start launches a background loop that connects
 * with a 5000 ms timeout, sends a Ping, and then reads UTF-8 chunks, handing each non-empty one to
 * HandleTypedMessage. HandleTypedMessage turns Ping replies into the properties below, which raise
 * PropertyChanged only when a value changes. When a connection attempt throws, the loop records
 * Error and waits 3000 ms before retrying; when a listen pass ends without an exception it
 * reconnects at once. The Send methods write to the same stream the loop reads from, and StopAsync
 * and Dispose cancel the shared token to end the loop.
 */
using System;
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using PeltaDor.Agent.Shared;

namespace PeltaDor.Agent.Tray.Services;

public class NamedPipeClient : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Pipe name on the local machine; the service must create a server pipe under the same name or
    /// every ConnectAsync runs into the timeout below.
    /// </summary>
    private readonly string _pipeName = "PeltaDorAgentPipe";
    /// <summary>
    /// Limit for one ConnectAsync call; when it passes, the linked token cancels the connect and
    /// the listening loop treats that as a connection error.
    /// </summary>
    private readonly int _connectionTimeoutMs = 5000;
    /// <summary>
    /// Pause between attempts after a failed connect or listen pass, so a missing service is
    /// retried about every 3 s plus the 5 s connect timeout.
    /// </summary>
    private readonly int _reconnectionDelayMs = 3000;
    
    /// <summary>
    /// Set once by Dispose and never cleared, so Start refuses to run again afterwards.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Replaced on every connection attempt by ConnectAndListenAsync; null before the first attempt
    /// and after StopAsync.
    /// </summary>
    private NamedPipeClientStream? _pipeClient;
    /// <summary>
    /// Makes Start, StopAsync and Dispose exclusive with each other while they check or swap the
    /// token source, task and pipe.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Not readonly because Start swaps in a fresh source after a stop has cancelled the old one.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// The running ListenForMessagesAsync loop; IsListening is derived from it.
    /// </summary>
    private Task? _listeningTask;
    /// <summary>
    /// Only the source-generated context resolves types here, so any type passed to Serialize or
    /// Deserialize must be registered in PeltaDorJsonContext.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        TypeInfoResolver = PeltaDorJsonContext.Default
    };
    
    private string _error = "";
    private string _coreVersion = "";
    private string _sbbServiceStatusString = "";
    private string _uimStatusText = "";
    private string _uimActivationCode = "";
    private string _uimApiUrl = "";
    private string _uimUniqueId = "";

    private EventHandler<string>? _messageReceived;

    /// <summary>
    /// Runs once, the first time the type is used, so this line appears in the log only once per
    /// process.
    /// </summary>
    static NamedPipeClient()
    {
        Log.Information("NamedPipeClient. Using source-generated JsonSerializerContext for trim-safe serialization");
    }
    
    public NamedPipeClient()
    {
        // The source exists from construction so StopAsync and Dispose can cancel it even if Start
        // was never called.
        _cancellationTokenSource = new CancellationTokenSource();
        
        Log.Information("Pipe. NamedPipeClient initialized with PipeName={PipeName}, ConnectionTimeout={TimeoutMs}ms", 
            _pipeName, _connectionTimeoutMs);
    }
    
    // Properties for UI binding
    public string Error
    {
        // Last failure text from connecting, reading, parsing or sending; it keeps that text until
        // a later failure replaces it.
        get => _error;
        // Every private setter here follows the same pattern: assign and raise PropertyChanged
        // only when the value differs. Values coming from pipe messages are therefore set, and the
        // event raised, on the listening task's thread pool thread rather than a UI thread.
        private set
        {
            if (_error != value)
            {
                _error = value;
                NotifyPropertyChanged(nameof(Error));
            }
        }
    }
    
    public bool IsConnected
    {
        // Cleared by a zero-byte read and at the end of each listen pass, and set after a
        // successful connect; the Send methods check it before writing.
        get => _isConnected;
        private set
        {
            if (_isConnected != value)
            {
                _isConnected = value;
                NotifyPropertyChanged(nameof(IsConnected));
            }
        }
    }

    /// <summary>
    /// True from Start until the loop task finishes; once StopAsync clears the task it is false,
    /// which lets Start launch a new loop.
    /// </summary>
    public bool IsListening => _listeningTask != null && !_listeningTask.IsCompleted;
    
    public int SbbServiceStatus
    {
        get => _sbbServiceStatus;
        private set
        {
            if (_sbbServiceStatus != value)
            {
                _sbbServiceStatus = value;
                NotifyPropertyChanged(nameof(SbbServiceStatus));
            }
        }
    }

    public string CoreVersion
    {
        get => _coreVersion;
        private set
        {
            if (_coreVersion != value)
            {
                _coreVersion = value;
                NotifyPropertyChanged(nameof(CoreVersion));
            }
        }
    }
    
    public string SbbServiceStatusString
    {
        get => _sbbServiceStatusString;
        private set
        {
            if (_sbbServiceStatusString != value)
            {
                _sbbServiceStatusString = value;
                NotifyPropertyChanged(nameof(SbbServiceStatusString));
            }
        }
    }

    /// <summary>
    /// Null until a Ping reply carries a value; later replies without one keep the last known
    /// value.
    /// </summary>
    private bool? _isUimActive;
    public bool? IsUimActive
    {
        get => _isUimActive;
        private set
        {
            if (_isUimActive != value)
            {
                _isUimActive = value;
                NotifyPropertyChanged(nameof(IsUimActive));
            }
        }
    }

    /// <summary>
    /// Unlike IsUimActive, this is overwritten by every accepted Ping reply, so a reply without it
    /// resets it to null.
    /// </summary>
    private bool? _isCoreLatestVersion;
    public bool? IsCoreLatestVersion
    {
        get => _isCoreLatestVersion;
        private set
        {
            if (_isCoreLatestVersion != value)
            {
                _isCoreLatestVersion = value;
                NotifyPropertyChanged(nameof(IsCoreLatestVersion));
            }
        }
    }

    private string _signerAppVersionResultSignerAgentWindowsUrl = "";
    public string SignerAppVersionResultSignerAgentWindowsUrl
    {
        get => _signerAppVersionResultSignerAgentWindowsUrl;
        private set
        {
            if (_signerAppVersionResultSignerAgentWindowsUrl != value)
            {
                _signerAppVersionResultSignerAgentWindowsUrl = value;
                NotifyPropertyChanged(nameof(SignerAppVersionResultSignerAgentWindowsUrl));
            }
        }
    }
    
    public string UimStatusText
    {
        get => _uimStatusText;
        private set
        {
            if (_uimStatusText != value)
            {
                _uimStatusText = value;
                NotifyPropertyChanged(nameof(UimStatusText));
            }
        }
    }

    public string UimActivationCode
    {
        get => _uimActivationCode;
        private set
        {
            if (_uimActivationCode != value)
            {
                _uimActivationCode = value;
                NotifyPropertyChanged(nameof(UimActivationCode));
            }
        }
    }

    public string UimApiUrl
    {
        get => _uimApiUrl;
        private set
        {
            if (_uimApiUrl != value)
            {
                _uimApiUrl = value;
                NotifyPropertyChanged(nameof(UimApiUrl));
            }
        }
    }

    public string UimUniqueId
    {
        get => _uimUniqueId;
        private set
        {
            if (_uimUniqueId != value)
            {
                _uimUniqueId = value;
                NotifyPropertyChanged(nameof(UimUniqueId));
            }
        }
    }
    
    /// <summary>
    /// Taking the lock makes two racing Start calls launch at most one loop, and Dispose cannot run
    /// between the check and the launch.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_disposed || IsListening)
            {
                Log.Warning("Pipe. NamedPipeClient start skipped - Disposed={Disposed}, IsListening={IsListening}", 
                    _disposed, IsListening);
                return;
            }
            
            // A source cancelled by StopAsync is replaced, so a loop started again is not ended
            // at once.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
            }

            // Task.Run moves the loop to the thread pool so Start returns at once; the lambda
            // reads the field's token while the new source is already in place.
            _listeningTask = Task.Run(() => ListenForMessagesAsync(_cancellationTokenSource.Token));
            Log.Information("Pipe. NamedPipeClient started listening task");
        }
    }
    
    /// <summary>
    /// Cancellation happens under the lock, but the wait happens outside it because C# does not
    /// allow await inside a lock block.
    /// </summary>
    public async Task StopAsync()
    {
        Log.Information("Pipe. NamedPipeClient stopping...");
        
        lock (_lock)
        {
            // Cancelling ends a pending connect, read or reconnect delay; the loop then exits on
            // its next check of the token.
            _cancellationTokenSource?.Cancel();
        }
        
        if (_listeningTask != null)
        {
            try
            {
                Log.Debug("Pipe. Waiting for listening task to complete");
                await _listeningTask;
                Log.Information("Pipe. Listening task completed successfully");
            }
            catch (OperationCanceledException)
            {
                Log.Information("Pipe. Listening task cancelled as expected");
            }
        }
        
        // Runs only after the loop has finished, so disposing the pipe here does not pull the
        // stream away from a read that is still active.
        lock (_lock)
        {
            _listeningTask = null;
            _pipeClient?.Dispose();
            _pipeClient = null;
            IsConnected = false;
            Log.Information("Pipe. NamedPipeClient stopped and cleaned up");
        }
    }

    /// <summary>
    /// Runs until the token is cancelled: each pass is one full connect-and-listen session. A
    /// normal return (pipe closed by the server) goes straight to the next pass with no delay,
    /// while an exception, including the 5000 ms connect timeout, leads to the delay below.
    /// </summary>
    private async Task ListenForMessagesAsync(CancellationToken cancellationToken)
    {
        Log.Information("Pipe. Starting continuous listening loop");
        
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                Log.Debug("Pipe. Attempting to connect and listen");
                await ConnectAndListenAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                // The exception message is shown through the bindable Error property, so a UI can
                // display why the tray is not connected.
                Error = $"Connection error: {ex.Message}";
                Log.Warning(ex, "Pipe. Connection error in listening loop, will retry in {DelayMs}ms", _reconnectionDelayMs);
                
                // Wait before reconnection attempt
                try
                {
                    Log.Debug("Pipe. Waiting {DelayMs}ms before reconnection attempt", _reconnectionDelayMs);
                    // Passing the token lets a stop cut the 3000 ms wait short; the cancellation
                    // exception is turned into a break instead of being rethrown.
                    await Task.Delay(_reconnectionDelayMs, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    Log.Information("Pipe. Reconnection delay cancelled, stopping listening loop");
                    break;
                }
            }
        }
        
        Log.Information("Pipe. Continuous listening loop ended");
    }
    
    /// <summary>
    /// One session: drop any previous stream, connect, send a Ping, then read until the pipe closes
    /// or a stop is requested. Exceptions from ConnectAsync are not caught here, so they reach
    /// ListenForMessagesAsync and trigger its retry delay.
    /// </summary>
    private async Task ConnectAndListenAsync(CancellationToken cancellationToken)
    {
        Log.Debug("Pipe. Starting connection attempt to service");
        
        // The stream from the previous session is disposed first so a reconnect never leaves two
        // open handles to the server.
        _pipeClient?.Dispose();
        _pipeClient = null;
        IsConnected = false;
        
        // Create new pipe client for each connection attempt
        _pipeClient = new NamedPipeClientStream(
            ".",                    // Local computer
            _pipeName,             // Pipe name
            PipeDirection.InOut,   // Bidirectional communication
            PipeOptions.Asynchronous
        );
        
        Log.Debug("Pipe. Created new NamedPipeClientStream, attempting to connect");
        
        // The linked source fires for whichever comes first, a stop request or 5000 ms, so a
        // missing server cannot block the connect forever.
        using var connectTimeout = new CancellationTokenSource(_connectionTimeoutMs);
        using var combinedToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, connectTimeout.Token);
        
        // Connect to service
        await _pipeClient.ConnectAsync(combinedToken.Token);

        // Set before the Ping is sent because SendMessageAsync refuses to write while IsConnected
        // is false.
        IsConnected = true;
        Log.Information("Pipe. Successfully connected to service pipe '{PipeName}'", _pipeName);

        // Send initial ping
        var pingResult = await SendMessageAsync("{\"MessageType\":\"Ping\",\"Timestamp\":\"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "\"}");
        // The Ping result is only logged; a failed send does not end the session, and reading
        // starts anyway.
        Log.Information("Pipe. Initial ping message sent - Success={Success}", pingResult);

        // Listen for messages
        var messageCount = 0;
        Log.Information("Pipe. Starting message listening loop");
        
        // Three exits: ReadMessageAsync cleared IsConnected on a zero-byte read, the stream itself
        // reports disconnection, or a stop was requested.
        while (IsConnected && _pipeClient.IsConnected && !cancellationToken.IsCancellationRequested)
        {
            var response = await ReadMessageAsync(cancellationToken);
            // ReadMessageAsync returns null for a closed pipe, a cancelled read or a read error,
            // so those cases skip the handlers.
            if (!string.IsNullOrEmpty(response))
            {
                messageCount++;
                // Long messages are cut for the log: a 1200-character message logs its first 500
                // characters followed by "...".
                Log.Debug("Pipe. Received message #{Count} (Length={Length}): {Message}", 
                    messageCount, response.Length, 
                    response.Length > 500 ? response.Substring(0, 500) + "..." : response);
                    
                _messageReceived?.Invoke(this, response);
                // The raw text goes to the event first and then to the typed parser; parse
                // failures stay inside HandleTypedMessage and do not end the session.
                HandleTypedMessage(response);
            }
        }
        
        IsConnected = false;
        Log.Information("Pipe. Message listening loop ended - TotalMessages={Count}, IsConnected={IsConnected}, IsCancelled={IsCancelled}", 
            messageCount, _pipeClient?.IsConnected, cancellationToken.IsCancellationRequested);
    }
    
    /// <summary>
    /// Returns the text of one read of at most 4096 bytes, decoded as UTF-8; each such read is
    /// treated as one message by the caller.
    /// </summary>
    private async Task<string?> ReadMessageAsync(CancellationToken cancellationToken)
    {
        // Guards against a stream that was disposed or dropped between loop checks; null tells the
        // caller there is nothing to handle.
        if (_pipeClient == null || !_pipeClient.IsConnected)
        {
            Log.Debug("Pipe. ReadMessageAsync skipped - PipeClient={IsNull}, IsConnected={IsConnected}", 
                _pipeClient == null ? "null" : "exists", _pipeClient?.IsConnected);
            return null;
        }

        try
        {
            var buffer = new byte[4096];
            Log.Verbose("Pipe. Reading message from pipe (buffer size: {BufferSize})", buffer.Length);
            
            var bytesRead = await _pipeClient.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
            // Zero bytes means the server closed its end. IsConnected is cleared so the loop
            // condition sees the pipe as disconnected; the stream's own flag stays set on Unix.
            if (bytesRead == 0)
            {
                Log.Debug("Pipe. No bytes read from pipe (connection might be closed)");
                IsConnected = false;
                return null;
            }

            var message = Encoding.UTF8.GetString(buffer, 0, bytesRead);
            Log.Verbose("Pipe. Successfully read {BytesRead} bytes from pipe", bytesRead);
            return message;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A stop cancels the pending read; that is no read error.
            return null;
        }
        catch (Exception ex)
        {
            // Other read failures are recorded but not thrown, so the listen loop keeps going
            // while the stream still reports it is connected.
            Error = $"Read error: {ex.Message}";
            Log.Warning(ex, "Pipe. Error reading message from service pipe");
            return null;
        }
    }

    /// <summary>
    /// Handle typed messages from Service
    /// </summary>
    private void HandleTypedMessage(string messageJson)
    {
        try
        {
            Log.Debug("Pipe. Processing typed message (Length={Length})", messageJson.Length);
            
            using var doc = JsonDocument.Parse(messageJson);
            var root = doc.RootElement;

            if (root.TryGetProperty("MessageType", out var typeElement))
            {
                var messageType = typeElement.GetString();
                Log.Debug("Pipe. Processing message of type: {MessageType}", messageType);

                switch (messageType)
                {
                    case "Ping":
                        var pingMessage = JsonSerializer.Deserialize<PingMessage>(messageJson, _jsonOptions);
                        // A reply whose SbbServiceStatus is zero or negative is rejected as a
                        // whole; for example, status 0 logs a warning and leaves every property
                        // unchanged.
                        if (pingMessage != null && pingMessage.SbbServiceStatus > 0)
                        {
                            Log.Information("Pipe. Ping response processed - Status={Status}, CoreVersion={CoreVersion}, IsUimActive={IsUimActive}", 
                                pingMessage.SbbServiceStatus, pingMessage.CoreVersion, pingMessage.IsUimActive);
                            
                            SbbServiceStatus = pingMessage.SbbServiceStatus;
                            CoreVersion = pingMessage.CoreVersion;
                            SbbServiceStatusString = pingMessage.SbbServiceStatusString;
                            // A missing IsUimActive keeps the previous value instead of clearing
                            // it.
                            if (pingMessage.IsUimActive.HasValue)
                            {
                                IsUimActive = pingMessage.IsUimActive.Value;
                            }
                            IsCoreLatestVersion = pingMessage.IsCoreLatestVersion;
                            SignerAppVersionResultSignerAgentWindowsUrl = pingMessage.SignerAppVersionResultSignerAgentWindowsUrl;
                            
                            // The UIM text fields are overwritten only by non-blank values, so a
                            // reply with an empty UimApiUrl keeps the last known URL.
                            if (!string.IsNullOrWhiteSpace(pingMessage.UimStatusText))
                            {
                                UimStatusText = pingMessage.UimStatusText;
                                Log.Debug("Pipe. Updated UimStatusText: {UimStatusText}", pingMessage.UimStatusText);
                            }
                            if (!string.IsNullOrWhiteSpace(pingMessage.UimActivationCode))
                            {
                                UimActivationCode = pingMessage.UimActivationCode;
                                // The activation code itself is masked in the log; only the fact
                                // that it changed is written.
                                Log.Debug("Pipe. Updated UimActivationCode: {UimActivationCode}", "***");
                            }
                            if (!string.IsNullOrWhiteSpace(pingMessage.UimApiUrl))
                            {
                                UimApiUrl = pingMessage.UimApiUrl;
                                Log.Debug("Pipe. Updated UimApiUrl: {UimApiUrl}", pingMessage.UimApiUrl);
                            }
                            if (!string.IsNullOrWhiteSpace(pingMessage.UimUniqueId))
                            {
                                UimUniqueId = pingMessage.UimUniqueId;
                                Log.Debug("Pipe. Updated UimUniqueId: {UimUniqueId}", pingMessage.UimUniqueId);
                            }
                        }
                        else
                        {
                            Log.Warning("Pipe. Invalid or empty ping message received - PingMessage={IsNull}, Status={Status}", 
                                pingMessage == null ? "null" : "exists", pingMessage?.SbbServiceStatus);
                        }
                        break;

                    // Only Ping is handled; any other type is logged and ignored.
                    default:
                        Log.Warning("Pipe. Unknown message type received: {MessageType}", messageType);
                        break;
                }
            }
            else
            {
                Log.Warning("Pipe. Message received without MessageType property");
            }
        }
        catch (JsonException jsonEx)
        {
            // Malformed JSON is recorded in Error, and at most 200 characters of the message are
            // logged so large bodies do not flood the log.
            Error = $"Message parse error: {jsonEx.Message}";
            Log.Error(jsonEx, "Pipe. JSON parsing error for message: {Message}", 
                messageJson.Length > 200 ? messageJson.Substring(0, 200) + "..." : messageJson);
        }
        catch (Exception ex)
        {
            Error = $"Message parse error: {ex.Message}";
            Log.Error(ex, "Pipe. Unexpected error processing typed message");
        }
    }

    /// <summary>
    /// Writes the string as UTF-8 bytes and flushes, returning false instead of throwing; it takes
    /// no cancellation token, so a stop does not cut a write short.
    /// </summary>
    public async Task<bool> SendMessageAsync(string message)
    {
        // Checks the cached IsConnected flag and the stream reference, not the stream's own state;
        // a stream that dropped meanwhile shows up as a write exception below.
        if (!IsConnected || _pipeClient == null)
        {
            Log.Warning("Pipe. SendMessageAsync failed - IsConnected={IsConnected}, PipeClient={PipeClient}", 
                IsConnected, _pipeClient == null ? "null" : "exists");
            return false;
        }

        try
        {
            Log.Debug("Pipe. Sending message (Length={Length}): {Message}", 
                message.Length, message.Length > 300 ? message.Substring(0, 300) + "..." : message);
                
            var messageBytes = Encoding.UTF8.GetBytes(message);
            await _pipeClient.WriteAsync(messageBytes, 0, messageBytes.Length);
            await _pipeClient.FlushAsync();
            
            Log.Debug("Pipe. Message sent successfully - BytesWritten={BytesWritten}", messageBytes.Length);
            return true;
        }
        catch (Exception ex)
        {
            Error = $"Send error: {ex.Message}";
            Log.Error(ex, "Pipe. Error sending message to service - MessageLength={Length}", message.Length);
            return false;
        }
    }

    /// <summary>
    /// Serializes a UimActivateRequest through the source-generated context and sends it over the
    /// same pipe; the outcome is reported through the return value and Error only, not awaited from
    /// the service.
    /// </summary>
    public async Task<bool> SendUimActivateAsync(string activationCode)
    {
        try
        {
            // The code is never written to the log; only whether it was empty is recorded.
            Log.Information("Pipe. Sending UIM activation request - ActivationCode={ActivationCode}", 
                string.IsNullOrEmpty(activationCode) ? "empty" : "***");
            
            var request = new UimActivateRequest { ActivationCode = activationCode };
            var message = JsonSerializer.Serialize(request, _jsonOptions);
            
            if (!IsConnected || _pipeClient == null)
            {
                Error = "Service bağlantısı yok.";
                Log.Warning("Pipe. Cannot send UIM activation - IsConnected={IsConnected}, PipeClient={PipeClient}", 
                    IsConnected, _pipeClient == null ? "null" : "exists");
                return false;
            }

            if (!await SendMessageAsync(message))
            {
                // When SendMessageAsync fails it has already set Error to its own text; this
                // assignment replaces that with the activation-specific message.
                Error = "UIM aktivasyon mesajı gönderilemedi.";
                Log.Warning("Pipe. Failed to send UIM activation message");
                return false;
            }
            
            Log.Information("Pipe. UIM activation request sent successfully");
            return true;
        }
        catch (Exception ex)
        {
            Error = $"UIM activate error: {ex.Message}";
            Log.Error(ex, "Pipe. Error sending UIM activation request");
            return false;
        }
    }

    /// <summary>
    /// Same flow as SendUimActivateAsync, with a request that carries no data.
    /// </summary>
    public async Task<bool> SendUimDeactivateAsync()
    {
        try
        {
            Log.Information("Pipe. Sending UIM deactivation request");
            
            var request = new UimDeactivateRequest();
            var message = JsonSerializer.Serialize(request, _jsonOptions);
            
            if (!IsConnected || _pipeClient == null)
            {
                Error = "Service bağlantısı yok.";
                Log.Warning("Pipe. Cannot send UIM deactivation - IsConnected={IsConnected}, PipeClient={PipeClient}", 
                    IsConnected, _pipeClient == null ? "null" : "exists");
                return false;
            }

            if (!await SendMessageAsync(message))
            {
                // Replaces any Error text set by SendMessageAsync with the deactivation-specific
                // message.
                Error = "UIM deaktivasyon mesajı gönderilemedi.";
                Log.Warning("Pipe. Failed to send UIM deactivation message");
                return false;
            }
            
            Log.Information("Pipe. UIM deactivation request sent successfully");
            return true;
        }
        catch (Exception ex)
        {
            Error = $"UIM deactivate error: {ex.Message}";
            Log.Error(ex, "Pipe. Error sending UIM deactivation request");
            return false;
        }
    }

    /// <summary>
    /// Guarded by _disposed so repeated calls do nothing; it cancels the loop's token and releases
    /// the stream and the source without waiting for the loop to finish.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            
            Log.Information("Pipe. NamedPipeClient disposing resources");
            
            // Cancel comes before the source is disposed, since a disposed source can no longer be
            // cancelled.
            _cancellationTokenSource?.Cancel();
            _pipeClient?.Dispose();
            _cancellationTokenSource?.Dispose();
            
            Log.Information("Pipe. NamedPipeClient disposed successfully");
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Backing fields for IsConnected and SbbServiceStatus.
    /// </summary>
    private bool _isConnected;
    private int _sbbServiceStatus;

    /// <summary>
    /// Raises PropertyChanged on the calling thread; every property setter above funnels through
    /// here.
    /// </summary>
    protected void NotifyPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
