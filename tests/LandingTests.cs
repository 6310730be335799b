/*
 * Checks who becomes a bomber and how they are dropped. It covers the seeded pick with its chance
 * and limits, the drop after the ship doors open, the spread of several bombers, and the pull back
 * into the ship for anyone else in the air. Round seeds keep the picks repeatable, and the
 * plugin's log supplies the spawn points and tips.
 */
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace SuicideBomberMod.Tests
{
    public class LandingTests : PluginTest
    {
        [Fact]
        public void Pick_SameSeedPicksTheSamePlayers()
        {
            var first = Land(6).Select(p => p.playerUsername).ToList();
            // Landing twice with seed 6 must give the same two players in the same order.
            var again = Land(6).Select(p => p.playerUsername).ToList();

            Assert.Equal(new[] { "Alex", "Drew" }, first);
            Assert.Equal(first, again);
        }

        [Fact]
        public void Pick_WithChanceZeroPicksNoneAndSaysSo()
        {
            Plugin.Instance.SpawnChancePercent.Value = 0f;

            Assert.Empty(Land(12));
            // The roll for seed 12 is logged even when nothing is picked; with a chance of 0,
            // every roll fails.
            Assert.Contains("[Round Seed 12] No Suicide Bomber picked this round (roll: 43.58% >= 0.00%).", Output);
        }

        [Fact]
        public void Pick_TakesOneUpToTheMaximumAmongControlledLivingPlayersOnly()
        {
            // With one player dead and one not controlled, only Alex and Drew can be picked. Over
            // seeds 1 to 20, each pick holds one or two players, both counts occur, and none is
            // empty.
            Round.allPlayerScripts[1].isPlayerDead = true;
            Round.allPlayerScripts[2].isPlayerControlled = false;

            var counts = Enumerable.Range(1, 20).Select(seed =>
            {
                var picked = Land(seed);
                Assert.All(picked, p => Assert.Contains(p.playerUsername, new[] { "Alex", "Drew" }));
                return picked.Count;
            }).ToList();

            Assert.Equal(new[] { 1, 2 }, counts.Distinct().OrderBy(c => c));
        }

        [Fact]
        public void Spawn_DropsTheBomberAboveTheDoorWhenTheDoorsHaveBeenOpenFor4_5Seconds()
        {
            PlayerControllerB local = Round.localPlayerController;
            Round.randomMapSeed = 12;
            Round.StartCoroutine(Round.openingDoorsSequence());

            // At 6.375 s the doors are enabled but the drop has not happened yet; the next 0.375 s
            // crosses the 4.5 s mark.
            Step(6.375f);
            Assert.True(Round.shipDoorsEnabled);
            Assert.False(BomberManager.IsActiveBomber(local));

            Step(0.375f);
            Assert.True(BomberManager.IsActiveBomber(local));
            // The door is at (-6, 0, 0) and leads out along -x: 6.5 m out, SpawnHeightAboveShip (30) up.
            Assert.Contains("Player 'Alex' (ClientId: 0) spawned as a SUICIDE BOMBER at (-12.50, 30.00, 0.00)!", Output);
            float height = local.transform.position.y;
            // One second later the bomber has fallen 1.5 m, the normal descent, without moving
            // sideways.
            Step(1f);
            Assert.Equal(-12.5f, local.transform.position.x);
            Assert.Equal(height - 1.5f, local.transform.position.y, 3);
            Assert.Contains("[HUD tip] SUICIDE BOMBER! Look straight down! Hold [LeftCtrl / Crouch] to dive faster, or press [B] to detonate.", Output);
        }

        [Fact]
        public void Spawn_SpreadsSeveralBombersOnTheRingAndTipsOnlyTheLocalOne()
        {
            // Seed 1 picks only Blake, who is not the local player, so no tip is shown.
            Assert.Equal(new[] { "Blake" }, Land(1).Select(p => p.playerUsername));
            Assert.DoesNotContain("[HUD tip]", Output);

            Land(6);
            // The two bombers sit 2.5 m either side of the single drop point -12.5, at -10 and
            // -15; Drew's z prints as -0.00 because it is a tiny negative value.
            Assert.Contains("Player 'Alex' (ClientId: 0) spawned as a SUICIDE BOMBER at (-10.00, 30.00, 0.00)!", Output);
            Assert.Contains("Player 'Drew' (ClientId: 3) spawned as a SUICIDE BOMBER at (-15.00, 30.00, -0.00)!", Output);
            Assert.Single(Regex.Matches(Output, @"\[HUD tip\]"));
        }

        [Fact]
        public void Spawn_DropsNoOneWhenTheShipLeavesFirst()
        {
            Round.randomMapSeed = 12;
            Round.StartCoroutine(Round.openingDoorsSequence());
            // The ship leaves 3 s after the doors start opening, before the drop is due. After 6 s
            // more there is still no bomber, and the local player stays at y 0.
            Step(3f);
            Round.ShipLeave();
            Step(6f);

            Assert.True(Round.inShipPhase);
            Assert.DoesNotContain("SUICIDE BOMBER", Output);
            Assert.Equal(0f, Round.localPlayerController.transform.position.y);
        }

        [Fact]
        public void ShipBounds_PullBackALocalPlayerInTheAirOutsideTheShipUnlessAnActiveBomber()
        {
            PlayerControllerB local = Round.localPlayerController;
            Land(1);
            local.TeleportPlayer(new Vector3(-12.5f, 10f, 0f));
            Engine.Step(0.125f);
            // Blake is the bomber, so Alex, in the air outside the ship, is pulled back to the
            // first spawn position's x.
            Assert.Equal(Round.playerSpawnPositions[0].position.x, local.transform.position.x);

            Land(12);
            // With Alex as the bomber (seed 12), the same frame leaves it at the drop x of -12.5.
            Engine.Step(0.125f);
            Assert.Equal(-12.5f, local.transform.position.x);
        }
    }
}
