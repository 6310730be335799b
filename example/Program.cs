// Does the host's part: loads the plugin the way the BepInEx mod loader does and plays a round in the
// stand-in game. Argument: the map seed (12 when none is given).
using System;
using System.Linq;
using GameNetcodeStuff;
using SuicideBomberMod;
using UnityEngine;

const float Frame = 0.125f;
int seed = args.Select(a => int.TryParse(a, out int s) ? s : (int?)null).FirstOrDefault(s => s != null) ?? 12;

StartOfRound round = ShipScene.Build();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

round.randomMapSeed = seed;
Console.WriteLine($"[Example] Landing on a moon with map seed {seed}.");
round.StartCoroutine(round.openingDoorsSequence());
for (float t = 0f; t < 10f && !round.allPlayerScripts.Any(BomberManager.IsActiveBomber); t += Frame) Engine.Step(Frame);
Step(2f);
foreach (PlayerControllerB player in round.allPlayerScripts)
{
    Console.WriteLine($"[Example] {player.playerUsername} at {player.transform.position}{(BomberManager.IsActiveBomber(player) ? ", a bomber" : "")}");
}

void Step(float seconds)
{
    for (float t = 0f; t < seconds; t += Frame) Engine.Step(Frame);
}
