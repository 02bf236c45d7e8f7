/*
 * Checks how DefaultPersistencePathProvider picks its base folder. An argument of only spaces
 * falls back to a MocraEngine folder under local application data. Any other string is used
 * verbatim, and the settings file sits under config/settings.json below it.
 */
using MocraEngine.Infrastructure.Persistence.Paths;

namespace MocraEngine.Infrastructure.Persistence.Tests;

public sealed class PathProviderTests
{
    [Fact]
    public void WhitespaceFolderFallsBackToLocalApplicationData()
    {
        var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MocraEngine");

        Assert.Equal(expected, new DefaultPersistencePathProvider("   ").GetBaseDirectory());
    }

    [Fact]
    public void CustomFolderIsUsedAsGiven()
    {
        var provider = new DefaultPersistencePathProvider("data/here");

        Assert.Equal("data/here", provider.GetBaseDirectory());
        Assert.Equal(Path.Combine("data/here", "config", "settings.json"), provider.GetSettingsFilePath());
    }
}
