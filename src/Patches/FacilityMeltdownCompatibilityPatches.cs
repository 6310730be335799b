/*
 * Adds optional compatibility with the FacilityMeltdown mod by finding its types by name at
 * runtime, caching their members in static fields and patching only the methods that exist.
 * ApplyIfPresent has to run first, because the other entry points read those cached fields and do
 * nothing while they are null. The explosion patches ask ShouldProtectLocalPlayerFromMeltdown
 * whether to spare the local player. The ShipTakeOff prefix swaps in its own countdown coroutine,
 * at most one per handler instance, and that coroutine forces the ship to leave after about six
 * seconds.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace SuicideBomberMod.Patches
{
    internal static class FacilityMeltdownCompatibilityPatches
    {
        /// <summary>
        /// Resolved by full name in ApplyIfPresent. They stay null when the mod is absent, and
        /// every later step checks for that.
        /// </summary>
        private static Type _meltdownHandlerType;
        private static Type _explosionHandlerType;
        private static Type _meltdownPluginType;

        /// <summary>
        /// Member handles filled in by ApplyIfPresent. Each one can stay null on its own if its
        /// member is not found, so each use guards for it.
        /// </summary>
        private static PropertyInfo _handlerInstanceProp;
        private static FieldInfo _meltdownTimerField;
        private static MethodInfo _getDialogueMethod;
        private static PropertyInfo _pluginConfigProp;
        private static PropertyInfo _shortenTimerProp;

        // Track active meltdown handler instance to avoid duplicate timer coroutines.
        private static UnityEngine.Object _activeTakeOffHandler;

        /// <summary>
        /// Returns early when neither handler type resolves, so the plugin type alone patches
        /// nothing. Any exception is logged as a warning, and patches applied before the failure
        /// stay in place.
        /// </summary>
        public static void ApplyIfPresent(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            try
            {
                _meltdownHandlerType = AccessTools.TypeByName("FacilityMeltdown.MeltdownSequence.Behaviours.MeltdownHandler");
                _explosionHandlerType = AccessTools.TypeByName("FacilityMeltdown.MeltdownSequence.Behaviours.FacilityExplosionHandler");
                _meltdownPluginType = AccessTools.TypeByName("FacilityMeltdown.MeltdownPlugin");

                if (_meltdownHandlerType == null && _explosionHandlerType == null)
                {
                    return;
                }

                if (_meltdownHandlerType != null)
                {
                    // Instance is looked up as a property and later read with a null target, as a
                    // static.
                    _handlerInstanceProp = AccessTools.Property(_meltdownHandlerType, "Instance");
                    _meltdownTimerField = AccessTools.Field(_meltdownHandlerType, "meltdownTimer");
                    _getDialogueMethod = AccessTools.Method(_meltdownHandlerType, "GetDialogue", new[] { typeof(string) });

                    var shipTakeOff = AccessTools.Method(_meltdownHandlerType, "ShipTakeOff");
                    if (shipTakeOff != null)
                    {
                        var shipTakeOffPrefix = AccessTools.Method(
                            typeof(FacilityMeltdownCompatibilityPatches),
                            nameof(MeltdownShipTakeOff_Prefix));
                        harmony.Patch(shipTakeOff, prefix: new HarmonyMethod(shipTakeOffPrefix));
                    }
                }

                if (_meltdownPluginType != null)
                {
                    _pluginConfigProp = AccessTools.Property(_meltdownPluginType, "config");
                    // The config property's declared type is searched for the shorten-timer flag,
                    // so the config object itself is never needed here.
                    if (_pluginConfigProp != null && _pluginConfigProp.PropertyType != null)
                    {
                        _shortenTimerProp = AccessTools.Property(_pluginConfigProp.PropertyType, "ShortenMeltdownTimerOnShipLeave");
                    }
                }

                if (_explosionHandlerType != null)
                {
                    var shouldIgnore = AccessTools.Method(_explosionHandlerType, "ShouldIgnorePlayer");
                    if (shouldIgnore != null)
                    {
                        var shouldIgnorePostfix = AccessTools.Method(
                            typeof(FacilityMeltdownCompatibilityPatches),
                            nameof(ExplosionShouldIgnorePlayer_Postfix));
                        harmony.Patch(shouldIgnore, postfix: new HarmonyMethod(shouldIgnorePostfix));
                    }

                    var killPlayer = AccessTools.Method(_explosionHandlerType, "KillPlayer");
                    if (killPlayer != null)
                    {
                        var killPlayerPrefix = AccessTools.Method(
                            typeof(FacilityMeltdownCompatibilityPatches),
                            nameof(ExplosionKillPlayer_Prefix));
                        harmony.Patch(killPlayer, prefix: new HarmonyMethod(killPlayerPrefix));
                    }
                }

                Plugin.Log.LogInfo("Applied FacilityMeltdown compatibility safeguards (prevents auto-leave softlock and ship explosion deaths).");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not apply FacilityMeltdown compatibility patches: " + ex.Message);
            }
        }

        /// <summary>
        /// Called from the ShipLeave postfix. It reads the handler's static Instance and the config
        /// flag, which defaults to true when the config or its property is missing, then lowers
        /// meltdownTimer to 3 seconds. A timer at 45 becomes 3, and one at 2 stays 2. Cast or
        /// reflection errors are swallowed.
        /// </summary>
        public static void OnShipLeaveSyncMeltdownTimer()
        {
            try
            {
                if (_meltdownHandlerType == null || _handlerInstanceProp == null || _meltdownTimerField == null)
                {
                    return;
                }

                var instance = _handlerInstanceProp.GetValue(null, null) as UnityEngine.Object;
                if (instance == null)
                {
                    return;
                }

                bool shortenEnabled = true;
                if (_pluginConfigProp != null && _shortenTimerProp != null)
                {
                    object cfg = _pluginConfigProp.GetValue(null, null);
                    if (cfg != null)
                    {
                        shortenEnabled = (bool)_shortenTimerProp.GetValue(cfg, null);
                    }
                }

                if (!shortenEnabled)
                {
                    return;
                }

                float current = (float)_meltdownTimerField.GetValue(instance);
                if (current > 3f)
                {
                    _meltdownTimerField.SetValue(instance, 3f);
                }
            }
            catch
            {
                // Best-effort compatibility fix only.
            }
        }

        /// <summary>
        /// Returns true, meaning protect, when there is no local player or it is dead. It also
        /// returns true when the player is inside the ship, judged by the elevator or hangar flags,
        /// the inner room bounds or being parented to the elevator. Finally it returns true when
        /// the ship is leaving, left automatically, has not landed, or is in ship phase. It returns
        /// false only for a living player outside while the ship sits landed.
        /// </summary>
        public static bool ShouldProtectLocalPlayerFromMeltdown()
        {
            // Falls back to StartOfRound's local player only when GameNetworkManager.Instance
            // itself is null, not when its controller is null.
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : (StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null);

            if (local == null || local.isPlayerDead)
            {
                return true;
            }

            StartOfRound startOfRound = StartOfRound.Instance;
            bool isInsideSafeZone = local.isInElevator || local.isInHangarShipRoom;

            if (!isInsideSafeZone && startOfRound != null && startOfRound.shipInnerRoomBounds != null)
            {
                // Tests the player's world position against the collider's world-space bounding
                // box.
                isInsideSafeZone = startOfRound.shipInnerRoomBounds.bounds.Contains(local.transform.position);
            }

            if (!isInsideSafeZone && startOfRound != null && startOfRound.elevatorTransform != null)
            {
                if (local.transform.IsChildOf(startOfRound.elevatorTransform))
                {
                    isInsideSafeZone = true;
                }
            }

            if (isInsideSafeZone)
            {
                return true;
            }

            if (startOfRound != null)
            {
                if (startOfRound.shipIsLeaving || startOfRound.shipLeftAutomatically || !startOfRound.shipHasLanded || startOfRound.inShipPhase)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Can only change a false result to true, so an ignore already decided by the original is
        /// never undone.
        /// </summary>
        private static void ExplosionShouldIgnorePlayer_Postfix(ref bool __result)
        {
            if (!__result && ShouldProtectLocalPlayerFromMeltdown())
            {
                __result = true;
            }
        }

        /// <summary>
        /// Returning false skips the original KillPlayer while the local player is protected.
        /// </summary>
        private static bool ExplosionKillPlayer_Prefix()
        {
            return !ShouldProtectLocalPlayerFromMeltdown();
        }

        /// <summary>
        /// For a non-null instance it always returns false, so the original ShipTakeOff never runs
        /// and the caller starts whatever enumerator is put in __result. A null instance lets the
        /// original run.
        /// </summary>
        private static bool MeltdownShipTakeOff_Prefix(UnityEngine.Object __instance, ref System.Collections.IEnumerator __result)
        {
            if (__instance == null)
            {
                return true;
            }

            // Only let one auto-leave countdown run for the same meltdown handler instance.
            if (_activeTakeOffHandler == __instance)
            {
                // A repeat call for the same handler gets a coroutine that ends immediately.
                __result = EmptyCoroutine();
                return false;
            }

            _activeTakeOffHandler = __instance;
            __result = SafeShipTakeOffCoroutine(__instance);
            return false;
        }

        private static System.Collections.IEnumerator EmptyCoroutine()
        {
            yield break;
        }

        /// <summary>
        /// Looked up by name. If it is not found, the coroutine still sets the leave flags but
        /// skips the call.
        /// </summary>
        private static readonly MethodInfo ShipLeaveMethod = AccessTools.Method(typeof(StartOfRound), "ShipLeave");

        /// <summary>
        /// Gives up whenever the round shows the ship in orbit, already leaving or not landed. It
        /// checks this before the dialogue, on every frame of the wait and once more after it. Then
        /// it sets the leave flags, hides the early-leave icon, resets the lever, calls ShipLeave,
        /// waits 1.5 s and switches the spectate camera.
        /// </summary>
        private static System.Collections.IEnumerator SafeShipTakeOffCoroutine(UnityEngine.Object meltdownHandler)
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.inShipPhase || startOfRound.shipIsLeaving || !startOfRound.shipHasLanded)
            {
                yield break;
            }

            try
            {
                if (HUDManager.Instance != null && _getDialogueMethod != null)
                {
                    // The result is cast with as, so a return of any other type turns into null
                    // and the dialogue is skipped.
                    DialogueSegment[] segments = _getDialogueMethod.Invoke(meltdownHandler, new object[] { "meltdown.dialogue.shiptakeoff" }) as DialogueSegment[];
                    if (segments != null)
                    {
                        HUDManager.Instance.ReadDialogue(segments);
                    }
                }
            }
            catch
            {
                // Keep compatibility robust even if dialogue reflection fails.
            }

            // Time.deltaTime is summed against 6 seconds, which is about 360 frames at 60 fps. A
            // frame-count wait would instead change length with frame rate.
            float waited = 0f;
            while (waited < 6f)
            {
                if (startOfRound == null || startOfRound.inShipPhase || startOfRound.shipIsLeaving || !startOfRound.shipHasLanded)
                {
                    yield break;
                }

                waited += Time.deltaTime;
                yield return null;
            }

            if (startOfRound == null || startOfRound.inShipPhase || startOfRound.shipIsLeaving || !startOfRound.shipHasLanded)
            {
                yield break;
            }

            // Once shipIsLeaving is set, the leaving checks in this coroutine and in
            // ShouldProtectLocalPlayerFromMeltdown treat the round as departing.
            startOfRound.shipLeftAutomatically = true;
            startOfRound.shipIsLeaving = true;

            if (HUDManager.Instance != null)
            {
                var icon = HUDManager.Instance.shipLeavingEarlyIcon;
                if (icon != null)
                {
                    icon.enabled = false;
                }
            }

            var startLever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            if (startLever != null)
            {
                if (startLever.triggerScript != null)
                {
                    // Puts the lever back into its pushed-back animation state and turns off its
                    // interaction while the ship departs.
                    startLever.triggerScript.animationString = "SA_PushLeverBack";
                    startLever.triggerScript.interactable = false;
                }

                startLever.leverHasBeenPulled = false;
                if (startLever.leverAnimatorObject != null)
                {
                    startLever.leverAnimatorObject.SetBool("pullLever", false);
                }
            }

            if (ShipLeaveMethod != null)
            {
                ShipLeaveMethod.Invoke(startOfRound, null);
            }

            yield return new WaitForSeconds(1.5f);

            if (startOfRound != null)
            {
                startOfRound.SetSpectateCameraToGameOverMode(true, null);
            }

            // Spectator effects are turned on only for a local player who is already dead.
            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null && GameNetworkManager.Instance.localPlayerController.isPlayerDead)
            {
                GameNetworkManager.Instance.localPlayerController.SetSpectatedPlayerEffects(true);
            }
        }
    }
}
