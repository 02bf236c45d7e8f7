using MocraEngine.Domain.Profiles;

namespace MocraEngine.Domain.Configuration;

/// <summary>
/// The stored application settings.
/// </summary>
public sealed record SettingsEnvelope(ProfileId ActiveProfileId)
{
    public static SettingsEnvelope CreateDefault(ProfileId activeProfileId) => new(activeProfileId);
}
