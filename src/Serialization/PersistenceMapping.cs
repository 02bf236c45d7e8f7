using MocraEngine.Domain.Configuration;
using MocraEngine.Domain.Profiles;
using MocraEngine.Infrastructure.Persistence.Dtos;

namespace MocraEngine.Infrastructure.Persistence.Serialization;

/// <summary>
/// Maps between the stored DTOs and the domain envelopes. ToDomain throws when a stored value
/// cannot form a domain value, such as an empty profile id.
/// </summary>
public static class PersistenceMapping
{
    /// <summary>
    /// The only schema version written, and the only one the repositories read.
    /// </summary>
    private const int CurrentSchemaVersion = 1;

    public static SettingsEnvelope ToDomain(SettingsEnvelopeDto dto) =>
        new(new ProfileId(dto.ActiveProfileId));

    public static SettingsEnvelopeDto ToDto(SettingsEnvelope envelope) => new()
    {
        SchemaVersion = CurrentSchemaVersion,
        ActiveProfileId = envelope.ActiveProfileId.Value
    };

    public static ProfilesEnvelope ToDomain(ProfilesEnvelopeDto dto) =>
        new(dto.Profiles.Select(p => new Profile(new ProfileId(p.Id), p.Name)).ToList());

    public static ProfilesEnvelopeDto ToDto(ProfilesEnvelope envelope) => new()
    {
        SchemaVersion = CurrentSchemaVersion,
        Profiles = envelope.Profiles.Select(p => new ProfileDto { Id = p.Id.Value, Name = p.Name }).ToList()
    };
}
