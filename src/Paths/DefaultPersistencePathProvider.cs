/*
 * Resolves the settings and profile file locations under one base directory, which is chosen in
 * the constructor and fixed for the life of the instance.
 */
using System;
using System.IO;

namespace MocraEngine.Infrastructure.Persistence.Paths;

/// <summary>
/// Standard file path provider. Resolves host-independent relative locations inside %LOCALAPPDATA%\MocraEngine.
/// </summary>
public sealed class DefaultPersistencePathProvider : IPersistencePathProvider
{
    private readonly string _baseDirectory;

    public DefaultPersistencePathProvider(string? customBaseDirectory = null)
    {
        // A null, empty or whitespace argument falls back to a MocraEngine folder under the user's
        // local application data. For example, passing "   " gives that default rather than a
        // relative path.
        _baseDirectory = string.IsNullOrWhiteSpace(customBaseDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MocraEngine")
            : customBaseDirectory;
    }

    public string GetBaseDirectory()
    {
        return _baseDirectory;
    }

    public string GetProfilesFilePath()
    {
        return Path.Combine(_baseDirectory, "profiles", "profiles.json");
    }

    public string GetSettingsFilePath()
    {
        return Path.Combine(_baseDirectory, "config", "settings.json");
    }
}
