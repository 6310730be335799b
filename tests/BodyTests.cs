/*
 * Checks how the victims' bodies are valued and how they outlast the round. A seeded bomber dives
 * onto its teammates and the round is ended by the ship leaving. The tests then read scrap values,
 * scan texts, the body copies that come back in the ship, and what selling or a ship reset does to
 * their records. Every case drives the shared round and frame clock through PluginTest's helpers,
 * so each assertion reads the state after a given number of stepped seconds.
 */
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SuicideBomberMod.Tests
{
    public class BodyTests : PluginTest
    {
        private static RagdollGrabbableObject[] Bodies() => Object.FindObjectsOfType<RagdollGrabbableObject>();

        /// <summary>Alex (seed 12) dives onto the landing spot; Blake dies in the blast, and Casey too with a 10 m kill range.</summary>
        private void BlowUpNearTeammates(float killRange = 7.5f)
        {
            // The range is set before the dive, so the blast that ends the 3 s of held LeftCtrl
            // uses it.
            Plugin.Instance.ExplosionKillRange.Value = killRange;
            LocalBomber();
            Keyboard.current.Press(Key.LeftCtrl);
            Step(3f);
            Keyboard.current.Release(Key.LeftCtrl);
            Assert.True(Player("Blake").isPlayerDead);
        }

        private void EndRound()
        {
            Round.ShipLeave();
            // Five seconds reaches the point where the persisted copies appear, which the
            // persistence test places after 1 s and by 5 s.
            Step(5f);
        }

        [Fact]
        public void VictimBody_IsWorthTheCreditValueWhileOtherBodiesKeepTheGamesValue()
        {
            BlowUpNearTeammates();
            Step(4f);
            // This death is not from the blast, so Drew's body gives the comparison with the
            // game's own value of 5.
            Player("Drew").KillPlayer(Vector3.zero, true, CauseOfDeath.Gravity);
            Step(1f);

            RagdollGrabbableObject blake = Player("Blake").deadBody.grabBodyObject as RagdollGrabbableObject;
            // The credit value of 200 must be the scrap value and also the text on both scan
            // nodes, the grabbable's and the ragdoll's.
            Assert.Equal(200, blake.scrapValue);
            Assert.Equal("Value: $200", blake.GetComponentInChildren<ScanNodeProperties>().subText);
            Assert.Equal("Value: $200", blake.ragdoll.GetComponentInChildren<ScanNodeProperties>().subText);
            Assert.Equal(5, Player("Alex").deadBody.grabBodyObject.scrapValue);
            Assert.Equal(5, Player("Drew").deadBody.grabBodyObject.scrapValue);
        }

        [Fact]
        public void PersistedBodies_OneCopyPerVictimStandsInTheShipAtItsSavedSpotOrOnTheGrid()
        {
            BlowUpNearTeammates(killRange: 10f);
            // Only Blake's body is given a spot in the ship before leaving, so its copy is
            // expected there and Casey's at the grid point (1, 0.35, 0).
            Player("Blake").deadBody.grabBodyObject.transform.position = new Vector3(2f, 0f, 1f);
            Round.ShipLeave();
            // One second after leaving, the bomber state is already over, but the live body still
            // keeps its 200.
            Step(1f);
            Assert.False(BomberManager.IsActiveBomber(Player("Alex")));
            Assert.Equal(200, Player("Blake").deadBody.grabBodyObject.scrapValue);

            Step(4f);
            var copies = Bodies().OrderBy(b => b.bodyID).ToList();
            // There is one copy per victim, and the sort by ID puts Blake's at index 0.
            Assert.Equal(new[] { 1001, 1102 }, copies.Select(c => c.bodyID));
            Assert.Equal("(2.00, 0.00, 1.00)", copies[0].transform.position.ToString());
            Assert.Equal("(1.00, 0.35, 0.00)", copies[1].transform.position.ToString());
            Assert.All(copies, c => Assert.Equal(200, c.scrapValue));
            Assert.Equal("Body of Blake", copies[0].ragdoll.GetComponentInChildren<ScanNodeProperties>().headerText);
            Assert.Equal("Body of Casey", copies[1].ragdoll.GetComponentInChildren<ScanNodeProperties>().headerText);

            EndRound();
            // A second round end must neither respawn nor duplicate: the same instances remain,
            // and the log holds only the first two spawns.
            Assert.Equal(copies.Select(c => c.GetInstanceID()), Bodies().OrderBy(b => b.bodyID).Select(c => c.GetInstanceID()));
            Assert.Equal(2, Regex.Matches(Output, "Spawned persistent").Count);
        }

        [Fact]
        public void PersistedBodies_AreKinematicOnlyWhileTheShipFlies()
        {
            BlowUpNearTeammates();
            EndRound();
            // At the default 7.5 m range there is only one victim, so there is a single copy.
            Rigidbody[] parts = Bodies().Single().ragdoll.bodyParts;
            Assert.All(parts, p => Assert.False(p.isKinematic));

            // Leaving the ship phase without opening the doors counts as flight, when the parts
            // must be kinematic; opening the doors frees them again.
            Round.inShipPhase = false;
            Engine.Step(0.125f);
            Assert.All(parts, p => Assert.True(p.isKinematic));

            Round.StartCoroutine(Round.openingDoorsSequence());
            Engine.Step(0.125f);
            Assert.All(parts, p => Assert.False(p.isKinematic));
        }

        [Fact]
        public void PersistedBodies_ResetShipClearsEveryRecord()
        {
            BlowUpNearTeammates();
            EndRound();
            Assert.Single(Bodies());

            // ResetShip drops the records, so the next round end spawns no copy.
            Round.ResetShip();
            EndRound();
            Assert.Empty(Bodies());
        }

        [Fact]
        public void Sale_OfALiveVictimBodyOrACopyCountsItsValueAndRemovesItsRecord()
        {
            BlowUpNearTeammates(killRange: 10f);
            DepositItemsDesk desk = Object.FindObjectOfType<DepositItemsDesk>();
            desk.itemsOnCounter.Add(Player("Blake").deadBody.grabBodyObject);
            desk.SellItemsOnServer();
            // Selling the live body adds its 200. The copy sold next brings the total to 400, and
            // its record goes too, so no copy returns at the following round end.
            Assert.Equal(200, desk.credits);

            EndRound();
            RagdollGrabbableObject copy = Bodies().Single();
            // Only 1102 is left, because Blake's record went with the sale before the round ended.
            Assert.Equal(1102, copy.bodyID);
            copy.transform.SetParent(desk.deskObjectsContainer.transform);
            desk.itemsOnCounter.Add(copy);
            desk.SellItemsOnServer();
            Assert.Equal(400, desk.credits);

            EndRound();
            Assert.Empty(Bodies());
        }

        [Fact]
        public void PersistedBodyIds_RoundTripAndNeverOverlapPlayerIds()
        {
            Assert.Equal(1302, BomberManager.EncodePersistedBodyId(3, 2));
            BomberManager.DecodePersistedBodyId(1302, out int record, out int player);
            Assert.Equal((3, 2), (record, player));
            Assert.True(BomberManager.IsPersistedBodyId(BomberManager.EncodePersistedBodyId(0, 0)));
            // IDs 0 to 99 must never read as persisted ones, while even record 0 with player 0
            // must.
            Assert.All(Enumerable.Range(0, 100), id => Assert.False(BomberManager.IsPersistedBodyId(id)));
        }
    }
}
