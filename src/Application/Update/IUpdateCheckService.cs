/*
 * Declares one asynchronous update check that yields an UpdateCheckResult and accepts
 * cancellation.
 */
namespace MocraEngine.Application.Update;

public interface IUpdateCheckService
{
    Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default);
}
