/*
 * Plays whole hide-and-seek rounds with three players: the pick and hiding phases, the hunt with
 * attacks, scans and abilities, the monster choice, the item handouts, the camera, and each way a
 * round can end, with its scores. Round starts the round from the host's F8 menu with a short Cfg:
 * 5 s to hide, 30 s to hunt, no pick time, no monster choice and no after-round phase; the waits
 * are measured from these. From injects messages as if another actor had raised them and then
 * steps one frame, which is how the host's checks on sender, phase and validity are tested. P(0)
 * is the local player Player 1, and P(1) and P(2) are Player 2 and Player 3.
 */
using System.Linq;
using HideAndSeekMonster;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class RoundTests
{
    /// <summary>
    /// The waits across these tests come from these numbers: at 4.8 s the round is still hiding, at
    /// 5.2 s it is hunting, and the hunt ends 30 s after that.
    /// </summary>
    const string Cfg = "[Round]\nHideTime = 5\nRoundTime = 30\nPickSeconds = 0\nSeekerChoosesMonster = false\nAfterRound = false\n";

    // Three players; the host preselects the seeker (a name in the menu's seeker column) and the monster, then starts.
    static HideAndSeekManager Round(string seeker, string cfg = Cfg, string monster = "Clown")
    {
        var m = World.Start(3, cfg);
        World.Key("F8");
        World.Click(seeker);
        // Passing null skips the monster click, for modes where the seeker or classic rules pick
        // instead.
        if (monster != null) World.Click(monster);
        World.Click("START");
        return m;
    }

    static PlayerAvatar P(int i) => GameStandIn.Players[i];
    static MonsterVisual Monster => Object.FindObjectsOfType<MonsterVisual>().Single();
    static Vector3 Pos(PlayerAvatar p) => p.transform.position;
    // A message as if another peer (actor) had raised it, then a frame.
    static void From(int actor, params object[] args)
    {
        // The payload starts with the "HNSM" tag, and the remaining values are sent in order, with
        // actor given as the sender.
        PhotonNetwork.SimulateEvent(147, new object[] { "HNSM" }.Concat(args).ToArray(), actor);
        EngineLoop.Step();
    }
    /// <summary>
    /// Allows 5 cm, enough for small float error in spawn and camera positions.
    /// </summary>
    static void Near(Vector3 a, Vector3 b) => Assert.True(Vector3.Distance(a, b) < 0.05f, $"{a} != {b}");
    static int Items => Object.FindObjectsOfType<ItemAttributes>().Length;

    [Fact]
    public void RoundStartPutsTheMonsterOnThePreselectedSeekerAndShowsHidersItsSpecial()
    {
        var m = World.Start(3, Cfg);
        // A round start from a peer that is not the host is ignored.
        From(2, 1, P(2).photonView.ViewID, 5f, 30f, 1f, true, false, true, 1f, new[] { P(0).photonView.ViewID }, "Clown", 2.8f, false);
        Assert.Equal(Phase.Lobby, m.Phase);

        World.Key("F8");
        World.Click("Player 2");
        World.Click("Clown");
        World.Click("START");
        World.Wait(0.2f);
        Assert.Equal(Phase.Hiding, m.Phase);
        Assert.Same(P(1), m.Seeker);
        Assert.Equal("Clown", Monster.MonsterName);
        // The monster stands within 0.5 m of the seeker, and the seeker's own avatar renderer is
        // turned off.
        Assert.True(Vector3.Distance(Monster.transform.position, Pos(P(1))) < 0.5f);
        Assert.False(P(1).playerAvatarVisuals.meshParent.GetComponentInChildren<Renderer>().enabled);
        Assert.Contains("HIDE! Player 2 is the Clown", World.Screen);
        Assert.Contains($"★ {L.Special}: Laser", World.Screen);
    }

    [Fact]
    public void LocalSeekerIsBlindAndFrozenWhileOthersHide()
    {
        var m = Round("Player 1");
        World.Wait(0.5f);
        Assert.Same(World.Me, m.Seeker);
        Assert.Contains(L.YouAreSeeker, World.Screen);
        // The seeker's blindfold is a texture drawn over the whole screen.
        Assert.Contains(GuiRecorder.LastFrame, i => i.Kind == "texture" && i.Rect.width == Screen.width && i.Rect.height == Screen.height);
        var at = Pos(World.Me);
        // Holding W for a second must not move the frozen seeker.
        World.Hold("w", 1f);
        Assert.Equal(at, Pos(World.Me));
    }

    [Fact]
    public void TestModeMakesTheLocalPlayerTheSeekerAmongDummies()
    {
        // A random pick would hit the local one in a third of the starts only.
        for (int i = 0; i < 5; i++)
        {
            var m = World.Start(3, Cfg + "[Test]\nTestMode = true\n");
            World.Key("F8");
            World.Click("START");
            Assert.Same(World.Me, m.Seeker);
            Assert.Equal(4, Object.FindObjectsOfType<TestDummy>().Length);
        }
    }

    [Fact]
    public void HidingEndsByTheTimerWithTheHuntBannerAndARoar()
    {
        var m = Round("Player 2");
        // At 4.8 s no roar has played yet; by 5.2 s the hunt has begun and a sound was recorded.
        World.Wait(4.8f);
        Assert.Equal(Phase.Hiding, m.Phase);
        Assert.Equal("-", Monster.LastSoundInfo);
        World.Wait(0.4f);
        Assert.Equal(Phase.Hunting, m.Phase);
        Assert.Contains(L.HuntStarted, World.Screen);
        // Both non-seekers are still alive, so two hiders are counted.
        Assert.Contains("Hunt: 30s | Hiders left: 2", World.Screen);
        Assert.NotEqual("-", Monster.LastSoundInfo);
    }

    [Fact]
    public void PickTimeFreezesEveryoneUntilAllAreDoneThenTheHideTimerStarts()
    {
        // The pick runs before the hide timer, and everyone, the seeker included, is frozen during
        // it.
        var m = Round("Player 2", Cfg.Replace("PickSeconds = 0", "PickSeconds = 20"));
        World.Wait(0.5f);
        Assert.True(m.Picking);
        Assert.Contains(L.PickStart, World.Screen);
        var at = Pos(World.Me);
        World.Hold("w", 1f);
        Assert.Equal(at, Pos(World.Me));
        World.Wait(5f);
        Assert.Equal(Phase.Hiding, m.Phase);
        // Five and a half seconds into the 20 s pick the counter reads 14s.
        Assert.Contains("Pick your item: 14s", World.Screen);

        World.Key("J");
        // The local J and the messages from actors 2 and 3 each mark a player done; the pick lasts
        // until the last of the three.
        From(2, 17, 3, 1);
        Assert.True(m.Picking);
        From(3, 17, 3, 1);
        World.Wait(0.1f);
        Assert.False(m.Picking);
        Assert.Contains(L.PickOver, World.Screen);
        World.Hold("w", 0.5f);
        Assert.NotEqual(at, Pos(World.Me));
        // The hide timer starts only when the pick ends, so 4.2 s later the round is still hiding
        // and 4.7 s later it is hunting.
        World.Wait(4.2f);
        Assert.Equal(Phase.Hiding, m.Phase);
        World.Wait(0.5f);
        Assert.Equal(Phase.Hunting, m.Phase);
    }

    [Fact]
    public void HiderTakesOneFreeItemSpawnedInFrontOfThem()
    {
        Round("Player 2");
        World.Wait(1.1f);
        Assert.Contains(L.FreeItemPress, World.Screen);
        int before = Items;
        World.Key("I");
        Assert.Contains(L.FreeItemTitle, World.Screen);
        // The take button's label begins with the localized word and a colon, followed by the
        // item.
        World.Click(L.FreeItemTake + ":");
        var item = Object.FindObjectsOfType<ItemAttributes>().Skip(before).Single();
        Assert.True(HideAndSeekManager.AllowedFreeItemForHider(item.item));
        // The item appears 1.2 m in front of the hider and 1 m up.
        Near(Pos(World.Me) + World.Me.transform.forward * 1.2f + Vector3.up, item.transform.position);
        World.Key("I");
        World.Wait(0.1f);
        Assert.DoesNotContain(L.FreeItemTitle, World.Screen);
        Assert.Equal(before + 1, Items);
    }

    [Fact]
    public void HostGivesTheMonsterOneMonsterItemAndRegistersItAsTheSeekers()
    {
        Round("Player 2");
        int before = Items;
        // A hider's request and the seeker's request for a melee item are both refused, so no item
        // appears.
        From(3, 26, "Item Gun Handgun");    // a hunter's gun is not for a hider
        From(2, 26, "Item Melee Sword");    // nor for the monster
        Assert.Equal(before, Items);
        From(2, 26, "Item Gun Tranq");
        var item = Object.FindObjectsOfType<ItemAttributes>().Skip(before).Single();
        // The host spawns the allowed item in front of the seeker's avatar and registers it as
        // theirs, so the local hider sees it as a hunter item.
        Near(Pos(P(1)) + P(1).transform.forward * 1.2f + Vector3.up, item.transform.position);
        Assert.True(HideAndSeekManager.IsHunterItemForLocalHider(item));
        // The seeker gets only one item per round, so this second request is refused.
        From(2, 26, "Item Grenade Stun");   // one a round
        Assert.Equal(before + 1, Items);
    }

    [Fact]
    public void ClassicSeekerTakesAStartWeaponThenOneExtraItem()
    {
        Round("Player 1", Cfg + "Mode = Classic\n", monster: null);
        World.Wait(1.1f);
        int before = Items;
        World.Key("I");
        Assert.Contains(L.StartWeaponTitle, World.Screen);
        World.Click(L.FreeItemTake + ":");
        World.Wait(0.1f);
        Assert.Contains(L.HunterExtraPress, World.Screen);
        World.Key("I");
        Assert.Contains(L.FreeItemTitle, World.Screen);
        World.Click(L.FreeItemTake + ":");
        World.Key("I");
        World.Wait(0.1f);
        Assert.DoesNotContain(L.FreeItemTitle, World.Screen);
        var got = Object.FindObjectsOfType<ItemAttributes>().Skip(before).ToArray();
        Assert.Equal(2, got.Length);
        // The first item taken must be a start weapon and the second an allowed hunter extra.
        Assert.True(HideAndSeekManager.IsStartWeapon(got[0].item));
        Assert.True(HideAndSeekManager.AllowedHunterExtra(got[1].item));
    }

    [Fact]
    public void SeekerChoosesTheMonsterOnAGridWithKeys()
    {
        Round("Player 1", Cfg.Replace("SeekerChoosesMonster = false", "SeekerChoosesMonster = true"), monster: null);
        World.Wait(0.1f);
        string title = L.ChooseYourMonster.ToUpperInvariant();
        Assert.Contains(title, World.Screen);
        World.Click("Clown");
        World.Wait(0.1f);
        Assert.Equal("Clown", Monster.MonsterName);
        var all = MonsterCatalog.Entries.Select(e => e.Name).ToList();
        int i = all.IndexOf("Clown");
        // D moves one place right and DownArrow four places on, so a row of the grid holds four
        // monsters.
        World.Key("D");
        Assert.Equal(all[i + 1], Monster.MonsterName);
        World.Key("DownArrow");
        Assert.Equal(all[i + 4], Monster.MonsterName);
        // W goes up a row to i+1, and LeftArrow then returns to i.
        World.Key("W");
        World.Key("LeftArrow");
        Assert.Equal(all[i], Monster.MonsterName);
        World.Key("Enter");
        World.Wait(0.1f);
        Assert.DoesNotContain(title, World.Screen);
        // Once Enter has confirmed, the grid is closed and movement keys no longer change the
        // monster; C opens it again.
        World.Key("A");
        Assert.Equal(all[i], Monster.MonsterName);
        World.Key("C");
        World.Wait(0.1f);
        Assert.Contains(title, World.Screen);
    }

    [Fact]
    public void HostSwitchesTheMonsterOnlyForTheSeekersValidPickWhileHiding()
    {
        Round("Player 2", Cfg.Replace("SeekerChoosesMonster = false", "SeekerChoosesMonster = true"), monster: null);
        From(2, 8, "Clown");
        Assert.Equal("Clown", Monster.MonsterName);
        // Changes from a hider, and to a name not in the catalog, are ignored.
        From(3, 8, "Chef");        // not the seeker
        From(2, 8, "Nobody");      // not in the catalog
        Assert.Equal("Clown", Monster.MonsterName);
        World.Wait(5.2f);
        // At 5.2 s the hunt has started and the host refuses further switches.
        From(2, 8, "Chef");        // the hunt has started
        Assert.Equal("Clown", Monster.MonsterName);
    }

    // A test round (monster Clown, no choice screen), hunting; the seeker stands 2 m west of dummy 1 facing it.
    static TestDummy[] HuntDummies()
    {
        // A single real player with test mode, so the dummies are the only hiders.
        World.Start(1, Cfg + "[Test]\nTestMode = true\n");
        World.Key("F8");
        World.Click("Clown");
        World.Click("START");
        World.Wait(3.2f);
        // Sorted by name so that d[0] is Dummy 1, whatever order the scene returns them in.
        var d = Object.FindObjectsOfType<TestDummy>().OrderBy(x => x.DummyName).ToArray();
        // Vector3.left moves the seeker 2 m along −x, and a yaw of 90° faces +x, toward the dummy.
        GameStandIn.Move(World.Me, d[0].transform.position + Vector3.left * 2f, 90f);
        World.Wait(0.1f);
        return d;
    }

    [Fact]
    public void AttackHurtsDummiesInRangeAndConeAndEatsThemAtZero()
    {
        var d = HuntDummies();
        World.Key("leftButton");
        // One hit takes Dummy 1 from 100 to 60 (40 damage), while the other dummies are out of
        // range.
        Assert.Equal(new[] { 60, 100, 100, 100 }, d.Select(x => x.Hp));
        GameStandIn.Move(World.Me, Pos(World.Me), 270f);   // turned away: outside the cone
        // The 0.2 s waits let the attack cooldown run out between swings.
        World.Wait(0.2f);
        World.Key("leftButton");
        Assert.Equal(60, d[0].Hp);
        GameStandIn.Move(World.Me, Pos(World.Me), 90f);
        // Two more hits take 60 to 20 and then below zero, and the dummy is eaten.
        for (int i = 0; i < 2; i++) { World.Wait(0.2f); World.Key("leftButton"); }
        Assert.True(d[0].Dead);
        Assert.Contains(L.Caught("Dummy 1"), World.Screen);
    }

    [Fact]
    public void SeekersAttackKillsTheLocalHiderOnItsOwnClient()
    {
        var m = Round("Player 2");
        World.Wait(5.2f);
        var me = World.Me;
        // The attack comes from 1.5 m behind the player along +z and points at them.
        Vector3 fwd = Vector3.forward, from = Pos(me) - fwd * 1.5f;
        From(3, 4, from, fwd);     // not the seeker
        Assert.Equal(100, me.playerHealth.health);
        // The seeker's hit reduces health from 100 to 60 on the hider's own client; the same
        // attack from actor 3 did nothing.
        From(2, 4, from, fwd);
        Assert.Equal(60, me.playerHealth.health);
        From(2, 4, from, fwd);
        From(2, 4, from, fwd);
        World.Wait(0.5f);
        Assert.True(me.deadSet);
        Assert.Contains(L.Caught("Player 1"), World.Screen);
        // Player 3 is still alive, so the hunt goes on after this kill.
        Assert.Equal(Phase.Hunting, m.Phase);
    }

    [Fact]
    public void ScanCountsHidersNearbyAndWaitsForItsCooldown()
    {
        Round("Player 1", Cfg + "[Seeker]\nScanCooldown = 2\n");
        World.Wait(5.2f);
        World.Key("R");
        // Both hiders are near the seeker at the start of the hunt.
        Assert.Contains(L.ScanFound(2), World.Screen);
        GameStandIn.Move(P(1), Pos(World.Me) + Vector3.forward * 40f);
        GameStandIn.Move(P(2), Pos(World.Me) + Vector3.back * 40f);
        World.Key("rightButton");
        // Right-click is the same scan; during the 2 s cooldown it does not scan again, so the old
        // count stays on screen even though the hiders are 40 m away.
        Assert.Contains(L.ScanFound(2), World.Screen);
        World.Wait(2f);
        World.Key("rightButton");
        Assert.Contains(L.ScanNothing, World.Screen);
    }

    [Fact]
    public void AbilityBarShowsEachKeyAndItsCooldown()
    {
        Round("Player 1");
        World.Wait(5.2f);
        // Takes the label texts up to the first one starting with "Hunt:", which is the ability
        // bar.
        string[] Bar() => GuiRecorder.LastFrame.Where(x => x.Kind == "label").Select(x => x.Text).TakeWhile(t => !t.StartsWith("Hunt:")).ToArray();
        Assert.Equal(new[] { "LMB", L.Attack, "RMB | R", L.Roar, "MMB | F", "★ Laser", "V", L.Camera }, Bar());
        World.Key("leftButton");
        World.Key("F");
        // Once used, the attack shows a 1.2 s countdown and the Laser a 40 s countdown.
        Assert.Equal(new[] { "LMB", L.Attack, "1.2s", "RMB | R", L.Roar, "MMB | F", "★ Laser", "40.0s", "V", L.Camera }, Bar());
        World.Wait(1.2f);
        // After 1.2 s the attack's countdown is gone, and the next key label moves into its slot.
        Assert.Equal("RMB | R", Bar()[2]);
    }

    // Where the main camera is while the frame is rendered.
    class CameraProbe : MonoBehaviour
    {
        /// <summary>
        /// Written during the camera's pre-cull callback, so it holds the position used to render
        /// the frame rather than the one the transform shows between frames.
        /// </summary>
        internal static Vector3 Seen;
        void OnEnable() => Camera.onPreCull += See;
        void OnDestroy() => Camera.onPreCull -= See;
        static void See(Camera c) { if (c == GameRefs.MainCamera) Seen = c.transform.position; }
    }

    [Fact]
    public void ViewKeyTogglesTheThirdPersonCameraWhichIsPutBackAfterTheRound()
    {
        Round("Player 1");
        new GameObject("probe").AddComponent<CameraProbe>();
        World.Wait(5.3f);
        var cam = GameRefs.MainCamera.transform;
        Assert.True(ThirdPersonCamera.Working);
        // The third-person offset is applied only while the frame renders; the camera transform
        // itself stays at the first-person position.
        Near(cam.position + ThirdPersonCamera.LastOffset, CameraProbe.Seen);
        Assert.True(ThirdPersonCamera.LastOffset.magnitude > 3f);
        World.Key("V");
        World.Wait(0.1f);
        Assert.False(ThirdPersonCamera.Active);
        Near(cam.position, CameraProbe.Seen);
        World.Key("V");
        World.Wait(0.1f);
        Near(cam.position + ThirdPersonCamera.LastOffset, CameraProbe.Seen);
        // Both hiders die and the round ends; the third-person view must be switched off and the
        // camera put back.
        P(1).PlayerDeath(-1);
        P(2).PlayerDeath(-1);
        World.Wait(0.1f);
        Assert.Equal(Phase.Lobby, HideAndSeekManager.Instance.Phase);
        Assert.False(ThirdPersonCamera.Active);
        Near(cam.position, CameraProbe.Seen);
        // After the round the camera sits 1.6 m above the local player.
        Near(Pos(World.Me) + Vector3.up * 1.6f, cam.position);
    }

    [Fact]
    public void SeekerWinsWhenEveryHiderIsCaughtAndTheRoundReturnsToLobby()
    {
        var m = Round("Player 1");
        World.Wait(5.2f);
        P(1).PlayerDeath(-1);
        World.Wait(0.1f);
        // With one hider left the hunt goes on; the second death ends it.
        Assert.Equal(Phase.Hunting, m.Phase);
        P(2).PlayerDeath(-1);
        World.Wait(0.1f);
        Assert.Equal(Phase.Lobby, m.Phase);
        Assert.Null(m.Seeker);
        Assert.Contains(L.SeekerWins("Player 1"), World.Screen);
    }

    [Fact]
    public void HidersWinWhenTheHuntTimeRunsOut()
    {
        var m = Round("Player 2");
        // 34.9 s after the start, 0.1 s of the hunt remains; 0.4 s later the time is up.
        World.Wait(5.2f + 29.7f);
        Assert.Equal(Phase.Hunting, m.Phase);
        World.Wait(0.4f);
        Assert.Equal(Phase.Lobby, m.Phase);
        Assert.Contains(L.HidersWin, World.Screen);
    }

    [Fact]
    public void HidersWinWhenTheMonsterDies()
    {
        var m = Round("Player 2");
        World.Wait(5.2f);
        // P(1) is the seeker, Player 2, so its death ends the round in the hiders' favor.
        P(1).PlayerDeath(-1);
        World.Wait(0.1f);
        Assert.Equal(Phase.Lobby, m.Phase);
        Assert.Contains(L.MonsterDied("Player 2"), World.Screen);
    }

    [Fact]
    public void RoundIsAbortedWithoutScoresWhenHidersVanishWhileHidingOrTheSeekerOrLevelIsGone()
    {
        // The host ends it for all with a banner; a peer that lost the seeker or the level ends it silently.
        void Aborted(HideAndSeekManager m, bool banner)
        {
            World.Wait(0.1f);
            Assert.Equal(Phase.Lobby, m.Phase);
            Assert.Equal(banner, World.Screen.Contains(L.Aborted));
            Assert.DoesNotContain(L.ScoreTitle, World.Screen);
        }
        var m = Round("Player 1");
        // Both hiders die while hiding, so the host aborts the round for everyone and shows a
        // banner.
        P(1).PlayerDeath(-1);
        P(2).PlayerDeath(-1);
        Aborted(m, true);
        m = Round("Player 2");
        World.Wait(5.2f);
        // The seeker's object vanishes during the hunt, and the round ends without a banner.
        Object.Destroy(P(1).gameObject);
        Aborted(m, false);
        m = Round("Player 2");
        // A move to the shop level ends the round the same way, without a banner.
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
        Aborted(m, false);
    }

    [Fact]
    public void ResultsBoardShowsRoundPointsAndTotalsKeptAcrossRounds()
    {
        string[] Board() => GuiRecorder.LastFrame.Where(x => x.Kind == "label").Select(x => x.Text)
            .SkipWhile(t => t != L.ScoreTitle).Skip(1).Take(9).ToArray();
        Round("Player 2");
        World.Wait(5f + 30.5f);
        // The hunt ran out, so each surviving hider scored +2 and the seeker scored nothing.
        Assert.Equal(new[] { "1. Player 1", "+2", "2", "2. Player 3", "+2", "2", $"3. Player 2  ({L.SeekerWord})", "+0", "0" }, Board());

        World.Key("F8");
        World.Click("Player 1");
        World.Click("START");
        World.Wait(5.2f);
        P(1).PlayerDeath(-1);
        World.Wait(1f);
        P(2).PlayerDeath(-1);
        World.Wait(0.1f);
        // Player 1 as seeker caught both for +2, a total of 4; Player 3, caught a second after
        // Player 2, gets +1 for a total of 3; Player 2 has 0.
        Assert.Equal(new[] { $"1. Player 1  ({L.SeekerWord})", "+2", "4", "2. Player 3", "+1", "3", "3. Player 2", "+0", "0" }, Board());
    }
}
