using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeltaDor.Agent.Shared;

/// <summary>
/// Native AOT uyumlu JSON serialization context.
/// Reflection kullanmadan SourceGeneration ile serialize eder.
/// </summary>
[JsonSerializable(typeof(PingMessage))]
[JsonSerializable(typeof(UimActivateRequest))]
[JsonSerializable(typeof(UimDeactivateRequest))]
[JsonSerializable(typeof(UimStatusRequest))]
[JsonSerializable(typeof(UimResponse))]
[JsonSerializable(typeof(UimOperationEventArgs))]
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    WriteIndented = false,
    DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    AllowTrailingCommas = true
)]
public partial class PeltaDorJsonContext : JsonSerializerContext
{
}
