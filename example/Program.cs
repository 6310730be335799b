// Does the host's part: loads the plugin the way the BepInEx mod loader does and plays a round in the
// stand-in game. Arguments: the map seed (12 when none is given); "detonate" to press the detonate key
// halfway down instead of diving into the ground; "meltdown" to load the FacilityMeltdown add-on's
// stand-in before the plugin and run a meltdown that ends the round.
using System;
using System.Linq;
using System.Reflection;
using FacilityMeltdown.MeltdownSequence.Behaviours;
using GameNetcodeStuff;
using SuicideBomberMod;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

// Plays one scripted round on the stub engine, where time passes only through Engine.Step in
// frames of Frame seconds. After adding the plugin, it steps until some player is an active
// bomber, drives the local bomber's fall with the plugin's keys, reports the remote bombers'
// deaths by RPC and prints the players and the bodies. A survivor then carries a dead non-bomber's
// body aboard, and the round ends by ShipLeave or by the meltdown. The bodies are then sold at the
// desk before a second departure.
const float Frame = 0.125f;
// Takes the first argument that parses as an int, so "detonate 7" gives 7 and "3 9" gives 3; with
// no numeric argument every element is null and the ?? gives 12.
int seed = args.Select(a => int.TryParse(a, out int s) ? s : (int?)null).FirstOrDefault(s => s != null) ?? 12;
bool detonate = args.Contains("detonate");
bool meltdown = args.Contains("meltdown");

StartOfRound round = ShipScene.Build();
if (meltdown) Assembly.Load("FacilityMeltdown");
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

round.randomMapSeed = seed;
Console.WriteLine($"[Example] Landing on a moon with map seed {seed}.");
// The landing coroutine advances only while frames are stepped, so nothing happens until the loop
// below runs.
round.StartCoroutine(round.openingDoorsSequence());
// Runs for at most 10 s, which is 80 frames of 0.125 s, and stops after the first frame in which
// any player is an active bomber.
for (float t = 0f; t < 10f && !round.allPlayerScripts.Any(BomberManager.IsActiveBomber); t += Frame) Engine.Step(Frame);
// The list is taken now, so bombers who die later still count as bombers when remote deaths are
// reported and when a victim is chosen.
var bombers = round.allPlayerScripts.Where(BomberManager.IsActiveBomber).ToList();
if (meltdown) StartMeltdown();

PlayerControllerB local = round.localPlayerController;
if (BomberManager.IsActiveBomber(local))
{
    float spawnHeight = local.transform.position.y;
    Keyboard.current.Press(Plugin.Instance.FastDescentKey.Value);
    // The loop is capped at 1000 frames (125 s) in case the player never dies.
    for (int frame = 1; !local.isPlayerDead && frame < 1000; frame++)
    {
        // Once y is at or below half the starting height (20 m for a 40 m start), this presses on
        // every frame. Press flags wasPressedThisFrame only when the key was up, and the key is
        // never released, so only the first of these presses counts as new.
        if (detonate && local.transform.position.y <= spawnHeight / 2f)
        {
            Console.WriteLine($"[Example] {local.playerUsername} presses [{Plugin.Instance.DetonateKey.Value}] at {local.transform.position.y:F1} m.");
            Keyboard.current.Press(Plugin.Instance.DetonateKey.Value);
        }
        Engine.Step(Frame);
        // Every 8th frame is once per simulated second; fallValue is negative while falling, hence
        // the minus.
        if (frame % 8 == 0) Console.WriteLine($"[Example] {local.playerUsername} is {local.transform.position.y:F1} m up, falling at {-local.fallValue} m/s.");
    }
    Keyboard.current.Release(Plugin.Instance.FastDescentKey.Value);
}
// Only the local player is the owner, and the stub controller's Update does nothing for other
// players. Remote bombers therefore die here, through the RPC, which spawns a body unless they are
// already dead.
foreach (PlayerControllerB remote in bombers.Where(b => b != local))
{
    Console.WriteLine($"[Example] {remote.playerUsername}'s own client reports their death.");
    remote.KillPlayerClientRpc((int)remote.playerClientId, true, Vector3.zero, (int)CauseOfDeath.Blast, 0, Vector3.zero);
}
Step(1f);
foreach (PlayerControllerB player in round.allPlayerScripts)
{
    Console.WriteLine($"[Example] {player.playerUsername} at {player.transform.position}: {(player.isPlayerDead ? "dead" : $"health {player.health}")}");
}

foreach (RagdollGrabbableObject body in Object.FindObjectsOfType<RagdollGrabbableObject>())
{
    Console.WriteLine($"[Example] {body.ragdoll.GetComponentInChildren<ScanNodeProperties>().headerText}: scrap value {body.scrapValue}, scan reads \"{body.GetComponentInChildren<ScanNodeProperties>().subText}\"");
}

// Either may be null, for example when no non-bomber died or nobody is alive, and the carrying is
// then skipped.
PlayerControllerB victim = round.allPlayerScripts.FirstOrDefault(p => p.isPlayerDead && !bombers.Contains(p));
PlayerControllerB carrier = round.allPlayerScripts.FirstOrDefault(p => !p.isPlayerDead);
if (victim != null && carrier != null)
{
    Console.WriteLine($"[Example] {carrier.playerUsername} carries {victim.playerUsername}'s body into the ship.");
    // With isHeld and playerHeldBy set, GrabbableObject.Update moves the body to the carrier every
    // frame, so the teleport and the following second of stepping bring it along.
    carrier.currentlyHeldObject = victim.deadBody.grabBodyObject;
    carrier.currentlyHeldObject.isHeld = true;
    carrier.currentlyHeldObject.playerHeldBy = carrier;
    carrier.TeleportPlayer(round.elevatorTransform.position + new Vector3(2f, 0f, 1f));
    Step(1f);
}

if (meltdown) AwaitMeltdownTakeOff();
else round.ShipLeave();
Step(5f);
PrintBodyCopies();

Console.WriteLine("[Example] At the Company: the body copies go on the desk.");
DepositItemsDesk desk = Object.FindObjectOfType<DepositItemsDesk>();
// SellItemsOnServer adds each body's scrapValue to the desk's credits and destroys it, so the
// print after the next departure shows what is left.
desk.itemsOnCounter.AddRange(Object.FindObjectsOfType<RagdollGrabbableObject>());
desk.SellItemsOnServer();

round.ShipLeave();
Step(5f);
PrintBodyCopies();

// Only these two touch the add-on's types, so its assembly is loaded only with "meltdown".
void StartMeltdown()
{
    // Awake sets MeltdownHandler.Instance, which AwaitMeltdownTakeOff reads; the 12 s replaces the
    // handler's 120 s default and counts down from here.
    new GameObject("MeltdownHandler").AddComponent<MeltdownHandler>().meltdownTimer = 12f;
    Console.WriteLine("[Example] The facility's reactor melts down: 12 s left.");
}

void AwaitMeltdownTakeOff()
{
    MeltdownHandler handler = MeltdownHandler.Instance;
    float exploded = 0f;
    // Read before the explosion, so a player who already died in the descent is reported as found
    // dead rather than killed.
    bool aliveBefore = !local.isPlayerDead;
    // Runs until the ship leaves or Time.time reaches 120 s. exploded keeps the first time at
    // which the timer reached zero; if that never happens it stays 0, and the printed delay is
    // then Time.time itself.
    while (!round.shipIsLeaving && Time.time < 120f)
    {
        Engine.Step(Frame);
        if (exploded == 0f && handler.meltdownTimer <= 0f) exploded = Time.time;
    }
    string fate = !aliveBefore ? "found dead already" : local.isPlayerDead ? "killed" : "spared";
    Console.WriteLine($"[Example] The meltdown explosion {fate} {local.playerUsername} (in the ship: {local.isInHangarShipRoom}).");
    Console.WriteLine($"[Example] The ship left automatically ({round.shipLeftAutomatically}) {Time.time - exploded:F1} s after the dialogue; meltdown timer: {handler.meltdownTimer:F1} s.");
}

void PrintBodyCopies()
{
    var copies = Object.FindObjectsOfType<RagdollGrabbableObject>();
    Console.WriteLine($"[Example] Body copies in the ship: {copies.Length}");
    foreach (RagdollGrabbableObject copy in copies)
    {
        Console.WriteLine($"[Example]   #{copy.bodyID} {copy.ragdoll.GetComponentInChildren<ScanNodeProperties>().headerText}: scrap value {copy.scrapValue} at {copy.transform.position}");
    }
}

void Step(float seconds)
{
    // 0.125 is exact in binary, so t adds up without drift: Step(1f) runs 8 frames and Step(5f)
    // runs 40.
    for (float t = 0f; t < seconds; t += Frame) Engine.Step(Frame);
}
