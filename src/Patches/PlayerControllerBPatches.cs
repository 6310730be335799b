/*
 * Harmony patches that turn the local player, while BomberManager reports them as an active
 * bomber, into a slowly falling bomber they can steer. The Update prefix and postfix both pin the
 * fall values to a configured descent speed. The postfix also handles the detonate key, air
 * steering and detonation on landing. The death patches turn a bomber's death into an explosion
 * and register other deaths as possible victims. The ragdoll patches keep persisted bodies and
 * victim body scrap values up to date every frame.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SuicideBomberMod.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class PlayerControllerBPatches
    {
        /// <summary>
        /// Returns the fast speed when the configured key or the game's Crouch action is held and
        /// no terminal, chat or quick menu is open. Otherwise it returns the normal speed. Key.None
        /// turns the key off. The value is positive, and callers negate it.
        /// </summary>
        private static float GetTargetDescentSpeed(PlayerControllerB player)
        {
            bool isTyping = player.inTerminalMenu || player.isTypingChat || (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen);
            bool isFastDescending = false;

            if (!isTyping)
            {
                if (Keyboard.current != null)
                {
                    Key fastKey = Plugin.Instance.FastDescentKey.Value;
                    if (fastKey != Key.None && Keyboard.current[fastKey].isPressed)
                    {
                        isFastDescending = true;
                    }
                }

                if (!isFastDescending && IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null)
                {
                    var crouchAction = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Crouch");
                    if (crouchAction != null && crouchAction.IsPressed())
                    {
                        isFastDescending = true;
                    }
                }
            }

            return isFastDescending ? Plugin.Instance.FastDescentSpeed.Value : Plugin.Instance.NormalDescentSpeed.Value;
        }

        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        private static void Update_Prefix(
            PlayerControllerB __instance,
            ref float ___fallValue,
            ref float ___fallValueUncapped,
            ref bool ___isFallingNoJump,
            ref bool ___takingFallDamage)
        {
            if (__instance == null || !__instance.IsOwner || !__instance.isPlayerControlled || __instance.isPlayerDead)
            {
                return;
            }

            if (!BomberManager.IsActiveBomber(__instance))
            {
                return;
            }

            float targetSpeed = GetTargetDescentSpeed(__instance);

            ___isFallingNoJump = true;
            ___takingFallDamage = false;
            // The negated speed becomes the fall velocity. A normal descent speed of 5 gives a
            // fallValue of -5 and no fall damage.
            ___fallValue = -targetSpeed;
            ___fallValueUncapped = -targetSpeed;
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void Update_Postfix(
            PlayerControllerB __instance,
            ref float ___fallValue,
            ref float ___fallValueUncapped,
            ref bool ___isFallingNoJump,
            ref bool ___takingFallDamage,
            Vector2 ___moveInputVector)
        {
            if (__instance == null || !__instance.IsOwner || !__instance.isPlayerControlled || __instance.isPlayerDead)
            {
                return;
            }

            if (!BomberManager.IsActiveBomber(__instance))
            {
                return;
            }

            bool isTyping = __instance.inTerminalMenu || __instance.isTypingChat || (__instance.quickMenuManager != null && __instance.quickMenuManager.isMenuOpen);

            // Detonation key and flight controls (run after vanilla movement to also override its movement)
            if (!isTyping && Keyboard.current != null)
            {
                Key detonateKey = Plugin.Instance.DetonateKey.Value;
                // wasPressedThisFrame fires once per press. The return then skips steering and the
                // landing check for that frame.
                if (detonateKey != Key.None && Keyboard.current[detonateKey].wasPressedThisFrame)
                {
                    BomberManager.TriggerLocalBomberDetonation(__instance);
                    return;
                }
            }

            // Recalculate descent speed for air control / ground detonation checks
            float targetSpeed = GetTargetDescentSpeed(__instance);

            // These are set again after vanilla Update so any change vanilla made this frame is
            // overwritten.
            ___isFallingNoJump = true;
            ___takingFallDamage = false;
            ___fallValue = -targetSpeed;
            ___fallValueUncapped = -targetSpeed;

            // Horizontal steering in the air (after vanilla movement, so it overrides vanilla horizontal movement)
            if (__instance.thisController != null && !__instance.thisController.isGrounded && !isTyping && ___moveInputVector.sqrMagnitude > 0.001f)
            {
                // Turns the 2D input into a world direction based on the player's facing. A
                // diagonal of (1,1) has magnitude √2 and is normalized to 1, while a partial stick
                // tilt below 1 keeps its size.
                Vector3 horizontalSteer = __instance.transform.right * ___moveInputVector.x + __instance.transform.forward * ___moveInputVector.y;
                if (horizontalSteer.sqrMagnitude > 1f)
                {
                    horizontalSteer.Normalize();
                }

                float steerSpeed = Plugin.Instance.HorizontalSteerSpeed.Value;
                // Scaling by deltaTime makes the steer speed a distance per second, whatever the
                // frame rate.
                __instance.thisController.Move(horizontalSteer * (steerSpeed * Time.deltaTime));
            }

            // Detonate on landing
            if (Plugin.Instance.DetonateOnGroundImpact.Value &&
                __instance.thisController != null &&
                __instance.thisController.isGrounded &&
                BomberManager.HasPassedSpawnGracePeriod(__instance))
            {
                BomberManager.TriggerLocalBomberDetonation(__instance);
            }
        }

        [HarmonyPatch("PlayerHitGroundEffects")]
        [HarmonyPrefix]
        private static bool PlayerHitGroundEffects_Prefix(PlayerControllerB __instance)
        {
            if (!BomberManager.IsActiveBomber(__instance))
            {
                return true; // Continue with vanilla effects
            }

            if (Plugin.Instance.DetonateOnGroundImpact.Value && BomberManager.HasPassedSpawnGracePeriod(__instance))
            {
                BomberManager.TriggerLocalBomberDetonation(__instance);
            }

            return false; // Skip vanilla landing impact damage, shake, and sound effects
        }

        [HarmonyPatch("KillPlayer")]
        [HarmonyPrefix]
        private static void KillPlayer_Prefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
        {
            if (__instance == null || __instance.isPlayerDead)
            {
                return;
            }

            if (BomberManager.IsActiveBomber(__instance))
            {
                BomberManager.ExecuteExplosionOnClient(__instance, __instance.transform.position + Vector3.up * 0.5f);
                return;
            }

            BomberManager.CheckAndRegisterVictimOnDeath(__instance, causeOfDeath);
        }

        [HarmonyPatch("KillPlayerClientRpc")]
        [HarmonyPrefix]
        private static void KillPlayerClientRpc_Prefix(PlayerControllerB __instance, int playerId, int causeOfDeath)
        {
            if (__instance == null)
            {
                return;
            }

            if (BomberManager.IsActiveBomber(__instance))
            {
                BomberManager.ExecuteExplosionOnClient(__instance, __instance.transform.position + Vector3.up * 0.5f);
                return;
            }

            BomberManager.CheckAndRegisterVictimOnDeath(__instance, (CauseOfDeath)causeOfDeath);
        }

        [HarmonyPatch("SpawnDeadBody")]
        [HarmonyPostfix]
        private static void SpawnDeadBody_Postfix(PlayerControllerB __instance, int playerId, int causeOfDeath, PlayerControllerB deadPlayerController)
        {
            if (deadPlayerController == null)
            {
                return;
            }

            if (!BomberManager.WasBomberThisRound(deadPlayerController.playerClientId))
            {
                BomberManager.CheckAndRegisterVictimOnDeath(deadPlayerController, (CauseOfDeath)causeOfDeath);
            }

            if (BomberManager.IsTeammateKilledByBomber(playerId))
            {
                __instance.StartCoroutine(BomberManager.EnsureVictimBodyValueCoroutine(deadPlayerController));
            }
        }
    }

    [HarmonyPatch(typeof(RagdollGrabbableObject))]
    internal static class RagdollGrabbableObjectPatches
    {
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void Start_Postfix(RagdollGrabbableObject __instance)
        {
            BomberManager.InitializeOrUpdatePersistedRagdoll(__instance);
            BomberManager.ApplyVictimBodyScrapValue(__instance);
        }

        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        private static void Update_Prefix(RagdollGrabbableObject __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Only bodies whose bodyID is persisted are refreshed each frame, before vanilla
            // Update.
            if (BomberManager.IsPersistedBodyId(__instance.bodyID))
            {
                BomberManager.InitializeOrUpdatePersistedRagdoll(__instance);
            }
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void Update_Postfix(RagdollGrabbableObject __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // The value is reapplied only when scrapValue differs from the configured credit
            // value, so a body that already matches is left alone.
            int target = Plugin.Instance.TeammateBodyCreditValue.Value;
            if (__instance.scrapValue != target && BomberManager.IsTeammateKilledByBomber(__instance.bodyID))
            {
                BomberManager.ApplyVictimBodyScrapValue(__instance);
            }
        }
    }
}
