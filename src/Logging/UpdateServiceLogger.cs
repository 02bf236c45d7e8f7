/*
 * Provides the compile-time generated log methods the update check writes through. Each method is
 * fixed to an event id, a level and a message template, so its placeholders are logged as named
 * structured values. Failures that end the check log at Warning, except cancellation, which logs
 * at Information; the check's progress and final outcomes log at Information or Debug.
 */
using Microsoft.Extensions.Logging;

namespace MocraEngine.Infrastructure.Persistence.Logging;

/// <summary>
/// Generated logging methods for the update check. Event ids 7101 to 7110 are the ones used in
/// this class.
/// </summary>
public static partial class UpdateServiceLogger
{
    /// <summary>
    /// The manifest URI is passed as a string, so the log shows the text exactly as configured.
    /// </summary>
    [LoggerMessage(
        EventId = 7101,
        Level = LogLevel.Information,
        Message = "Update check started against {ManifestUri}.")]
    public static partial void LogCheckStarted(ILogger logger, string manifestUri);

    /// <summary>
    /// Takes no arguments, because joining a running check has nothing to report beyond the event
    /// itself.
    /// </summary>
    [LoggerMessage(
        EventId = 7102,
        Level = LogLevel.Debug,
        Message = "An update check is already running. The caller joins it.")]
    public static partial void LogConcurrentCheckReused(ILogger logger);

    [LoggerMessage(
        EventId = 7103,
        Level = LogLevel.Warning,
        Message = "Update service is not configured: no manifest URI is set.")]
    public static partial void LogUnconfigured(ILogger logger);

    /// <summary>
    /// Reason is free text, so this one event id covers every validation cause.
    /// </summary>
    [LoggerMessage(
        EventId = 7104,
        Level = LogLevel.Warning,
        Message = "Update validation failed: {Reason}")]
    public static partial void LogValidationFailure(ILogger logger, string reason);

    /// <summary>
    /// A double lets a sub-second timeout, such as 100 ms, log as 0.1 rather than 0.
    /// </summary>
    [LoggerMessage(
        EventId = 7105,
        Level = LogLevel.Warning,
        Message = "Update check timed out after {TimeoutSeconds} seconds.")]
    public static partial void LogTimeout(ILogger logger, double timeoutSeconds);

    [LoggerMessage(
        EventId = 7106,
        Level = LogLevel.Information,
        Message = "Update check was cancelled.")]
    public static partial void LogCancelled(ILogger logger);

    [LoggerMessage(
        EventId = 7107,
        Level = LogLevel.Warning,
        Message = "Update check failed to reach the update service: {ErrorMessage}")]
    public static partial void LogNetworkFailure(ILogger logger, string errorMessage);

    /// <summary>
    /// Version, name and URL are all strings here, so they are formatted before they reach the log
    /// call.
    /// </summary>
    [LoggerMessage(
        EventId = 7108,
        Level = LogLevel.Information,
        Message = "Update available: {LatestVersion} ({ReleaseName}) at {ReleaseUrl}.")]
    public static partial void LogUpdateAvailable(ILogger logger, string latestVersion, string releaseName, string releaseUrl);

    [LoggerMessage(
        EventId = 7109,
        Level = LogLevel.Information,
        Message = "Application is up to date at version {CurrentVersion}.")]
    public static partial void LogUpToDate(ILogger logger, string currentVersion);

    /// <summary>
    /// Takes the outcome as text rather than as the enum, next to both version strings.
    /// </summary>
    [LoggerMessage(
        EventId = 7110,
        Level = LogLevel.Debug,
        Message = "Update check completed: current {CurrentVersion}, latest {LatestVersion}, outcome {Outcome}.")]
    public static partial void LogCheckSucceeded(ILogger logger, string currentVersion, string latestVersion, string outcome);
}
