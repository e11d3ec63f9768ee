/*
 * Defines SafeUrlType, an enum with two members, TR and KKTC.
 */
namespace PeltaDor.Agent.Core.Types;

public enum SafeUrlType
{
    TR,
    KKTC,
}
