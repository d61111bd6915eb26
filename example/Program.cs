// The host's part: BepInEx loads SteadyCrew, the game hosts, and one remote client per name given
// joins with the payload a SteadyCrew client sends (NAME=TOKEN sends another build token, NAME= none).
// Prints the roster of every player slot.
using System;
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.Load<SteadyCrew.Plugin>();
GameNetworkManager game = GameWorld.New();
GameWorld.Host();

for (int i = 0; i < args.Length; i++)
{
    string[] nameToken = (args[i] + "=sc1x8").Split('=');
    ulong steamId = GameWorld.HostSteamId + 10 + (ulong)i;
    string token = nameToken[1] == "" ? "" : "," + nameToken[1];
    ulong id = GameWorld.Join(nameToken[0], steamId, game.gameVersionNum + "," + steamId + token);
    Engine.Run(0.5f);
    if (Unity.Netcode.NetworkManager.Singleton.DisconnectReasons.TryGetValue(id, out string reason))
        Console.WriteLine(nameToken[0] + " (client " + id + ") was refused: " + reason);
}
Engine.Run(3f);

StartOfRound ship = StartOfRound.Instance;
Console.WriteLine("Roster (" + ship.allPlayerScripts.Length + " slots):");
for (int slot = 0; slot < ship.allPlayerScripts.Length; slot++)
{
    var p = ship.allPlayerScripts[slot];
    string client = p.isPlayerControlled ? p.actualClientId.ToString() : "-";
    Console.WriteLine("  " + slot + "  " + p.playerUsername.PadRight(12) + " client " + client.PadRight(3) + (p.isPlayerControlled ? " controlled" : " empty"));
}
