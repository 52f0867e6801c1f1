using System.Linq;
using HideAndSeekMonster;
using Photon.Pun;
using UnityEngine;
using Xunit;

// Job 21: each monster's special (F), cast in a test-mode round with the dummies as hiders, or by
// a remote seeker at the local hider.
public class SpecialTests
{
    const string Quick = "[Round]\nHideTime = 5\nPickSeconds = 0\nFreeItem = false\nSeekerChoosesMonster = false\nAfterRound = false\n";
    const string Test = Quick + "[Test]\nTestMode = true\n";

    // A test round as the monster (picked in the menu before START), hunting, the local seeker
    // standing `distance` m in front of Dummy 1 and aiming at it.
    static HideAndSeekManager Hunt(string monster, float distance = 5f)
    {
        var m = World.Start(config: Test);
        World.Key("F8");
        World.Click(monster);
        World.Click("START");
        World.Wait(5.5f);
        Assert.Equal(Phase.Hunting, m.Phase);
        Assert.Equal(monster, Object.FindObjectsOfType<MonsterVisual>().Single().MonsterName);
        GameStandIn.Move(World.Me, Dummy(1).transform.position - Vector3.right * distance);
        Aim(World.Me, Dummy(1).transform.position);
        return m;
    }

    // Turns the local player to the target and tilts the view at its chest, as the mouse would.
    static void Aim(PlayerAvatar me, Vector3 target, float height = 0.9f)
    {
        var to = target - me.transform.position;
        GameStandIn.Move(me, me.transform.position, System.MathF.Atan2(to.x, to.z) * 57.29578f);
        var cam = GameRefs.MainCamera.transform;
        cam.rotation = Quaternion.LookRotation(target + Vector3.up * height - cam.position);
        World.Wait(0.5f);
    }

    static TestDummy Dummy(int n) => Object.FindObjectsOfType<TestDummy>().Single(d => d.DummyName == "Dummy " + n);
    // A stunned dummy turns light blue; its visual floats up while held in zero gravity.
    static bool Stunned(TestDummy d) => d.GetComponentInChildren<Renderer>().material.color == new Color(0.45f, 0.85f, 1f);
    static float Lift(TestDummy d) => d.transform.Find("Visual").localPosition.y;
    static PlayerAvatar P(int i) => GameStandIn.Players[i];

    [Theory]
    [InlineData("Clown", 5f, 0)]          // Laser: 50 every half second in the beam
    [InlineData("Huntsman", 5f, 40)]      // Shot: 60 to the first one on the ray
    [InlineData("Reaper", 1.5f, 0)]       // Sprint: 20 every half second near the monster
    [InlineData("Apex Predator", 1.5f, 0)] // FlyingCharge: 10 every half second
    [InlineData("Robe", 5f, 50)]          // Charge: 50 on contact
    [InlineData("Headman", 5f, 50)]       // Lunge: 50 on contact
    [InlineData("Cleanup Crew", 14f, 50)] // Bomb: rolls, blows up after 4 s for 50
    [InlineData("Spewer", 5f, 50)]        // Puke: 10 a tick for 2.5 s in the cone
    [InlineData("Birthday Boy", 1f, 60)]  // BalloonMines: 40 once armed and touched
    [InlineData("Trudge", 5f, 60)]        // Impulse: 40 at the blast
    [InlineData("Upscream", 5f, 75)]      // Launch: 25
    [InlineData("Tick", 5f, 85)]          // TumbleBash: 15
    public void SpecialHurtsTheDummyInItsReach(string monster, float distance, int hpLeft)
    {
        Hunt(monster, distance);
        var d = Dummy(1);
        World.Key("F");
        World.Wait(6f);
        Assert.Equal(hpLeft, d.Hp);
        Assert.Equal(hpLeft == 0, d.Dead);
    }

    [Theory]
    [InlineData("Mentalist", 5f, true)]     // ZeroGGrab: everyone within 6 m, floating
    [InlineData("Oogly", 2f, false)]        // FlyingGrab: within 4 m
    [InlineData("Heart Hugger", 1f, false)] // NoxiousGas: inside a cloud
    public void SpecialStunsTheDummyInItsReach(string monster, float distance, bool floats)
    {
        Hunt(monster, distance);
        World.Key("F");
        World.Wait(1.5f);
        Assert.True(Stunned(Dummy(1)));
        Assert.Equal(floats, Lift(Dummy(1)) > 1f);
        Assert.Equal(floats, Stunned(Dummy(3)));
        Assert.Equal(100, Dummy(1).Hp);
    }

    // A gamble that rolls Launch with no hider in range keeps Gamble's cooldown: the host's
    // "no hider" reply shortens only a plain Launch's.
    [Fact]
    public void GambleKeepsItsCooldownWhenARolledLaunchFindsNoHider()
    {
        World.Start(2, Quick);
        World.Key("F8");
        World.Click("Player 1");
        World.Click("Gambit");
        World.Click("START");
        World.Wait(5.5f);
        GameStandIn.Move(P(1), new Vector3(-60f, 0f, 0f));
        World.Key("F");
        PhotonNetwork.SimulateEvent(147, new object[] { "HNSM", 21, -1, Vector3.forward }, PhotonNetwork.LocalPlayer.ActorNumber);
        World.Wait(1f);
        Assert.Matches(@"\[label\] 2\d\.\ds", World.Screen);
    }

    [Fact]
    public void RadarPingMarksTheDummiesInRange()
    {
        Hunt("Peeper");
        World.Key("F");
        Assert.Contains(L.RadarFound(4), World.Screen);
        Assert.Contains("[label] Dummy 1 ", World.Screen);   // the ones in view get a marker
        World.Wait(2.5f);
        Assert.DoesNotContain("[label] Dummy 1 ", World.Screen);
    }

    [Fact]
    public void LassoPullsTheDummyToTheMonster()
    {
        Hunt("Pony");
        World.Key("F");
        World.Wait(3f);
        Assert.InRange(Vector3.Distance(Dummy(1).transform.position, World.Me.transform.position), 1.5f, 2.5f);
    }

    [Fact]
    public void TornadoTrapsADummyAndReleasesItWhenItRunsOut()
    {
        Hunt("Bowtie");
        var d = Dummy(1);
        World.Key("F");
        World.Wait(2f);
        // Caught: whirled up around the column and stunned.
        Assert.True(d.transform.position.y > 0.3f);
        Assert.True(Stunned(d));
        World.Wait(5.5f);
        // Run out (7 s): set down beside where it ended, and left there.
        Assert.Equal(0f, d.transform.position.y, 3);
        var at = d.transform.position;
        World.Wait(1f);
        Assert.Equal(at, d.transform.position);
        Assert.False(Stunned(d));
    }

    [Fact]
    public void ItemThrowGrabsANearbyValuableAndThrowsItAtTheAim()
    {
        var m = Hunt("Rugrat");
        World.Key("F");
        Assert.Contains(L.ItemNone, World.Screen);
        var v = Object.FindObjectsOfType<ValuableObject>().First();
        GameStandIn.Move(World.Me, v.transform.position - Vector3.right);
        World.Wait(0.5f);
        World.Key("F");
        Assert.Contains(L.ItemPicked, World.Screen);
        // The nearest valuable is taken, which may be another one lying beside v.
        float kg = ((Rigidbody)typeof(HideAndSeekManager).GetField("_heldItem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(m)).mass;
        var d = Dummy(1);
        GameStandIn.Move(World.Me, d.transform.position - Vector3.right * 4f);
        // Eye level: a look down would meet the held item.
        Aim(World.Me, d.transform.position, 1.6f);
        World.Key("F");
        World.Wait(1f);
        Assert.Equal(100 - Mathf.Clamp(Mathf.RoundToInt(15f + 32f * 1.2f + kg * 6f), 20, 90), d.Hp);   // 15 + 1.2 a m/s of its 32 + 6 a kg
    }

    // Gnomes and bangers call real ones of their kind through the game's enemy spawn. The other
    // branch (own minions) needs a level without gnome setups, but the catalog only lists monsters
    // from those setups, so a swarm monster always has one here.
    [Theory]
    [InlineData("Gnome")]
    [InlineData("Banger")]
    public void SwarmCallsRealEnemiesOfItsKindNextToTheMonster(string monster)
    {
        Hunt(monster);
        World.Key("F");
        World.Wait(3f);
        var called = Object.FindObjectsOfType<EnemyParent>().Where(HideAndSeekManager.IsSummoned).ToList();
        Assert.True(called.Count >= 5);
        Assert.All(called, e => Assert.Equal(monster, e.enemyName));
        Assert.All(called, e => Assert.True(Vector3.Distance(e.Enemy.transform.position, World.Me.transform.position) < 2.5f));
    }

    // A two-player round: the cooldown of the real round (15 s for the Shot), the hider being the
    // silent peer in front of the local monster.
    [Fact]
    public void SpecialWaitsForItsCooldown()
    {
        var m = World.Start(2, Quick);
        World.Key("F8");
        World.Click("Player 1");
        World.Click("Huntsman");
        World.Click("START");
        World.Wait(5.5f);
        Assert.Equal(Phase.Hunting, m.Phase);
        GameStandIn.Move(World.Me, Vector3.zero);
        GameStandIn.Move(P(1), Vector3.right * 5f);
        Aim(World.Me, P(1).transform.position);
        string hit = "Player 2  -60";
        World.Key("F");
        Assert.Contains(hit, World.Screen);
        World.Wait(2f);
        World.Key("F");
        World.Wait(0.2f);
        Assert.DoesNotContain(hit, World.Screen);
        World.Wait(13f);
        World.Key("middleButton");   // the Special binding works as F does
        Assert.Contains(hit, World.Screen);
    }

    // Every peer runs the cast: a remote seeker's special shows this hider its banner (a gambled one
    // the gamble's), and the host deals its damage to this hider.
    [Theory]
    [InlineData("Trudge", "Impulse", false, 60)]
    [InlineData("Gambit", "Shot", true, 40)]
    public void RemoteSeekersSpecialShowsItsBannerAndHurtsTheLocalHider(string monster, string special, bool gambled, int hpLeft)
    {
        var ability = System.Enum.Parse<AbilityType>(special);
        var m = World.Start(2, Quick);
        World.Key("F8");
        World.Click("Player 2");
        World.Click(monster);
        World.Click("START");
        World.Wait(5.5f);
        Assert.Equal(Phase.Hunting, m.Phase);
        GameStandIn.Move(World.Me, Vector3.zero);
        GameStandIn.Move(P(1), Vector3.forward * 4f);
        World.Wait(0.1f);
        Vector3 origin = Vector3.forward * 4f + Vector3.up * 1.5f;
        PhotonNetwork.SimulateEvent(147, new object[] { "HNSM", 10, (int)ability, origin, Vector3.up * 0.9f - origin, gambled }, 2);
        World.Wait(0.05f);
        Assert.Contains(gambled ? L.Gambled(Abilities.Name(ability)) : L.AbilityUsedByMonster(ability), World.Screen);
        World.Wait(2f);
        Assert.Equal(hpLeft, World.Me.playerHealth.health);
    }
}
