/*
 * Decides which players become suicide bombers each round, drops them above the ship after
 * landing, and credits deaths near their blasts to them. All round state sits in static sets keyed
 * by client id, and ResetRoundState clears it before each selection. SelectAndSpawnBombers chooses
 * bombers from a shuffle seeded by the map seed, then a coroutine waits for the doors and the
 * landing before ActivateBomber teleports each one. A detonation records the explosion, pre-marks
 * nearby non-bombers and spawns a landmine blast. Death hooks then match deaths against recent
 * explosions, and marked victims' bodies are given a configured scrap value that a polling
 * coroutine keeps reapplying.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SuicideBomberMod
{
    public static class BomberManager
    {
        /// <summary>
        /// Bombers still falling. ExecuteExplosionOnClient removes the id, so IsActiveBomber turns
        /// false as soon as a bomber explodes.
        /// </summary>
        private static readonly HashSet<ulong> ActiveBomberIds = new HashSet<ulong>();
        /// <summary>
        /// Every player chosen this round, kept after detonation. A bomber is therefore never
        /// registered as a victim, even of another bomber's blast.
        /// </summary>
        private static readonly HashSet<ulong> AllRoundBomberIds = new HashSet<ulong>();
        /// <summary>
        /// Only the first Add for an id succeeds, so each bomber explodes at most once per round
        /// even when the key, ground contact and kill hooks all fire for the same death.
        /// </summary>
        private static readonly HashSet<ulong> DetonatedBomberIds = new HashSet<ulong>();
        /// <summary>
        /// Time.time at activation for each bomber, read by HasPassedSpawnGracePeriod.
        /// </summary>
        private static readonly Dictionary<ulong, float> BomberSpawnTimes = new Dictionary<ulong, float>();
        /// <summary>
        /// Every explosion of the round, only cleared on reset. Age is checked against
        /// ExplosionAttributionWindow when the list is read.
        /// </summary>
        private static readonly List<ExplosionRecord> RecentExplosions = new List<ExplosionRecord>();
        /// <summary>
        /// Client ids cast to int. The body value code later compares them with ragdoll body ids.
        /// </summary>
        private static readonly HashSet<int> BomberVictimPlayerIds = new HashSet<int>();

        /// <summary>
        /// Seconds after activation during which touching ground does not detonate.
        /// </summary>
        private const float GroundImpactGracePeriod = 1.5f;
        /// <summary>
        /// Seconds after an explosion during which a death is still blamed on it. The body value
        /// polling also runs for this long.
        /// </summary>
        private const float ExplosionAttributionWindow = 3.5f;

        /// <summary>
        /// Kept so a later reset can stop a landing sequence that is still waiting.
        /// </summary>
        private static Coroutine _landingSequenceCoroutine;

        public static void ResetRoundState()
        {
            // Stopping needs the StartOfRound that owns the coroutine. Without it the handle is
            // left as is, but the sets below are still cleared.
            if (StartOfRound.Instance != null && _landingSequenceCoroutine != null)
            {
                StartOfRound.Instance.StopCoroutine(_landingSequenceCoroutine);
                _landingSequenceCoroutine = null;
            }

            ActiveBomberIds.Clear();
            AllRoundBomberIds.Clear();
            DetonatedBomberIds.Clear();
            BomberSpawnTimes.Clear();
            RecentExplosions.Clear();
            BomberVictimPlayerIds.Clear();
        }

        public static bool IsActiveBomber(PlayerControllerB player)
        {
            return player != null && ActiveBomberIds.Contains(player.playerClientId);
        }

        public static bool WasBomberThisRound(ulong playerClientId)
        {
            return AllRoundBomberIds.Contains(playerClientId);
        }

        public static bool IsTeammateKilledByBomber(int playerId)
        {
            // Bomber ids are excluded, so a bomber's own body never counts as a victim's body.
            return BomberVictimPlayerIds.Contains(playerId) && !AllRoundBomberIds.Contains((ulong)playerId);
        }

        /// <summary>
        /// Players never activated have no spawn time and pass at once. Example: activated at 10.0,
        /// at 11.2 the elapsed 1.2 is under 1.5, so false; at 11.5 it is true.
        /// </summary>
        public static bool HasPassedSpawnGracePeriod(PlayerControllerB player)
        {
            if (!BomberSpawnTimes.TryGetValue(player.playerClientId, out float spawnTime))
            {
                return true;
            }
            return (Time.time - spawnTime) >= GroundImpactGracePeriod;
        }

        /// <summary>
        /// Resets first, so every early return leaves the round with no bombers. The picks depend
        /// only on the map seed and the id-sorted crew, so clients that share both choose the same
        /// bombers.
        /// </summary>
        public static void SelectAndSpawnBombers(StartOfRound startOfRound)
        {
            ResetRoundState();

            if (startOfRound == null || startOfRound.allPlayerScripts == null)
            {
                return;
            }

            List<PlayerControllerB> controllableCrew = new List<PlayerControllerB>();
            foreach (PlayerControllerB player in startOfRound.allPlayerScripts)
            {
                if (player != null && player.isPlayerControlled && !player.isPlayerDead)
                {
                    controllableCrew.Add(player);
                }
            }

            // Sort by clientId to ensure deterministic ordering across all clients
            controllableCrew.Sort((a, b) => a.playerClientId.CompareTo(b.playerClientId));

            if (controllableCrew.Count == 0)
            {
                return;
            }

            List<PlayerControllerB> selectedBombers = new List<PlayerControllerB>();
            // Floors the cap at one, even if the configured value is zero or negative.
            int maxPossibleBombers = Mathf.Max(1, Plugin.Instance.MaxBombersPerRound.Value);
            // A fixed constant is XORed into the map seed. The stream still depends only on the
            // seed, so it is the same on every client.
            int seed = startOfRound.randomMapSeed ^ 0x5B09B32;
            System.Random rng = new System.Random(seed);

            // In-place Fisher-Yates shuffle with explicit loops for absolute cross-platform stability
            for (int i = controllableCrew.Count - 1; i > 0; i--)
            {
                // j is drawn from 0..i inclusive. Swapping from the end down gives every ordering
                // equal odds.
                int j = rng.Next(i + 1);
                PlayerControllerB temp = controllableCrew[i];
                controllableCrew[i] = controllableCrew[j];
                controllableCrew[j] = temp;
            }

            // Each shuffled player gets one roll in [0, 100) from the same generator, so rolls are
            // deterministic too. Example: at chance 25, a roll of 24.9 selects and 25.0 does not.
            // At 0 nobody is picked, and at 100 the first players in shuffled order are picked
            // until the cap is reached.
            float chance = Mathf.Clamp(Plugin.Instance.SpawnChancePercent.Value, 0.0f, 100.0f);
            foreach (PlayerControllerB player in controllableCrew)
            {
                if (selectedBombers.Count >= maxPossibleBombers)
                {
                    break;
                }

                double roll = rng.NextDouble() * 100.0;
                if (roll < chance)
                {
                    selectedBombers.Add(player);
                }
            }

            if (selectedBombers.Count == 0)
            {
                Plugin.Log.LogInfo($"[Round Seed {startOfRound.randomMapSeed}] No players rolled Suicide Bomber this round.");
                return;
            }

            // Runs on StartOfRound, and the handle is stored so ResetRoundState can cancel it.
            _landingSequenceCoroutine = startOfRound.StartCoroutine(DelayedLandingSpawnCoroutine(startOfRound, selectedBombers));
        }

        private static IEnumerator DelayedLandingSpawnCoroutine(StartOfRound startOfRound, List<PlayerControllerB> selectedBombers)
        {
            float safetyTimeout = 30.0f;
            // Polls every frame until the ship doors are enabled, giving up after about 30 seconds
            // of summed frame time. The code then continues even if the doors never enabled.
            while (startOfRound != null && !startOfRound.shipDoorsEnabled && safetyTimeout > 0.0f)
            {
                safetyTimeout -= Time.deltaTime;
                yield return null;
            }

            // Ship phase means the round ended or never landed, so no bomber is activated.
            if (startOfRound == null || startOfRound.inShipPhase)
            {
                yield break;
            }

            // Wait 4.5s for out-the-door and landing cutscenes to complete on the ground
            yield return new WaitForSeconds(4.5f);

            if (startOfRound == null || startOfRound.inShipPhase)
            {
                yield break;
            }

            // The index and count spread spawn points around a circle. A selected player who has
            // died is skipped, but their slot on the circle stays empty.
            for (int i = 0; i < selectedBombers.Count; i++)
            {
                PlayerControllerB bomber = selectedBombers[i];
                if (bomber != null && !bomber.isPlayerDead)
                {
                    ActivateBomber(startOfRound, bomber, i, selectedBombers.Count);
                }
            }
        }

        private static Vector3 GetShipDoorExitDirection(StartOfRound startOfRound)
        {
            // If the door transform is missing, zero is used as the door position.
            Vector3 doorPos = startOfRound.outsideDoorPosition != null ? startOfRound.outsideDoorPosition.position : Vector3.zero;

            if (startOfRound.shipInnerRoomBounds != null)
            {
                Vector3 shipCenter = startOfRound.shipInnerRoomBounds.bounds.center;
                // The room centre is trusted only within 25 m of the door. Height is dropped so
                // the direction stays horizontal.
                if (Vector3.Distance(shipCenter, doorPos) < 25.0f)
                {
                    Vector3 dir = doorPos - shipCenter;
                    dir.y = 0;
                    if (dir.sqrMagnitude > 0.01f)
                    {
                        return dir.normalized;
                    }
                }
            }

            if (startOfRound.elevatorTransform != null)
            {
                // Fallback from the elevator transform. It is accepted when the horizontal
                // distance is between 0.1 m and 25 m (squared limits 0.01 and 625).
                Vector3 dir = doorPos - startOfRound.elevatorTransform.position;
                dir.y = 0;
                if (dir.sqrMagnitude > 0.01f && dir.sqrMagnitude < 625.0f)
                {
                    return dir.normalized;
                }
            }

            // Used when neither reference gives a usable direction.
            return Vector3.left;
        }

        private static void ActivateBomber(StartOfRound startOfRound, PlayerControllerB bomber, int bomberIndex, int totalBombers)
        {
            ulong clientId = bomber.playerClientId;
            // The ids are added before the teleport, so the Update patches start overriding the
            // fall on the very next frame.
            ActiveBomberIds.Add(clientId);
            AllRoundBomberIds.Add(clientId);
            BomberSpawnTimes[clientId] = Time.time;

            Vector3 startPosition = GetSpawnPositionAboveShip(startOfRound, bomberIndex, totalBombers);

            if (startOfRound.playersContainer != null)
            {
                // Reparents to the players container and clears the inside flags, so the bomber no
                // longer counts as in the ship or factory.
                bomber.transform.SetParent(startOfRound.playersContainer);
            }

            bomber.isInElevator = false;
            bomber.isInHangarShipRoom = false;
            bomber.isInsideFactory = false;
            bomber.isFallingNoJump = true;
            bomber.takingFallDamage = false;
            // A negative fall value means downward. It starts at the normal descent speed, and the
            // Update patches then overwrite it every frame.
            bomber.fallValue = -Plugin.Instance.NormalDescentSpeed.Value;
            bomber.fallValueUncapped = -Plugin.Instance.NormalDescentSpeed.Value;
            bomber.externalForceAutoFade = Vector3.zero;
            bomber.TeleportPlayer(startPosition, false, 0.0f, false, true);

            Plugin.Log.LogInfo($"Player '{bomber.playerUsername}' (ClientId: {clientId}) spawned as a SUICIDE BOMBER at {startPosition}!");

            // Only the machine whose local player is the bomber shows the tips.
            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == bomber)
            {
                ShowBomberHudNotification();
            }
        }

        private static Vector3 GetSpawnPositionAboveShip(StartOfRound startOfRound, int bomberIndex, int totalBombers)
        {
            Vector3 doorPos = startOfRound.outsideDoorPosition != null ? startOfRound.outsideDoorPosition.position : Vector3.zero;
            Vector3 exitDirection = GetShipDoorExitDirection(startOfRound);

            // Position exactly 6.5m in front of the metal door plane to avoid any wall intersections
            Vector3 horizontalBase = doorPos + exitDirection * 6.5f;

            Vector3 horizontalOffset = Vector3.zero;
            if (totalBombers > 1)
            {
                // Equal angles around a 2.5 m circle. Example: door (0,0,0), exit (1,0,0), two
                // bombers, height 40. Index 0 at angle 0 lands at (9,40,0), and index 1 at angle π
                // lands near (4,40,0). A single bomber gets no offset.
                float angle = (float)bomberIndex / totalBombers * Mathf.PI * 2.0f;
                horizontalOffset = new Vector3(Mathf.Cos(angle) * 2.5f, 0, Mathf.Sin(angle) * 2.5f);
            }

            return horizontalBase + horizontalOffset + (Vector3.up * Plugin.Instance.SpawnHeightAboveShip.Value);
        }

        private static void ShowBomberHudNotification()
        {
            if (HUDManager.Instance == null)
            {
                return;
            }

            // Key names are the enum names of the configured keys.
            string fastKeyName = Plugin.Instance.FastDescentKey.Value.ToString();
            string detonateKeyName = Plugin.Instance.DetonateKey.Value.ToString();
            int teammateValue = Plugin.Instance.TeammateBodyCreditValue.Value;

            HUDManager.Instance.DisplayTip(
                "SUICIDE BOMBER!",
                $"Look straight down! Hold [{fastKeyName} / Crouch] to dive faster, or press [{detonateKeyName}] to detonate. Teammates killed are worth {teammateValue} credits!",
                true,
                false,
                "LC_SuicideBomberTip"
            );

            HUDManager.Instance.ChangeControlTipMultiple(new string[] {
                $"Fast Dive : [{fastKeyName} / Crouch]",
                $"Detonate : [{detonateKeyName}]",
                "Steer : [W/A/S/D]"
            }, false, null);
        }

        public static void TriggerLocalBomberDetonation(PlayerControllerB bomber)
        {
            // Ignores null, non-bomber or already dead players.
            if (bomber == null || !IsActiveBomber(bomber) || bomber.isPlayerDead)
            {
                return;
            }

            Vector3 detonatePos = bomber.transform.position + (Vector3.up * 0.5f);
            // The explosion removes the player from ActiveBomberIds first. The KillPlayer prefix
            // then takes its victim branch, which returns early because the player was a bomber
            // this round.
            ExecuteExplosionOnClient(bomber, detonatePos);
            
            bomber.KillPlayer(Vector3.up * 8.0f, true, CauseOfDeath.Blast, 0, Vector3.zero, false);
        }

        public static void ExecuteExplosionOnClient(PlayerControllerB bomber, Vector3 explosionPosition)
        {
            if (bomber == null)
            {
                return;
            }

            ulong clientId = bomber.playerClientId;
            // Removed even on a repeated call. The DetonatedBomberIds check below then stops the
            // rest.
            ActiveBomberIds.Remove(clientId);

            if (!DetonatedBomberIds.Add(clientId))
            {
                return;
            }

            // The record is added before the blast is spawned, so deaths the blast causes can find
            // a recent explosion.
            RecentExplosions.Add(new ExplosionRecord
            {
                BomberClientId = clientId,
                Position = explosionPosition,
                Time = Time.time
            });

            float killRange = Plugin.Instance.ExplosionKillRange.Value;
            float damageRange = Plugin.Instance.ExplosionDamageRange.Value;
            int nonLethalDamage = Plugin.Instance.ExplosionNonLethalDamage.Value;
            float force = Plugin.Instance.ExplosionPhysicsForce.Value;

            Plugin.Log.LogInfo($"Suicide Bomber '{bomber.playerUsername}' detonated at {explosionPosition}!");

            if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
            {
                foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                {
                    // Pre-marks living, controlled non-bombers within damage range plus 2 m, and
                    // CheckAndRegisterPotentialVictim narrows this further. Example: kill 5,
                    // damage 10. A player at 8 m passes this test (8 ≤ 12) but is not marked (8 >
                    // 6.5).
                    if (p != null && p.isPlayerControlled && !p.isPlayerDead && !WasBomberThisRound(p.playerClientId))
                    {
                        float distance = Vector3.Distance(p.transform.position, explosionPosition);
                        if (distance <= damageRange + 2.0f)
                        {
                            CheckAndRegisterPotentialVictim(p, explosionPosition);
                        }
                    }
                }
            }

            // The landmine explosion applies the damage and physics force using the configured
            // ranges and values.
            Landmine.SpawnExplosion(explosionPosition, true, killRange, damageRange, nonLethalDamage, force, null, true);
        }

        /// <summary>
        /// Called from both kill hooks and after a body spawns, so the same death may arrive
        /// several times.
        /// </summary>
        public static void CheckAndRegisterVictimOnDeath(PlayerControllerB victim, CauseOfDeath causeOfDeath)
        {
            if (victim == null)
            {
                return;
            }

            if (WasBomberThisRound(victim.playerClientId))
            {
                return;
            }

            float currentTime = Time.time;
            float ragdollRadius = Plugin.Instance.ExplosionDamageRange.Value + 4.0f;

            // Scans newest first and skips explosions older than the window. A Blast death within
            // the window is attributed at any distance. Other causes need to be within damage
            // range plus 4 m. Example: range 10, a fall death 12 m away 2 s later counts (12 ≤
            // 14); the same death 4 s later does not.
            for (int i = RecentExplosions.Count - 1; i >= 0; i--)
            {
                ExplosionRecord record = RecentExplosions[i];
                if ((currentTime - record.Time) > ExplosionAttributionWindow)
                {
                    continue;
                }

                float distance = Vector3.Distance(victim.transform.position, record.Position);
                if (causeOfDeath == CauseOfDeath.Blast || distance <= ragdollRadius)
                {
                    int pId = (int)victim.playerClientId;
                    // Add is false when the id is already marked, so the log appears only once per
                    // victim.
                    if (BomberVictimPlayerIds.Add(pId))
                    {
                        Plugin.Log.LogInfo($"Teammate '{victim.playerUsername}' (PlayerId: {pId}) was killed by a Suicide Bomber! Setting body value to {Plugin.Instance.TeammateBodyCreditValue.Value} credits.");
                    }
                    return;
                }
            }

            // No recent explosion accounts for this death, so a mark left from surviving an
            // earlier blast is dropped.
            BomberVictimPlayerIds.Remove((int)victim.playerClientId);
        }

        private static void CheckAndRegisterPotentialVictim(PlayerControllerB player, Vector3 explosionPosition)
        {
            if (WasBomberThisRound(player.playerClientId))
            {
                return;
            }

            float distance = Vector3.Distance(player.transform.position, explosionPosition);
            // Only players within kill range plus 1.5 m are marked ahead of death. A survivor is
            // unmarked later if their death matches no recent explosion.
            if (distance <= Plugin.Instance.ExplosionKillRange.Value + 1.5f)
            {
                int playerId = (int)player.playerClientId;
                BomberVictimPlayerIds.Add(playerId);
            }
        }

        public static void ApplyVictimBodyScrapValue(RagdollGrabbableObject ragdollGrabbable)
        {
            if (ragdollGrabbable == null)
            {
                return;
            }

            int bodyId = ragdollGrabbable.bodyID;
            // The body id is compared against the victim set, so other bodies keep their normal
            // value.
            if (!IsTeammateKilledByBomber(bodyId))
            {
                return;
            }

            int targetValue = Plugin.Instance.TeammateBodyCreditValue.Value;
            ragdollGrabbable.SetScrapValue(targetValue);

            // The value and scan text are written on both the grabbable's scan node and the
            // ragdoll's, so scanning either shows the new value.
            ScanNodeProperties scanNode = ragdollGrabbable.GetComponentInChildren<ScanNodeProperties>();
            if (scanNode != null)
            {
                scanNode.scrapValue = targetValue;
                scanNode.subText = $"Value: ${targetValue}";
            }

            if (ragdollGrabbable.ragdoll != null)
            {
                ScanNodeProperties ragdollScanNode = ragdollGrabbable.ragdoll.GetComponentInChildren<ScanNodeProperties>();
                if (ragdollScanNode != null)
                {
                    ragdollScanNode.scrapValue = targetValue;
                    ragdollScanNode.subText = $"Value: ${targetValue}";
                }
            }
        }

        /// <summary>
        /// Every 0.25 s, up to 14 passes for a 3.5 s window, reapplies the value to the victim's
        /// dead body, its grab object and any ragdoll in the scene with a matching body id. It
        /// stops early once the id no longer counts as a bomber victim. Elapsed time advances in
        /// fixed steps rather than measured time.
        /// </summary>
        public static IEnumerator EnsureVictimBodyValueCoroutine(PlayerControllerB victim)
        {
            int victimId = (int)victim.playerClientId;
            int targetValue = Plugin.Instance.TeammateBodyCreditValue.Value;
            float elapsed = 0.0f;

            while (elapsed < ExplosionAttributionWindow)
            {
                if (!IsTeammateKilledByBomber(victimId))
                {
                    break;
                }

                if (victim != null && victim.deadBody != null)
                {
                    ScanNodeProperties scanNode = victim.deadBody.GetComponentInChildren<ScanNodeProperties>();
                    if (scanNode != null)
                    {
                        scanNode.scrapValue = targetValue;
                        scanNode.subText = $"Value: ${targetValue}";
                    }

                    if (victim.deadBody.grabBodyObject != null)
                    {
                        RagdollGrabbableObject ragdoll = victim.deadBody.grabBodyObject.GetComponent<RagdollGrabbableObject>();
                        if (ragdoll != null)
                        {
                            ApplyVictimBodyScrapValue(ragdoll);
                        }
                    }
                }

                RagdollGrabbableObject[] bodies = Object.FindObjectsOfType<RagdollGrabbableObject>();
                foreach (RagdollGrabbableObject rg in bodies)
                {
                    if (rg != null && rg.bodyID == victimId)
                    {
                        ApplyVictimBodyScrapValue(rg);
                    }
                }

                elapsed += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
        }

        /// <summary>
        /// One detonation: which bomber, where, and the Time.time at which it happened.
        /// </summary>
        public struct ExplosionRecord
        {
            public ulong BomberClientId;
            public Vector3 Position;
            public float Time;
        }
    }
}
