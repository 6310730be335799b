/*
 * Connects points in the round's life to BomberManager. Bombers are picked as the doors open, and
 * the local bomber is exempt from being teleported back into the ship. Ship departure notifies
 * BomberManager and shortens the meltdown timer. Persisted body positions are saved before revives
 * and end-of-round despawning, and cleared when the ship is reset. Company desk sales are reported
 * too.
 */
using HarmonyLib;
using UnityEngine;

namespace SuicideBomberMod.Patches
{
    [HarmonyPatch(typeof(StartOfRound))]
    internal static class StartOfRoundPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch("openingDoorsSequence")]
        private static void OpeningDoorsSequence_Prefix(StartOfRound __instance)
        {
            BomberManager.SelectAndSpawnBombers(__instance);
        }

        [HarmonyPatch("TeleportPlayerInShipIfOutOfRoomBounds")]
        [HarmonyPrefix]
        private static bool TeleportPlayerInShipIfOutOfRoomBounds_Prefix()
        {
            if (GameNetworkManager.Instance != null && BomberManager.IsActiveBomber(GameNetworkManager.Instance.localPlayerController))
            {
                return false; // Suppress teleporting back into the ship
            }

            return true; // Allow normal vanilla function
        }

        [HarmonyPostfix]
        [HarmonyPatch("ShipLeave")]
        private static void ShipLeave_Postfix()
        {
            BomberManager.OnShipLeave();
            // Shorten the FacilityMeltdown timer once the ship leaves.
            FacilityMeltdownCompatibilityPatches.OnShipLeaveSyncMeltdownTimer();
        }

        [HarmonyPrefix]
        [HarmonyPatch("ReviveDeadPlayers")]
        private static void ReviveDeadPlayers_Prefix(StartOfRound __instance)
        {
            BomberManager.SavePersistedBodyShipPositions(__instance);
            BomberManager.DropHeldRagdollsBeforeRevive();
        }

        [HarmonyPatch("ReviveDeadPlayers")]
        [HarmonyPostfix]
        private static void ReviveDeadPlayers_Postfix(StartOfRound __instance)
        {
            BomberManager.OnPlayersRevivedInSpace(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch("ResetShip")]
        private static void ResetShip_Postfix()
        {
            BomberManager.ClearAllPersistedBodies();
        }
    }

    [HarmonyPatch(typeof(RoundManager))]
    internal static class RoundManagerPatches
    {
        [HarmonyPatch("DespawnPropsAtEndOfRound")]
        [HarmonyPrefix]
        private static void DespawnPropsAtEndOfRound_Prefix()
        {
            if (StartOfRound.Instance != null)
            {
                BomberManager.SavePersistedBodyShipPositions(StartOfRound.Instance);
            }

        }
    }

    [HarmonyPatch(typeof(DepositItemsDesk))]
    internal static class DepositItemsDeskPatches
    {
        [HarmonyPatch("SellItemsOnServer")]
        [HarmonyPrefix]
        private static void SellItemsOnServer_Prefix(DepositItemsDesk __instance)
        {
            BomberManager.OnItemsSoldAtCompanyDesk(__instance);
        }
    }
}
