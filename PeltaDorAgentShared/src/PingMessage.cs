namespace PeltaDor.Agent.Shared;

/// <summary>
/// The Core's state as the tray shows it. The Core answers every request with one and also sends
/// one every few seconds while the tray is connected.
/// </summary>
public class PingMessage
{
    public string MessageType { get; set; } = "Ping";
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Tray codes: 0 unknown, 1 started, 2 running, 3 stopped. The tray ignores a ping with 0.
    /// </summary>
    public int SbbServiceStatus { get; set; }
    public string SbbServiceStatusString { get; set; } = "";
    public string CoreVersion { get; set; } = "";
    public bool? IsCoreLatestVersion { get; set; }
    public string SignerAppVersionResultSignerAgentWindowsUrl { get; set; } = "";
    public bool? IsUimActive { get; set; }
    public string UimStatusText { get; set; } = "";
    public string UimActivationCode { get; set; } = "";
    public string UimApiUrl { get; set; } = "";
    public string UimUniqueId { get; set; } = "";
}
