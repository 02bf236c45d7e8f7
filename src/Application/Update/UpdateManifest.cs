namespace MocraEngine.Application.Update;

/// <summary>
/// The JSON document published by the update server.
/// </summary>
public sealed class UpdateManifest
{
    public int SchemaVersion { get; init; }

    public string? LatestVersion { get; init; }

    public string? ReleaseName { get; init; }

    public string? ReleaseNotes { get; init; }

    public DateTimeOffset PublishedAtUtc { get; init; }

    public string? ReleaseUrl { get; init; }
}
