/*
 * Lists the three update check outcomes; Failed is the zero default value.
 */
namespace MocraEngine.Application.Update;

public enum UpdateCheckOutcome
{
    Failed,
    UpToDate,
    UpdateAvailable
}
