namespace MocraEngine.Infrastructure.Persistence.Dtos;

/// <summary>
/// The settings file as stored on disk.
/// </summary>
public sealed class SettingsEnvelopeDto
{
    public int SchemaVersion { get; set; }

    public Guid ActiveProfileId { get; set; }
}
