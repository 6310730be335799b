/*
 * Runs a round mode in which a seeded pick of living players is dropped as bombers above the ship
 * door and can detonate, and teammates killed nearby become sellable bodies worth a configured
 * credit value. SelectAndSpawnBombers resets round state, picks bombers and starts a coroutine
 * that waits for landing before ActivateBomber teleports each one. ExecuteExplosionOnClient
 * records each blast, and CheckAndRegisterVictimOnDeath later matches deaths against those records
 * to mark victims and queue a PersistedVictimBody. Queued records outlive the round:
 * SavePersistedBodyShipPositions stores ship-relative positions, OnPlayersRevivedInSpace respawns
 * copies on the server with encoded body IDs, and OnItemsSoldAtCompanyDesk removes records once
 * their bodies are sold.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using GameNetcodeStuff;

namespace SuicideBomberMod
{
    public static class BomberManager
    {
        /// <summary>
        /// Private game fields read and written by reflection; a lookup can return null, and each
        /// helper that uses these checks for null and falls back instead of throwing.
        /// </summary>
        private static readonly FieldInfo FoundRagdollObjectField =
            AccessTools.Field(typeof(RagdollGrabbableObject), "foundRagdollObject");
        private static readonly FieldInfo HasBeenPlacedField =
            AccessTools.Field(typeof(RagdollGrabbableObject), "hasBeenPlaced");
        private static readonly FieldInfo ServerSyncedPositionField =
            AccessTools.Field(typeof(DeadBodyInfo), "serverSyncedPositionWithClients");

        /// <summary>
        /// Bombers who are still airborne and have not detonated; detonation removes the entry, and
        /// OnShipLeave clears the set while keeping the other round sets.
        /// </summary>
        private static readonly HashSet<ulong> ActiveBomberIds = new HashSet<ulong>();
        /// <summary>
        /// Every player made a bomber this round, kept after detonation so bombers are never
        /// counted as victims of any blast.
        /// </summary>
        private static readonly HashSet<ulong> AllRoundBomberIds = new HashSet<ulong>();
        /// <summary>
        /// Bombers whose blast has already run; a failed Add here makes every later explosion call
        /// for the same bomber return early.
        /// </summary>
        private static readonly HashSet<ulong> DetonatedBomberIds = new HashSet<ulong>();
        /// <summary>
        /// Time.time at activation, read by HasPassedSpawnGracePeriod.
        /// </summary>
        private static readonly Dictionary<ulong, float> BomberSpawnTimes = new Dictionary<ulong, float>();
        /// <summary>
        /// Blasts this round; entries are only cleared on reset, so lookups skip records older than
        /// ExplosionAttributionWindow instead of pruning them.
        /// </summary>
        private static readonly List<ExplosionRecord> RecentExplosions = new List<ExplosionRecord>();
        /// <summary>
        /// Client IDs cast to int, so they compare directly with the bodyID of a player's own
        /// ragdoll.
        /// </summary>
        private static readonly HashSet<int> BomberVictimPlayerIds = new HashSet<int>();
        /// <summary>
        /// Stops a second persisted record being queued for the same victim within one round.
        /// </summary>
        private static readonly HashSet<int> QueuedPersistedVictimIdsThisRound = new HashSet<int>();
        /// <summary>
        /// Outlives ResetRoundState; entries leave only when a matching body is sold or
        /// ClearAllPersistedBodies runs.
        /// </summary>
        private static readonly List<PersistedVictimBody> UnsoldPersistedBodies = new List<PersistedVictimBody>();
        /// <summary>
        /// Unity instance IDs of persisted ragdolls currently forced kinematic, so
        /// SetBodyPartsKinematic runs only when the state changes rather than on every update.
        /// </summary>
        private static readonly HashSet<int> KinematicLockedRagdollIds = new HashSet<int>();
        /// <summary>
        /// Next record ID to hand out; encoding clamps it to 9999, so IDs beyond that share an
        /// encoded body ID.
        /// </summary>
        private static int _nextPersistedRecordId = 0;

        private static Coroutine _landingSequenceCoroutine;

        /// <summary>
        /// One sellable body carried between rounds until it is sold at the desk.
        /// </summary>
        public class PersistedVictimBody
        {
            /// <summary>
            /// Unique per record; part of the encoded body ID and used to match a spawned copy back
            /// to this record.
            /// </summary>
            public int RecordId;
            public int VictimPlayerId;
            public string VictimUsername;
            public int CreditValue;
            /// <summary>
            /// When false, OnPlayersRevivedInSpace picks a grid slot near the spawn point and then
            /// stores it here.
            /// </summary>
            public bool HasSavedShipLocalPos;
            /// <summary>
            /// Local to the elevator transform, so the body returns to the same spot inside the
            /// ship wherever the ship is.
            /// </summary>
            public Vector3 SavedShipLocalPos;
        }

        /// <summary>
        /// Body IDs at or above this value mark persisted copies; lower values are a player's own
        /// ragdoll ID.
        /// </summary>
        private const int PersistedBodyIdBase = 1000;
        /// <summary>
        /// Leaves two decimal digits for the victim ID, which is clamped to 0–99 to fit.
        /// </summary>
        private const int PersistedBodyIdStride = 100;
        /// <summary>
        /// Seconds after activation before ground impact counts; a bomber activated at 10.0 is
        /// still inside the grace period at 11.2 and past it at 11.6.
        /// </summary>
        private const float GroundImpactGracePeriod = 1.5f;
        /// <summary>
        /// A death counts against a blast only if it happens within this many seconds of it.
        /// </summary>
        private const float ExplosionAttributionWindow = 3.5f;

        public struct ExplosionRecord
        {
            public ulong BomberClientId;
            public Vector3 Position;
            public float Time;
        }

        /// <summary>
        /// Clears everything tied to the current round but keeps the unsold persisted bodies and
        /// the record counter.
        /// </summary>
        public static void ResetRoundState()
        {
            // The landing coroutine is stopped first so it cannot activate bombers after the sets
            // are cleared.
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
            QueuedPersistedVictimIdsThisRound.Clear();
        }

        /// <summary>
        /// Full reset: round state, all unsold bodies, and the record counter, so the next record
        /// is numbered from 0 again.
        /// </summary>
        public static void ClearAllPersistedBodies()
        {
            ResetRoundState();
            UnsoldPersistedBodies.Clear();
            _nextPersistedRecordId = 0;
        }

        /// <summary>
        /// Stops any pending landing spawn and drops airborne bombers, but keeps AllRoundBomberIds,
        /// victims and explosions so bodies can still be attributed until the next reset.
        /// </summary>
        public static void OnShipLeave()
        {
            if (StartOfRound.Instance != null && _landingSequenceCoroutine != null)
            {
                StartOfRound.Instance.StopCoroutine(_landingSequenceCoroutine);
                _landingSequenceCoroutine = null;
            }
            ActiveBomberIds.Clear();
        }

        public static bool IsActiveBomber(PlayerControllerB player)
        {
            return player != null && ActiveBomberIds.Contains(player.playerClientId);
        }

        public static bool WasBomberThisRound(ulong playerClientId)
        {
            return AllRoundBomberIds.Contains(playerClientId);
        }

        /// <summary>
        /// Player client IDs stay far below 1000, so this threshold alone separates persisted
        /// copies from live ragdolls.
        /// </summary>
        public static bool IsPersistedBodyId(int bodyId)
        {
            return bodyId >= PersistedBodyIdBase;
        }

        /// <summary>
        /// Packs both IDs into one bodyID: record 3 for victim 2 gives 1000 + 300 + 2 = 1302.
        /// Clamping keeps the victim in its two digits, and the largest result is 1000 + 999900 +
        /// 99.
        /// </summary>
        public static int EncodePersistedBodyId(int recordId, int victimPlayerId)
        {
            int clampedRecord = Mathf.Clamp(recordId, 0, 9999);
            int clampedPlayer = Mathf.Clamp(victimPlayerId, 0, 99);
            return PersistedBodyIdBase + (clampedRecord * PersistedBodyIdStride) + clampedPlayer;
        }

        /// <summary>
        /// Reverses EncodePersistedBodyId: 1302 gives offset 302, record 302 / 100 = 3, victim 302
        /// % 100 = 2. Any input below 1000 decodes to record 0, victim 0.
        /// </summary>
        public static void DecodePersistedBodyId(int encodedBodyId, out int recordId, out int victimPlayerId)
        {
            int offset = Mathf.Max(0, encodedBodyId - PersistedBodyIdBase);
            recordId = offset / PersistedBodyIdStride;
            victimPlayerId = offset % PersistedBodyIdStride;
        }

        /// <summary>
        /// Persisted copies always count; a live body counts only if its ID was marked as a victim
        /// and that player was never a bomber this round. Negative IDs never count.
        /// </summary>
        public static bool IsTeammateKilledByBomber(int bodyId)
        {
            if (IsPersistedBodyId(bodyId)) return true;
            return bodyId >= 0 && BomberVictimPlayerIds.Contains(bodyId) && !AllRoundBomberIds.Contains((ulong)bodyId);
        }

        /// <summary>
        /// A player with no recorded spawn time is treated as past the grace period.
        /// </summary>
        public static bool HasPassedSpawnGracePeriod(PlayerControllerB player)
        {
            float spawnTime;
            if (!BomberSpawnTimes.TryGetValue(player.playerClientId, out spawnTime))
            {
                return true;
            }

            return Time.time - spawnTime >= GroundImpactGracePeriod;
        }

        public static void SelectAndSpawnBombers(StartOfRound startOfRound)
        {
            // Runs the reset before the null checks, so round state is cleared even when the
            // method returns early.
            ResetRoundState();
            if (startOfRound == null || startOfRound.allPlayerScripts == null) return;

            List<PlayerControllerB> eligiblePlayers = new List<PlayerControllerB>();
            foreach (var player in startOfRound.allPlayerScripts)
            {
                if (player != null && player.isPlayerControlled && !player.isPlayerDead)
                {
                    eligiblePlayers.Add(player);
                }
            }

            // Sorting by client ID before the seeded shuffle makes the result depend only on the
            // seed and the set of players, not on the order of allPlayerScripts.
            eligiblePlayers.Sort((a, b) => a.playerClientId.CompareTo(b.playerClientId));

            if (eligiblePlayers.Count == 0) return;

            // At least one bomber is allowed even if the config is 0 or negative; the chance is
            // clamped to 0–100 percent.
            int maxBombers = Mathf.Max(1, Plugin.Instance.MaxBombersPerRound.Value);
            float spawnChance = Mathf.Clamp(Plugin.Instance.SpawnChancePercent.Value, 0f, 100f);

            // The XOR only shifts the map seed so this stream differs from others built from it;
            // the same seed always produces the same shuffle, roll and count.
            int seed = startOfRound.randomMapSeed ^ 0x5B09B32;
            System.Random rng = new System.Random(seed);

            // Fisher–Yates shuffle: each position swaps with a random index at or below it, so the
            // first entries are a uniform random pick.
            for (int i = eligiblePlayers.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                var temp = eligiblePlayers[i];
                eligiblePlayers[i] = eligiblePlayers[j];
                eligiblePlayers[j] = temp;
            }

            List<PlayerControllerB> selectedBombers = new List<PlayerControllerB>();
            // One roll decides for the whole round whether any bombers appear at all.
            double globalRoll = rng.NextDouble() * 100.0;
            if (globalRoll < spawnChance)
            {
                int numBombers = Mathf.Min(maxBombers, eligiblePlayers.Count);
                // Picks between 1 and numBombers inclusive; with a max of 3 and 5 eligible players
                // the count is 1, 2 or 3.
                int actualBombers = rng.Next(1, numBombers + 1);
                for (int i = 0; i < actualBombers; i++)
                {
                    selectedBombers.Add(eligiblePlayers[i]);
                }
            }

            if (selectedBombers.Count == 0)
            {
                Plugin.Log.LogInfo($"[Round Seed {startOfRound.randomMapSeed}] No Suicide Bomber picked this round (roll: {globalRoll:F2}% >= {spawnChance:F2}%).");
                return;
            }

            // The handle is kept so ResetRoundState and OnShipLeave can stop the coroutine before
            // it fires.
            _landingSequenceCoroutine = startOfRound.StartCoroutine(DelayedLandingSpawnCoroutine(startOfRound, selectedBombers));
        }

        /// <summary>
        /// Returns a horizontal unit vector pointing out through the door, used to place bombers
        /// outside the ship rather than above its roof.
        /// </summary>
        private static Vector3 GetShipDoorExitDirection(StartOfRound startOfRound)
        {
            Vector3 doorPos = startOfRound.outsideDoorPosition != null ? startOfRound.outsideDoorPosition.position : Vector3.zero;

            if (startOfRound.shipInnerRoomBounds != null)
            {
                Vector3 shipCenter = startOfRound.shipInnerRoomBounds.bounds.center;
                // The room centre is used only when the door lies within 25 units of it, which
                // rejects a door position left at the origin.
                if (Vector3.Distance(shipCenter, doorPos) < 25f)
                {
                    Vector3 dir = doorPos - shipCenter;
                    dir.y = 0f;
                    // Directions shorter than 0.1 units are rejected because normalizing them is
                    // unreliable.
                    if (dir.sqrMagnitude > 0.01f) return dir.normalized;
                }
            }

            if (startOfRound.elevatorTransform != null)
            {
                Vector3 dir = doorPos - startOfRound.elevatorTransform.position;
                dir.y = 0f;
                // sqrMagnitude between 0.01 and 625 means the door is between 0.1 and 25 units
                // from the elevator, the same range as the room-centre check.
                if (dir.sqrMagnitude > 0.01f && dir.sqrMagnitude < 625f)
                {
                    return dir.normalized;
                }
            }

            // Used when neither reference gives a usable direction.
            return Vector3.left;
        }

        /// <summary>
        /// Waits until the ship doors are enabled, checking every frame for up to 30 seconds, then
        /// waits 4.5 more seconds before activating bombers.
        /// </summary>
        private static IEnumerator DelayedLandingSpawnCoroutine(StartOfRound startOfRound, List<PlayerControllerB> selectedBombers)
        {
            float maxWaitTimeout = 30f;
            // When the timeout runs out the loop ends anyway, and activation still proceeds unless
            // the ship is back in its ship phase.
            while (startOfRound != null && !startOfRound.shipDoorsEnabled && maxWaitTimeout > 0f)
            {
                maxWaitTimeout -= Time.deltaTime;
                yield return null;
            }

            // inShipPhase means the ship left orbit for no landing or has already left, so
            // spawning would be wrong.
            if (startOfRound == null || startOfRound.inShipPhase) yield break;

            yield return new WaitForSeconds(4.5f);

            // Checked again because the ship can leave during the 4.5 second wait.
            if (startOfRound == null || startOfRound.inShipPhase) yield break;

            for (int i = 0; i < selectedBombers.Count; i++)
            {
                PlayerControllerB bomber = selectedBombers[i];
                // Players who died during the wait are skipped, but the remaining ones keep their
                // original index, leaving a gap in the ring placement.
                if (bomber != null && !bomber.isPlayerDead)
                {
                    ActivateBomber(startOfRound, bomber, i, selectedBombers.Count);
                }
            }
        }

        /// <summary>
        /// Registers the player as a bomber, then moves them into a controlled fall above the ship
        /// door; the HUD tip shows only on the bomber's own client.
        /// </summary>
        private static void ActivateBomber(StartOfRound startOfRound, PlayerControllerB bomber, int bomberIndex, int totalBombers)
        {
            ulong clientId = bomber.playerClientId;
            ActiveBomberIds.Add(clientId);
            AllRoundBomberIds.Add(clientId);
            // Starts the ground-impact grace period.
            BomberSpawnTimes[clientId] = Time.time;

            Vector3 spawnPos = GetSpawnPositionAboveShip(startOfRound, bomberIndex, totalBombers);

            if (startOfRound.playersContainer != null)
            {
                // Detaches the player from the ship so they do not move with it.
                bomber.transform.SetParent(startOfRound.playersContainer);
            }

            // Cleared so the player is no longer treated as inside the ship or the facility after
            // the teleport.
            bomber.isInElevator = false;
            bomber.isInHangarShipRoom = false;
            bomber.isInsideFactory = false;

            // Puts the player in a no-jump fall without fall damage, starting at the configured
            // descent speed as a negative (downward) fall value.
            bomber.isFallingNoJump = true;
            bomber.takingFallDamage = false;
            
            bomber.fallValue = -Plugin.Instance.NormalDescentSpeed.Value;
            bomber.fallValueUncapped = -Plugin.Instance.NormalDescentSpeed.Value;
            bomber.externalForceAutoFade = Vector3.zero;
            
            // Teleport happens after the fall state is set, so the first frame in the air already
            // uses it.
            bomber.TeleportPlayer(spawnPos, false, 0f, false, true);

            Plugin.Log.LogInfo($"Player '{bomber.playerUsername}' (ClientId: {clientId}) spawned as a SUICIDE BOMBER at {spawnPos}!");

            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == bomber)
            {
                ShowBomberHudNotification();
            }
        }

        /// <summary>
        /// Places the drop point 6.5 units out from the door and the configured height above it;
        /// several bombers are spread evenly on a 2.5-unit circle, so with 4 bombers index 1 gets
        /// angle π/2 and offset (0, 0, 2.5).
        /// </summary>
        private static Vector3 GetSpawnPositionAboveShip(StartOfRound startOfRound, int bomberIndex, int totalBombers)
        {
            Vector3 doorPos = startOfRound.outsideDoorPosition != null ? startOfRound.outsideDoorPosition.position : Vector3.zero;
            Vector3 doorExitDir = GetShipDoorExitDirection(startOfRound);
            
            Vector3 basePos = doorPos + doorExitDir * 6.5f;
            
            Vector3 offset = Vector3.zero;
            if (totalBombers > 1)
            {
                float angle = ((float)bomberIndex / totalBombers) * Mathf.PI * 2f;
                offset = new Vector3(
                    Mathf.Cos(angle) * 2.5f,
                    0f,
                    Mathf.Sin(angle) * 2.5f
                );
            }

            return basePos + offset + (Vector3.up * Plugin.Instance.SpawnHeightAboveShip.Value);
        }

        /// <summary>
        /// Shows the bomber their role and the configured key bindings, and replaces the control
        /// tips with fast dive, detonate and steer.
        /// </summary>
        private static void ShowBomberHudNotification()
        {
            if (HUDManager.Instance == null) return;

            string fastDiveKeyStr = Plugin.Instance.FastDescentKey.Value.ToString();
            string detonateKeyStr = Plugin.Instance.DetonateKey.Value.ToString();
            int creditVal = Plugin.Instance.TeammateBodyCreditValue.Value;

            HUDManager.Instance.DisplayTip(
                "SUICIDE BOMBER!",
                $"Look straight down! Hold [{fastDiveKeyStr} / Crouch] to dive faster, or press [{detonateKeyStr}] to detonate. Teammates killed are worth {creditVal} credits!",
                isWarning: true,
                useSave: false,
                prefsKey: "LC_SuicideBomberTip"
            );

            string[] controlTips = new string[]
            {
                $"Fast Dive : [{fastDiveKeyStr} / Crouch]",
                $"Detonate : [{detonateKeyStr}]",
                "Steer : [W/A/S/D]"
            };
            HUDManager.Instance.ChangeControlTipMultiple(controlTips, holdingItem: false, itemProperties: null);
        }

        /// <summary>
        /// Local detonation: the explosion runs first, then the bomber is killed with an upward
        /// push as a blast death.
        /// </summary>
        public static void TriggerLocalBomberDetonation(PlayerControllerB bomber)
        {
            if (bomber == null || !IsActiveBomber(bomber) || bomber.isPlayerDead) return;

            // Half a unit above the feet, so the blast origin sits off the ground.
            Vector3 explosionPos = bomber.transform.position + (Vector3.up * 0.5f);

            ExecuteExplosionOnClient(bomber, explosionPos);

            // The bomber is in AllRoundBomberIds, so when their death is processed by
            // CheckAndRegisterVictimOnDeath they are not counted as a victim.
            bomber.KillPlayer(Vector3.up * 8f, true, CauseOfDeath.Blast, 0, Vector3.zero, false);
        }

        /// <summary>
        /// Handles one bomber's blast: removes them from the active set, records the explosion,
        /// marks nearby players as potential victims, and spawns the landmine-style explosion.
        /// </summary>
        public static void ExecuteExplosionOnClient(PlayerControllerB bomber, Vector3 explosionPosition)
        {
            if (bomber == null) return;
            ulong clientId = bomber.playerClientId;

            // Removed before the duplicate check, so a repeated call still clears the active flag.
            ActiveBomberIds.Remove(clientId);
            if (!DetonatedBomberIds.Add(clientId)) return;

            // Recorded before SpawnExplosion so deaths it causes can already be matched against
            // this blast by CheckAndRegisterVictimOnDeath.
            RecentExplosions.Add(new ExplosionRecord
            {
                BomberClientId = clientId,
                Position = explosionPosition,
                Time = Time.time
            });

            float killRange = Plugin.Instance.ExplosionKillRange.Value;
            float damageRange = Plugin.Instance.ExplosionDamageRange.Value;
            int nonLethalDmg = Plugin.Instance.ExplosionNonLethalDamage.Value;
            float physicsForce = Plugin.Instance.ExplosionPhysicsForce.Value;

            Plugin.Log.LogInfo($"Suicide Bomber '{bomber.playerUsername}' detonated at {explosionPosition}!");

            // Only living, controlled non-bombers within the damage range plus 2 units are checked
            // further; the kill-range cutoff is applied inside CheckAndRegisterPotentialVictim.
            if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
            {
                foreach (var p in StartOfRound.Instance.allPlayerScripts)
                {
                    if (p != null && p.isPlayerControlled && !p.isPlayerDead)
                    {
                        if (!WasBomberThisRound(p.playerClientId))
                        {
                            float dist = Vector3.Distance(p.transform.position, explosionPosition);
                            if (dist <= (damageRange + 2.0f))
                            {
                                CheckAndRegisterPotentialVictim(p, explosionPosition);
                            }
                        }
                    }
                }
            }

            // Players are marked before this call, so victim marks are in place when the explosion
            // damages them.
            Landmine.SpawnExplosion(explosionPosition, true, killRange, damageRange, nonLethalDmg, physicsForce, null, true);
        }

        /// <summary>
        /// Attributes a death to the newest blast that explains it: a blast death within the window
        /// always counts, and any other death counts if it is within the damage range plus 4 units
        /// of a blast from the last 3.5 seconds.
        /// </summary>
        public static void CheckAndRegisterVictimOnDeath(PlayerControllerB victim, CauseOfDeath causeOfDeath)
        {
            if (victim == null) return;
            if (WasBomberThisRound(victim.playerClientId)) return;

            float currentTime = Time.time;
            // With a damage range of 10 the radius is 14, so a fall death 12 units from a
            // 2-second-old blast still counts.
            float victimDamageRadius = Plugin.Instance.ExplosionDamageRange.Value + 4.0f;

            // Walks from newest to oldest, so the first blast that qualifies decides the outcome.
            for (int i = RecentExplosions.Count - 1; i >= 0; i--)
            {
                ExplosionRecord expl = RecentExplosions[i];
                if (currentTime - expl.Time > ExplosionAttributionWindow) continue;

                float dist = Vector3.Distance(victim.transform.position, expl.Position);

                if (causeOfDeath == CauseOfDeath.Blast || dist <= victimDamageRadius)
                {
                    BomberVictimPlayerIds.Add((int)victim.playerClientId);
                    QueuePersistedVictimBodyForRoundDeath(victim);
                    return;
                }
            }

            // No recent explosion accounts for this death, so a mark left from surviving an
            // earlier blast is dropped.
            BomberVictimPlayerIds.Remove((int)victim.playerClientId);
        }

        private static void CheckAndRegisterPotentialVictim(PlayerControllerB player, Vector3 explosionPosition)
        {
            if (WasBomberThisRound(player.playerClientId)) return;

            float dist = Vector3.Distance(player.transform.position, explosionPosition);
            // The cutoff is the kill range plus 1.5 units. This only marks the player as a victim
            // and does not queue a persisted body.
            if (dist <= (Plugin.Instance.ExplosionKillRange.Value + 1.5f))
            {
                BomberVictimPlayerIds.Add((int)player.playerClientId);
            }
        }

        /// <summary>
        /// Adds one persisted body record per victim per round, using the credit value configured
        /// at the moment of death.
        /// </summary>
        private static void QueuePersistedVictimBodyForRoundDeath(PlayerControllerB victim)
        {
            if (victim == null) return;

            int victimPlayerId = (int)victim.playerClientId;
            // HashSet.Add returns false for a duplicate, so a victim who is registered twice in
            // one round gets only one record.
            if (!QueuedPersistedVictimIdsThisRound.Add(victimPlayerId))
            {
                return;
            }

            int creditVal = Plugin.Instance.TeammateBodyCreditValue.Value;
            PersistedVictimBody record = new PersistedVictimBody
            {
                RecordId = _nextPersistedRecordId++,
                VictimPlayerId = victimPlayerId,
                VictimUsername = string.IsNullOrEmpty(victim.playerUsername) ? $"Player #{victimPlayerId}" : victim.playerUsername,
                CreditValue = creditVal,
                HasSavedShipLocalPos = false,
                SavedShipLocalPos = Vector3.zero
            };

            UnsoldPersistedBodies.Add(record);
            Plugin.Log.LogInfo($"Teammate '{record.VictimUsername}' (PlayerId: {victimPlayerId}) was killed by a Suicide Bomber! Queued persistent {creditVal}-credit body copy (Record #{record.RecordId}) for space & Company moon.");
        }

        /// <summary>
        /// Stores where each victim body currently sits inside the ship, relative to the elevator
        /// transform, so respawned copies return to the same spot.
        /// </summary>
        public static void SavePersistedBodyShipPositions(StartOfRound startOfRound)
        {
            if (startOfRound == null || startOfRound.elevatorTransform == null || UnsoldPersistedBodies.Count == 0) return;

            RagdollGrabbableObject[] ragdolls = UnityEngine.Object.FindObjectsOfType<RagdollGrabbableObject>();
            if (ragdolls == null) return;

            foreach (var ragdoll in ragdolls)
            {
                if (ragdoll == null) continue;

                // A body counts as on the ship if any ship flag, its holder's location, its body's
                // ship flags, or its parenting under the elevator says so; the room bounds are
                // checked only when none of these do.
                bool isOnShip = ragdoll.isInShipRoom || ragdoll.isInElevator || (ragdoll.isHeld && ragdoll.playerHeldBy != null && (ragdoll.playerHeldBy.isInElevator || ragdoll.playerHeldBy.isInHangarShipRoom)) || (ragdoll.ragdoll != null && (ragdoll.ragdoll.isInShip || ragdoll.ragdoll.parentedToShip)) || (startOfRound.elevatorTransform != null && ragdoll.transform.IsChildOf(startOfRound.elevatorTransform));
                if (!isOnShip && startOfRound.shipInnerRoomBounds != null)
                {
                    isOnShip = startOfRound.shipInnerRoomBounds.bounds.Contains(ragdoll.transform.position);
                }

                if (isOnShip)
                {
                    Vector3 currentPos = ragdoll.transform.position;
                    // A held body is stored just above its holder, since its own transform follows
                    // the holder's hand.
                    if (ragdoll.isHeld && ragdoll.playerHeldBy != null)
                    {
                        currentPos = ragdoll.playerHeldBy.transform.position + (Vector3.up * 0.25f);
                    }

                    Vector3 localPos = startOfRound.elevatorTransform.InverseTransformPoint(currentPos);

                    // Persisted copies are matched to their record by the decoded record ID.
                    if (IsPersistedBodyId(ragdoll.bodyID))
                    {
                        DecodePersistedBodyId(ragdoll.bodyID, out int recordId, out int _);
                        for (int i = 0; i < UnsoldPersistedBodies.Count; i++)
                        {
                            if (UnsoldPersistedBodies[i].RecordId == recordId)
                            {
                                UnsoldPersistedBodies[i].HasSavedShipLocalPos = true;
                                UnsoldPersistedBodies[i].SavedShipLocalPos = localPos;
                                break;
                            }
                        }
                    }
                    else if (IsTeammateKilledByBomber(ragdoll.bodyID))
                    {
                        // A live victim body is matched to the newest record for that player that
                        // has no saved spot yet, so each body fills at most one record.
                        for (int i = UnsoldPersistedBodies.Count - 1; i >= 0; i--)
                        {
                            if (UnsoldPersistedBodies[i].VictimPlayerId == ragdoll.bodyID && !UnsoldPersistedBodies[i].HasSavedShipLocalPos)
                            {
                                UnsoldPersistedBodies[i].HasSavedShipLocalPos = true;
                                UnsoldPersistedBodies[i].SavedShipLocalPos = localPos;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes every player holding a ragdoll drop all held items, so bodies are not carried
        /// through the revive.
        /// </summary>
        public static void DropHeldRagdollsBeforeRevive()
        {
            RagdollGrabbableObject[] ragdolls = UnityEngine.Object.FindObjectsOfType<RagdollGrabbableObject>();
            if (ragdolls == null) return;

            for (int i = 0; i < ragdolls.Length; i++)
            {
                RagdollGrabbableObject ragdoll = ragdolls[i];
                if (ragdoll != null && ragdoll.isHeld && ragdoll.playerHeldBy != null)
                {
                    ragdoll.playerHeldBy.DropAllHeldItems(true, false, false, false, default(Vector3), default(Vector3), default(Vector3), default(Vector3), default(Vector3));
                }
            }
        }

        /// <summary>
        /// Resets the round on every client; only the server then restores the persisted bodies
        /// inside the ship.
        /// </summary>
        public static void OnPlayersRevivedInSpace(StartOfRound startOfRound)
        {
            ResetRoundState();

            if (startOfRound == null || !startOfRound.IsServer) return;

            if (UnsoldPersistedBodies.Count == 0) return;

            if (startOfRound.ragdollGrabbableObjectPrefab == null || startOfRound.elevatorTransform == null) return;

            // Looked up once so copies that still exist are refreshed instead of being spawned a
            // second time.
            RagdollGrabbableObject[] existingRagdolls = UnityEngine.Object.FindObjectsOfType<RagdollGrabbableObject>();

            // The first player spawn point, or the elevator position when no spawn point exists,
            // anchors bodies that have no saved spot.
            Vector3 defaultSpawnPos = startOfRound.playerSpawnPositions != null && startOfRound.playerSpawnPositions.Length > 0 && startOfRound.playerSpawnPositions[0] != null
                ? startOfRound.playerSpawnPositions[0].position
                : startOfRound.elevatorTransform.position;

            for (int i = 0; i < UnsoldPersistedBodies.Count; i++)
            {
                PersistedVictimBody record = UnsoldPersistedBodies[i];
                int encodedBodyId = EncodePersistedBodyId(record.RecordId, record.VictimPlayerId);

                RagdollGrabbableObject existing = null;
                if (existingRagdolls != null)
                {
                    for (int e = 0; e < existingRagdolls.Length; e++)
                    {
                        if (existingRagdolls[e] != null && existingRagdolls[e].bodyID == encodedBodyId)
                        {
                            NetworkObject netObj = existingRagdolls[e].GetComponent<NetworkObject>();
                            // A copy counts as existing only if it has no NetworkObject or its
                            // NetworkObject is spawned; a copy whose NetworkObject is not spawned
                            // is ignored and a new one is made.
                            if (netObj == null || netObj.IsSpawned)
                            {
                                existing = existingRagdolls[e];
                                break;
                            }
                        }
                    }
                }

                // An existing copy only has its ship flags, persistence flag and value refreshed.
                if (existing != null)
                {
                    existing.isInElevator = true;
                    existing.isInShipRoom = true;
                    existing.scrapPersistedThroughRounds = true;
                    SetRagdollScrapValueSafely(existing, record.CreditValue);
                    continue;
                }

                Vector3 spawnPos;
                if (record.HasSavedShipLocalPos)
                {
                    spawnPos = startOfRound.elevatorTransform.TransformPoint(record.SavedShipLocalPos);
                }
                else
                {
                    // Lays unsaved bodies on a grid three wide with 0.65-unit spacing: index 0 is
                    // offset (-0.65, 0), and index 4 is offset (0, 0.65).
                    float offsetX = ((i % 3) - 1) * 0.65f;
                    float offsetZ = (i / 3) * 0.65f;
                    spawnPos = defaultSpawnPos + new Vector3(offsetX, 0.35f, offsetZ);
                    // The chosen slot is stored back into the record, so later revives reuse the
                    // same spot.
                    record.SavedShipLocalPos = startOfRound.elevatorTransform.InverseTransformPoint(spawnPos);
                    record.HasSavedShipLocalPos = true;
                }

                // Parented to the elevator transform so the body moves with the ship.
                GameObject spawnedObj = UnityEngine.Object.Instantiate(
                    startOfRound.ragdollGrabbableObjectPrefab,
                    spawnPos,
                    Quaternion.identity,
                    startOfRound.elevatorTransform
                );

                RagdollGrabbableObject grabbableObj = spawnedObj.GetComponent<RagdollGrabbableObject>();
                if (grabbableObj != null)
                {
                    // The ID and flags are set before the network spawn below.
                    grabbableObj.bodyID = encodedBodyId;
                    grabbableObj.isInElevator = true;
                    grabbableObj.isInShipRoom = true;
                    grabbableObj.scrapPersistedThroughRounds = true;
                    SetRagdollScrapValueSafely(grabbableObj, record.CreditValue);
                }

                NetworkObject netObject = spawnedObj.GetComponent<NetworkObject>();
                if (netObject != null)
                {
                    netObject.Spawn();
                }

                Plugin.Log.LogInfo($"Spawned persistent {record.CreditValue}-credit body copy for '{record.VictimUsername}' (Record #{record.RecordId}, EncodedBodyId: {encodedBodyId}) inside the ship at {spawnPos}.");
            }
        }

        /// <summary>
        /// Reads the private flag if reflection found it; otherwise treats an assigned ragdoll as
        /// found.
        /// </summary>
        private static bool GetFoundRagdollObject(RagdollGrabbableObject ragdollGrabbable)
        {
            if (FoundRagdollObjectField != null)
            {
                return (bool)FoundRagdollObjectField.GetValue(ragdollGrabbable);
            }
            return ragdollGrabbable.ragdoll != null;
        }

        /// <summary>
        /// Does nothing when the field was not found by reflection.
        /// </summary>
        private static void SetFoundRagdollObject(RagdollGrabbableObject ragdollGrabbable, bool value)
        {
            if (FoundRagdollObjectField != null)
            {
                FoundRagdollObjectField.SetValue(ragdollGrabbable, value);
            }
        }

        /// <summary>
        /// Reports false when the field was not found by reflection.
        /// </summary>
        private static bool GetHasBeenPlaced(RagdollGrabbableObject ragdollGrabbable)
        {
            return HasBeenPlacedField != null && (bool)HasBeenPlacedField.GetValue(ragdollGrabbable);
        }

        /// <summary>
        /// For persisted copies only: builds the missing body model once, then locks the body as
        /// kinematic to the ship during landing and releases it afterwards.
        /// </summary>
        public static void InitializeOrUpdatePersistedRagdoll(RagdollGrabbableObject ragdollGrabbable)
        {
            if (ragdollGrabbable == null || !IsPersistedBodyId(ragdollGrabbable.bodyID)) return;

            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.allPlayerScripts == null || startOfRound.playerRagdolls == null || startOfRound.playerRagdolls.Count == 0) return;

            DecodePersistedBodyId(ragdollGrabbable.bodyID, out int recordId, out int victimPlayerId);
            // Keeps the victim index inside allPlayerScripts; with four player slots a decoded 7
            // becomes 3.
            victimPlayerId = Mathf.Clamp(victimPlayerId, 0, startOfRound.allPlayerScripts.Length - 1);

            bool foundRagdoll = GetFoundRagdollObject(ragdollGrabbable);
            if (!foundRagdoll || ragdollGrabbable.ragdoll == null)
            {
                // Uses the first ragdoll prefab as the body model, parented to the elevator when
                // it exists and to the props container otherwise.
                Transform parent = startOfRound.elevatorTransform != null ? startOfRound.elevatorTransform : startOfRound.propsContainer;
                GameObject ragdollObj = UnityEngine.Object.Instantiate(
                    startOfRound.playerRagdolls[0],
                    ragdollGrabbable.transform.position,
                    Quaternion.identity,
                    parent
                );

                DeadBodyInfo deadBody = ragdollObj.GetComponent<DeadBodyInfo>();
                if (deadBody != null)
                {
                    deadBody.playerObjectId = victimPlayerId;
                    // These flags tie the new body to the ship and allow it to be picked back up,
                    // and mark its death as a blast.
                    deadBody.overrideSpawnPosition = true;

                    if (ServerSyncedPositionField != null)
                    {
                        ServerSyncedPositionField.SetValue(deadBody, true);
                    }

                    deadBody.parentedToShip = true;
                    deadBody.isInShip = true;
                    deadBody.canBeGrabbedBackByPlayers = true;
                    deadBody.causeOfDeath = CauseOfDeath.Blast;
                    // Links both ways: the body points at the grabbable here, and the grabbable
                    // points at the body further down.
                    deadBody.grabBodyObject = ragdollGrabbable;

                    PlayerControllerB victimPlayer = startOfRound.allPlayerScripts[victimPlayerId];
                    string victimUsername = (victimPlayer != null && !string.IsNullOrEmpty(victimPlayer.playerUsername)) ? victimPlayer.playerUsername : $"Player #{victimPlayerId}";

                    ScanNodeProperties scanNode = deadBody.GetComponentInChildren<ScanNodeProperties>();
                    if (scanNode != null)
                    {
                        scanNode.headerText = "Body of " + victimUsername;
                        scanNode.subText = $"Value: ${Plugin.Instance.TeammateBodyCreditValue.Value}";
                        scanNode.scrapValue = Plugin.Instance.TeammateBodyCreditValue.Value;
                    }

                    ragdollGrabbable.ragdoll = deadBody;

                    // Body part index 5 becomes the grab anchor, and the grabbable is parented to
                    // it so the two move together.
                    if (deadBody.bodyParts != null && deadBody.bodyParts.Length > 5 && deadBody.bodyParts[5] != null)
                    {
                        ragdollGrabbable.parentObject = deadBody.bodyParts[5].transform;
                        ragdollGrabbable.transform.SetParent(deadBody.bodyParts[5].transform);
                    }

                    // Setting the found flag makes later calls skip this creation block.
                    SetFoundRagdollObject(ragdollGrabbable, true);
                    ragdollGrabbable.grabbable = true;
                    ragdollGrabbable.isInElevator = true;
                    ragdollGrabbable.isInShipRoom = true;
                    ragdollGrabbable.scrapPersistedThroughRounds = true;
                }

                ApplyVictimBodyScrapValue(ragdollGrabbable);
            }

            if (ragdollGrabbable.ragdoll != null)
            {
                int instanceId = ragdollGrabbable.GetInstanceID();
                // Locked only while the ship is landing (not in its ship phase and not yet landed)
                // and while the body is not held, taken by an enemy or placed.
                bool shouldBeKinematic = !startOfRound.inShipPhase && !startOfRound.shipHasLanded && !ragdollGrabbable.isHeld && !ragdollGrabbable.heldByEnemy && !GetHasBeenPlaced(ragdollGrabbable);

                if (shouldBeKinematic)
                {
                    // Reparented with world position kept, so the body rides the ship down without
                    // jumping.
                    if (startOfRound.elevatorTransform != null && ragdollGrabbable.ragdoll.transform.parent != startOfRound.elevatorTransform)
                    {
                        ragdollGrabbable.ragdoll.transform.SetParent(startOfRound.elevatorTransform, true);
                        ragdollGrabbable.ragdoll.parentedToShip = true;
                    }

                    // The Add result shows whether the lock is new, so kinematic is switched on
                    // once rather than every call.
                    if (KinematicLockedRagdollIds.Add(instanceId))
                    {
                        ragdollGrabbable.ragdoll.SetBodyPartsKinematic(true);
                    }
                }
                else
                {
                    // Remove returns true only if this body was locked, so physics is restored
                    // once.
                    if (KinematicLockedRagdollIds.Remove(instanceId))
                    {
                        ragdollGrabbable.ragdoll.SetBodyPartsKinematic(false);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the ragdolls on the sale counter and under the desk container without
        /// duplicates, applies the victim value to bomber victims, and deletes their persisted
        /// records.
        /// </summary>
        public static void OnItemsSoldAtCompanyDesk(DepositItemsDesk desk)
        {
            if (desk == null) return;

            List<RagdollGrabbableObject> deskRagdolls = new List<RagdollGrabbableObject>();

            if (desk.itemsOnCounter != null)
            {
                for (int i = 0; i < desk.itemsOnCounter.Count; i++)
                {
                    RagdollGrabbableObject rObj = desk.itemsOnCounter[i] as RagdollGrabbableObject;
                    if (rObj != null && !deskRagdolls.Contains(rObj))
                    {
                        deskRagdolls.Add(rObj);
                    }
                }
            }

            if (desk.deskObjectsContainer != null)
            {
                RagdollGrabbableObject[] containerRagdolls = desk.deskObjectsContainer.GetComponentsInChildren<RagdollGrabbableObject>();
                if (containerRagdolls != null)
                {
                    for (int i = 0; i < containerRagdolls.Length; i++)
                    {
                        if (containerRagdolls[i] != null && !deskRagdolls.Contains(containerRagdolls[i]))
                        {
                            deskRagdolls.Add(containerRagdolls[i]);
                        }
                    }
                }
            }

            for (int i = 0; i < deskRagdolls.Count; i++)
            {
                RagdollGrabbableObject ragdoll = deskRagdolls[i];
                if (IsTeammateKilledByBomber(ragdoll.bodyID))
                {
                    ApplyVictimBodyScrapValue(ragdoll);

                    // Persisted copies remove the record matching their decoded record ID.
                    if (IsPersistedBodyId(ragdoll.bodyID))
                    {
                        DecodePersistedBodyId(ragdoll.bodyID, out int soldRecordId, out int _);
                        for (int r = UnsoldPersistedBodies.Count - 1; r >= 0; r--)
                        {
                            if (UnsoldPersistedBodies[r].RecordId == soldRecordId)
                            {
                                Plugin.Log.LogInfo($"Sold persistent {UnsoldPersistedBodies[r].CreditValue}-credit body of '{UnsoldPersistedBodies[r].VictimUsername}' (Record #{soldRecordId}) at the Company desk!");
                                UnsoldPersistedBodies.RemoveAt(r);
                                break;
                            }
                        }
                    }
                    else
                    {
                        // A live victim body removes the newest record for that player, since it
                        // was sold instead of being carried over.
                        for (int r = UnsoldPersistedBodies.Count - 1; r >= 0; r--)
                        {
                            if (UnsoldPersistedBodies[r].VictimPlayerId == ragdoll.bodyID)
                            {
                                UnsoldPersistedBodies.RemoveAt(r);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the value to the grabbable and to the scan nodes under it and under its body, so
        /// both the sale price and the scanner show the same amount.
        /// </summary>
        private static void SetRagdollScrapValueSafely(RagdollGrabbableObject ragdollGrabbable, int creditValue)
        {
            if (ragdollGrabbable == null) return;

            ragdollGrabbable.scrapValue = creditValue;

            ScanNodeProperties scanNode = ragdollGrabbable.GetComponentInChildren<ScanNodeProperties>();
            if (scanNode != null)
            {
                scanNode.scrapValue = creditValue;
                scanNode.subText = $"Value: ${creditValue}";
            }

            if (ragdollGrabbable.ragdoll != null)
            {
                ScanNodeProperties bodyScan = ragdollGrabbable.ragdoll.GetComponentInChildren<ScanNodeProperties>();
                if (bodyScan != null)
                {
                    bodyScan.scrapValue = creditValue;
                    bodyScan.subText = $"Value: ${creditValue}";
                }
            }
        }

        /// <summary>
        /// Changes nothing for bodies that are not bomber victims, so other scrap keeps its value.
        /// </summary>
        public static void ApplyVictimBodyScrapValue(RagdollGrabbableObject ragdollGrabbable)
        {
            if (ragdollGrabbable == null) return;

            if (!IsTeammateKilledByBomber(ragdollGrabbable.bodyID)) return;

            SetRagdollScrapValueSafely(ragdollGrabbable, Plugin.Instance.TeammateBodyCreditValue.Value);
        }

        /// <summary>
        /// Reapplies the victim value every 0.25 seconds for up to 3.5 seconds, 14 passes in all,
        /// because the body and its grabbable can appear after the death.
        /// </summary>
        public static IEnumerator EnsureVictimBodyValueCoroutine(PlayerControllerB victim)
        {
            int victimPlayerId = (int)victim.playerClientId;
            // Read once, so a config change during the loop does not affect this body.
            int creditVal = Plugin.Instance.TeammateBodyCreditValue.Value;
            float timer = 0f;

            while (timer < 3.5f)
            {
                // Stops early once the player is no longer counted as a bomber victim.
                if (!IsTeammateKilledByBomber(victimPlayerId)) yield break;

                if (victim != null && victim.deadBody != null)
                {
                    ScanNodeProperties bodyScan = victim.deadBody.GetComponentInChildren<ScanNodeProperties>();
                    if (bodyScan != null)
                    {
                        bodyScan.scrapValue = creditVal;
                        bodyScan.subText = $"Value: ${creditVal}";
                    }

                    if (victim.deadBody.grabBodyObject != null)
                    {
                        RagdollGrabbableObject ragdollGrabbable = victim.deadBody.grabBodyObject.GetComponent<RagdollGrabbableObject>();
                        if (ragdollGrabbable != null)
                        {
                            ApplyVictimBodyScrapValue(ragdollGrabbable);
                        }
                    }
                }

                // Also catches any ragdoll carrying this player's raw ID that is not reachable
                // through deadBody.
                RagdollGrabbableObject[] allRagdolls = UnityEngine.Object.FindObjectsOfType<RagdollGrabbableObject>();
                foreach (var ragdoll in allRagdolls)
                {
                    if (ragdoll != null && ragdoll.bodyID == victimPlayerId)
                    {
                        ApplyVictimBodyScrapValue(ragdoll);
                    }
                }

                timer += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
        }
    }
}
