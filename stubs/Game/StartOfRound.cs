// Stand-in for the game's round controller (StartOfRound): lands the ship and opens its doors, keeps the
// local player in the ship while landed, ends the round when the ship leaves (props outside the ship
// despawn, the dead revive in orbit) and clears the ship.
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    private const float DoorsOpenSeconds = 2f;
    private const float FlightSeconds = 3f;

    public static StartOfRound Instance { get; internal set; }

    public PlayerControllerB[] allPlayerScripts;
    public PlayerControllerB localPlayerController;
    public Transform outsideDoorPosition;
    public Collider shipInnerRoomBounds;
    public Transform elevatorTransform;
    public Transform playersContainer;
    public Transform propsContainer;
    public Transform[] playerSpawnPositions;
    public GameObject ragdollGrabbableObjectPrefab;
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public int randomMapSeed;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipDoorsEnabled;
    public bool shipIsLeaving;
    public bool shipLeftAutomatically;

    private void Update()
    {
        if (shipHasLanded) TeleportPlayerInShipIfOutOfRoomBounds();
    }

    public IEnumerator openingDoorsSequence()
    {
        inShipPhase = false;
        shipHasLanded = true;
        shipIsLeaving = false;
        shipLeftAutomatically = false;
        Console.WriteLine("[Game] The ship has landed.");
        yield return new WaitForSeconds(DoorsOpenSeconds);
        shipDoorsEnabled = true;
        Console.WriteLine("[Game] The ship's doors are open.");
    }

    /// <summary>Puts a living local player who is in the air outside the ship's room back at the first spawn spot.</summary>
    public void TeleportPlayerInShipIfOutOfRoomBounds()
    {
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        if (local == null || local.isPlayerDead || local.thisController.isGrounded) return;
        if (shipInnerRoomBounds.bounds.Contains(local.transform.position)) return;
        local.TeleportPlayer(playerSpawnPositions[0].position);
    }

    public void ShipLeave()
    {
        shipIsLeaving = true;
        shipHasLanded = false;
        shipDoorsEnabled = false;
        Console.WriteLine("[Game] The ship is leaving.");
        StartCoroutine(EndOfRound());
    }

    private IEnumerator EndOfRound()
    {
        yield return new WaitForSeconds(FlightSeconds);
        RoundManager.Instance.DespawnPropsAtEndOfRound();
        inShipPhase = true;
        shipIsLeaving = false;
        ReviveDeadPlayers();
        Console.WriteLine("[Game] The ship is in orbit.");
    }

    /// <summary>Brings the dead back to the ship and removes their bodies.</summary>
    public void ReviveDeadPlayers()
    {
        foreach (var player in allPlayerScripts)
        {
            if (!player.isPlayerDead) continue;
            if (player.deadBody != null)
            {
                if (player.deadBody.grabBodyObject != null) Destroy(player.deadBody.grabBodyObject);
                Destroy(player.deadBody);
                player.deadBody = null;
            }
            player.isPlayerDead = false;
            player.health = 100;
            player.fallValue = 0f;
            player.TeleportPlayer(playerSpawnPositions[0].position);
        }
    }

    /// <summary>Removes every item and body.</summary>
    public void ResetShip()
    {
        foreach (var item in FindObjectsOfType<GrabbableObject>()) Destroy(item);
        foreach (var body in FindObjectsOfType<DeadBodyInfo>()) Destroy(body);
    }

    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer = null)
    {
        Console.WriteLine($"[Game] Spectate camera in game-over mode: {enableGameOver}");
    }
}
