// Round rules: enemies, weapon bans, classic mode, hunter items, seeker protection, item return, HUD.
using System.Collections;
using System.Linq;
using System.Reflection;
using HideAndSeekMonster;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class RulesTests
{
    /// <summary>
    /// Every round in these tests starts from this config: no pick delay, a 5-second hiding phase
    /// and no after-round step. Extra keys passed to Round are appended after it, so they land in
    /// the [Round] section unless they open their own section.
    /// </summary>
    const string Fast = "[Round]\nPickSeconds = 0\nHideTime = 5\nSeekerChoosesMonster = false\nAfterRound = false\n";
    const string Classic = "Mode = Classic\n";

    // A fresh world and a round started from the F8 menu with that seeker (and monster) button.
    static HideAndSeekManager Round(int players, string seeker, string config = "", string monster = null)
    {
        var m = World.Start(players, Fast + config);
        // Item owners are kept in a static table across worlds; view ids are reused in a new world.
        ((IDictionary)typeof(HideAndSeekManager).GetField("_itemOwner", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        // The table is cleared before the round starts, so items spawned in this round are
        // recorded in an empty table.
        StartRound(seeker, monster);
        return m;
    }

    static void StartRound(string seeker, string monster = null)
    {
        // F8 opens the menu, and the buttons are found by their text. The seeker is clicked first,
        // then the optional monster, then START ROUND.
        World.Key("F8");
        World.Click(seeker);
        if (monster != null) World.Click(monster);
        World.Click("START ROUND");
    }

    /// <summary>
    /// Index i is the player shown as "Player i+1" in the menu: when "Player 2" is picked, P(1) is
    /// the seeker.
    /// </summary>
    static PlayerAvatar P(int i) => GameStandIn.Players[i];

    // As if that actor's client had sent the plug-in message.
    static void From(int actor, params object[] msg) =>
        PhotonNetwork.SimulateEvent(147, new object[] { "HNSM" }.Concat(msg).ToArray(), actor);

    // The local player picks up a fresh item of that key; one frame puts it in the hands.
    static GameObject Hold(string key)
    {
        // The item spawns one unit in front of the local player so the grab is within reach.
        var go = GameStandIn.SpawnItem(key, World.Me.transform.position + World.Me.transform.forward);
        // The grab itself is accepted even for items the rules refuse. Any release happens during
        // the following frame.
        Assert.True(GameStandIn.Grab(World.Me, go));
        EngineLoop.Step();
        return go;
    }

    /// <summary>
    /// Horizontal distance with height ignored; for example (3, 7, 4) gives 5.
    /// </summary>
    static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

    /// <summary>
    /// A value of 100 counts as full in every assertion below.
    /// </summary>
    static float Battery(GameObject go) => go.GetComponent<ItemBattery>().batteryLife;

    // Whether the last frame drew a texture over the whole screen in a tint that matches.
    static bool Tinted(System.Func<Color, bool> match) => GuiRecorder.LastFrame
        .Any(i => i.Kind == "texture" && i.Rect.width >= Screen.width && i.Rect.height >= Screen.height && match(i.Color));

    // ---- 25: normal enemies ----

    [Fact]
    public void NormalEnemiesAreDespawnedDuringARound()
    {
        World.Start(2, Fast);
        // ToList copies the spawned list, so the snapshot keeps the original enemies even if the
        // director changes its own list later.
        var spawned = EnemyDirector.instance.enemiesSpawned.ToList();
        Assert.Contains(spawned, e => e.Spawned);
        StartRound("Player 2");
        World.Wait(1.5f);
        // The same enemies are still not spawned 30 seconds into the hunt, so they are not brought
        // back mid-round.
        Assert.DoesNotContain(spawned, e => e.Spawned);
        World.Wait(30f);
        Assert.DoesNotContain(spawned, e => e.Spawned);
    }

    [Fact]
    public void EnemiesAndGroupDirectorsIgnoreTheSeeker()
    {
        // Enemies are kept for this round so that their targeting can be checked.
        Round(2, "Player 2", "DisableEnemies = false\n");
        var seeker = P(1);
        GameStandIn.Move(seeker, new Vector3(40f, 0f, 40f));
        // The two players are about 113 units apart, so only the seeker is near the huntsman
        // placed 3 units from it.
        GameStandIn.Move(World.Me, new Vector3(-40f, 0f, -40f));
        var enemies = Spawn("Enemy - Huntsman", new Vector3(43f, 0f, 40f));
        World.Wait(1f);
        Assert.Equal(Enemy.EnemyState.Idle, enemies[0].Enemy.CurrentState);
        GameStandIn.Move(World.Me, new Vector3(45f, 0f, 40f));
        // The hider now stands 2 units from the huntsman. Chase shows the enemy still reacts, just
        // not to the seeker.
        World.Wait(0.5f);
        Assert.Equal(Enemy.EnemyState.Chase, enemies[0].Enemy.CurrentState);

        var gnomes = Spawn("Enemy - Gnome", new Vector3(0f, 0f, 90f));
        // Pointing the gnome director at the seeker leaves every gnome idle, while the hider as
        // target makes them chase.
        EnemyGnomeDirector.instance.SetTarget(seeker);
        Assert.All(gnomes, g => Assert.Equal(Enemy.EnemyState.Idle, g.Enemy.CurrentState));
        EnemyGnomeDirector.instance.SetTarget(World.Me);
        Assert.All(gnomes, g => Assert.Equal(Enemy.EnemyState.Chase, g.Enemy.CurrentState));
    }

    // Spawns an enemy setup the way the level does and returns its new enemies.
    static EnemyParent[] Spawn(string setup, Vector3 at)
    {
        var dir = EnemyDirector.instance;
        var before = dir.enemiesSpawned.ToList();
        // All three difficulty lists are searched by setup name. First throws if no setup has that
        // name.
        LevelGenerator.Instance.EnemySpawn(dir.enemiesDifficulty1.Concat(dir.enemiesDifficulty2).Concat(dir.enemiesDifficulty3).First(s => s.name == setup), at);
        // Except against the earlier snapshot returns only the enemies this call added.
        return dir.enemiesSpawned.Except(before).ToArray();
    }

    // ---- 26: monster-mode weapon ban ----

    [Fact]
    public void MonsterModeReleasesBannedWeaponsButAllowsTranqAndPulse()
    {
        Round(2, "Player 2");
        var gun = Hold("Item Gun Handgun");
        // Hold's grab was accepted, but after one frame the handgun is no longer held.
        Assert.Null(World.Me.physGrabber.grabbedPhysGrabObject);
        Assert.False(GameStandIn.Grab(World.Me, gun));
        Assert.Contains(L.WeaponBanned, World.Screen);
        foreach (var key in new[] { "Item Gun Tranq", "Item Gun Pulse" })
        {
            World.Wait(0.5f);
            var ok = Hold(key);
            // The extra half second checks that the hold lasts, not just that the first grab was
            // accepted.
            World.Wait(0.5f);
            Assert.Same(ok.GetComponent<PhysGrabObject>(), World.Me.physGrabber.grabbedPhysGrabObject);
        }
    }

    // ---- 27: classic mode ----

    [Fact]
    public void ClassicSeekerStaysAPlayerAndTakesAStartWeapon()
    {
        Round(2, "Player 1", Classic);
        World.Wait(1.2f);
        // No monster body exists, so the classic seeker keeps the normal player form.
        Assert.Empty(Object.FindObjectsOfType<MonsterVisual>());
        Assert.Contains(L.StartWeaponPress, World.Screen);
        World.Key("i");
        Assert.Contains(L.StartWeaponTitle, World.Screen);
        // The button text is L.FreeItemTake followed by a colon.
        World.Click(L.FreeItemTake + ":");
        // No item exists in the world before this click, so exactly one item must appear.
        var weapon = Assert.Single(Object.FindObjectsOfType<ItemAttributes>());
        Assert.True(HideAndSeekManager.IsStartWeapon(weapon.item));
        Assert.True(HideAndSeekManager.IsSeekerWeapon(weapon));
        Assert.True(Vector3.Distance(weapon.transform.position, World.Me.transform.position) < 2f);
    }

    [Fact]
    public void ClassicHidersAreToldWhoTheHunterIs()
    {
        Round(2, "Player 2", Classic);
        World.Wait(0.1f);
        // The match is on the exact text, including the en dash.
        Assert.Contains("HIDE! Player 2 is the hunter – ", World.Screen);
    }

    [Fact]
    public void ClassicMeleeHitsCostNoDurability()
    {
        Round(2, "Player 1", Classic);
        var sword = Hold("Item Melee Sword");
        GameStandIn.Move(P(1), World.Me.transform.position + World.Me.transform.forward * 1.5f);
        Assert.True(GameStandIn.Use(World.Me));
        // One sword hit takes the hider from 100 to 60 health, while the sword's battery stays at
        // 100.
        Assert.Equal(60, P(1).playerHealth.health);
        Assert.Equal(100f, Battery(sword));
    }

    [Fact]
    public void ClassicHidersFireOnlyTranqAndPulseTwicePerGunWithoutDrain()
    {
        Round(3, "Player 2", Classic);
        // The seeker is moved 30 units away so that only the hider at (10, 0, 3) is in the line of
        // fire.
        GameStandIn.Move(P(1), new Vector3(-20f, 0f, 0f));
        GameStandIn.Move(World.Me, new Vector3(10f, 0f, 0f), 0f);
        GameStandIn.Move(P(2), new Vector3(10f, 0f, 3f));
        EngineLoop.Step();
        Hold("Item Gun Handgun");
        GameStandIn.Use(World.Me);
        EngineLoop.Step();
        // The handgun shot does no damage; the hider is refused with L.HiderNoFire.
        Assert.Equal(100, P(2).playerHealth.health);
        Assert.Contains(L.HiderNoFire, World.Screen);
        var pulse = Hold("Item Gun Pulse");
        for (int i = 0; i < 3; i++) GameStandIn.Use(World.Me);
        // Three presses end at 80 health, and the battery stays at 100.
        Assert.Equal(80, P(2).playerHealth.health);
        Assert.Equal(100f, Battery(pulse));
    }

    [Fact]
    public void ClassicGunsCannotBeRechargedAndRoundMeleeKeepsItsBars()
    {
        Round(2, "Player 2", Classic);
        var gun = GameStandIn.SpawnItem("Item Gun Handgun", Vector3.up).GetComponent<ItemBattery>();
        var sword = GameStandIn.SpawnItem("Item Melee Sword", Vector3.up).GetComponent<ItemBattery>();
        gun.batteryLife = 50f;
        // Charging a half-empty gun by 50 leaves it at 50.
        gun.ChargeBattery(50f);      // what the truck's charger does
        // Removing a full bar from a round melee weapon leaves it at 100.
        sword.RemoveFullBar(1);      // what a worn-out weapon does
        Assert.Equal(50f, gun.batteryLife);
        Assert.Equal(100f, sword.batteryLife);
    }

    // ---- 28: hunter items ----

    [Fact]
    public void HiderCannotPocketTheSeekersItem()
    {
        Round(2, "Player 2");
        // Actor 2 is the seeker here, so the one equippable item found next belongs to the seeker.
        From(2, 26, "Item Health Pack Small");
        var pack = Assert.Single(Object.FindObjectsOfType<ItemEquippable>());
        GameStandIn.Equip(World.Me, pack.gameObject);
        EngineLoop.Step();
        // Equipping the seeker's pack by the hider is undone within one frame.
        Assert.False(pack.isEquipped);
        Assert.Contains(L.HunterItemNoInventory, World.Screen);
    }

    // ---- 29: seeker protection ----

    [Fact]
    public void InvincibleSeekerTakesNoDamageAndDoesNotDie()
    {
        // These keys sit in their own [General] and [Seeker] sections after the round keys.
        var m = Round(2, "Player 2", "[General]\nConfigVersion = 2\n[Seeker]\nInvincible = true\n");
        P(1).playerHealth.Hurt(50, false);
        P(1).PlayerDeath(0);
        // The hider takes the same 50 damage and drops to 50, which shows Hurt itself works.
        World.Me.playerHealth.Hurt(50, false);
        EngineLoop.Step();
        Assert.Equal(100, P(1).playerHealth.health);
        Assert.False(P(1).deadSet);
        Assert.Equal(50, World.Me.playerHealth.health);
        // The seeker's death call did not end the round.
        Assert.True(m.RoundActive);
    }

    [Fact]
    public void SeekerMapIsClosedAndStaysClosed()
    {
        World.Start(2, Fast);
        var map = World.Me.GetComponentInChildren<MapToolController>();
        World.Key("Tab");
        Assert.True(map.Active);
        StartRound("Player 1");
        EngineLoop.Step();
        Assert.False(map.Active);
        // Pressing Tab again after the round starts does not reopen the map.
        World.Key("Tab");
        Assert.False(map.Active);
    }

    [Fact]
    public void MonsterBodysOwnLaserHurtsNobody()
    {
        // A monster is picked and enemies are kept so the laser and a huntsman share the level.
        Round(2, "Player 1", "DisableEnemies = false\n", "Clown");
        var laser = Object.FindObjectsOfType<SemiLaser>().Single(l => l.GetComponentInParent<MonsterVisual>() != null);
        // Scaling by (1, 0, 1) drops the laser's height, so the player stands on the ground 3
        // units forward of it.
        GameStandIn.Move(P(1), Vector3.Scale(laser.transform.position, new Vector3(1f, 0f, 1f)) + Vector3.forward * 3f);
        // The huntsman is placed 0.3 units beside the player so a beam aimed at the player would
        // also reach it.
        var enemy = Spawn("Enemy - Huntsman", P(1).transform.position + Vector3.right * 0.3f)[0].Enemy.GetComponent<EnemyHealth>();
        for (int i = 0; i < 30; i++)
        {
            // The beam is aimed one unit above the player's feet on each of 30 frames.
            laser.LaserActive(laser.transform.position, P(1).transform.position + Vector3.up, true);
            EngineLoop.Step();
        }
        Assert.Equal(100, P(1).playerHealth.health);
        Assert.Equal(100, enemy.health);
    }

    // ---- 30: items go back at round start ----

    [Fact]
    public void OwnedItemsReturnRespawnOrGetParkedAndLockedAtRoundStart()
    {
        var m = Round(3, "Player 2", Classic);
        From(2, 26, "Item Gun Handgun");          // the seeker's start weapon
        From(3, 26, "Item Grenade Stun");         // a hider's free item
        From(1, 26, "Item Health Pack Small");    // mine
        var gun = Object.FindObjectsOfType<ItemAttributes>().Single(a => a.item.name == "Item Gun Handgun").gameObject;
        var grenade = Object.FindObjectsOfType<ItemAttributes>().Single(a => a.item.name == "Item Grenade Stun").gameObject;
        var pack = Object.FindObjectsOfType<ItemAttributes>().Single(a => a.item.name == "Item Health Pack Small").gameObject;
        World.Key("F8");
        // The round is aborted from the menu, and the second F8 closes the menu.
        World.Click(L.Abort);
        World.Key("F8");
        Assert.False(m.RoundActive);

        GameStandIn.Move(P(1), new Vector3(20f, 0f, 0f), 0f);
        GameStandIn.Move(P(2), new Vector3(-20f, 0f, 0f), 0f);
        GameStandIn.Move(World.Me, new Vector3(10f, 0f, 0f), 0f);
        // The gun and the pack are moved far from both the truck and their owner so any return
        // shows up in their position.
        gun.transform.position = pack.transform.position = new Vector3(5f, 0f, 30f);
        // The grenade is destroyed, so a fresh copy has to appear for its owner.
        Object.Destroy(grenade);
        StartRound("Player 3");
        World.Wait(1.6f);

        var truck = TruckSafetySpawnPoint.instance.transform.position;
        Assert.True(Flat(gun.transform.position - truck) < 1.5f);
        // The pack's owner stands at (10, 0, 0), so the pack is expected 1.2 units forward of
        // them, at (10, 0, 1.2).
        Assert.True(Flat(pack.transform.position - new Vector3(10f, 0f, 1.2f)) < 0.5f);
        var fresh = Object.FindObjectsOfType<ItemAttributes>().Single(a => a.item.name == "Item Grenade Stun");
        // P(2) is actor 3, the grenade's owner. The failure message prints where the fresh grenade
        // landed.
        Assert.True(Flat(fresh.transform.position - P(2).transform.position - Vector3.forward * 1.2f) < 0.5f, fresh.transform.position.ToString());
        Assert.True(GameStandIn.Grab(World.Me, gun));
        EngineLoop.Step();
        // The gun parked at the truck is released again within one frame of the grab.
        Assert.Null(World.Me.physGrabber.grabbedPhysGrabObject);
        Assert.Contains(L.ItemLockedInTruck, World.Screen);
    }

    // ---- 31: HUD ----

    [Fact]
    public void SeekerHudShowsTimersBlindnessBannerAndRedTint()
    {
        Round(2, "Player 1");
        World.Wait(1.5f);
        Assert.Contains(L.YouAreSeeker, World.Screen);
        // After 1.5 seconds of a 5-second hide, the hiding timer shows L.Hiding(4) and the
        // seeker's screen is covered in black.
        Assert.Contains(L.Hiding(4), World.Screen);
        Assert.True(Tinted(c => c == Color.black));
        World.Wait(4f);
        Assert.Contains(L.HuntStarted, World.Screen);
        Assert.Contains(L.Hunt(300, 1), World.Screen);
        // After the hide ends, the full-screen tint is a faint red: red above 0.5, no green, alpha
        // below 0.2.
        Assert.True(Tinted(c => c.r > 0.5f && c.g == 0f && c.a < 0.2f));
    }

    [Fact]
    public void HiderHudShowsTranqAndStunOverlays()
    {
        Round(2, "Player 2");
        World.Wait(5.5f);
        // With the hunt under way, the hider's screen has no full-screen overlay at all.
        Assert.False(Tinted(_ => true));
        // The hider stands half a unit in front of the seeker, in the direction both abilities are
        // sent.
        GameStandIn.Move(World.Me, P(1).transform.position + Vector3.forward * 0.5f);
        From(2, 10, (int)AbilityType.NoxiousGas, P(1).transform.position, Vector3.forward);
        World.Wait(1f);
        Assert.Contains(L.Tranquilized, World.Screen);
        // The tranquilized overlay has alpha 0.16, and the stunned overlay below has 0.1, so the
        // two can be told apart.
        Assert.True(Tinted(c => Mathf.Approximately(c.a, 0.16f)));
        From(2, 10, (int)AbilityType.Shockwave, P(1).transform.position, Vector3.forward);
        EngineLoop.Step();
        Assert.Contains(L.Stunned, World.Screen);
        Assert.True(Tinted(c => Mathf.Approximately(c.a, 0.1f)));
    }
}
