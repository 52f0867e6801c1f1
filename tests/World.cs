// Starts the plug-in the way the start does (BepInEx's chain-loader, the game's set-up, the
// engine's frames) in a fresh world, and drives it with the same input.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using HideAndSeekMonster;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class World
{
    public static string ConfigDir;

    public static HideAndSeekManager Start(int players = 1, string config = null)
    {
        EngineLoop.Reset();
        PhotonNetwork.ResetStandIn();
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        MonsterCatalog.Invalidate();   // it caches the last world's prefabs
        if (ConfigDir != null) Directory.Delete(ConfigDir, true);
        ConfigDir = Directory.CreateTempSubdirectory("hnsm").FullName;
        if (config != null) File.WriteAllText(ConfigFile, config);
        Paths.ConfigPath = ConfigDir;
        Chainloader.LoadPlugins(typeof(Plugin).Assembly);
        GameStandIn.Setup(players);
        EngineLoop.Step();
        return HideAndSeekManager.Instance;
    }

    public static string ConfigFile => Path.Combine(ConfigDir, Plugin.Guid + ".cfg");
    public static PlayerAvatar Me => GameStandIn.Players[0];

    public static void Key(string k) { InputSim.Press(k); EngineLoop.Step(); }
    public static void Hold(string k, float s) { InputSim.Hold(k, s); EngineLoop.Run(s); }
    public static void Click(string text) { GuiRecorder.Click(text); EngineLoop.Step(); }
    public static void Slider(int i, float v) { GuiRecorder.SetSlider(i, v); EngineLoop.Step(); }
    public static void Wait(float s) => EngineLoop.Run(s);
    public static string Screen => GuiRecorder.Screen();
}
