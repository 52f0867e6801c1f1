/*
 * Drives the host's F8 menu: language, page switching, seeker and monster preselection, the rules
 * column that writes the config file, the moon recommendation, map loading, the scoreboard, the
 * start checks, the round abort, the monster showcase and the how-to-play book. Most clicks are
 * followed by Frame, a single engine step, because the menu rebuilds its texts on the next frame.
 * Cfg rereads the config file on every access, so each assertion sees what the last click wrote.
 * Peer registers with Photon to catch what the host broadcasts, and SimulateEvent stands in for a
 * message sent by another actor.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using HideAndSeekMonster;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

public class MenuTests
{
    /// <summary>
    /// Advances exactly one engine frame, enough for the menu to redraw after a click or a setting
    /// change.
    /// </summary>
    static void Frame() => EngineLoop.Step();
    static string Cfg => File.ReadAllText(World.ConfigFile);

    // Another peer's view of the events the host raises.
    sealed class Peer : IOnEventCallback
    {
        /// <summary>
        /// Keeps each payload together with the actor number of its sender, so a test can check
        /// both who raised the event and what it carried.
        /// </summary>
        public readonly List<(object[] msg, int sender)> Got = new();
        /// <summary>
        /// Events whose custom data is not an object array are ignored, since the host's messages
        /// are sent as object arrays.
        /// </summary>
        public void OnEvent(EventData e) { if (e.CustomData is object[] d) Got.Add((d, e.Sender)); }
    }

    [Fact]
    public void GermanLanguageSwitchesTheMenuTexts()
    {
        World.Start(config: "[General]\nLanguage = Deutsch\n");
        World.Key("F8");
        string s = World.Screen;
        // Every German text must appear and none of the English ones, so a half-switched menu
        // fails as well.
        foreach (string de in new[] { "Schließen  (F8)", "Spielanleitung", "Versteckzeit", "Suchzeit", "[AUS]  Monster unverwundbar", "RUNDE STARTEN", "(noch keine Runde gewertet)" })
            Assert.Contains(de, s);
        foreach (string en in new[] { "Close", "How To Play", "Hide time", "START ROUND", "[OFF]" })
            Assert.DoesNotContain(en, s);

        // Set straight on the config entry, without a restart or a reopened menu; one frame must
        // be enough.
        Plugin.Language.Value = UiLanguage.English;   // texts follow a change at once
        Frame();
        Assert.Contains("Hide time", World.Screen);
        Assert.Contains("START ROUND", World.Screen);
    }

    [Fact]
    public void MenuKeyOpensAndClosesAndPageButtonsSwitchPages()
    {
        World.Start();
        // The menu starts out closed, so its close button is missing from the screen.
        Assert.DoesNotContain("Close  (F8)", World.Screen);
        World.Key("F8");
        Assert.Contains("START ROUND", World.Screen);

        World.Click("Monster Showcase"); Frame();
        Assert.Contains("Attack & basics", World.Screen);
        Assert.Contains("◀ Back", World.Screen);
        Assert.DoesNotContain("START ROUND", World.Screen);

        World.Click("How To Play"); Frame();
        // The book opens on its first of three pages and replaces the showcase content.
        Assert.Contains("1 / 3", World.Screen);
        Assert.DoesNotContain("Attack & basics", World.Screen);

        World.Click("Back"); Frame();
        Assert.Contains("START ROUND", World.Screen);

        World.Click("How To Play");
        // F8 closes the menu while the book is open.
        World.Key("F8");
        Assert.DoesNotContain("Close  (F8)", World.Screen);
        World.Key("F8");                               // reopens on the main page
        Assert.Contains("START ROUND", World.Screen);
        World.Click("Close"); Frame();
        Assert.DoesNotContain("Close  (F8)", World.Screen);
    }

    [Fact]
    public void HostSetupPicksSeekerAndMonsterForTheNextRound()
    {
        // With six players a random pick lands on Player 2 only about one time in six, so the
        // match below comes from the preselection.
        var m = World.Start(players: 6);           // a random seeker would rarely be Player 2
        World.Key("F8");
        World.Click("Player 2");
        World.Click("Clown");
        // The option starts out on; one click turns it off, and the change is written to the
        // config at once.
        World.Click("Seeker picks their own monster"); Frame();
        Assert.Contains("SeekerChoosesMonster = false", Cfg);
        Assert.Contains("[OFF]  Seeker picks their own monster", World.Screen);

        World.Click("START ROUND"); Frame();
        Assert.Equal(Phase.Hiding, m.Phase);
        // Index 1 is Player 2, the player picked in the seeker column.
        Assert.Same(GameStandIn.Players[1], m.Seeker);
        Assert.Contains("Player 2 is the Clown", World.Screen);
    }

    [Fact]
    public void RulesColumnSlidersAndTogglesWriteTheConfig()
    {
        World.Start();
        World.Key("F8");
        // 60.4 is stored as 60, so the hide time stays in whole seconds.
        World.Slider(0, 60.4f);                        // whole seconds
        World.Slider(1, 600f);
        World.Slider(2, 4f);
        World.Slider(3, 2f);
        World.Slider(4, 1.5f);
        foreach (string t in new[] { "Monster invincible", "Disable normal enemies", "Classic mode", "Ban weapons", "Free item for hiders",
                                     "Blind monster while hiding", "Monster can grab", "After round", "Test mode" })
            World.Click(t);
        string cfg = Cfg;
        foreach (string line in new[] { "HideTime = 60", "RoundTime = 600", "AttackRange = 4", "SpeedMultiplier = 2", "MonsterScale = 1.5",
                                        "Invincible = true", "DisableEnemies = false", "Mode = Classic", "BanWeapons = false", "FreeItem = false",
                                        "BlindWhileHiding = false", "CanGrab = false", "AfterRound = false", "TestMode = true" })
            Assert.Contains(line + "\n", cfg);
        Assert.Contains("[ON]  Classic mode", World.Screen);
        // Mode switches between Classic and Monster, with no third value.
        World.Click("Classic mode");                   // off again: back to monster mode
        Assert.Contains("Mode = Monster\n", Cfg);
    }

    [Fact]
    public void MoonRecommendationApplyWritesHideAndHuntTime()
    {
        World.Start();
        // With 15 levels completed the run is at moon phase 3, and the menu gives its
        // recommendation for that phase.
        RunManager.instance.levelsCompleted = 15;      // the run is at moon phase 3
        RunManager.instance.UpdateMoonLevel();
        World.Key("F8");
        Assert.Contains("Recommended for Gibbous Moon (3): hide 60s, hunt 6:00 min", World.Screen);

        World.Click("Apply");
        Assert.Contains("HideTime = 60\n", Cfg);
        // The recommended 6:00 min hunt is stored as 360 seconds.
        Assert.Contains("RoundTime = 360\n", Cfg);
        Frame();
        // Once the config matches the recommendation, the apply button is shown as a disabled
        // tick.
        Assert.Contains("[button] ✓ (disabled)", World.Screen);
    }

    [Fact]
    public void LoadNewMapChangesTheLevelAtTheChosenSize()
    {
        World.Start();
        var rm = RunManager.instance;
        Level before = rm.levelCurrent;
        World.Key("F8");
        // The sixth slider sets the map level, which is written to the config and shown on the
        // load button.
        World.Slider(5, 11f);
        Assert.Contains("MapLevel = 11\n", Cfg);
        Assert.Contains("Load new map (level 11)", World.Screen);

        World.Click("Load new map");
        World.Wait(1f);
        Assert.NotSame(before, rm.levelCurrent);
        // Loading level 11 leaves the run with 10 levels completed.
        Assert.Equal(10, rm.levelsCompleted);
        Assert.True(LevelGenerator.Instance.Generated);
        // The menu closes once the new map loads.
        Assert.DoesNotContain("Close  (F8)", World.Screen);
    }

    [Fact]
    public void ScoreboardShowsTotalsAndHostResetsThem()
    {
        // AfterRound = false, so a round that ends goes straight back to the lobby.
        var m = World.Start(players: 2, config: "[Round]\nAfterRound = false\n");
        World.Key("F8");
        World.Click("Player 2");
        World.Click("START ROUND");
        // Player 2 is the seeker, so their death ends the round with a point for the hider Player
        // 1.
        GameStandIn.Players[1].PlayerDeath(0);         // the monster dies: the hider scores
        World.Wait(0.5f);
        Assert.False(m.RoundActive);

        World.Key("F8");
        Assert.Contains("1. Player 1  1", World.Screen);
        Assert.Contains("2. Player 2  0", World.Screen);
        World.Click("Reset scores"); Frame();
        Assert.Contains("(no scored round yet)", World.Screen);

        // Player 2 is revived first because START needs two living players.
        GameStandIn.Players[1].Revive(false);          // the next round counts from zero again
        World.Click("Player 2");
        World.Click("START ROUND");
        GameStandIn.Players[1].PlayerDeath(0);
        World.Wait(0.5f);
        World.Key("F8");
        // Player 1 shows 1 and not 2, so the reset cleared the totals kept across rounds.
        Assert.Contains("1. Player 1  1", World.Screen);
    }

    [Fact]
    public void StartNeedsTwoLivingPlayersUnlessTestMode()
    {
        var m = World.Start(players: 2);
        GameStandIn.Players[1].PlayerDeath(0);
        World.Key("F8");
        // With one of the two players dead, the menu explains why START is disabled and refuses
        // the click.
        Assert.Contains("At least 2 living players are needed.", World.Screen);
        Assert.Contains("[button] START ROUND (disabled)", World.Screen);
        World.Click("START ROUND");
        Assert.False(m.RoundActive);

        World.Click("Test mode"); Frame();
        Assert.DoesNotContain("At least 2 living players", World.Screen);
        // Carriage returns are stripped so the newline check works with either line ending; the
        // newline right after the label shows the button no longer has the disabled suffix.
        Assert.Contains("[button] START ROUND\n", World.Screen.Replace("\r", ""));
        // Test mode is switched off again, so the start below goes through the two-player check.
        World.Click("Test mode");

        GameStandIn.Players[1].Revive(false);
        Frame();
        World.Click("START ROUND"); Frame();
        Assert.Equal(Phase.Hiding, m.Phase);
        Assert.NotNull(m.Seeker);
        Assert.DoesNotContain("Close  (F8)", World.Screen);
    }

    [Fact]
    public void AbortRoundEndsTheRoundAsAbortedForEveryone()
    {
        var m = World.Start(players: 2);
        World.Key("F8");
        World.Click("START ROUND");
        var peer = new Peer();
        PhotonNetwork.AddCallbackTarget(peer);

        // A peer that is not the host sends a round-end message to actor 2; the round keeps
        // running because only the host's may end it.
        PhotonNetwork.SimulateEvent(147, new object[] { "HNSM", 3, 2 }, 2);   // only the host may end it
        Assert.True(m.RoundActive);

        World.Key("F8");
        Assert.Contains("A round is currently running.", World.Screen);
        World.Click("Abort round"); Frame();
        Assert.False(m.RoundActive);
        Assert.Contains("Round aborted.", World.Screen);
        // The host's broadcast comes from actor 1, has three entries, the same second value 3, and
        // names Aborted as the winner.
        Assert.Contains(peer.Got, g => g.sender == 1 && g.msg.Length == 3 && (int)g.msg[1] == 3 && (int)g.msg[2] == (int)Winner.Aborted);
    }

    [Fact]
    public void ShowcaseShowsEntriesArtAbilityCooldownMonstersAndDescription()
    {
        World.Start();
        World.Key("F8");
        World.Click("Monster Showcase"); Frame();
        string s = World.Screen;
        foreach (string entry in new[] { "[button] Attack & basics", "[button] Laser", "[button] Swarm (Gnome)", "[button] Swarm (Banger)", "[button] Gamble" })
            Assert.Contains(entry, s);
        // The first entry is selected when the showcase opens, and it applies to all monsters.
        Assert.Contains("Attack & basics   ·   all monsters", s);

        World.Click("Laser"); Frame();
        s = World.Screen;
        Assert.Contains("Laser   ·   Cooldown: 40 s   ·   Monsters: Clown", s);
        Assert.Contains("Fires a laser for 3 s", s);
        Assert.Contains("Drawings by PixelHeron", s);
        // The artwork of the selected entry is drawn as a 32×32 texture.
        Assert.Contains(GuiRecorder.LastFrame, it => it.Kind == "texture" && it.Value is Texture2D t && t.width == 32 && t.height == 32);
    }

    [Fact]
    public void HowToPlayBookTurnsPagesWithButtonsAndKeys()
    {
        World.Start();
        World.Key("F8");
        World.Click("How To Play"); Frame();
        Assert.Contains("1 / 3", World.Screen);
        Assert.Contains("Previous (disabled)", World.Screen);
        // Each book page draws a 64×36 texture.
        Assert.Contains(GuiRecorder.LastFrame, it => it.Kind == "texture" && it.Value is Texture2D t && t.width == 64 && t.height == 36);

        World.Click("Next"); Frame();
        Assert.Contains("2 / 3", World.Screen);
        // RightArrow and D turn forward, LeftArrow and A turn back, the same as the Next and
        // Previous buttons.
        World.Key("RightArrow"); Frame();
        Assert.Contains("3 / 3", World.Screen);
        // On the last page Next is disabled, just as Previous is on the first.
        Assert.Contains("Next  ▶ (disabled)", World.Screen);
        World.Click("Previous"); Frame();
        Assert.Contains("2 / 3", World.Screen);
        World.Key("D"); Frame();
        Assert.Contains("3 / 3", World.Screen);
        World.Key("A"); Frame();
        Assert.Contains("2 / 3", World.Screen);
        World.Key("LeftArrow"); Frame();
        Assert.Contains("1 / 3", World.Screen);
        World.Key("LeftArrow"); Frame();               // no page before the first
        Assert.Contains("1 / 3", World.Screen);
    }
}
