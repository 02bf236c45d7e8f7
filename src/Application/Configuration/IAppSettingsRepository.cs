/*
 * Declares the storage contract for the settings envelope: test for a stored copy, load it, and
 * save it.
 */
using MocraEngine.Domain.Configuration;

namespace MocraEngine.Application.Configuration;

public interface IAppSettingsRepository
{
    Task<bool> ExistsAsync(CancellationToken ct = default);

    Task<SettingsEnvelope> LoadSettingsAsync(CancellationToken ct = default);

    Task SaveSettingsAsync(SettingsEnvelope envelope, CancellationToken ct = default);
}
