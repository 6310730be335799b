/*
 * Checks the bomber's flight once it is in the air: fall speed with and without diving, steering,
 * the detonate key, the blast on landing, and the blast on any other death. Each test makes the
 * local player the bomber, drives the keyboard and the frame clock, and reads positions, health,
 * death state and the log text. With the default ranges, Blake dies in the blast, Casey is left at
 * 40 health and Drew is untouched.
 */
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SuicideBomberMod.Tests
{
    public class FlightTests : PluginTest
    {
        private static float FallSpeed(PlayerControllerB player)
        {
            // Measures the drop over half a second of stepped frames and returns metres per
            // second, downwards positive; a 0.75 m drop gives 1.5.
            float height = player.transform.position.y;
            Step(0.5f);
            return (height - player.transform.position.y) / 0.5f;
        }

        [Fact]
        public void Descent_IsNormalFastWhileTheKeyOrCrouchIsHeldAndNormalWhileTyping()
        {
            PlayerControllerB bomber = LocalBomber();

            Assert.Equal(1.5f, FallSpeed(bomber), 3);
            Keyboard.current.Press(Key.LeftCtrl);
            // Holding LeftCtrl raises the descent to 14 m/s, and so does C, the crouch key. Typing
            // chat brings it back to 1.5 even with C still held.
            Assert.Equal(14f, FallSpeed(bomber), 3);
            Keyboard.current.Release(Key.LeftCtrl);
            Keyboard.current.Press(Key.C);
            Assert.Equal(14f, FallSpeed(bomber), 3);
            bomber.isTypingChat = true;
            Assert.Equal(1.5f, FallSpeed(bomber), 3);
        }

        [Fact]
        public void Steering_WMovesTheBomberForwardAtTheSteerSpeedUnlessAMenuIsOpen()
        {
            PlayerControllerB bomber = LocalBomber();
            Keyboard.current.Press(Key.W);

            // One second with W held moves the bomber 7.5 m along +z, which is always forward
            // here, while x stays at the drop point of -12.5.
            Step(1f);
            Assert.Equal(7.5f, bomber.transform.position.z, 3);
            Assert.Equal(-12.5f, bomber.transform.position.x, 3);

            // With a menu open, W is ignored and z stays at 7.5.
            bomber.quickMenuManager.isMenuOpen = true;
            Step(1f);
            Assert.Equal(7.5f, bomber.transform.position.z, 3);
        }

        [Fact]
        public void DetonateKey_BlowsUpTheBomberWhereItIsWithTheConfiguredRanges()
        {
            PlayerControllerB bomber = LocalBomber();
            bomber.TeleportPlayer(new Vector3(-12.5f, 2f, 0f));
            Keyboard.current.Press(Key.B);
            // One short frame is enough for the press to be seen and the blast to go off.
            Engine.Step(0.125f);

            Assert.Contains("Suicide Bomber 'Alex' detonated at (-12.50, 2.31, 0.00)!", Output);
            Assert.True(bomber.isPlayerDead);
            Assert.Equal(CauseOfDeath.Blast, bomber.deadBody.causeOfDeath);
            Assert.True(Player("Blake").isPlayerDead);
            // Casey, inside the damage range but outside the kill range, ends at 40; Drew, beyond
            // both, keeps 100.
            Assert.Equal(40, Player("Casey").health);
            Assert.Equal(100, Player("Drew").health);
        }

        [Fact]
        public void DetonateKey_DoesNothingWhileTypingOrWhenSetToNone()
        {
            PlayerControllerB bomber = LocalBomber();
            bomber.inTerminalMenu = true;
            Keyboard.current.Press(Key.B);
            Engine.Step(0.125f);
            Assert.True(BomberManager.IsActiveBomber(bomber));

            bomber.inTerminalMenu = false;
            Plugin.Instance.DetonateKey.Value = Key.None;
            // Releasing and pressing again makes B a new press this frame; with DetonateKey set to
            // None, even that must not detonate.
            Keyboard.current.Release(Key.B);
            Keyboard.current.Press(Key.B);
            Engine.Step(0.125f);
            Assert.True(BomberManager.IsActiveBomber(bomber));
            Assert.DoesNotContain("detonated", Output);
        }

        [Fact]
        public void GroundImpact_BlowsUpTheDivingBomberWhereItLands()
        {
            PlayerControllerB bomber = LocalBomber();
            Keyboard.current.Press(Key.LeftCtrl);
            // The dive reaches the ground within the 3 s, so the blast happens where the bomber
            // lands, with x still at -12.5.
            Step(3f);

            Assert.Contains("Suicide Bomber 'Alex' detonated at (-12.50, 0.50, 0.00)!", Output);
            Assert.True(bomber.isPlayerDead);
            Assert.True(Player("Blake").isPlayerDead);
            Assert.Equal(40, Player("Casey").health);
        }

        [Fact]
        public void GroundImpact_WithinTheGracePeriodWaitsUntilItEnds()
        {
            PlayerControllerB bomber = LocalBomber();
            bomber.TeleportPlayer(new Vector3(-12.5f, 0.1f, 0f));
            // One short frame puts the bomber on the ground but leaves it alive while the grace
            // period runs; it ends within the next second and the blast follows.
            Engine.Step(0.125f);
            Assert.True(bomber.thisController.isGrounded);
            Assert.False(bomber.isPlayerDead);

            Step(1f);
            Assert.True(bomber.isPlayerDead);
        }

        [Fact]
        public void GroundImpact_WithDetonationOffLandsAliveWithoutFallDamage()
        {
            Plugin.Instance.DetonateOnGroundImpact.Value = false;
            PlayerControllerB bomber = LocalBomber();
            Keyboard.current.Press(Key.LeftCtrl);
            // With detonation off, the dive ends with the bomber standing at full health, so
            // landing deals no fall damage.
            Step(4f);

            Assert.True(bomber.thisController.isGrounded);
            Assert.False(bomber.isPlayerDead);
            Assert.Equal(100, bomber.health);
        }

        [Fact]
        public void OtherDeath_BlowsUpTheBomberOnce()
        {
            PlayerControllerB bomber = LocalBomber();
            bomber.TeleportPlayer(new Vector3(-12.5f, 2f, 0f));
            bomber.KillPlayer(Vector3.zero, true, CauseOfDeath.Gravity);
            bomber.KillPlayer(Vector3.zero, true, CauseOfDeath.Gravity);
            // Two direct kills and the client RPC for the same death must give only one
            // detonation.
            bomber.KillPlayerClientRpc(0, true, Vector3.zero, (int)CauseOfDeath.Gravity, 0, Vector3.zero);

            Assert.Single(Regex.Matches(Output, "detonated"));
            Assert.True(Player("Blake").isPlayerDead);
        }

        [Fact]
        public void RemoteDeath_ArrivingAsAClientRpcBlowsUpTheRemoteBomberHere()
        {
            PlayerControllerB blake = Land(1).Single();
            blake.TeleportPlayer(new Vector3(-16f, 0f, 0f));
            // Blake is a remote bomber here (client 1), and the death arrives only as the RPC, yet
            // this client still sets off the blast at Blake's spot.
            blake.KillPlayerClientRpc(1, true, Vector3.zero, (int)CauseOfDeath.Gravity, 0, Vector3.zero);

            Assert.Contains("Suicide Bomber 'Blake' detonated at (-16.00, 0.50, 0.00)!", Output);
            Assert.Equal(40, Player("Casey").health);
        }
    }
}
