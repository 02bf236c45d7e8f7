namespace MocraEngine.Infrastructure.Persistence.Paths;

/// <summary>
/// Resolves where the persistence files live.
/// </summary>
public interface IPersistencePathProvider
{
    string GetBaseDirectory();

    string GetProfilesFilePath();

    string GetSettingsFilePath();
}
