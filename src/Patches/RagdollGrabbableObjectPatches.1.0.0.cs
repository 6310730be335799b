/*
 * Keeps the scrap value of bodies killed by a bomber at the configured credit value. The Start
 * postfix applies it once, and the Update postfix applies it again on any frame where the value
 * differs and the body ID counts as a bomber victim.
 */
using HarmonyLib;
using UnityEngine;

namespace SuicideBomberMod.Patches
{
    [HarmonyPatch(typeof(RagdollGrabbableObject))]
    internal static class RagdollGrabbableObjectPatches
    {
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void Start_Postfix(RagdollGrabbableObject __instance)
        {
            BomberManager.ApplyVictimBodyScrapValue(__instance);
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void Update_Postfix(RagdollGrabbableObject __instance)
        {
            if (__instance == null) return;

            int ragdollBodyId = __instance.bodyID;
            // Compared first, so the BomberManager victim lookup runs only on frames where the
            // value differs.
            int targetCredits = Plugin.Instance.TeammateBodyCreditValue.Value;

            // Ensure scrapValue is updated dynamically if player corpse is loaded or added later
            if (__instance.scrapValue != targetCredits && BomberManager.IsTeammateKilledByBomber(ragdollBodyId))
            {
                BomberManager.ApplyVictimBodyScrapValue(__instance);
            }
        }
    }
}
