using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace SuicideBomberMod.Patches
{
    [HarmonyPatch(typeof(StartOfRound))]
    internal static class StartOfRoundPatches
    {
        /// <summary>
        /// Prefix on openingDoorsSequence, which runs when the ship lands and its doors open.
        /// </summary>
        [HarmonyPatch("openingDoorsSequence")]
        [HarmonyPrefix]
        private static void OpeningDoorsSequence_Prefix(StartOfRound __instance)
        {
            // Runs before the original, so bombers are chosen as the doors begin opening on
            // landing.
            BomberManager.SelectAndSpawnBombers(__instance);
        }

        [HarmonyPatch("TeleportPlayerInShipIfOutOfRoomBounds")]
        [HarmonyPrefix]
        private static bool TeleportPlayerInShipIfOutOfRoomBounds_Prefix()
        {
            // Keeps an active local bomber from being teleported back into the ship
            if (GameNetworkManager.Instance != null && BomberManager.IsActiveBomber(GameNetworkManager.Instance.localPlayerController))
            {
                return false; // Skip original method while the local player is a bomber
            }
            // Any other player, or a missing network manager, falls through to the game's normal
            // bounds check.
            return true;
        }

        [HarmonyPatch("EndOfGame")]
        [HarmonyPostfix]
        private static void EndOfGame_Postfix()
        {
            // Postfix, so bomber state clears only after the game's own end-of-round work has
            // finished.
            BomberManager.ResetRoundState();
        }
    }
}
