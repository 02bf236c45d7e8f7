/*
 * Runs the library end to end from the command line. A data folder and an optional manifest URL go
 * in, and the path provider and both JSON repositories are built over that folder. The active
 * profile and the profile list are printed, both envelopes are written back as loaded, and one
 * update check runs and prints its outcome.
 */
using Microsoft.Extensions.Logging;
using MocraEngine.Application.Update;
using MocraEngine.Infrastructure.Persistence.Paths;
using MocraEngine.Infrastructure.Persistence.Repositories;
using MocraEngine.Infrastructure.Persistence.Update;

// Loads the settings and profiles from a data folder, saves them back, then checks for updates.
if (args.Length is < 1 or > 2)
{
    // Exit code 2 marks bad usage, meaning zero arguments or more than two; the 0 at the end marks
    // success.
    Console.Error.WriteLine("usage: dotnet run --project example -- <data-folder> [<manifest-url>]");
    return 2;
}

using var loggerFactory = LoggerFactory.Create(builder => builder
    .AddSimpleConsole(options => options.SingleLine = true)
    .SetMinimumLevel(LogLevel.Debug));

var paths = new DefaultPersistencePathProvider(args[0]);
using var settingsRepository = new JsonAppSettingsRepository(paths, loggerFactory.CreateLogger<JsonAppSettingsRepository>());
using var profileRepository = new JsonProfileRepository(paths, loggerFactory.CreateLogger<JsonProfileRepository>());

var settings = await settingsRepository.LoadSettingsAsync();
Console.WriteLine($"Active profile: {settings.ActiveProfileId.Value}");
var profiles = await profileRepository.LoadProfilesAsync();
Console.WriteLine($"Profiles ({profiles.Profiles.Count}):");
foreach (var profile in profiles.Profiles)
{
    Console.WriteLine($"  {profile.Id.Value}  {profile.Name}");
}

await settingsRepository.SaveSettingsAsync(settings);
await profileRepository.SaveProfilesAsync(profiles);

using var httpClient = new HttpClient();
// With no second argument ManifestUri is null, so the check runs unconfigured and reports a
// failure message.
var updateService = new HttpUpdateCheckService(
    httpClient,
    new UpdateOptions { ManifestUri = args.Length > 1 ? args[1] : null },
    logger: loggerFactory.CreateLogger<HttpUpdateCheckService>());
var result = await updateService.CheckForUpdatesAsync();
Console.WriteLine($"Update check: {result.Outcome} (current {result.CurrentVersion})");
// The Manifest! holds because only the Failed factory leaves Manifest null.
Console.WriteLine(result.Outcome == UpdateCheckOutcome.Failed
    ? $"  {result.FailureMessage}"
    : $"  latest {result.LatestVersion}: {result.Manifest!.ReleaseName} at {result.ReleaseUri}");
return 0;
