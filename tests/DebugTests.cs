/*
 * Drives the test-mode round, the F7 debug menu and the animation tuner through simulated keys,
 * clicks and sliders, then checks the result on screen, in the players' state or in scene objects.
 * TestRound starts from TestCfg, which turns test mode on and skips both the monster choice and
 * the item pick, so the F8 menu's START leads straight to the hunt. Every test begins with
 * World.Start; the tuner test also clears AnimProfiles' cached tuning by reflection before each
 * start, so the tuning file is read again.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HideAndSeekMonster;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Test mode, the F7 debug menu and the animation tuner.
public class DebugTests
{
    /// <summary>
    /// Appended to by a test's own config, so a later section can add keys without repeating these.
    /// </summary>
    const string TestCfg = "[Test]\nTestMode = true\n[Round]\nSeekerChoosesMonster = false\nPickSeconds = 0\n";

    /// <summary>
    /// Searched afresh on each read, so a count taken after a spawn or a removal reflects it.
    /// </summary>
    static TestDummy[] Dummies => Object.FindObjectsOfType<TestDummy>();
    static Vector3 Truck => TruckSafetySpawnPoint.instance.transform.position;

    // A test round as Tick, hunting.
    static HideAndSeekManager TestRound(string cfg = "")
    {
        // Any extra config is appended after TestCfg, so a test can add sections such as [Seeker].
        var m = World.Start(config: TestCfg + cfg);
        World.Key("F8");
        World.Click("Tick");
        World.Click("START");
        // After four seconds the helper asserts the hunt has begun, so every caller starts out
        // hunting.
        World.Wait(4f);
        Assert.Equal(Phase.Hunting, m.Phase);
        return m;
    }

    [Fact]
    public void TestModeRoundHasDummyHidersAndTestKeys()
    {
        // The long range and the damage of 200 let one swing kill both dummies in reach.
        var m = TestRound("[Seeker]\nAttackRange = 6\nAttackDamage = 200\n");
        Assert.Same(World.Me, m.Seeker);
        // A test round spawns four dummies as hiders, and the local player is the seeker.
        Assert.Equal(4, Dummies.Length);
        Assert.Contains("Monster: Tick  (27/29)", World.Screen);
        // F9 moves to the next monster in the catalog; with Shift held it steps back, so Trudge
        // (28/29) returns to Tick (27/29).
        World.Key("F9");
        Assert.Contains("Monster: Trudge  (28/29)", World.Screen);
        InputSim.Hold("LeftShift", 0.1f);
        World.Key("F9");
        Assert.Contains("Monster: Tick  (27/29)", World.Screen);
        // F10 adds one dummy to the four, in reach of the attack below.
        World.Key("F10");
        Assert.Equal(5, Dummies.Length);
        World.Key("leftButton");
        World.Wait(0.2f);
        Assert.Contains("Kills: 2", World.Screen);          // the new dummy and the ring's front one
        Assert.Equal(2, Dummies.Count(d => d.Dead));
        // F11 leaves test mode, which removes its screen label.
        World.Key("F11");
        Assert.DoesNotContain("TEST MODE", World.Screen);
    }

    [Fact]
    public void DebugMenuRevivesHealsAndGathersPlayers()
    {
        World.Start(2);
        var other = GameStandIn.Players[1];
        // Both players die first, so the revive button has someone to bring back.
        World.Me.PlayerDeath(-1);
        other.PlayerDeath(-1);
        World.Key("F7");
        World.Click("Revive all");
        Assert.False(World.Me.deadSet);
        Assert.False(other.deadSet);
        // Waited past 1.5 s so that the delayed heal has landed.
        World.Wait(2f);
        Assert.Equal(100, World.Me.playerHealth.health);    // the heal 1.5 s after the revive
        World.Me.playerHealth.Hurt(30, false);
        World.Click("Heal all");
        Assert.Equal(100, World.Me.playerHealth.health);
        // The player is moved well away first, so the closeness check below can only pass if the
        // button teleported them.
        GameStandIn.Move(World.Me, new Vector3(12f, 0f, 9f));
        World.Click("Everyone to truck");
        World.Wait(1f);
        // After one second the player must stand within 1.5 m of the truck spawn point.
        Assert.True(Vector3.Distance(World.Me.transform.position, Truck) < 1.5f);
    }

    [Fact]
    public void DebugMenuSkipsHidingResetsCooldownsAndAborts()
    {
        // No test mode here, so a real second player hides and the round stays in the hiding phase
        // until it is skipped.
        var m = World.Start(2, "[Round]\nPickSeconds = 0\nSeekerChoosesMonster = false\n");
        World.Key("F8");
        World.Click("Player 1");
        World.Click("START");
        Assert.Equal(Phase.Hiding, m.Phase);
        World.Key("F7");
        World.Click("Skip hiding phase");
        // The menu is closed again before the phase and the screen are read, so the HUD is visible
        // instead of the menu.
        World.Key("F7");
        Assert.Equal(Phase.Hunting, m.Phase);
        World.Key("R");                                     // scan: 20 s cooldown
        World.Wait(0.5f);
        // The scan has a 20 s cooldown; 0.5 s after use the label reads 19.x s.
        Assert.Matches(@"\[label\] 19\.\ds", World.Screen);
        World.Key("F7");
        World.Click("Reset all cooldowns");
        World.Key("F7");
        // Once the cooldowns are reset, no label with a seconds counter is left.
        Assert.DoesNotMatch(@"\[label\] \d+\.\ds", World.Screen);
        World.Key("F7");
        World.Click("Abort round");
        Assert.False(m.RoundActive);
    }

    [Fact]
    public void DebugSkipEndsHidingDuringTheItemPick()
    {
        // Without PickSeconds = 0 the item pick is on, so the skip must end the pick as well as
        // the hiding.
        var m = World.Start(2, "[Round]\nSeekerChoosesMonster = false\n");   // a 60 s pick and free items
        World.Key("F8");
        World.Click("Player 1");
        World.Click("START");
        World.Wait(0.5f);
        Assert.True(m.Picking);
        World.Key("F7");
        World.Click("Skip hiding phase");
        World.Wait(0.5f);
        Assert.Equal(Phase.Hunting, m.Phase);
    }

    [Fact]
    public void DebugMenuSpawnsAndRemovesEnemiesValuablesItemsAndDummies()
    {
        World.Start();
        int enemies = Object.FindObjectsOfType<EnemyParent>().Length;
        int valuables = Object.FindObjectsOfType<ValuableObject>().Length;
        int items = Object.FindObjectsOfType<ItemAttributes>().Length;
        World.Key("F7");
        // Three buttons share this label; the test expects one enemy, one valuable and one item
        // from them.
        for (int i = 0; i < 3; i++) GuiRecorder.Click("Spawn in front of me");   // enemy, valuable, item
        World.Wait(2f);
        // Only growth is required for enemies, while valuables and items must rise by exactly one
        // each.
        Assert.True(Object.FindObjectsOfType<EnemyParent>().Length > enemies);
        Assert.Equal(valuables + 1, Object.FindObjectsOfType<ValuableObject>().Length);
        Assert.Equal(items + 1, Object.FindObjectsOfType<ItemAttributes>().Length);
        World.Click("Kill all enemies");
        // Enemies may still exist as objects, but none may remain spawned.
        Assert.DoesNotContain(Object.FindObjectsOfType<EnemyParent>(), e => e.Spawned);
        World.Click("Spawn dummy");
        Assert.Single(Dummies);
        World.Click("Remove dummies");
        Assert.Empty(Dummies);
        World.Click("Dump clips to log");
        World.Wait(0.1f);
        Assert.Contains("Clips written to the log", World.Screen);
    }

    // A restart starts with no tuning loaded yet.
    static void ForgetLoadedTuning() =>
        typeof(AnimProfiles).GetField("_user", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

    [Fact]
    public void AnimationTunerSavesARoleThatOverridesTheBuiltInAfterARestart()
    {
        ForgetLoadedTuning();
        TestRound();
        // The tuner writes to this file in the config directory, and the second half of the test
        // rewrites it.
        string file = Path.Combine(World.ConfigDir, "HideAndSeekMonster.animations.cfg");
        World.Key("F7");
        World.Click("Animation tuner");
        GuiRecorder.Click("\u25b6");
        // Two arrow clicks move both the role and the clip one step forward.
        World.Click("\u25b6");                             // role idle -> walk, clip walk -> run
        World.Wait(0.05f);
        Assert.Contains("[label] Role: walk", World.Screen);
        Assert.Contains("[label] run (", World.Screen);
        // The three sliders appear in the saved spec in this order: 0.20, 0.80 and 1.50.
        World.Slider(0, 0.2f);
        World.Slider(1, 0.8f);
        World.Slider(2, 1.5f);
        World.Click("Loop");
        World.Click("Preview");
        World.Wait(0.05f);
        Assert.Contains("playing: preview", World.Screen);
        World.Click("Save");
        string saved = File.ReadAllText(file);
        Assert.Contains("tick | walk=run@0.20-0.80*1.50~", saved);
        // Reset removes the tick line from the file, and the monster falls back to the built-in
        // clips for walk.
        World.Click("Reset");
        World.Wait(0.1f);
        Assert.DoesNotContain("tick |", File.ReadAllText(file));
        Assert.Contains("now: walk|move", World.Screen);

        ForgetLoadedTuning();
        // The restart comes after the tuning cache is cleared, and the saved text is written back
        // only after that, so the override must be read when the round builds the monster.
        World.Start(config: TestCfg);
        File.WriteAllText(Path.Combine(World.ConfigDir, "HideAndSeekMonster.animations.cfg"), saved);
        World.Key("F8");
        World.Click("Tick");
        World.Click("START");
        // The profile's walk spec must match the saved text exactly, which shows the file's entry
        // wins over the built-in.
        Assert.Equal("run@0.20-0.80*1.50~", Object.FindObjectsOfType<MonsterVisual>()[0].Profile.Specs["walk"]);
    }
}
