/*
 * Drives the hide-and-seek game code through whole rounds in a simulated room of two and checks
 * what follows a round's end. Each test starts the world from a config string and works the host's
 * F8 menu with key presses and clicks on recorded controls. It then moves simulated time forward
 * with World.Wait or WaitFor. Checks read World.Screen, the recorded text of controls, along with
 * round state, health, positions and the current level. The other player never acts by itself; its
 * messages are injected with PhotonNetwork.SimulateEvent as actor 2.
 */
using System;
using HideAndSeekMonster;
using Photon.Pun;
using UnityEngine;
using Xunit;

// After the round (host in a room of two, the other player silent): reveal, revive and inspect,
// regroup, vote, automatic next round, kept monster.
public class AfterRoundTests
{
    /// <summary>
    /// Tests append their own keys to this text, so those keys fall under the same [Round] section.
    /// Against these values, a wait of 5.5 s lands just after the 5 s hide phase.
    /// </summary>
    const string Quick = "[Round]\nHideTime = 5\nRoundTime = 30\nPickSeconds = 0\n";

    /// <summary>
    /// The second, non-host player, shown as "Player 2"; World.Me is "Player 1".
    /// </summary>
    static PlayerAvatar Other => GameStandIn.Players[1];

    // The host picks the seeker in the F8 menu and starts.
    static HideAndSeekManager StartRound(string seeker, string cfg = "")
    {
        var m = World.Start(2, Quick + cfg);
        World.Key("F8");
        World.Click(seeker);
        World.Click("START");
        Assert.True(m.RoundActive);
        return m;
    }

    static bool WaitFor(Func<bool> done, float seconds)
    {
        // Advances one EngineLoop step at a time until the condition holds or the budget is used
        // up, so at most seconds / DeltaTime steps, rounded up. The final done() call still counts
        // a condition met on the last step.
        for (float t = 0f; t < seconds && !done(); t += EngineLoop.DeltaTime) EngineLoop.Step();
        return done();
    }

    [Fact]
    public void RevealMarksTheSurvivingHidersSpot()
    {
        var m = StartRound("Player 1", "InspectSeconds = 20\n");
        // Ten metres out, so the reveal label has a distance to show. The pattern only asks for
        // whole metres after two spaces.
        GameStandIn.Move(Other, new Vector3(0f, 0f, 10f));
        World.Wait(35.5f);                      // hide 5 + hunt 30: the hider survives
        Assert.False(m.RoundActive);
        World.Wait(2f);
        Assert.Matches(@"\[label\] Player 2  \d+m", World.Screen);
    }

    [Fact]
    public void EveryoneIsRevivedAndHealedAndOnlyAMajorityEndsTheInspection()
    {
        var m = StartRound("Player 1", "InspectSeconds = 30\n");
        World.Wait(5.5f);
        World.Me.playerHealth.Hurt(60, false);  // the monster took a hit
        Other.PlayerDeath(-1);                  // the last hider dies: the seeker wins
        World.Wait(2f);
        Assert.False(m.RoundActive);
        Assert.False(Other.deadSet);
        Assert.Contains("Look at the hiding spots", World.Screen);
        World.Wait(2f);
        // Health is back to 100 from 40: the 60 damage taken during the round is undone by the
        // heal.
        Assert.Equal(100, World.Me.playerHealth.health);
        World.Key("J");
        World.Wait(1f);
        Assert.Contains("take back skip  (1/2", World.Screen);   // one of two is no majority
        PhotonNetwork.SimulateEvent(147, new object[] { "HNSM", 17, 2, 1 }, 2);
        // Only after actor 2's event does the prompt go, and 0.2 s is enough for that.
        World.Wait(0.2f);
        Assert.DoesNotContain("Look at the hiding spots", World.Screen);
    }

    [Fact]
    public void RegroupBringsEveryoneBackToTheTruck()
    {
        StartRound("Player 1", "InspectSeconds = 0\n");
        World.Wait(5.5f);
        GameStandIn.Move(World.Me, new Vector3(20f, 0f, 15f));
        World.Me.playerHealth.Hurt(50, false);
        Other.PlayerDeath(-1);
        World.Wait(3f);
        // With InspectSeconds = 0 the regroup follows straight away: within 3 s the host is within
        // 1.5 m of the truck spawn and healed from 50.
        Assert.True(Vector3.Distance(World.Me.transform.position, TruckSafetySpawnPoint.instance.transform.position) < 1.5f);
        Assert.Equal(100, World.Me.playerHealth.health);
        Assert.Contains("Everyone back in the truck", World.Screen);
    }

    [Fact]
    public void VoteMakesTheVolunteerTheNextSeekerAndLoadsTheVotedMap()
    {
        // Player 2, the other player, is the monster here, so its death below is a hider win.
        // AutoNextRound = false leaves the next start to the host's F8 menu.
        var m = StartRound("Player 2", "InspectSeconds = 0\nAutoNextRound = false\n");
        World.Wait(5.5f);
        Other.PlayerDeath(-1);                  // the monster dies: the hiders win
        World.Wait(4f);
        Assert.Contains("[label] Next round", World.Screen);
        World.Click("I want to be the monster");
        World.Click("Frozen Station");
        World.Wait(0.2f);
        Assert.Contains("[label] Player 1", World.Screen);
        Assert.Contains("[button] Frozen Station   1", World.Screen);
        World.Click("Finish vote");
        World.Wait(0.5f);
        Assert.Contains("Next monster: Player 1  ·  New map: Frozen Station", World.Screen);
        World.Wait(5f);                         // the change comes 3 s after the vote
        // The voted "Frozen Station" is loaded as the level named "Level - Arctic".
        Assert.Equal("Level - Arctic", RunManager.instance.levelCurrent.name);
        Assert.False(m.RoundActive);
        World.Key("F8");
        World.Click("START");
        // The volunteer from the vote, not the seeker picked before, becomes the monster.
        Assert.Same(World.Me, m.Seeker);
    }

    [Fact]
    public void NextRoundStartsByItselfOnceTheVotedLevelIsReady()
    {
        var m = StartRound("Player 1", "InspectSeconds = 0\n");
        World.Wait(5.5f);
        Other.PlayerDeath(-1);
        World.Wait(4f);
        World.Click("Night Museum");
        World.Click("Finish vote");
        // Waits up to 30 s for the voted level to be current and generated, then times how long
        // the round takes to start.
        Assert.True(WaitFor(() => RunManager.instance.levelCurrent.name == "Level - Museum" && LevelGenerator.Instance.Generated, 30f));
        float ready = Time.time;
        Assert.True(WaitFor(() => m.RoundActive, 30f));
        Assert.True(Time.time - ready >= 6f);   // the new map stays ready for 6 s first
    }

    [Fact]
    public void WinningMonsterStaysUntilTheLevelIsLeft()
    {
        var m = StartRound("Player 1", "InspectSeconds = 5\n");
        World.Wait(5.5f);
        Other.PlayerDeath(-1);
        World.Wait(2f);
        Assert.False(m.RoundActive);
        Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<MonsterVisual>());
        // Leaving for the shop must remove the kept monster and the inspection prompt, and 15 s
        // later no next-round vote appears.
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
        World.Wait(1f);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<MonsterVisual>());
        Assert.DoesNotContain("Look at the hiding spots", World.Screen);
        World.Wait(15f);
        Assert.DoesNotContain("Next round", World.Screen);
    }

    [Fact]
    public void TiedMapVoteStaysAndAnUnfinishedVoteEndsByItself()
    {
        StartRound("Player 1", "InspectSeconds = 0\nAutoNextRound = false\n");
        World.Wait(5.5f);
        Other.PlayerDeath(-1);
        World.Wait(4f);
        PhotonNetwork.SimulateEvent(147, new object[] { "HNSM", 17, 1, 1 }, 2);  // 1:1 with the host's "stay"
        // No finish click for 16 s: the vote closes by itself, and the tie keeps the map, still
        // Manor 4 s later.
        World.Wait(16f);
        Assert.Contains("Monster: random  ·  Same map", World.Screen);
        World.Wait(4f);
        Assert.Equal("Level - Manor", RunManager.instance.levelCurrent.name);
    }

    [Fact]
    public void AbortedRoundsAndASwitchedOffAfterRoundSkipIt()
    {
        var m = StartRound("Player 1");
        World.Key("F8");
        World.Click("Abort round");
        World.Wait(3f);
        Assert.False(m.RoundActive);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<MonsterVisual>());
        Assert.DoesNotContain("Look at the hiding spots", World.Screen);
        // Switches the after-round option off before START. The second round then ends with the
        // hider left dead and no inspection.
        World.Click("After round: revive, truck, vote");
        World.Click("START");
        Assert.True(m.RoundActive);
        World.Wait(5.5f);
        Other.PlayerDeath(-1);
        World.Wait(3f);
        Assert.False(m.RoundActive);
        Assert.True(Other.deadSet);
        Assert.DoesNotContain("Look at the hiding spots", World.Screen);
    }

    [Fact]
    public void OnlyTheHostDrivesTheAfterRound()
    {
        World.Start(2);
        var spot = new Vector3(10f, 0f, 10f);
        GameStandIn.Move(World.Me, spot);
        // Messages sent as actor 2, the non-host. None of them may move the host or draw anything.
        foreach (var msg in new[] {
            new object[] { "HNSM", 14, new[] { Other.photonView.ViewID }, 10f },
            new object[] { "HNSM", 30, 20f, 0, 2 },
            new object[] { "HNSM", 15, Vector3.zero },
            new object[] { "HNSM", 16, new[] { "Stay on this map" }, 15f },
            new object[] { "HNSM", 19, "Player 2", 0 } })
            PhotonNetwork.SimulateEvent(147, msg, 2);
        World.Wait(1f);
        Assert.Equal(spot, World.Me.transform.position);
        Assert.Equal("", World.Screen);
    }
}
