/*
 * Fetches a remote JSON update manifest over HTTP, checks its size, shape, version string and
 * release link, and reports whether it names a newer version than the running one.
 * CheckForUpdatesAsync is the entry point. Under a lock it either hands back a check still in
 * progress or starts a new ExecuteCheckCoreAsync, so overlapping callers share one request and one
 * result. The core method runs a fixed pipeline: URI validation, request, status check,
 * size-capped body read, deserialization, field checks and version comparison. Each failing stage
 * returns a Failed result with a user-facing reason instead of throwing. TryParseSemanticVersion
 * reduces the manifest's version text to a three-part Version for the comparison.
 */
namespace MocraEngine.Infrastructure.Persistence.Update;

using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MocraEngine.Application.Update;
using MocraEngine.Infrastructure.Persistence.Logging;

/// <summary>
/// HTTP-aware service that checks for application updates from a remote JSON manifest.
/// Enforces strict security, validation, and concurrency guidelines.
/// </summary>
public sealed class HttpUpdateCheckService : IUpdateCheckService
{
    /// <summary>
    /// Shared across all instances and calls; case-insensitive matching lets keys such as
    /// "latestVersion" bind to the manifest's properties whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _httpClient;
    private readonly UpdateOptions _options;
    private readonly IApplicationVersionProvider _versionProvider;
    private readonly ILogger<HttpUpdateCheckService> _logger;

    /// <summary>
    /// The most recent check; read and replaced only while holding _lock, so at most one unfinished
    /// check exists per instance.
    /// </summary>
    private Task<UpdateCheckResult>? _activeCheckTask;
    private readonly object _lock = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="HttpUpdateCheckService"/> class.
    /// </summary>
    public HttpUpdateCheckService(
        HttpClient httpClient,
        UpdateOptions? options = null,
        IApplicationVersionProvider? versionProvider = null,
        ILogger<HttpUpdateCheckService>? logger = null)
    {
        // Only the client is required; the other dependencies fall back to a fresh UpdateOptions,
        // an assembly-based version provider and a logger that discards output.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _options = options ?? new UpdateOptions();
        _versionProvider = versionProvider ?? new AssemblyApplicationVersionProvider();
        _logger = logger ?? NullLogger<HttpUpdateCheckService>.Instance;
    }

    /// <summary>
    /// Asynchronously checks for updates. Prevents concurrent execution and dogpiling.
    /// </summary>
    public Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        // The lock makes the test-and-replace of _activeCheckTask atomic, so two callers arriving
        // together cannot both start a request.
        lock (_lock)
        {
            // A completed task is never reused, so the first call after a check finishes always
            // starts a fresh one. A caller that joins a running check gets the first caller's
            // task, and its own cancellationToken has no effect on that task.
            if (_activeCheckTask != null && !_activeCheckTask.IsCompleted)
            {
                UpdateServiceLogger.LogConcurrentCheckReused(_logger);
                return _activeCheckTask;
            }

            // The call runs synchronously, still inside the lock, up to its first await that does
            // not complete at once, so the validation before the request executes under the lock.
            _activeCheckTask = ExecuteCheckCoreAsync(cancellationToken);
            return _activeCheckTask;
        }
    }

    private async Task<UpdateCheckResult> ExecuteCheckCoreAsync(CancellationToken cancellationToken)
    {
        // Read once up front so every result, including early failures, carries the running
        // version.
        var currentVersion = _versionProvider.CurrentVersion;

        if (string.IsNullOrWhiteSpace(_options.ManifestUri))
        {
            UpdateServiceLogger.LogUnconfigured(_logger);
            return UpdateCheckResult.Failed(currentVersion, "Update service is not configured.");
        }

        // Validate manifest endpoint URI
        if (!Uri.TryCreate(_options.ManifestUri, UriKind.Absolute, out var manifestUri) ||
            (!manifestUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
             (!manifestUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
              (!manifestUri.IsLoopback && !manifestUri.Host.StartsWith("192.168.", StringComparison.OrdinalIgnoreCase) && !manifestUri.Host.StartsWith("10.", StringComparison.OrdinalIgnoreCase)))))
        {
            UpdateServiceLogger.LogValidationFailure(_logger, "Update endpoint must use HTTPS.");
            return UpdateCheckResult.Failed(currentVersion, "Update service endpoint requires HTTPS.");
        }

        UpdateServiceLogger.LogCheckStarted(_logger, manifestUri.AbsoluteUri);

        // One timeout budget covers both sending the request and reading the body, since the same
        // linked token is passed to both; whichever of caller cancellation or timeout fires first
        // stops the work.
        using var timeoutCts = new CancellationTokenSource(_options.Timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        HttpResponseMessage response;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, manifestUri);
            // ResponseHeadersRead returns once headers arrive and leaves the body unread, so the
            // size limits below apply before the body is downloaded.
            response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // The filter routes cancellation here only when the timeout fired and the caller's
            // token did not; if both fired, the next handler reports it as a cancellation.
            UpdateServiceLogger.LogTimeout(_logger, _options.Timeout.TotalSeconds);
            return UpdateCheckResult.Failed(currentVersion, "Request timed out.");
        }
        catch (OperationCanceledException)
        {
            UpdateServiceLogger.LogCancelled(_logger);
            return UpdateCheckResult.Failed(currentVersion, "Update check was cancelled.");
        }
        catch (HttpRequestException ex)
        {
            UpdateServiceLogger.LogNetworkFailure(_logger, ex.Message);
            return UpdateCheckResult.Failed(currentVersion, "Network unavailable.");
        }
        catch (Exception ex)
        {
            // Any other exception from SendAsync is logged with its message and turned into a
            // generic failure rather than propagated.
            UpdateServiceLogger.LogNetworkFailure(_logger, ex.Message);
            return UpdateCheckResult.Failed(currentVersion, "Unable to contact update service.");
        }

        // Disposes the response on every return path below, including the early failures.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // Common error codes get fixed messages; any other non-success code, for example
                // 403, becomes "Update service returned HTTP 403."
                var statusReason = response.StatusCode switch
                {
                    System.Net.HttpStatusCode.NotFound => "Update service endpoint not found.",
                    System.Net.HttpStatusCode.TooManyRequests => "Too many requests. Please try again later.",
                    System.Net.HttpStatusCode.InternalServerError or System.Net.HttpStatusCode.BadGateway or System.Net.HttpStatusCode.ServiceUnavailable => "Update service unavailable.",
                    _ => $"Update service returned HTTP {(int)response.StatusCode}."
                };

                UpdateServiceLogger.LogNetworkFailure(_logger, $"HTTP {(int)response.StatusCode}: {statusReason}");
                return UpdateCheckResult.Failed(currentVersion, statusReason);
            }

            // Stream JSON response with strict payload size limit
            if (response.Content.Headers.ContentLength.HasValue &&
                response.Content.Headers.ContentLength.Value > _options.MaxPayloadBytes)
            {
                // A declared Content-Length over the limit is rejected without reading the body. A
                // missing header skips this check and leaves enforcement to the counting loop
                // below.
                UpdateServiceLogger.LogValidationFailure(_logger, $"Content-Length {response.Content.Headers.ContentLength.Value} exceeds max allowed {_options.MaxPayloadBytes} bytes.");
                return UpdateCheckResult.Failed(currentVersion, "Update manifest payload exceeds maximum allowed size.");
            }

            string jsonContent;
            try
            {
                using var stream = await response.Content.ReadAsStreamAsync(linkedCts.Token).ConfigureAwait(false);
                using var limitedStream = new MemoryStream();
                
                var buffer = new byte[8192];
                int bytesRead;
                var totalRead = 0;
                // The count is checked per chunk before copying, so an oversized chunk is never
                // stored. With MaxPayloadBytes 10000 and 8192-byte reads, the second read brings
                // totalRead to 16384 and the method fails having kept only 8192 bytes.
                while ((bytesRead = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), linkedCts.Token).ConfigureAwait(false)) > 0)
                {
                    totalRead += bytesRead;
                    if (totalRead > _options.MaxPayloadBytes)
                    {
                        UpdateServiceLogger.LogValidationFailure(_logger, $"Stream length exceeded {_options.MaxPayloadBytes} bytes.");
                        return UpdateCheckResult.Failed(currentVersion, "Update manifest payload exceeds maximum allowed size.");
                    }
                    
                    limitedStream.Write(buffer, 0, bytesRead);
                }

                // An empty body fails here rather than reaching the JSON parser.
                if (totalRead == 0)
                {
                    UpdateServiceLogger.LogValidationFailure(_logger, "Empty response received.");
                    return UpdateCheckResult.Failed(currentVersion, "Invalid update information received.");
                }

                // Decoding the whole buffer at once avoids splitting multi-byte UTF-8 characters
                // across 8192-byte read boundaries.
                jsonContent = System.Text.Encoding.UTF8.GetString(limitedStream.ToArray());
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                UpdateServiceLogger.LogTimeout(_logger, _options.Timeout.TotalSeconds);
                return UpdateCheckResult.Failed(currentVersion, "Request timed out.");
            }
            catch (OperationCanceledException)
            {
                UpdateServiceLogger.LogCancelled(_logger);
                return UpdateCheckResult.Failed(currentVersion, "Update check was cancelled.");
            }
            catch (Exception ex)
            {
                UpdateServiceLogger.LogNetworkFailure(_logger, ex.Message);
                // Other read errors get their own reason so they can be told apart from a failed
                // connection.
                return UpdateCheckResult.Failed(currentVersion, "Failed to read update manifest.");
            }

            // Deserialize safely
            UpdateManifest? manifest;
            try
            {
                // Any deserialization exception, such as malformed JSON or a value of the wrong
                // type, is turned into a failure by the catch below.
                manifest = JsonSerializer.Deserialize<UpdateManifest>(jsonContent, SerializerOptions);
            }
            catch (Exception ex)
            {
                UpdateServiceLogger.LogValidationFailure(_logger, "JSON parsing error: " + ex.Message);
                return UpdateCheckResult.Failed(currentVersion, "Invalid update information received.");
            }

            if (manifest == null)
            {
                // A body holding only the JSON literal null deserializes without error but yields
                // no object; that case is caught here.
                UpdateServiceLogger.LogValidationFailure(_logger, "Deserialized manifest was null.");
                return UpdateCheckResult.Failed(currentVersion, "Invalid update information received.");
            }

            // Strict schema and field validation
            if (manifest.SchemaVersion != 1)
            {
                // Only schema version 1 is accepted; any other value fails before the remaining
                // fields are inspected.
                UpdateServiceLogger.LogValidationFailure(_logger, $"Unsupported schemaVersion: {manifest.SchemaVersion} (expected 1).");
                return UpdateCheckResult.Failed(currentVersion, "Unsupported manifest schema version.");
            }

            if (string.IsNullOrWhiteSpace(manifest.LatestVersion) ||
                string.IsNullOrWhiteSpace(manifest.ReleaseName) ||
                manifest.ReleaseNotes == null ||
                manifest.PublishedAtUtc == default)
            {
                // Release notes may be an empty string but not null, and a PublishedAtUtc left at
                // its type's default value counts as missing.
                UpdateServiceLogger.LogValidationFailure(_logger, "Manifest missing required non-empty fields.");
                return UpdateCheckResult.Failed(currentVersion, "Invalid update information received.");
            }

            // Semantic version parsing and validation
            if (!TryParseSemanticVersion(manifest.LatestVersion, out var parsedLatestVersion))
            {
                // Malformed means TryParseSemanticVersion rejected the string, for example "v1.2"
                // or a lone "1".
                UpdateServiceLogger.LogValidationFailure(_logger, $"Malformed latestVersion: '{manifest.LatestVersion}'.");
                return UpdateCheckResult.Failed(currentVersion, "Invalid update information received.");
            }

            // Release URL validation
            if (!Uri.TryCreate(manifest.ReleaseUrl, UriKind.Absolute, out var releaseUri) ||
                (!releaseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                 (!releaseUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                  (!releaseUri.IsLoopback && !releaseUri.Host.StartsWith("192.168.", StringComparison.OrdinalIgnoreCase) && !releaseUri.Host.StartsWith("10.", StringComparison.OrdinalIgnoreCase)))))
            {
                // The release link must pass the same scheme and host rule as the manifest
                // endpoint; a null or relative ReleaseUrl fails TryCreate and also lands here.
                UpdateServiceLogger.LogValidationFailure(_logger, $"Invalid or non-HTTPS releaseUrl: '{manifest.ReleaseUrl}'.");
                return UpdateCheckResult.Failed(currentVersion, "Invalid update release URL.");
            }

            // Compare latest vs current
            if (parsedLatestVersion > currentVersion)
            {
                // Only a strictly greater version counts as an update. An equal or older manifest
                // version falls through to UpToDate, and both outcomes carry the parsed version,
                // manifest and release URI.
                UpdateServiceLogger.LogUpdateAvailable(_logger, parsedLatestVersion.ToString(), manifest.ReleaseName, releaseUri.AbsoluteUri);
                UpdateServiceLogger.LogCheckSucceeded(_logger, currentVersion.ToString(), parsedLatestVersion.ToString(), "UpdateAvailable");
                return UpdateCheckResult.UpdateAvailable(currentVersion, parsedLatestVersion, manifest, releaseUri);
            }

            UpdateServiceLogger.LogUpToDate(_logger, currentVersion.ToString());
            UpdateServiceLogger.LogCheckSucceeded(_logger, currentVersion.ToString(), parsedLatestVersion.ToString(), "UpToDate");
            return UpdateCheckResult.UpToDate(currentVersion, parsedLatestVersion, manifest, releaseUri);
        }
    }

    /// <summary>
    /// Safely parses semantic version from latestVersion string (e.g., "1.1.0", "1.2", "1.2.3+hash").
    /// </summary>
    private static bool TryParseSemanticVersion(string versionStr, out Version version)
    {
        // Assigned so the out parameter is set on every false return; callers must ignore it
        // unless the method returns true.
        version = null!;
        if (string.IsNullOrWhiteSpace(versionStr))
        {
            return false;
        }

        // Strip build metadata (+...) and pre-release suffix (-...)
        var clean = versionStr.Trim();

        // Build metadata is cut first, then any pre-release suffix, so "1.2.3-beta+abc" becomes
        // "1.2.3-beta" and then "1.2.3". Because the suffix is discarded, "1.2.3-beta" compares
        // equal to "1.2.3".
        var buildPlusIdx = clean.IndexOf('+');
        if (buildPlusIdx >= 0)
        {
            clean = clean[..buildPlusIdx].Trim();
        }

        var preReleaseIdx = clean.IndexOf('-');
        if (preReleaseIdx >= 0)
        {
            clean = clean[..preReleaseIdx];
        }

        // Version.TryParse needs two to four numeric parts, so "1.2" passes while "1" and "v1.2"
        // fail.
        if (!Version.TryParse(clean, out var parsedVersion))
        {
            return false;
        }

        if (parsedVersion.Major < 0 || parsedVersion.Minor < 0)
        {
            return false;
        }

        version = new Version(parsedVersion.Major, parsedVersion.Minor, Math.Max(0, parsedVersion.Build));
        return true;
    }
}
