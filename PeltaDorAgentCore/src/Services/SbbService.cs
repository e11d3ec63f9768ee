using Serilog;

namespace PeltaDor.Agent.Core.Services;

/// <summary>
/// The signing service whose state the tray shows on its "e-İmza Kartı" card. Status uses the
/// tray's codes: 0 unknown, 1 started, 2 running, 3 stopped.
/// </summary>
public class SbbService
{
    public int Status { get; private set; } = 0;
    public string StatusString { get; private set; } = "Bilinmiyor";

    public void Start()
    {
        SetStatus(2, "Çalışıyor");
    }

    public void Stop()
    {
        SetStatus(3, "Durduruldu");
    }

    private void SetStatus(int status, string statusString)
    {
        Status = status;
        StatusString = statusString;
        Log.Information("SbbService. SetStatus. Status={Status} StatusString={StatusString}", status, statusString);
    }
}
