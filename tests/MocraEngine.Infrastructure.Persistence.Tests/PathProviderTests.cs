using MocraEngine.Infrastructure.Persistence.Paths;

namespace MocraEngine.Infrastructure.Persistence.Tests;

public sealed class PathProviderTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    public void NoCustomFolderFallsBackToLocalApplicationData(string? customBaseDirectory)
    {
        var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MocraEngine");

        Assert.Equal(expected, new DefaultPersistencePathProvider(customBaseDirectory).GetBaseDirectory());
    }

    [Fact]
    public void CustomFolderIsUsedAsGiven()
    {
        var provider = new DefaultPersistencePathProvider("data/here");

        Assert.Equal("data/here", provider.GetBaseDirectory());
        Assert.Equal(Path.Combine("data/here", "config", "settings.json"), provider.GetSettingsFilePath());
    }
}
