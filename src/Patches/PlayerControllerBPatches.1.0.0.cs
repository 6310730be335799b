/*
 * Harmony patches on the player controller that turn an active bomber's movement into a steered
 * dive and route deaths into BomberManager. The Update prefix and postfix both force a fixed
 * downward fall value on the owning client only. The speed depends on whether the fast key or the
 * game's Crouch action is held, and the postfix also handles the detonate key, steering and ground
 * contact. The kill hooks explode a still-active bomber before death, or register anyone else as a
 * possible victim. The body spawn hook checks again and starts the body value coroutine.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SuicideBomberMod.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class PlayerControllerBPatches
    {
        /// <summary>
        /// Returns a positive speed that callers negate. Open menus, the terminal and chat block
        /// fast input so typing does not speed the dive. The configured key is tried first, then
        /// the rebindable Crouch action; either one selects the fast speed.
        /// </summary>
        private static float GetTargetDescentSpeed(PlayerControllerB player)
        {
            bool isInMenu = player.inTerminalMenu || player.isTypingChat || (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen);
            bool isFastKeyPressed = false;

            if (!isInMenu)
            {
                // Check the configured keyboard key first
                if (UnityEngine.InputSystem.Keyboard.current != null)
                {
                    UnityEngine.InputSystem.Key fastKey = Plugin.Instance.FastDescentKey.Value;
                    if (fastKey != UnityEngine.InputSystem.Key.None && UnityEngine.InputSystem.Keyboard.current[fastKey].isPressed)
                    {
                        isFastKeyPressed = true;
                    }
                }

                // Cross-reference the game's rebindable 'Crouch' input action
                if (!isFastKeyPressed && IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null)
                {
                    UnityEngine.InputSystem.InputAction crouchAction = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Crouch", false);
                    if (crouchAction != null && crouchAction.IsPressed())
                    {
                        isFastKeyPressed = true;
                    }
                }
            }

            if (isFastKeyPressed)
            {
                return Plugin.Instance.FastDescentSpeed.Value;
            }

            return Plugin.Instance.NormalDescentSpeed.Value;
        }

        /// <summary>
        /// Runs before the game's Update so its fall handling starts from the forced values. The
        /// ref parameters are Harmony field injections that write the private fields directly.
        /// </summary>
        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        private static void Update_Prefix(
            PlayerControllerB __instance,
            ref float ___fallValue,
            ref float ___fallValueUncapped,
            ref bool ___isFallingNoJump,
            ref bool ___takingFallDamage)
        {
            // Only the owning client's living, controlled player is driven, so other clients'
            // copies move by network sync.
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

            // Handle manual detonation key check
            bool isInMenu = __instance.inTerminalMenu || __instance.isTypingChat || (__instance.quickMenuManager != null && __instance.quickMenuManager.isMenuOpen);
            if (!isInMenu && UnityEngine.InputSystem.Keyboard.current != null)
            {
                UnityEngine.InputSystem.Key detonateKey = Plugin.Instance.DetonateKey.Value;
                // wasPressedThisFrame fires once per press. The return skips steering because the
                // player is already dead.
                if (detonateKey != UnityEngine.InputSystem.Key.None && UnityEngine.InputSystem.Keyboard.current[detonateKey].wasPressedThisFrame)
                {
                    BomberManager.TriggerLocalBomberDetonation(__instance);
                    return;
                }
            }

            // Maintain the configured downward dive speed
            float targetSpeed = GetTargetDescentSpeed(__instance);
            // Repeated after Update so whatever the game changed this frame is overwritten.
            ___isFallingNoJump = true;
            ___takingFallDamage = false;
            ___fallValue = -targetSpeed;
            ___fallValueUncapped = -targetSpeed;

            // Allow mid-air horizontal drifting/steering
            if (__instance.thisController != null && !__instance.thisController.isGrounded && !isInMenu)
            {
                // Small inputs are ignored. Diagonals longer than 1 are normalized so they are no
                // faster than straight input, while shorter analog input keeps its length. The
                // move covers HorizontalSteerSpeed metres per second.
                if (___moveInputVector.sqrMagnitude > 0.001f)
                {
                    Vector3 horizontalDirection = (__instance.transform.right * ___moveInputVector.x) + (__instance.transform.forward * ___moveInputVector.y);
                    if (horizontalDirection.sqrMagnitude > 1.0f)
                    {
                        horizontalDirection.Normalize();
                    }
                    float steerSpeed = Plugin.Instance.HorizontalSteerSpeed.Value;
                    __instance.thisController.Move(horizontalDirection * (steerSpeed * Time.deltaTime));
                }
            }

            // Execute ground detection fallback trigger
            if (Plugin.Instance.DetonateOnGroundImpact.Value && __instance.thisController != null && __instance.thisController.isGrounded && BomberManager.HasPassedSpawnGracePeriod(__instance))
            {
                BomberManager.TriggerLocalBomberDetonation(__instance);
            }
        }

        // Hook ground impact detection to trigger detonation when grounded
        [HarmonyPatch("PlayerHitGroundEffects")]
        [HarmonyPrefix]
        private static bool PlayerHitGroundEffects_Prefix(PlayerControllerB __instance)
        {
            if (!BomberManager.IsActiveBomber(__instance))
            {
                return true;
            }

            if (Plugin.Instance.DetonateOnGroundImpact.Value && BomberManager.HasPassedSpawnGracePeriod(__instance))
            {
                BomberManager.TriggerLocalBomberDetonation(__instance);
            }

            return false;
        }

        // Intercept terminal shredding deaths, damage deaths, and crashes to guarantee main bomber explosion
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
                // Detonate explosion before player is killed to ensure kill radius and credit attribution
                BomberManager.ExecuteExplosionOnClient(__instance, __instance.transform.position + (UnityEngine.Vector3.up * 0.5f));
            }
            else
            {
                // Register victim status before player is killed to secure credit attribution
                BomberManager.CheckAndRegisterVictimOnDeath(__instance, causeOfDeath);
            }
        }

        // Intercept network client Rpc deaths (e.g. shredders opened by other clients) to explode on the client game instance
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
                BomberManager.ExecuteExplosionOnClient(__instance, __instance.transform.position + (UnityEngine.Vector3.up * 0.5f));
            }
            else
            {
                BomberManager.CheckAndRegisterVictimOnDeath(__instance, (CauseOfDeath)causeOfDeath);
            }
        }

        // Ensure victim body scrap value is correctly set
        [HarmonyPatch("SpawnDeadBody")]
        [HarmonyPostfix]
        private static void SpawnDeadBody_Postfix(PlayerControllerB __instance, int playerId, int causeOfDeath, PlayerControllerB deadPlayerController)
        {
            if (deadPlayerController == null)
            {
                return;
            }

            // Check and register victim status one more time immediately after death is official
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
}
