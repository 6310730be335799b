// Stand-in for the game's scene: the ship landing on a moon (ground at y = 0), the local player inside it,
// three teammates outside near its door, the body prefabs, the HUD, settings and the Company desk.
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static class ShipScene
{
    /// <summary>Empties the engine's scene and builds the ship's anew.</summary>
    public static StartOfRound Build()
    {
        Engine.Reset();
        StartOfRound round = StartOfRound.Instance = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.elevatorTransform = new GameObject("Ship").transform;
        // The ship's room bounds are a plain Collider given a size, a 10 by 4 by 6 box centred 2
        // above the ship; in Unity the Collider base class has no size, which only BoxCollider
        // carries.
        round.shipInnerRoomBounds = Child("ShipInnerRoom", round.elevatorTransform, new Vector3(0f, 2f, 0f)).gameObject.AddComponent<Collider>();
        round.shipInnerRoomBounds.size = new Vector3(10f, 4f, 6f);
        round.outsideDoorPosition = Child("OutsideDoor", round.elevatorTransform, new Vector3(-6f, 0f, 0f));
        round.playerSpawnPositions = new[] { Child("SpawnPosition", round.elevatorTransform, new Vector3(1f, 0f, 0f)) };
        round.playersContainer = new GameObject("Players").transform;
        round.propsContainer = new GameObject("Props").transform;

        var grabbablePrefab = new GameObject("RagdollGrabbableObject");
        grabbablePrefab.AddComponent<RagdollGrabbableObject>().scrapValue = 5;
        grabbablePrefab.AddComponent<Unity.Netcode.NetworkObject>();
        ScanNode(grabbablePrefab.transform, "Body", 5);
        round.ragdollGrabbableObjectPrefab = Asset(grabbablePrefab);

        var ragdollPrefab = new GameObject("PlayerRagdoll");
        DeadBodyInfo body = ragdollPrefab.AddComponent<DeadBodyInfo>();
        ScanNode(ragdollPrefab.transform, "Body", 5);
        body.bodyParts = new Rigidbody[6];
        for (int i = 0; i < body.bodyParts.Length; i++)
        {
            body.bodyParts[i] = Child("BodyPart" + i, ragdollPrefab.transform, new Vector3(0f, 0.3f * i, 0f)).gameObject.AddComponent<Rigidbody>();
        }
        round.playerRagdolls.Add(Asset(ragdollPrefab));

        round.allPlayerScripts = new[]
        {
            Player(round, 0, "Alex", round.playerSpawnPositions[0].position),
            Player(round, 1, "Blake", new Vector3(-16.5f, 0f, 0f)),
            Player(round, 2, "Casey", new Vector3(-12.5f, 0f, 9f)),
            Player(round, 3, "Drew", new Vector3(-8f, 0f, -14f))
        };
        PlayerControllerB local = round.localPlayerController = round.allPlayerScripts[0];
        local.IsOwner = true;
        local.isInElevator = true;
        local.isInHangarShipRoom = true;
        local.quickMenuManager = local.gameObject.AddComponent<QuickMenuManager>();

        GameNetworkManager.Instance = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        GameNetworkManager.Instance.localPlayerController = local;
        HUDManager.Instance = new GameObject("HUDManager").AddComponent<HUDManager>();
        HUDManager.Instance.shipLeavingEarlyIcon = HUDManager.Instance.gameObject.AddComponent<Image>();
        RoundManager.Instance = new GameObject("RoundManager").AddComponent<RoundManager>();
        IngamePlayerSettings.Instance = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        IngamePlayerSettings.Instance.playerInput = IngamePlayerSettings.Instance.gameObject.AddComponent<PlayerInput>();
        // Crouch is bound straight to the C key and added to a list of the asset's actions, forms
        // that Unity's Input System, whose InputAction constructor takes an action type and a
        // binding path, does not have.
        IngamePlayerSettings.Instance.playerInput.actions.actions.Add(new InputAction("Crouch", Key.C));

        StartMatchLever lever = Child("StartMatchLever", round.elevatorTransform, Vector3.zero).gameObject.AddComponent<StartMatchLever>();
        lever.triggerScript = lever.gameObject.AddComponent<InteractTrigger>();
        lever.leverAnimatorObject = lever.gameObject.AddComponent<Animator>();
        lever.leverHasBeenPulled = true;

        DepositItemsDesk desk = new GameObject("CompanyDesk").AddComponent<DepositItemsDesk>();
        desk.deskObjectsContainer = Child("DeskObjects", desk.transform, Vector3.zero).gameObject;
        return round;
    }

    private static PlayerControllerB Player(StartOfRound round, ulong id, string username, Vector3 position)
    {
        Transform transform = Child(username, round.playersContainer, position);
        PlayerControllerB player = transform.gameObject.AddComponent<PlayerControllerB>();
        player.playerClientId = id;
        player.playerUsername = username;
        player.thisController = transform.gameObject.AddComponent<CharacterController>();
        return player;
    }

    private static Transform Child(string name, Transform parent, Vector3 localPosition)
    {
        Transform transform = new GameObject(name).transform;
        transform.SetParent(parent, false);
        transform.position = parent.position + localPosition;
        return transform;
    }

    private static void ScanNode(Transform parent, string header, int scrapValue)
    {
        ScanNodeProperties node = Child("ScanNode", parent, Vector3.zero).gameObject.AddComponent<ScanNodeProperties>();
        node.headerText = header;
        node.subText = "Value: $" + scrapValue;
        node.scrapValue = scrapValue;
    }

    /// <summary>Takes a prefab out of the scene: it is copied by Instantiate, never updated or found.</summary>
    private static GameObject Asset(GameObject prefab)
    {
        foreach (var part in Object.Hierarchy(prefab)) Engine.SceneObjects.Remove(part);
        return prefab;
    }
}
