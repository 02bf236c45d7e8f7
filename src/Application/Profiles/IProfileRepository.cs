/*
 * Declares the storage contract for the profiles envelope: test for a stored copy, load it, and
 * save it.
 */
using MocraEngine.Domain.Profiles;

namespace MocraEngine.Application.Profiles;

public interface IProfileRepository
{
    Task<bool> ExistsAsync(CancellationToken ct = default);

    Task<ProfilesEnvelope> LoadProfilesAsync(CancellationToken ct = default);

    Task SaveProfilesAsync(ProfilesEnvelope envelope, CancellationToken ct = default);
}
