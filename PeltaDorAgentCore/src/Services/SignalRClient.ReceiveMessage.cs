/*
 * Answers the hub's second signing step for the current session. The PIN is checked before any
 * signing, and exactly one result is always sent back through SendMessage.
 */
using System.Text.Json;
using Serilog;

namespace PeltaDor.Agent.Core.Services;

public partial class SignalRClient
{
    /// <summary>
    /// Handles what the hub sends to this agent. Messages of another session are ignored. A
    /// SignStepTwo request is signed and its UimSignerAppSignResult goes back as SignStepTwoResult;
    /// every failure goes into its Error.
    /// </summary>
    private async Task OnReceiveMessage(string sessionId, string messageType, string message)
    {
        // Session ids are compared as text against the value the hub sent with this message.
        if (ServerSessionId?.ToString() != sessionId)
        {
            Log.Warning("SignalRClient. OnReceiveMessage. Message of another session ignored. SessionId: {sessionId}.", sessionId);
            return;
        }

        if (messageType != "SignStepTwo")
        {
            Log.Warning("SignalRClient. OnReceiveMessage. Unknown message type: {messageType}.", messageType);
            return;
        }

        var result = new UimSignerAppSignResult();
        try
        {
            // Deserialised with default options, so property names must match their case exactly.
            // A literal null payload makes the property access below throw, and the general catch
            // turns that into the Error.
            var request = JsonSerializer.Deserialize<UimSignerAppSignRequest>(message)!;
            if (!_signService.ValidatePin(request.UimSetting_CertificateCitizenshipNo ?? "", request.UimPin ?? ""))
            {
                result.Error = "INCORRECT_PIN";
            }
            else
            {
                result.StepTwoResult = _signService.SignStepTwo(request.SignStepOneResult_KeyID ?? "", request.SignStepOneResult_KeySecret ?? "",
                    request.SignStepOneResult_State ?? "", request.UimSetting_PkcsLibrary ?? "", request.UimSetting_Slot, request.UimPin!);
            }
        }
        catch (ApplicationException ex)
        {
            // An ApplicationException's message is returned as it is, without an error log. Other
            // exceptions are logged first, then returned the same way.
            result.Error = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SignalRClient. OnReceiveMessage. SignStepTwo error.");
            result.Error = ex.Message;
        }

        Log.Information("SignalRClient. OnReceiveMessage. SignStepTwo done. Error: {Error}.", result.Error);
        // Sent even when Error is set, so each request gets one reply. Serialisation uses default
        // options, which keep the property names as declared.
        await SendMessage("SignStepTwoResult", JsonSerializer.Serialize(result));
    }
}
