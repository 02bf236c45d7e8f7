namespace MocraEngine.Infrastructure.Persistence.Dtos;

/// <summary>
/// The profiles file as stored on disk.
/// </summary>
public sealed class ProfilesEnvelopeDto
{
    public int SchemaVersion { get; set; }

    public List<ProfileDto> Profiles { get; set; } = [];
}
