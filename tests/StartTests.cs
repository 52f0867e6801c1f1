using System;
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

    [Fact]
    public void ConfigFromBeforeVersion2HasInvincibleForcedOffOnceThenAManualChoiceIsKept()
    {
        World.Start(config: "[General]\nConfigVersion = 1\n\n[Seeker]\nInvincible = true\n");
        string cfg = File.ReadAllText(World.ConfigFile);
        Assert.Contains("Invincible = false\n", cfg);
        Assert.Contains("ConfigVersion = 2\n", cfg);

        // the player turns it on by hand afterwards: the stored version 2 keeps that
        World.Start(config: cfg.Replace("Invincible = false", "Invincible = true"));
        Assert.Contains("Invincible = true\n", File.ReadAllText(World.ConfigFile));
        Assert.True(Plugin.SeekerInvincible.Value);
    }

    class Holder { public Exception Error; public float? Scale { get; set; } }

    // Compat.Set writes a value that the member's type already holds as it is, as a field or a
    // property: a subclass, or a plain value into a nullable.
    [Fact]
    public void CompatSetsAValueTheMemberCanHoldAsItIs()
    {
        var h = new Holder();
        Assert.True(Compat.Set(h, "Error", new ArgumentException("x")));
        Assert.True(Compat.Set(h, "Scale", 2f));
        Assert.Equal("x", h.Error.Message);
        Assert.Equal(2f, h.Scale);
    }
}
