namespace PeltaDor.Agent.Core.Utilities;

/// <summary>
/// What SafeUrlService last did with the safe-URL list: its log lines, a short summary code and
/// the list itself.
/// </summary>
public static class SafeUrlUtil
{
    public static List<string> Log { get; } = new();
    public static string LogSummary { get; set; } = "";
    public static string[] SafeUrls { get; private set; } = Array.Empty<string>();

    public static void Init(string[] safeUrls)
    {
        SafeUrls = safeUrls;
    }
}
