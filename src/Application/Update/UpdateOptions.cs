namespace MocraEngine.Application.Update;

public sealed class UpdateOptions
{
    /// <summary>
    /// Absolute URI of the update manifest. Unset by default, which leaves update checks
    /// unconfigured.
    /// </summary>
    public string? ManifestUri { get; init; }

    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(10);

    public long MaxPayloadBytes { get; init; } = 64 * 1024;
}
