/*
 * Message shapes passed between the tray and the Core, plus event data for UIM operations. Each
 * request carries its MessageType string, which the pipe server switches on.
 */
namespace PeltaDor.Agent.Shared;

public class UimActivateRequest
{
    /// <summary>
    /// The default value lets a new instance serialise with the right MessageType without setting
    /// it.
    /// </summary>
    public string MessageType { get; set; } = "UimActivate";
    public string ActivationCode { get; set; } = "";
}

public class UimDeactivateRequest
{
    public string MessageType { get; set; } = "UimDeactivate";
}

public class UimStatusRequest
{
    public string MessageType { get; set; } = "UimStatus";
}

public class UimResponse
{
    public string MessageType { get; set; } = "UimResponse";
}

public class UimOperationEventArgs : EventArgs
{
    public UimOperationType OperationType { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public bool? IsActive { get; set; }
    public string StatusText { get; set; } = "";
}
