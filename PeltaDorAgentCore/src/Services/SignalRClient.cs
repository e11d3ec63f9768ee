/*
 * Wraps one SignalR hub connection for the agent. Configure builds it, replacing and disposing any
 * earlier one; Connect starts it; and OpenSession logs in over it with an HMAC-signed token,
 * storing the server session id on success. Configure must run before Connect, OpenSession or
 * SendMessage, since they all use the connection field that Configure assigns. Connection
 * lifecycle events are only logged, and failures in the public methods mostly become boolean or
 * string results rather than exceptions. SendMessage forwards typed messages to the hub and
 * returns its reply.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR.Client;
using Serilog;

namespace PeltaDor.Agent.Core.Services;

public partial class SignalRClient
{
    /// <summary>
    /// Null until Configure first succeeds; each later successful Configure call replaces it.
    /// </summary>
    private HubConnection? connection;
    /// <summary>
    /// Set only when OpenSession receives an OK reply whose device id matches.
    /// </summary>
    private int? ServerSessionId;
    private readonly SignService _signService;

    public bool IsConnected => connection?.State == HubConnectionState.Connected;
    public HubConnectionState ConnectionState => connection?.State ?? HubConnectionState.Disconnected;

    public SignalRClient(SignService signService)
    {
        _signService = signService;
    }

    /// <summary>
    /// A blank address leaves any existing connection as it was. Otherwise the old connection is
    /// stopped and then disposed in separate try blocks, so disposal is still attempted when
    /// stopping throws, and neither failure prevents the new connection from being built. The new
    /// connection is not started here.
    /// </summary>
    public async Task Configure(string hubAddress)
    {
        if (string.IsNullOrWhiteSpace(hubAddress))
        {
            Log.Error("SignalRClient. Configure. hubAddress is null.");
            return;
        }

        Log.Information("SignalRClient. Configure. Start with {hubAddress}.", hubAddress);

        if (connection != null)
        {
            // Stop existing connection if any
            Log.Information("SignalRClient. Configure. Connection is not null.");

            try
            {
                await connection.StopAsync();
                Log.Information("SignalRClient. Configure. Connection StopAsync OK.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SignalRClient. Configure. StopAsync error.");
            }

            try
            {
                await connection.DisposeAsync();
                Log.Information("SignalRClient. Configure. Connection DisposeAsync OK.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SignalRClient. Configure. DisposeAsync error.");
            }
        }

        // WithAutomaticReconnect makes the client retry after an unexpected drop, raising
        // Reconnecting and then either Reconnected or, once retries are given up, Closed.
        connection = new HubConnectionBuilder()
            .WithUrl(hubAddress)
            .WithAutomaticReconnect()
            .Build();

        connection.Reconnected += Connection_Reconnected;
        connection.Reconnecting += Connection_Reconnecting;
        connection.Closed += Connection_Closed;
        // Hub calls to ReceiveMessage with three string arguments are routed to OnReceiveMessage.
        connection.On<string, string, string>("ReceiveMessage", OnReceiveMessage);
    }

    /// <summary>
    /// Closed, Reconnecting and Reconnected only log; they do not alter ServerSessionId or start a
    /// reconnect of their own.
    /// </summary>
    private Task Connection_Closed(Exception? arg)
    {
        if (arg != null)
            Log.Error(arg, "SignalRClient connection closed with error");
        else
            Log.Information("SignalRClient connection closed");

        return Task.CompletedTask;
    }

    private Task Connection_Reconnecting(Exception? arg)
    {
        if (arg != null)
            Log.Warning(arg, "SignalRClient reconnecting due to error");
        else
            Log.Information("SignalRClient reconnecting");

        return Task.CompletedTask;
    }

    private Task Connection_Reconnected(string? arg)
    {
        Log.Information("SignalRClient reconnected. Connection ID: {connectionId}", arg);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns false instead of throwing when Configure has not built a connection or when
    /// StartAsync fails.
    /// </summary>
    public async Task<bool> Connect()
    {
        try
        {
            if (connection == null)
            {
                Log.Error("SignalRClient. Connect. Connection is null");
                return false;
            }

            Log.Information("SignalRClient. Connect. Starting connection");
            await connection.StartAsync();
            Log.Information("SignalRClient. Connect. Connection started successfully");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SignalRClient. Connect. Error connecting");
            return false;
        }
    }

    /// <summary>
    /// Treats a missing connection as already disconnected and returns true; only an exception from
    /// StopAsync yields false.
    /// </summary>
    public async Task<bool> Disconnect()
    {
        try
        {
            if (connection != null)
            {
                await connection.StopAsync();
                Log.Information("SignalRClient disconnected");
                return true;
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SignalRClient. Disconnect. Error disconnecting");
            return false;
        }
    }

    #region "Api Functions"

    /// <summary>
    /// Returns "OK" only on a successful login. Every other outcome returns a message string for
    /// display and stops the connection, except a failure while building the token.
    /// </summary>
    public async Task<string> OpenSession(string deviceId, string activationCode)
    {
        Log.Information("SignalRClient. OpenSession. Start.");

        string token;
        try
        {
            // The token is the local time to the minute (12 digits), then deviceId, "|",
            // activationCode, "_" and the HMAC hex of everything before the underscore. For
            // example, deviceId D1 and code AC give {12 digits}D1|AC_{hex}.
            var nowToString = DateTime.Now.ToString("yyyyMMddHHmm");
            var data = nowToString + deviceId + "|" + activationCode;
            var hashValue = Types.HMACHelper.HashHMACHex("YOUR_HMAC_KEY", data);
            token = nowToString + deviceId + "|" + activationCode + "_" + hashValue;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SignalRClient. OpenSession. Error.");
            return "Hash okunamadı.";
        }

        try
        {
            // Relies on Configure having built the connection. The reply is expected to have three
            // '|'-separated fields.
            string? loginResult = await connection.InvokeCoreAsync<string>("Login", new[] { token });
            if (string.IsNullOrWhiteSpace(loginResult))
            {
                Log.Error("SignalRClient. OpenSession. loginResult is null.");
                await connection.StopAsync();
                Log.Error("SignalRClient. OpenSession. StopAsync() called.");
                return "Sunucudan doğru yanıt alınamadı.";
            }

            // An ERROR reply such as ERROR|x|text returns its third field. A message that itself
            // contains '|' splits into more than three parts and gets the generic reply instead.
            if (loginResult.StartsWith("ERROR|"))
            {
                Log.Error("SignalRClient. OpenSession. loginResult starts with ERROR. loginResult: {loginResult}.", loginResult);
                await connection.StopAsync();
                Log.Error("SignalRClient. OpenSession. StopAsync() called.");
                var loginResultText = loginResult.Split("|");
                if (loginResultText.Length != 3)
                {
                    Log.Error("SignalRClient. OpenSession. Splitted length is not 3.");
                    return "Sunucudan doğru yanıt alınamadı.";
                }
                return loginResultText[2];
            }

            if (loginResult.StartsWith("OK|"))
            {
                Log.Information("SignalRClient. OpenSession. loginResult starts with OK. loginResult: {loginResult}.", loginResult);

                var loginResultText = loginResult.Split("|");
                if (loginResultText.Length != 3)
                {
                    Log.Error("SignalRClient. OpenSession. Splitted length is not 3.");
                    await connection.StopAsync();
                    Log.Error("SignalRClient. OpenSession. StopAsync() called.");
                    return "Sunucudan doğru yanıt alınamadı.";
                }

                // The echoed device id is compared case-insensitively. A non-numeric session id
                // makes int.Parse throw; the catch below handles that and stops the connection.
                if (String.Compare(loginResultText[1], deviceId, true) == 0)
                {
                    ServerSessionId = int.Parse(loginResultText[2]);
                    Log.Information("SignalRClient. OpenSession. OK. ServerSessionId: {ServerSessionId}", ServerSessionId);
                    return "OK";
                }
                else
                {
                    Log.Error("SignalRClient. OpenSession. ERROR. Bilgisayar kimlikleri uyuşmuyor.");
                    await connection.StopAsync();
                    Log.Error("SignalRClient. OpenSession. StopAsync() called.");
                    return "Bilgisayar kimlikleri uyuşmuyor.";
                }
            }

            // Replies that start with neither ERROR| nor OK| are treated as invalid.
            Log.Information("SignalRClient. OpenSession. loginResult starts with UNKNOWN. loginResult: {loginResult}.", loginResult);
            await connection.StopAsync();
            Log.Error("SignalRClient. OpenSession. StopAsync() called.");
            return "Sunucudan doğru yanıt alınamadı.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SignalRClient OpenSession. Error.");
            await connection.StopAsync();
            Log.Error("SignalRClient. OpenSession. StopAsync() called.");
            return "Sunucudan yanıt alınırken hata oluştu.";
        }
    }

    #endregion

    /// <summary>
    /// Returns the hub's reply. It returns the sentinel NOT_CONNECTED when the connection is absent
    /// or not in the Connected state, and ERROR when the invocation throws.
    /// </summary>
    public async Task<string> SendMessage(string messageType, string message)
    {
        try
        {
            if (connection?.State != HubConnectionState.Connected)
            {
                Log.Warning("SignalRClient. SendMessage. Connection is not connected");
                return "NOT_CONNECTED";
            }

            var result = await connection.InvokeAsync<string>("SendMessage", messageType, message);
            Log.Debug("SignalRClient. SendMessage. Result: {result}", result);
            return result;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SignalRClient. SendMessage. Error");
            return "ERROR";
        }
    }

    /// <summary>
    /// The ValueTask from DisposeAsync is not awaited, so the log line can run before disposal
    /// completes, and the catch only sees exceptions raised synchronously.
    /// </summary>
    public void Dispose()
    {
        try
        {
            connection?.DisposeAsync();
            Log.Information("SignalRClient disposed");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SignalRClient. Dispose. Error");
        }
    }
}
