// Does the game's part for BoneCap with the stand-ins in stubs/: loads the mod as MelonLoader would,
// a level and the player, then runs one command a line from standard input (see README).
using System;
using System.Globalization;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using StandIn;
using UnityEngine;

Game.LoadMod(Assembly.Load("BoneCap"));
Game.LoadLevel(0f, 0f);
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', 2);
    string rest = words.Length > 1 ? words[1] : "";
    string[] values = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    float Arg(int i, float fallback) => i < values.Length ? float.Parse(values[i], CultureInfo.InvariantCulture) : fallback;
    Console.WriteLine("> " + line);
    switch (words[0])
    {
        case "press" when Page.Root.Press(rest): break;
        case "play": Game.Play(Arg(0, 1f), Arg(1, 90f)); break;
        case "slowmo": Time.timeScale = Arg(0, 1f); break;
        case "ragdoll": Player.RigManager.physicsRig.torso.shutdown = rest == "on"; break;
        case "level": Game.LoadLevel(Arg(0, 0f), Arg(1, 0f)); break;
        case "avatar": Game.SwapAvatar(); break;
        case "mod": Game.LoadMod(rest); break;
        case "": break;
        default: Console.WriteLine("Unknown command: " + line); break;
    }
}
