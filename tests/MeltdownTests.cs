/*
 * Tests how the plugin works with the meltdown add-on. When the ship leaves, a running meltdown
 * timer is shortened. The facility explosion spares or kills the local player depending on where
 * they stand and whether the ship is leaving. The add-on's takeoff coroutine ends in exactly one
 * automatic departure. The helpers create a handler with a chosen timer, land the ship with no
 * bombers, and set off an explosion before reading the player's state.
 */
using System.Text.RegularExpressions;
using FacilityMeltdown;
using FacilityMeltdown.MeltdownSequence.Behaviours;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace SuicideBomberMod.Tests
{
    public class MeltdownTests : PluginTest
    {
        private static MeltdownHandler Meltdown(float timer)
        {
            // The timer is set straight after creation, so each test controls how much countdown
            // remains.
            MeltdownHandler handler = new GameObject("MeltdownHandler").AddComponent<MeltdownHandler>();
            handler.meltdownTimer = timer;
            return handler;
        }

        private void LandWithoutBombers()
        {
            // A spawn chance of 0 keeps the landing free of bombers, leaving the local player's
            // state untouched.
            Plugin.Instance.SpawnChancePercent.Value = 0f;
            Round.StartCoroutine(Round.openingDoorsSequence());
            Step(3f);
        }

        private static bool ExplosionKills(PlayerControllerB player)
        {
            new GameObject("FacilityExplosion").AddComponent<FacilityExplosionHandler>();
            // One engine step of 0.125 seconds lets the explosion act before death is checked.
            Engine.Step(0.125f);
            return player.isPlayerDead;
        }

        [Fact]
        public void ShipLeave_CutsAMeltdownTimerAbove3SecondsTo3WhenTheAddOnSaysSo()
        {
            MeltdownHandler handler = Meltdown(45f);
            Round.ShipLeave();
            Assert.Equal(3f, handler.meltdownTimer);

            // 2 is already under 3, so leaving the ship keeps it at 2.
            handler.meltdownTimer = 2f;
            Round.ShipLeave();
            Assert.Equal(2f, handler.meltdownTimer);

            MeltdownPlugin.config.ShortenMeltdownTimerOnShipLeave = false;
            handler.meltdownTimer = 45f;
            Round.ShipLeave();
            // The shared static setting is restored before the assert, so a failure cannot leave
            // it off for later tests.
            MeltdownPlugin.config.ShortenMeltdownTimerOnShipLeave = true;
            Assert.Equal(45f, handler.meltdownTimer);
        }

        [Fact]
        public void Explosion_SparesTheLocalPlayerInTheShipOrWhileTheShipLeavesAndKillsOneOutsideWhileLanded()
        {
            LandWithoutBombers();
            PlayerControllerB local = Round.localPlayerController;
            // Right after landing the local player is still inside the ship, so the explosion
            // spares them.
            Assert.False(ExplosionKills(local));

            local.isInElevator = false;
            local.isInHangarShipRoom = false;
            local.TeleportPlayer(new Vector3(-20f, 0f, 0f));
            Round.shipIsLeaving = true;
            Assert.False(ExplosionKills(local));

            Round.shipIsLeaving = false;
            Assert.True(ExplosionKills(local));
        }

        [Fact]
        public void ShipTakeOff_RunsOneSafeCountdownPerHandler()
        {
            LandWithoutBombers();
            MeltdownHandler handler = Meltdown(1f);
            Step(1f);
            Assert.Contains("[HUD dialogue] Meltdown: ", Output);
            handler.StartCoroutine(handler.ShipTakeOff());

            // At 5.5 seconds the ship must not have left yet. By 6.25 seconds it must be leaving
            // on its own, with the lever pushed back, locked and not pulled.
            Step(5.5f);
            Assert.False(Round.shipIsLeaving);
            Step(0.75f);
            Assert.True(Round.shipIsLeaving);
            Assert.True(Round.shipLeftAutomatically);
            StartMatchLever lever = Object.FindObjectOfType<StartMatchLever>();
            Assert.Equal("SA_PushLeverBack", lever.triggerScript.animationString);
            Assert.False(lever.triggerScript.interactable);
            Assert.False(lever.leverHasBeenPulled);

            Step(2f);
            // One "The ship is leaving" message means the takeoff runs only once.
            Assert.Single(Regex.Matches(Output, "The ship is leaving"));
            Assert.Contains("Spectate camera in game-over mode: True", Output);
        }
    }
}
