/*
 * Exposes the version of the running application as a Version value.
 */
namespace MocraEngine.Application.Update;

public interface IApplicationVersionProvider
{
    Version CurrentVersion { get; }
}
