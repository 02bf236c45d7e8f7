namespace MocraEngine.Domain.Profiles;

/// <summary>
/// The stored profiles.
/// </summary>
public sealed record ProfilesEnvelope(IReadOnlyList<Profile> Profiles)
{
    public static ProfilesEnvelope CreateDefault() => new(Array.Empty<Profile>());
}
