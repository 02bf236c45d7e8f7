/*
 * Drives HttpUpdateCheckService through a stub HttpMessageHandler that returns scripted responses
 * and counts requests, so no network is used. The cases cover newer and equal versions, endpoint
 * checks that must fail before any request, a non-success status, oversized payloads, invalid
 * manifests and a timeout. They also check that concurrent calls share one task and one request.
 * Failures are matched by their exact FailureMessage text.
 */
using System.Net;
using MocraEngine.Application.Update;
using MocraEngine.Infrastructure.Persistence.Update;

namespace MocraEngine.Infrastructure.Persistence.Tests;

public sealed class UpdateCheckServiceTests
{
    /// <summary>
    /// A plain http loopback address. The passing cases use it, while an http address on another
    /// host is expected to fail as needing HTTPS.
    /// </summary>
    private const string ManifestUri = "http://127.0.0.1/manifest.json";
    /// <summary>
    /// Expectations are built from the version the assembly provider reports, so they follow the
    /// test host's own version.
    /// </summary>
    private static readonly Version Current = new AssemblyApplicationVersionProvider().CurrentVersion;
    /// <summary>
    /// Bumping the minor gives a version above Current: with Current 1.2.3, Newer is "1.3.0".
    /// </summary>
    private static readonly string Newer = $"{Current.Major}.{Current.Minor + 1}.0";

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON and uses doubled braces for holes.
    /// releaseName carries its own trailing comma, so passing an empty string drops that field and
    /// still leaves valid JSON.
    /// </summary>
    private static string Manifest(
        string latestVersion,
        int schemaVersion = 1,
        string releaseUrl = "https://127.0.0.1/releases/latest",
        string releaseName = "\"releaseName\": \"Spring\",") =>
        $$"""
        { "schemaVersion": {{schemaVersion}}, "latestVersion": "{{latestVersion}}", {{releaseName}}
          "releaseNotes": "Fixes.", "publishedAtUtc": "2026-11-30T12:00:00Z", "releaseUrl": "{{releaseUrl}}" }
        """;

    [Fact]
    public async Task NewerLatestVersionIsReportedAsAvailable()
    {
        var service = Service(Respond(Manifest(Newer)), out _);

        var result = await service.CheckForUpdatesAsync();

        Assert.Equal(UpdateCheckOutcome.UpdateAvailable, result.Outcome);
        Assert.Equal(Version.Parse(Newer), result.LatestVersion);
        Assert.Equal("Spring", result.Manifest!.ReleaseName);
        // ReleaseUri is expected to be the manifest's releaseUrl parsed into a Uri.
        Assert.Equal(new Uri("https://127.0.0.1/releases/latest"), result.ReleaseUri);
    }

    [Fact]
    public async Task SameVersionIsUpToDate()
    {
        // ToString(3) gives three components, for example 1.2.3, the same form Newer uses.
        var service = Service(Respond(Manifest(Current.ToString(3))), out _);

        Assert.Equal(UpdateCheckOutcome.UpToDate, (await service.CheckForUpdatesAsync()).Outcome);
    }

    [Theory]
    [InlineData(null, "Update service is not configured.")]
    [InlineData("http://updates.example.com/manifest.json", "Update service endpoint requires HTTPS.")]
    public async Task BadEndpointFailsBeforeAnyRequest(string? manifestUri, string message)
    {
        // The handler would answer with a valid newer manifest, so the failure must come from the
        // endpoint check, and a Requests count of 0 shows nothing was sent.
        var service = Service(Respond(Manifest(Newer)), out var handler, new UpdateOptions { ManifestUri = manifestUri });

        var result = await service.CheckForUpdatesAsync();

        Assert.Equal(message, result.FailureMessage);
        Assert.Equal(0, handler.Requests);
    }

    [Fact]
    public async Task NonSuccessStatusFails()
    {
        // A 503 with no body; the expected message is fixed text rather than the status code.
        var service = Service((_, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)), out _);

        Assert.Equal("Update service unavailable.", (await service.CheckForUpdatesAsync()).FailureMessage);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PayloadOverTheLimitFailsWithOrWithoutContentLength(bool sendContentLength)
    {
        var service = Service(
            (_, _) =>
            {
                // The body is the manifest plus 20,000 spaces, double the 10,000-byte limit, so it
                // must fail whatever the JSON holds.
                var response = new HttpResponseMessage { Content = new StringContent(Manifest(Newer) + new string(' ', 20_000)) };
                if (!sendContentLength)
                {
                    // StringContent supplies Content-Length on its own, so clearing it means the
                    // limit must hold while the body is read, not only from the header.
                    response.Content.Headers.ContentLength = null;
                }

                return Task.FromResult(response);
            },
            out _,
            new UpdateOptions { ManifestUri = ManifestUri, MaxPayloadBytes = 10_000 });

        Assert.Equal("Update manifest payload exceeds maximum allowed size.", (await service.CheckForUpdatesAsync()).FailureMessage);
    }

    [Theory]
    [InlineData(2, "1.0.0", "https://127.0.0.1/r", "\"releaseName\": \"Spring\",", "Unsupported manifest schema version.")]
    [InlineData(1, "9.0.0", "https://127.0.0.1/r", "", "Invalid update information received.")]
    [InlineData(1, "nine", "https://127.0.0.1/r", "\"releaseName\": \"Spring\",", "Invalid update information received.")]
    [InlineData(1, "9.0.0", "http://downloads.example.com/r", "\"releaseName\": \"Spring\",", "Invalid update release URL.")]
    public async Task InvalidManifestFails(int schemaVersion, string latestVersion, string releaseUrl, string releaseName, string message)
    {
        var service = Service(Respond(Manifest(latestVersion, schemaVersion, releaseUrl, releaseName)), out _);

        var result = await service.CheckForUpdatesAsync();

        Assert.Equal(UpdateCheckOutcome.Failed, result.Outcome);
        Assert.Equal(message, result.FailureMessage);
    }

    [Fact]
    public async Task SlowServerTimesOut()
    {
        var service = Service(
            async (_, ct) =>
            {
                // The handler waits until its token is cancelled, so only the 100 ms timeout can
                // end the call.
                await Task.Delay(Timeout.Infinite, ct);
                return new HttpResponseMessage();
            },
            out _,
            new UpdateOptions { ManifestUri = ManifestUri, Timeout = TimeSpan.FromMilliseconds(100) });

        Assert.Equal("Request timed out.", (await service.CheckForUpdatesAsync()).FailureMessage);
    }

    [Fact]
    public async Task ConcurrentChecksShareOneRequest()
    {
        // Holds the response back until both calls have started, so the second call finds the
        // first still running.
        var release = new TaskCompletionSource();
        var service = Service(
            async (_, _) =>
            {
                await release.Task;
                return new HttpResponseMessage { Content = new StringContent(Manifest(Newer)) };
            },
            out var handler);

        var first = service.CheckForUpdatesAsync();
        var second = service.CheckForUpdatesAsync();
        release.SetResult();

        // The second call must return the very same Task object, and the handler must count a
        // single request.
        Assert.Same(first, second);
        Assert.Equal(UpdateCheckOutcome.UpdateAvailable, (await first).Outcome);
        Assert.Equal(1, handler.Requests);
    }

    /// <summary>
    /// The response has the default 200 status and the given body.
    /// </summary>
    private static Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> Respond(string body) =>
        (_, _) => Task.FromResult(new HttpResponseMessage { Content = new StringContent(body) });

    private static HttpUpdateCheckService Service(
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> respond,
        out Handler handler,
        UpdateOptions? options = null)
    {
        handler = new Handler(respond);
        // No version provider or logger is passed, and the options default to the loopback
        // manifest URI.
        return new HttpUpdateCheckService(new HttpClient(handler), options ?? new UpdateOptions { ManifestUri = ManifestUri });
    }

    private sealed class Handler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> respond) : HttpMessageHandler
    {
        /// <summary>
        /// A public field, so Interlocked.Increment can take it by ref and count concurrent
        /// requests exactly.
        /// </summary>
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Requests);
            return respond(request, cancellationToken);
        }
    }
}
