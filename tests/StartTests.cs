using System.IO;
using HideAndSeekMonster;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartBindsConfigAppliesPatchesAndCreatesTheManager()
    {
        var m = World.Start();
        Assert.NotNull(m);
        string cfg = File.ReadAllText(World.ConfigFile);
        Assert.Contains("ConfigVersion = 2", cfg);
        Assert.Contains("Invincible = false", cfg);
        Assert.Contains("MenuKey = F8", cfg);
    }
}
