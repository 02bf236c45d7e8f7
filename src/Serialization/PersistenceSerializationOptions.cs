using System.Text.Json;

namespace MocraEngine.Infrastructure.Persistence.Serialization;

public static class PersistenceSerializationOptions
{
    /// <summary>
    /// camelCase names, so the stored version is read as "schemaVersion", and indented output.
    /// </summary>
    public static JsonSerializerOptions Default { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
}
