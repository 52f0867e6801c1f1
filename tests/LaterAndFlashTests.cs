using System.Linq;
using HideAndSeekMonster;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The deferred map-change end and the screen flash (host in a room of two, the other player silent).
public class LaterAndFlashTests
{
    const string Quick = "[Round]\nHideTime = 5\nPickSeconds = 0\nSeekerChoosesMonster = false\n";

    // Full-screen textures OnGUI drew on the last frame.
    static int FullScreenDraws() => GuiRecorder.LastFrame.Count(i => i.Kind == "texture"
        && i.Rect.x == 0f && i.Rect.y == 0f && i.Rect.width == Screen.width && i.Rect.height == Screen.height);

    [Fact]
    public void OwnedItemChecksResumeAMinuteAfterAMapChangeEvenWithARoundBetween()
    {
        var m = World.Start(2, Quick);
        World.Key("F8");
        World.Click("Load new map");
        float changed = Time.time;
        Assert.True(m.MapChanging);
        World.Wait(3f);
        World.Key("F8");
        World.Click("START");
        Assert.True(m.RoundActive);
        World.Key("F8");
        World.Click("Abort round");
        Assert.False(m.RoundActive);
        World.Wait(55f - (Time.time - changed));
        Assert.True(m.MapChanging);
        World.Wait(6f);
        Assert.False(m.MapChanging);
    }

    [Fact]
    public void RadarDetectionFlashesTheLocalHidersScreenForItsTime()
    {
        var m = World.Start(2, Quick);
        World.Key("F8");
        World.Click("Player 2");
        World.Click("Peeper");
        World.Click("START");
        World.Wait(5.5f);
        Assert.Equal(Phase.Hunting, m.Phase);
        int before = FullScreenDraws();
        // The seeker's peer (actor 2) casts its radar ping; it reaches this process as its event.
        PhotonNetwork.SimulateEvent(147, new object[] { "HNSM", 10, (int)AbilityType.Reveal, Vector3.zero, Vector3.forward, false }, 2);
        World.Wait(0.1f);
        Assert.Equal(before + 1, FullScreenDraws());
        World.Wait(0.8f);
        Assert.Equal(before, FullScreenDraws());
    }
}
