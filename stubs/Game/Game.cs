// Stand-ins for the game's own classes that the plugin calls (items, bodies, HUD, explosion, the Company
// desk, settings and the ship's lever). Plain versions that do what the plugin relies on; not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public enum CauseOfDeath
{
    Unknown,
    Gravity,
    Blast
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; internal set; }

    public PlayerControllerB localPlayerController;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; internal set; }

    public PlayerInput playerInput;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class Item
{
}

public class DialogueSegment
{
    public string speakerText;
    public string bodyText;
}

/// <summary>Prints what it shows.</summary>
public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; internal set; }

    public Image shipLeavingEarlyIcon;

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        Console.WriteLine($"[HUD tip] {headerText} {bodyText}");
    }

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        Console.WriteLine($"[HUD controls] {string.Join(" | ", allLines)}");
    }

    public void ReadDialogue(DialogueSegment[] dialogueArray)
    {
        foreach (var segment in dialogueArray) Console.WriteLine($"[HUD dialogue] {segment.speakerText}: {segment.bodyText}");
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int scrapValue;
}

public class GrabbableObject : NetworkBehaviour
{
    public int scrapValue;
    public bool grabbable = true;
    public bool isHeld;
    public bool heldByEnemy;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public bool isInElevator;
    public bool isInShipRoom;
    public bool scrapPersistedThroughRounds;

    public virtual void Start()
    {
    }

    /// <summary>A held item goes where its holder goes.</summary>
    public virtual void Update()
    {
        if (isHeld && playerHeldBy != null) transform.position = playerHeldBy.transform.position;
    }
}

public class RagdollGrabbableObject : GrabbableObject
{
    public int bodyID;
    public DeadBodyInfo ragdoll;
    private bool foundRagdollObject;
    private bool hasBeenPlaced;

    internal bool FoundRagdollObject { set => foundRagdollObject = value; }

    public override void Start()
    {
        base.Start();
    }

    public override void Update()
    {
        base.Update();
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public int playerObjectId;
    public CauseOfDeath causeOfDeath;
    public GrabbableObject grabBodyObject;
    public Rigidbody[] bodyParts;
    public bool overrideSpawnPosition;
    public bool parentedToShip;
    public bool isInShip;
    public bool canBeGrabbedBackByPlayers;
    private bool serverSyncedPositionWithClients;

    public void SetBodyPartsKinematic(bool setKinematic = true)
    {
        foreach (var part in bodyParts) part.isKinematic = setKinematic;
    }
}

public class Landmine : NetworkBehaviour
{
    /// <summary>Kills the living players within killRange (Blast) and damages those within damageRange.</summary>
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        foreach (var player in StartOfRound.Instance.allPlayerScripts.Where(p => !p.isPlayerDead).ToArray())
        {
            float distance = Vector3.Distance(player.transform.position, explosionPosition);
            if (distance < killRange) player.KillPlayer(Vector3.up * physicsForce, true, CauseOfDeath.Blast);
            else if (distance < damageRange) player.DamagePlayer(nonLethalDamage, CauseOfDeath.Blast);
        }
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; internal set; }

    /// <summary>Removes the items that are not in the ship.</summary>
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        Bounds ship = StartOfRound.Instance.shipInnerRoomBounds.bounds;
        foreach (var item in FindObjectsOfType<GrabbableObject>())
        {
            if (despawnAllItems || !(item.isInShipRoom || item.isInElevator || ship.Contains(item.transform.position))) Destroy(item);
        }
    }
}

/// <summary>The Company's desk: sells what is on its counter for the credits it is worth.</summary>
public class DepositItemsDesk : NetworkBehaviour
{
    public List<GrabbableObject> itemsOnCounter = new List<GrabbableObject>();
    public GameObject deskObjectsContainer;
    public int credits;

    /// <summary>
    /// Credits each item at its full scrapValue in this stub, unlike the game, where the Company's
    /// buying rate scales what a sale earns.
    /// </summary>
    public void SellItemsOnServer()
    {
        foreach (var item in itemsOnCounter)
        {
            credits += item.scrapValue;
            Destroy(item);
        }
        Console.WriteLine($"[Game] Sold {itemsOnCounter.Count} item(s) at the Company desk; credits: {credits}");
        itemsOnCounter.Clear();
    }
}

public class InteractTrigger : MonoBehaviour
{
    public string animationString;
    public bool interactable = true;
}

public class StartMatchLever : NetworkBehaviour
{
    public InteractTrigger triggerScript;
    public bool leverHasBeenPulled;
    public Animator leverAnimatorObject;
}
