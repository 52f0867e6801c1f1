// The start: loads the plug-in as BepInEx would, sets up the game stand-in and runs the engine's
// frames from commands read on standard input, one a line (see README.md).
using System;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;

int players = 1;
for (int i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--players") players = int.Parse(args[i + 1]);
    if (args[i] == "--config") Paths.ConfigPath = args[i + 1];
}

Chainloader.LoadPlugins(typeof(HideAndSeekMonster.Plugin).Assembly);
GameStandIn.Setup(players);
EngineLoop.Step();

float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    switch (w[0])
    {
        case "key": InputSim.Press(w[1]); EngineLoop.Step(); break;
        case "hold": InputSim.Hold(w[1], F(w[2])); EngineLoop.Run(F(w[2])); break;
        case "click": GuiRecorder.Click(line.Trim().Substring(6)); EngineLoop.Step(); break;
        case "slider": GuiRecorder.SetSlider(int.Parse(w[1]), F(w[2])); EngineLoop.Step(); break;
        case "wait": EngineLoop.Run(F(w[1])); break;
        case "move":
            GameStandIn.Move(GameStandIn.Players[w.Length > 4 ? int.Parse(w[4]) : 0], new Vector3(F(w[1]), F(w[2]), F(w[3])));
            EngineLoop.Step();
            break;
        case "turn":
            PlayerAvatar me = GameStandIn.Players[0];
            GameStandIn.Move(me, me.transform.position, me.transform.eulerAngles.y + F(w[1]));
            EngineLoop.Step();
            break;
        case "screen": Console.WriteLine(GuiRecorder.Screen()); break;
        case "quit": return;
        default: Console.WriteLine($"unknown command: {w[0]}"); break;
    }
}
