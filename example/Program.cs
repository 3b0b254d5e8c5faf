// Does the loader's part: points BepInEx at a folder, loads the plugin as the chainloader does
// (its metadata into PluginInfos, then AddComponent, which runs Awake), then hosts a lobby in the
// stand-in game. One client joins and asks to start the game from the lobby, which the plugin
// refuses; after a few frames the log and the host's chat are printed.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using LethalGuardPlus;
using StandIn;

var root = Path.Combine(Path.GetTempPath(), "LethalGuardPlus-example", "BepInEx");
if (Directory.Exists(root)) Directory.Delete(root, true);
Paths.SetRoot(root);
Chainloader.Load(typeof(Plugin));

var host = Host.StartLobby();
var client = host.Join(76561198000000042, "Crewmate");
client.Send(host.Round, "StartGameServerRpc");
Engine.Frames(200);

Console.WriteLine("== BepInEx log");
foreach (var line in ManualLogSource.Lines) Console.WriteLine(line);
Console.WriteLine("== Host chat");
foreach (var line in host.Chat) Console.WriteLine(line);
Console.WriteLine("== " + Path.Combine(root, "LethalGuardPlus.log"));
Console.WriteLine(File.ReadAllText(Path.Combine(root, "LethalGuardPlus.log")));
