// Stand-in for the game's player controller (GameNetcodeStuff.PlayerControllerB): moves its owner by
// W/A/S/D and its fall value, lands on the ground, takes damage, dies and leaves a body.
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        private const float Gravity = 9.81f;
        private const float FallDamageSpeed = 10f;
        private const int FallDamage = 40;

        public ulong playerClientId;
        public string playerUsername;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public int health = 100;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public bool isInsideFactory;
        public bool isFallingNoJump;
        public bool takingFallDamage;
        public float fallValue;
        public float fallValueUncapped;
        public Vector3 externalForceAutoFade;
        public CharacterController thisController;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public QuickMenuManager quickMenuManager;
        public DeadBodyInfo deadBody;
        public GrabbableObject currentlyHeldObject;
        private Vector2 moveInputVector;

        /// <summary>The owner's frame: input, then the fall; landing calls PlayerHitGroundEffects.</summary>
        private void Update()
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead) return;

            Keyboard keys = Keyboard.current;
            moveInputVector = new Vector2(
                (keys[Key.D].isPressed ? 1f : 0f) - (keys[Key.A].isPressed ? 1f : 0f),
                (keys[Key.W].isPressed ? 1f : 0f) - (keys[Key.S].isPressed ? 1f : 0f));

            bool wasGrounded = thisController.isGrounded;
            if (wasGrounded && fallValue >= 0f) return;

            if (fallValue < -FallDamageSpeed) takingFallDamage = true;
            thisController.Move(Vector3.up * (fallValue * Time.deltaTime));
            if (!thisController.isGrounded)
            {
                fallValue -= Gravity * Time.deltaTime;
                fallValueUncapped = fallValue;
                return;
            }
            if (!wasGrounded) PlayerHitGroundEffects();
            fallValue = 0f;
            fallValueUncapped = 0f;
            isFallingNoJump = false;
            takingFallDamage = false;
        }

        public void PlayerHitGroundEffects()
        {
            if (takingFallDamage) DamagePlayer(FallDamage, CauseOfDeath.Gravity);
        }

        /// <summary>
        /// Only the position is set in this stub, unlike the game, where withRotation also turns
        /// the player to rot.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
        }

        internal void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            if (health <= 0) KillPlayer(Vector3.zero, true, causeOfDeath);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default(Vector3), bool dropItems = false)
        {
            if (isPlayerDead) return;
            Die(spawnBody, bodyVelocity, (int)causeOfDeath, deathAnimation, positionOffset);
        }

        /// <summary>Another client's report that this player died.</summary>
        public void KillPlayerClientRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            if (isPlayerDead) return;
            Die(spawnBody, bodyVelocity, causeOfDeath, deathAnimation, positionOffset);
        }

        private void Die(bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            isPlayerDead = true;
            health = 0;
            if (spawnBody) SpawnDeadBody((int)playerClientId, bodyVelocity, causeOfDeath, this, deathAnimation, null, positionOffset);
        }

        /// <summary>A ragdoll from the first ragdoll prefab and a grabbable body with the player's id.</summary>
        public void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController, int deathAnimation = 0, Transform overridePosition = null, Vector3 positionOffset = default(Vector3))
        {
            StartOfRound round = StartOfRound.Instance;
            Vector3 spot = (overridePosition != null ? overridePosition.position : deadPlayerController.transform.position) + positionOffset;

            GameObject ragdoll = Object.Instantiate(round.playerRagdolls[0], spot, Quaternion.identity, round.propsContainer);
            DeadBodyInfo body = ragdoll.GetComponent<DeadBodyInfo>();
            body.playerObjectId = playerId;
            body.causeOfDeath = (CauseOfDeath)causeOfDeath;
            body.GetComponentInChildren<ScanNodeProperties>().headerText = "Body of " + deadPlayerController.playerUsername;
            deadPlayerController.deadBody = body;

            RagdollGrabbableObject grabbable = Object.Instantiate(round.ragdollGrabbableObjectPrefab, spot, Quaternion.identity, round.propsContainer).GetComponent<RagdollGrabbableObject>();
            grabbable.bodyID = playerId;
            grabbable.ragdoll = body;
            grabbable.FoundRagdollObject = true;
            grabbable.GetComponent<NetworkObject>().Spawn();
            body.grabBodyObject = grabbable;
        }

        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false, bool dropItemsOnDeath = false, bool killedByEnemy = false, Vector3 dropPosition = default(Vector3), Vector3 bodyVelocity = default(Vector3), Vector3 positionOffset = default(Vector3), Vector3 spinForce = default(Vector3), Vector3 throwForce = default(Vector3))
        {
            if (currentlyHeldObject == null) return;
            currentlyHeldObject.isHeld = false;
            currentlyHeldObject.playerHeldBy = null;
            currentlyHeldObject = null;
        }

        public void SetSpectatedPlayerEffects(bool allPlayersDead = false)
        {
            System.Console.WriteLine($"[Game] {playerUsername} spectates (all players dead: {allPlayersDead})");
        }
    }
}
