/*
 * BepInEx entry point for the mod. On load it binds all settings to the BepInEx config file and
 * keeps them in static ConfigEntry fields that other classes read. It then applies the Harmony
 * patch classes one by one and creates a persistent manager object. The order inside Awake
 * matters: Log is set first, settings are bound and migrated next, then patches are applied and
 * the manager is created, so code reading Plugin fields finds them already bound.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HideAndSeekMonster;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Used as the BepInEx plugin id and also as the Harmony instance id in Awake.
    /// </summary>
    public const string Guid = "HideAndSeekMonster";
    public const string Name = "Hide And Seek Monster";
    public const string Version = "2.1.0";

    /// <summary>
    /// Null until Awake assigns it. It is static so patch classes and other classes can log through
    /// the plugin's logger.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log;

    /// <summary>
    /// Values are Unity Input System Key enum members, written to the config file by name.
    /// </summary>
    internal static ConfigEntry<Key> MenuKey;
    internal static ConfigEntry<Key> DebugMenuKey;
    /// <summary>
    /// Schema marker stored in the config file. Awake compares it against 2 to run a one-time
    /// settings update.
    /// </summary>
    internal static ConfigEntry<int> ConfigVersion;

    // Round rules
    internal static ConfigEntry<bool> BanWeapons;
    internal static ConfigEntry<bool> FreeItem;
    /// <summary>
    /// Read by name from the config file. GameMode and UiLanguage are enums whose members come from
    /// elsewhere in the mod.
    /// </summary>
    internal static ConfigEntry<GameMode> Mode;
    internal static ConfigEntry<UiLanguage> Language;
    internal static ConfigEntry<float> HideTime;
    internal static ConfigEntry<float> RoundTime;
    internal static ConfigEntry<int> AttackDamage;
    internal static ConfigEntry<float> SeekerSpeed;
    internal static ConfigEntry<bool> SeekerInfiniteStamina;
    internal static ConfigEntry<bool> SeekerInvincible;
    internal static ConfigEntry<bool> BlindSeekerWhileHiding;
    internal static ConfigEntry<bool> DisableEnemies;

    // Monster feel
    internal static ConfigEntry<float> MonsterScale;
    internal static ConfigEntry<float> AttackRange;
    internal static ConfigEntry<float> AttackCooldown;
    internal static ConfigEntry<float> RoarCooldown;
    internal static ConfigEntry<bool> ThirdPerson;
    internal static ConfigEntry<float> CameraDistance;

    // Controls (Unity Input System binding paths)
    internal static ConfigEntry<string> AttackBinding;
    internal static ConfigEntry<string> RoarBinding;
    internal static ConfigEntry<string> ToggleViewBinding;

    // Special ability (Clown: laser)
    internal static ConfigEntry<string> SpecialBinding;
    internal static ConfigEntry<float> LaserDuration;

    // Round gameplay
    internal static ConfigEntry<bool> MonsterCanGrab;
    internal static ConfigEntry<bool> SeekerChoosesMonster;
    internal static ConfigEntry<int> TestDummyCount;
    internal static ConfigEntry<bool> AfterRound;
    internal static ConfigEntry<float> InspectSeconds;
    internal static ConfigEntry<float> PickSeconds;
    internal static ConfigEntry<bool> AutoNextRound;
    internal static ConfigEntry<Key> SkipKey;
    internal static ConfigEntry<int> MapLevel;

    // Test mode
    internal static ConfigEntry<bool> TestMode;

    /// <summary>
    /// Held so all patches share the one Harmony id taken from Guid.
    /// </summary>
    private Harmony _harmony;

    private void Awake()
    {
        // Assigned before anything else, because the patch loop's warning and the final info line
        // both log through it.
        Log = Logger;

        // Config.Bind returns the stored value when the section and key already exist in the file,
        // and otherwise writes the given default.
        MenuKey = Config.Bind("General", "MenuKey", Key.F8, "Key that opens the Hide & Seek menu (host only can start rounds).");
        DebugMenuKey = Config.Bind("General", "DebugMenuKey", Key.F7, "Key that opens the debug menu (host only: revive, heal, teleport, spawn enemies / dummies, skip hiding ...).");
        Language = Config.Bind("General", "Language", UiLanguage.English, "Language of the in-game texts.");

        // The AcceptableValueRange makes BepInEx clamp the value, so a hand-edited 1000 seconds
        // comes back as 300.
        HideTime = Config.Bind("Round", "HideTime", 30f, new ConfigDescription("Seconds the hiders get to hide (seeker is blind & frozen).", new AcceptableValueRange<float>(5f, 300f)));
        RoundTime = Config.Bind("Round", "RoundTime", 300f, new ConfigDescription("Seconds the seeker has to catch everyone after the hiding phase.", new AcceptableValueRange<float>(30f, 1800f)));
        DisableEnemies = Config.Bind("Round", "DisableEnemies", true, "Despawn the normal enemies while a round is running (host setting).");

        SeekerSpeed = Config.Bind("Seeker", "SpeedMultiplier", 1.35f, new ConfigDescription("Movement speed multiplier of the monster.", new AcceptableValueRange<float>(0.5f, 3f)));
        SeekerInfiniteStamina = Config.Bind("Seeker", "InfiniteStamina", true, "Monster never runs out of stamina.");

        // Rules changed: hiders may hurt the monster (traps / map), up to its health.
        // Reset the old "invincible" default once so everyone gets the new rules.
        SeekerInvincible = Config.Bind("Seeker", "Invincible", false, "Monster can not take damage during a round. Off by default (rules: hiders may kill the monster with traps / map hazards and then win).");
        // A config file that has no entry yet gets 1 here. A fresh install therefore also passes
        // through the update once. For example, value 1 forces Invincible to false and stores 2,
        // so every later load skips the block.
        ConfigVersion = Config.Bind("General", "ConfigVersion", 1, "Internal – used to update old settings once.");
        if (ConfigVersion.Value < 2)
        {
            SeekerInvincible.Value = false;
            ConfigVersion.Value = 2;
        }
        Mode = Config.Bind("Round", "Mode", GameMode.Monster, "Monster: the hunter becomes a monster with a special (guns / melee banned). Classic: the hunter stays a player and starts with a melee weapon of choice (infinite uses, guns can't be recharged).");
        FreeItem = Config.Bind("Round", "FreeItem", true, "Every hider may take 1 free item while hiding (I key). Only items that are allowed for hiders.");

        BanWeapons = Config.Bind("Round", "BanWeapons", true, "Monster mode: firearms, melee weapons and cart cannons can't be grabbed during a round (tranq and pulse pistol are allowed).");

        BlindSeekerWhileHiding = Config.Bind("Seeker", "BlindWhileHiding", true, "Black screen for the seeker during the hiding phase.");

        MonsterScale = Config.Bind("Seeker", "MonsterScale", 1.0f, new ConfigDescription("Size of the monster model.", new AcceptableValueRange<float>(0.5f, 2f)));
        AttackRange = Config.Bind("Seeker", "AttackRange", 2.8f, new ConfigDescription("Reach of the monster's attack in metres.", new AcceptableValueRange<float>(1f, 6f)));
        AttackCooldown = Config.Bind("Seeker", "AttackCooldown", 1.2f, new ConfigDescription("Seconds between attacks.", new AcceptableValueRange<float>(0.2f, 10f)));
        AttackDamage = Config.Bind("Seeker", "AttackDamage", 40, new ConfigDescription("Damage of the monster's main attack (players have 100 HP).", new AcceptableValueRange<int>(5, 200)));
        // The file key is "ScanCooldown", not the field name, so look for that key when editing
        // the config by hand.
        RoarCooldown = Config.Bind("Seeker", "ScanCooldown", 20f, new ConfigDescription("Seconds between player scans (roar).", new AcceptableValueRange<float>(1f, 120f)));
        ThirdPerson = Config.Bind("Seeker", "ThirdPerson", true, "Monster plays in third person so you see your monster body (toggle in-game).");
        CameraDistance = Config.Bind("Seeker", "CameraDistance", 3.2f, new ConfigDescription("Third-person camera distance.", new AcceptableValueRange<float>(1f, 8f)));

        AttackBinding = Config.Bind("Controls", "Attack", "<Mouse>/leftButton", "Monster attack (Unity Input System path, e.g. <Mouse>/leftButton or <Keyboard>/f).");
        RoarBinding = Config.Bind("Controls", "Roar", "<Mouse>/rightButton", "Monster roar / player scan (Unity Input System path). R always works as well.");
        ToggleViewBinding = Config.Bind("Controls", "ToggleView", "<Keyboard>/v", "Switch the monster between third and first person (Unity Input System path).");
        SpecialBinding = Config.Bind("Controls", "Special", "<Mouse>/middleButton", "Special ability, e.g. the Clown's laser (Unity Input System path). F always works as well.");
        LaserDuration = Config.Bind("Seeker", "LaserDuration", 3f, new ConfigDescription("Seconds the laser fires.", new AcceptableValueRange<float>(0.5f, 10f)));
        MonsterCanGrab = Config.Bind("Seeker", "CanGrab", true, "Monster can grab things. Needed to open doors, press buttons etc. in R.E.P.O.");
        SeekerChoosesMonster = Config.Bind("Round", "SeekerChoosesMonster", true, "The seeker picks their own monster during the hiding phase (host setting).");
        AfterRound = Config.Bind("Round", "AfterRound", true, "After a round: show surviving hiders, revive + heal everyone, teleport all into the truck, then vote for the next seeker and the map (host setting).");
        // 0 turns the post-round inspection off. The range 0–600 allows that zero.
        InspectSeconds = Config.Bind("Round", "InspectSeconds", 60f, new ConfigDescription("After a round: seconds to look at the hiding spots before everyone goes back to the truck (host). A majority vote skips it. 0 = no inspection.", new AcceptableValueRange<float>(0f, 600f)));
        PickSeconds = Config.Bind("Round", "PickSeconds", 60f, new ConfigDescription("Round start: seconds to pick the free item / start weapon before the hiding time starts (everyone stands still). Ends early when everyone is done or voted skip. 0 = pick during the hiding time.", new AcceptableValueRange<float>(0f, 300f)));
        AutoNextRound = Config.Bind("Round", "AutoNextRound", true, "Start the next round by itself after the vote in the truck (host).");
        SkipKey = Config.Bind("Round", "SkipKey", Key.J, "Key to vote for skipping the time to look at the hiding spots.");
        // 0 keeps the current level. Any value from 1 to 20 picks that level when a map is loaded.
        MapLevel = Config.Bind("Round", "MapLevel", 0, new ConfigDescription("Level (map size) used when the host loads a new map from the Hide & Seek menu or the vote. 0 = keep the current level. Bigger level = bigger map (also moon phase).", new AcceptableValueRange<int>(0, 20)));
        TestMode = Config.Bind("Test", "TestMode", false, "Solo test mode: start a round alone, training dummies act as hiders, debug overlay, F9 = next monster, F10 = spawn dummy, F11 = overlay.");
        TestDummyCount = Config.Bind("Test", "DummyCount", 4, new ConfigDescription("Number of training dummies spawned around you in test mode.", new AcceptableValueRange<int>(0, 20)));

        // Patches are applied manually instead of with PatchAll, so each class can fail on its
        // own.
        _harmony = new Harmony(Guid);
        // Scans every type in this assembly. With the try/catch, a class whose target method can't
        // be resolved only logs a warning and the remaining patches still apply.
        foreach (System.Type type in typeof(Plugin).Assembly.GetTypes())
        {
            // With inherit set to false, only types that carry HarmonyPatch directly are
            // processed. Helper classes such as SeekerMapBlock or SeekerProtection have no
            // attribute and are skipped.
            if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
            try { _harmony.CreateClassProcessor(type).Patch(); }
            catch (System.Exception e) { Log.LogWarning($"Patch {type.Name} skipped: {e.Message}"); }
        }

        // The manager lives on its own GameObject. DontDestroyOnLoad keeps it across level loads,
        // and HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
        GameObject go = new GameObject("HideAndSeekMonster_Manager");
        Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        // Added last, so the manager's Awake and Start already see bound config values and an
        // active Harmony instance.
        go.AddComponent<HideAndSeekManager>();

        Log.LogInfo($"{Name} {Version} loaded. Press {MenuKey.Value} in a level to open the menu.");
    }
}
