/*
 * Three operation kinds, each with an explicit number so its integer value stays fixed.
 */
namespace PeltaDor.Agent.Shared
{
    public enum UimOperationType
    {
        Activate = 0,
        Deactivate = 1,
        StatusCheck = 2
    }
}
