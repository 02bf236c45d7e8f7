/*
 * Carries the result of one update check as an immutable value that can only be built through its
 * three factories. Failed keeps just the current version and a message. UpToDate and
 * UpdateAvailable take the latest version, manifest and release URI and leave the message null, so
 * callers can rely on those three being set whenever the outcome is not Failed.
 */
namespace MocraEngine.Application.Update;

public sealed class UpdateCheckResult
{
    /// <summary>
    /// Private, so every instance comes from a factory and its nullable fields always match its
    /// outcome.
    /// </summary>
    private UpdateCheckResult(
        UpdateCheckOutcome outcome,
        Version currentVersion,
        Version? latestVersion,
        UpdateManifest? manifest,
        Uri? releaseUri,
        string? failureMessage)
    {
        Outcome = outcome;
        CurrentVersion = currentVersion;
        LatestVersion = latestVersion;
        Manifest = manifest;
        ReleaseUri = releaseUri;
        FailureMessage = failureMessage;
    }

    public UpdateCheckOutcome Outcome { get; }

    public Version CurrentVersion { get; }

    /// <summary>
    /// Null when the check failed.
    /// </summary>
    public Version? LatestVersion { get; }

    public UpdateManifest? Manifest { get; }

    public Uri? ReleaseUri { get; }

    /// <summary>
    /// Set only when the check failed.
    /// </summary>
    public string? FailureMessage { get; }

    public static UpdateCheckResult Failed(Version currentVersion, string failureMessage) =>
        new(UpdateCheckOutcome.Failed, currentVersion, null, null, null, failureMessage);

    public static UpdateCheckResult UpToDate(Version currentVersion, Version latestVersion, UpdateManifest manifest, Uri releaseUri) =>
        new(UpdateCheckOutcome.UpToDate, currentVersion, latestVersion, manifest, releaseUri, null);

    public static UpdateCheckResult UpdateAvailable(Version currentVersion, Version latestVersion, UpdateManifest manifest, Uri releaseUri) =>
        new(UpdateCheckOutcome.UpdateAvailable, currentVersion, latestVersion, manifest, releaseUri, null);
}
