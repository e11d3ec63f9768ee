using Serilog;

namespace PeltaDor.Agent.Core.Services;

public partial class UimService
{
    /// <summary>
    /// Connects to the hub named in the activation code and opens a session for this machine.
    /// IsUimActive is true only when the hub accepts the session.
    /// </summary>
    public async Task CheckUim(string activationCode)
    {
        try
        {
            if (!GetUniqueIdAndApiAddress(activationCode, out _, out string apiAddress))
            {
                Log.Warning("UimService. CheckUim. Activation code cannot be decoded.");
                IsUimActive = false;
                return;
            }

            await _signalRClient.Configure(apiAddress);
            if (!await _signalRClient.Connect())
            {
                Log.Warning("UimService. CheckUim. Cannot connect to {apiAddress}.", apiAddress);
                IsUimActive = false;
                return;
            }

            var sessionResult = await _signalRClient.OpenSession(Environment.MachineName, activationCode);
            IsUimActive = sessionResult == "OK";
            Log.Information("UimService. CheckUim. OpenSession result: {sessionResult}. IsUimActive: {IsUimActive}.", sessionResult, IsUimActive);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "UimService. CheckUim. Error.");
            IsUimActive = false;
        }
    }
}
