// The start: loads the plug-in as BepInEx would, sets up the game stand-in and runs the engine's
// frames from commands read on standard input, one a line (see README.md).
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

int players = 1;
// The loop stops one word short of the end, so every flag it reads has a value after it; a flag
// given as the last word is ignored.
for (int i = 0; i < args.Length - 1; i++)
{
    // A value that is not a whole number makes int.Parse throw before anything is set up.
    if (args[i] == "--players") players = int.Parse(args[i + 1]);
    if (args[i] == "--config") Paths.ConfigPath = args[i + 1];
}

Chainloader.LoadPlugins(typeof(HideAndSeekMonster.Plugin).Assembly);
GameStandIn.Setup(players);
// One frame runs before the first command is read.
EngineLoop.Step();

// The invariant culture makes "0.5" parse the same on every system locale.
float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
PlayerAvatar Me() => GameStandIn.Players[0];
// The live item of that key (as in StatsManager.itemDictionary) nearest to the local player.
GameObject Nearest(string key) => Object.FindObjectsOfType<ItemAttributes>().Where(a => a.item.name == key)
    .OrderBy(a => Vector3.Distance(a.transform.position, Me().transform.position)).FirstOrDefault()?.gameObject;
// The label comes from the item's name when the object has ItemAttributes, otherwise from the
// object's own name; null gives "nothing".
string Key(PhysGrabObject o) => o == null ? "nothing" : o.GetComponent<ItemAttributes>()?.item.name ?? o.name;
string line;
while ((line = Console.ReadLine()) != null)
{
    // Words are split on single spaces with empty entries dropped. Blank lines and lines starting
    // with # are skipped.
    string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    switch (w[0])
    {
        case "key": InputSim.Press(w[1]); EngineLoop.Step(); break;
        case "hold": InputSim.Hold(w[1], F(w[2])); EngineLoop.Run(F(w[2])); break;
        // The label is everything after "click " in the trimmed line, so labels may contain
        // spaces.
        case "click": GuiRecorder.Click(line.Trim().Substring(6)); EngineLoop.Step(); break;
        case "slider": GuiRecorder.SetSlider(int.Parse(w[1]), F(w[2])); EngineLoop.Step(); break;
        case "wait": EngineLoop.Run(F(w[1])); break;
        case "move":
            // An optional fourth number selects which player moves; without it, player 0 moves.
            GameStandIn.Move(GameStandIn.Players[w.Length > 4 ? int.Parse(w[4]) : 0], new Vector3(F(w[1]), F(w[2]), F(w[3])));
            EngineLoop.Step();
            break;
        case "turn":
            // The position stays where it is and the given degrees are added to the yaw.
            GameStandIn.Move(Me(), Me().transform.position, Me().transform.eulerAngles.y + F(w[1]));
            EngineLoop.Step();
            break;
        case "spawn": GameStandIn.SpawnItem(line.Trim().Substring(6), Me().transform.position + Me().transform.forward); EngineLoop.Step(); break;
        case "grab":
            // The key is everything after "grab ", and the nearest live item with that key is
            // taken.
            var item = Nearest(line.Trim().Substring(5));
            // The message is printed both when no item matches and when Grab returns false; the
            // frame still runs.
            if (item == null || !GameStandIn.Grab(Me(), item)) Console.WriteLine("grab refused");
            EngineLoop.Step();
            break;
        case "use": if (!GameStandIn.Use(Me())) Console.WriteLine("nothing to use"); EngineLoop.Step(); break;
        case "equip":
            // When no item matches the key, nothing is equipped and nothing is printed.
            if (Nearest(line.Trim().Substring(6)) is GameObject pocket) GameStandIn.Equip(Me(), pocket);
            EngineLoop.Step();
            break;
        case "hurt": GameStandIn.Players[int.Parse(w[1])].playerHealth.Hurt(int.Parse(w[2]), false); EngineLoop.Step(); break;
        // The word must match a RunManager.ChangeLevelType name exactly, or Enum.Parse throws.
        case "level": RunManager.instance.ChangeLevel(false, false, Enum.Parse<RunManager.ChangeLevelType>(w[1])); EngineLoop.Step(); break;
        case "look": PlayerController.instance.cameraGameObject.transform.Rotate(F(w[1]), 0f, 0f); EngineLoop.Step(); break;
        case "status":
            // A null slot in Players is skipped. Dead takes precedence over tumbling.
            foreach (var p in GameStandIn.Players.Where(p => p != null))
                Console.WriteLine($"player {p.playerName}: health {p.playerHealth.health}, {(p.deadSet ? "dead" : p.isTumbling ? "tumbling" : "alive")}, holds {Key(p.physGrabber.grabbedPhysGrabObject)}, "
                    + $"map {(p.GetComponentInChildren<MapToolController>().Active ? "open" : "closed")}, at {p.transform.position}");
            foreach (var e in Object.FindObjectsOfType<EnemyParent>())
                Console.WriteLine($"enemy {e.enemyName}: {e.Enemy.CurrentState}, at {e.Enemy.transform.position}");
            foreach (var o in Object.FindObjectsOfType<PhysGrabObject>())
                Console.WriteLine($"item {Key(o)}: at {o.transform.position}" + (o.GetComponent<ItemBattery>() is ItemBattery b ? $", battery {b.batteryLife:0}" : ""));
            break;
        case "screen": Console.WriteLine(GuiRecorder.Screen()); break;
        // Returning from the top-level program ends it; end of input also ends the loop.
        case "quit": return;
        default: Console.WriteLine($"unknown command: {w[0]}"); break;
    }
}
