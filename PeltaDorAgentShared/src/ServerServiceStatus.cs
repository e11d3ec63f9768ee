/*
 * Server service states; Unknown, being first, is the enum's default zero value.
 */
namespace PeltaDor.Agent.Shared
{
    public enum ServerServiceStatus
    {
        Unknown,
        Running,
        NotResponding,
        ServiceRunningHttpIssue,
        Stopped,
        Starting,
        Stopping,
        NotInstalled,
        Error
    }
}
