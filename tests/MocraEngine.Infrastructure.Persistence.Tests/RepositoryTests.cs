/*
 * Exercises the two JSON repositories against a fresh temporary folder for each test. The cases
 * cover save-then-load round trips through a second instance, and damaged or unversioned files
 * that are renamed aside while defaults are returned. They also cover files from a newer schema,
 * which are neither touched nor overwritten, and cancellation during a load. Helpers write raw
 * file content at the provider's paths and wrap a load so the same repository instance can save
 * afterwards. A wrapping path provider fires cancellation at the moment a file path is requested.
 */
using MocraEngine.Domain.Configuration;
using MocraEngine.Domain.Profiles;
using MocraEngine.Infrastructure.Persistence.Paths;
using MocraEngine.Infrastructure.Persistence.Repositories;

namespace MocraEngine.Infrastructure.Persistence.Tests;

public sealed class RepositoryTests : IDisposable
{
    /// <summary>
    /// Text form of Guid.Empty; ProfileId rejects it, so a settings file holding it is expected to
    /// be moved aside as corrupt.
    /// </summary>
    private const string EmptyGuid = "00000000-0000-0000-0000-000000000000";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty temporary folder,
    /// which Dispose removes together with any backups.
    /// </summary>
    private readonly string _baseDirectory = Directory.CreateTempSubdirectory("mocra-").FullName;
    private readonly DefaultPersistencePathProvider _paths;

    public RepositoryTests() => _paths = new DefaultPersistencePathProvider(_baseDirectory);

    public void Dispose() => Directory.Delete(_baseDirectory, recursive: true);

    [Fact]
    public async Task SettingsSaveThenLoadRoundTripsTheActiveProfile()
    {
        // Exists is checked before the first save, so the folder is known to hold no settings file
        // yet.
        using var repository = new JsonAppSettingsRepository(_paths);
        Assert.False(await repository.ExistsAsync());
        var active = ProfileId.New();

        await repository.SaveSettingsAsync(SettingsEnvelope.CreateDefault(active));

        Assert.True(File.Exists(Path.Combine(_baseDirectory, "config", "settings.json")));
        // A second instance reads the file, so the round trip cannot come from anything the writer
        // holds in memory.
        using var reader = new JsonAppSettingsRepository(_paths);
        Assert.Equal(active, (await reader.LoadSettingsAsync()).ActiveProfileId);
    }

    [Fact]
    public async Task ProfilesSaveThenLoadRoundTripsIdsAndNames()
    {
        using var repository = new JsonProfileRepository(_paths);
        // Record equality on Profile and ProfileId lets the loaded list be compared with the saved
        // array by id and name, in order.
        Profile[] profiles = [new(ProfileId.New(), "Work"), new(ProfileId.New(), "Games")];

        await repository.SaveProfilesAsync(new ProfilesEnvelope(profiles));

        Assert.True(File.Exists(Path.Combine(_baseDirectory, "profiles", "profiles.json")));
        using var reader = new JsonProfileRepository(_paths);
        Assert.Equal(profiles, (await reader.LoadProfilesAsync()).Profiles);
    }

    /// <summary>
    /// The corrupt cases are unparseable text or values the mapping rejects; for example, a missing
    /// profile id leaves ProfileDto.Id at Guid.Empty, which ProfileId refuses. The unversioned
    /// cases are text that parses but has no usable int schemaVersion: a missing field, 1.5, a bare
    /// array, or 5000000000, which exceeds int.MaxValue 2147483647.
    /// </summary>
    [Theory]
    [InlineData("settings", "", "corrupt")]
    [InlineData("settings", "{ \"schemaVersion\": 1,", "corrupt")]
    [InlineData("settings", "{ \"activeProfileId\": \"6a1f3c52-8a43-4f0e-9d3b-2f4f7d5a9e10\" }", "unversioned")]
    [InlineData("settings", "{ \"schemaVersion\": 1, \"activeProfileId\": \"" + EmptyGuid + "\" }", "corrupt")]
    [InlineData("settings", "{ \"schemaVersion\": 1.5, \"activeProfileId\": \"6a1f3c52-8a43-4f0e-9d3b-2f4f7d5a9e10\" }", "unversioned")]
    [InlineData("profiles", "", "corrupt")]
    [InlineData("profiles", "[ 1, 2", "corrupt")]
    [InlineData("profiles", "[ { \"id\": \"6a1f3c52-8a43-4f0e-9d3b-2f4f7d5a9e10\" } ]", "unversioned")]
    [InlineData("profiles", "{ \"schemaVersion\": 1, \"profiles\": [ { \"name\": \"No id\" } ] }", "corrupt")]
    [InlineData("profiles", "{ \"schemaVersion\": 5000000000, \"profiles\": [] }", "unversioned")]
    public async Task BadFileIsMovedAsideAndDefaultsAreReturned(string kind, string content, string suffix)
    {
        var path = WriteFile(kind, content);

        await LoadAsync(kind);

        // The original path must be gone and its folder must hold only the backup, so the file was
        // renamed rather than copied.
        Assert.False(File.Exists(path));
        var backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        // The backup name ends in .json, the suffix and a UTC stamp of eight digits, T, six digits
        // and Z; the doubled braces become literal quantifier braces in the interpolated string.
        Assert.Matches($@"\.json\.{suffix}\.\d{{8}}T\d{{6}}Z$", backup);
        // The backup must match the written text exactly, so the bad content is kept for
        // inspection.
        Assert.Equal(content, File.ReadAllText(backup));
    }

    /// <summary>
    /// Schema version 2 is above the version 1 the mapping writes. The file must stay unchanged and
    /// without a backup, even after a save through the instance that loaded it.
    /// </summary>
    [Theory]
    [InlineData("settings", "{ \"schemaVersion\": 2, \"activeProfileId\": \"6a1f3c52-8a43-4f0e-9d3b-2f4f7d5a9e10\" }")]
    [InlineData("profiles", "{ \"schemaVersion\": 2, \"profiles\": [] }")]
    public async Task NewerSchemaIsLeftUntouchedAndLaterSavesWriteNothing(string kind, string content)
    {
        var path = WriteFile(kind, content);

        var saveFromSameInstance = await LoadAsync(kind);
        await saveFromSameInstance();

        Assert.Equal(content, File.ReadAllText(path));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Theory]
    [InlineData("settings")]
    [InlineData("profiles")]
    public async Task LoadCancelledWhileReadingThrowsAndLeavesTheFile(string kind)
    {
        // This content would otherwise load, so only the cancellation fired by the path provider
        // can make the load throw.
        var path = WriteFile(kind, "{ \"schemaVersion\": 1 }");
        using var cancellation = new CancellationTokenSource();
        var paths = new CancellingPathProvider(_paths, cancellation);

        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => kind == "settings"
            ? new JsonAppSettingsRepository(paths).LoadSettingsAsync(cancellation.Token)
            : new JsonProfileRepository(paths).LoadProfilesAsync(cancellation.Token));

        // A cancelled load must not move the file aside.
        Assert.True(File.Exists(path));
    }

    private string WriteFile(string kind, string content)
    {
        var path = kind == "settings" ? _paths.GetSettingsFilePath() : _paths.GetProfilesFilePath();
        // The folder is created first, since config or profiles does not yet exist in the fresh
        // temporary folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Loads through a new repository, expecting defaults, and returns a save on that same instance.
    /// </summary>
    private async Task<Func<Task>> LoadAsync(string kind)
    {
        if (kind == "settings")
        {
            var settings = new JsonAppSettingsRepository(_paths);
            // The settings result is not checked; only the profiles branch asserts the defaults,
            // an empty list.
            await settings.LoadSettingsAsync();
            // Both saves use a new id, so any write would change the file the caller compares
            // against.
            return () => settings.SaveSettingsAsync(SettingsEnvelope.CreateDefault(ProfileId.New()));
        }

        var profiles = new JsonProfileRepository(_paths);
        Assert.Empty((await profiles.LoadProfilesAsync()).Profiles);
        return () => profiles.SaveProfilesAsync(new ProfilesEnvelope([new Profile(ProfileId.New(), "Other")]));
    }

    /// <summary>
    /// Cancels the token when a file path is asked for, which the repositories do after taking
    /// their lock and before reading.
    /// </summary>
    private sealed class CancellingPathProvider(IPersistencePathProvider inner, CancellationTokenSource cancellation)
        : IPersistencePathProvider
    {
        public string GetBaseDirectory() => inner.GetBaseDirectory();

        public string GetProfilesFilePath() => Cancel(inner.GetProfilesFilePath());

        public string GetSettingsFilePath() => Cancel(inner.GetSettingsFilePath());

        private string Cancel(string path)
        {
            // Cancels the same source whose token the test passes to the load, so the token is
            // already cancelled when the path is returned.
            cancellation.Cancel();
            return path;
        }
    }
}
