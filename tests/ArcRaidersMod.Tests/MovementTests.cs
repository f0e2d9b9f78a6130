/*
 * Drives the player with held and pressed keys to check the mod's movement changes. These are
 * tuned jump and slide values, extra air jumps, the slide boost, ledge vaulting, and a separate
 * timed slide on C with its own start, end and cooldown rules. Most checks read the player's
 * Rigidbody velocity or lines in Log.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ArcRaidersMod.Tests
{
    public class MovementTests : GameTest
    {
        /// <summary>
        /// Only horizontal speed is measured, so gravity and jumps do not count toward slide speed.
        /// </summary>
        static float FlatSpeed => new Vector3(Player.rb.linearVelocity.x, 0f, Player.rb.linearVelocity.z).magnitude;

        [Fact]
        public void ControllerTuning_ScalesTheGamesValuesOnce_AndRaisesJumpExtra()
        {
            Wait(1f);
            Assert.Equal(1.4f, Player.SlideTime, 3);
            // Slide decay is 5 / 1.4 ≈ 3.571. After a full second of frames these values still
            // match a single scaling, not one per frame.
            Assert.Equal(5f / 1.4f, Player.SlideDecay, 3);
            Assert.Equal(5.5f, Player.JumpForce, 3);
            Assert.Equal(0, Player.JumpExtra);

            Set("Movement", "ExtraJumps", 1);
            Wait(0.1f);
            Assert.Equal(1, Player.JumpExtra);
            Press(Key.Space);
            Wait(0.3f);
            // 0.3 s after the jump the rise has slowed below 3. A speed over 4.5 straight after
            // the second press can therefore only come from an air jump.
            Assert.True(Player.rb.linearVelocity.y < 3f);
            Press(Key.Space);
            Wait(0.05f);
            Assert.True(Player.rb.linearVelocity.y > 4.5f, "the air jump");
            Wait(2f);
        }

        [Fact]
        public void ExtraJumps_IsAFloor_ThatNeverLowersJumpExtra_AndWithoutItThereIsNoAirJump()
        {
            Press(Key.Space);
            Wait(0.3f);
            Press(Key.Space);
            Wait(0.05f);
            Assert.True(Player.rb.linearVelocity.y < 3f, "no air jump");
            Player.JumpExtra = 2;
            Set("Movement", "ExtraJumps", 1);
            Wait(0.1f);
            // The game's value of 2 stays above the setting of 1, so the setting only acts as a
            // lower bound.
            Assert.Equal(2, Player.JumpExtra);
            Wait(2f);
        }

        [Fact]
        public void SlideBoost_MultipliesTheGamesSlideOnItsFirstTick_OncePerSlide()
        {
            Player.transform.Rotate(0f, -90f, 0f, Space.World);
            Hold(Key.W);
            Hold(Key.LeftShift);
            Wait(0.5f);
            Press(Key.LeftCtrl);
            Wait(0.05f);
            Assert.True(Player.Sliding);
            // The game's slide speed of 6 times the 1.35 boost gives 8.1. The current slide speed
            // starts there and has bled off a little.
            Assert.Equal(6f * 1.35f, Player.SlideDirection.magnitude, 2);
            Assert.InRange(Player.SlideDirectionCurrent.magnitude, 7.5f, 8.1f);
            Wait(0.3f);
            // The value is still 8.1 and not 8.1 × 1.35 ≈ 10.9, so later ticks do not apply the
            // boost again.
            Assert.Equal(6f * 1.35f, Player.SlideDirection.magnitude, 2);
            Wait(1.5f);
            // 1.85 s have passed since the press, which is beyond the 1.4 s slide time.
            Assert.False(Player.Sliding);
        }

        /// <summary>Presses Space and tells whether a vault is lifting the player (a jump alone rises slower).</summary>
        bool Vaults()
        {
            Press(Key.Space);
            Wait(0.1f);
            return Math.Abs(Player.rb.linearVelocity.y - 6.5f) < 0.01f;
        }

        [Fact]
        public void LedgeVault_LiftsThePlayerOntoTheLedgeTop()
        {
            Hold(Key.W);
            Wait(1.2f);
            // 1.2 s of walking leaves the player at z ≈ 2.6, just in front of the ledge.
            Assert.InRange(Player.transform.position.z, 2.55f, 2.65f);
            Assert.True(Vaults());
            Wait(0.6f);
            Assert.Equal(1f, Player.transform.position.y, 2);
            Assert.True(Player.transform.position.z > 3.1f);
        }

        [Fact]
        public void LedgeVault_DoesNothing_AtTheWall_OnOpenFloor_StandingStill_Crawling_Tumbling_Dead_OrTurnedOff()
        {
            Player.transform.Rotate(0f, 90f, 0f, Space.World);
            Hold(Key.W);
            Wait(1f);
            Assert.False(Vaults(), "at the 3 m wall");
            Wait(1.5f);
            Player.transform.Rotate(0f, 180f, 0f, Space.World);
            Assert.False(Vaults(), "on open floor");
            Wait(1.5f);

            // Each action puts the player in one state that must block the vault: standing still,
            // crawling, tumbling, dead, or vaulting turned off.
            Action[] states =
            {
                () => Release(Key.W),
                () => Hold(Key.LeftCtrl),
                () => Player.playerAvatarScript.isTumbling = true,
                () => Player.playerAvatarScript.deadSet = true,
                () => Set("Movement", "VaultEnabled", false),
            };
            foreach (var enter in states)
            {
                LevelGenerator.Generate();
                Hold(Key.W);
                Wait(1.2f);
                enter();
                Wait(0.05f);
                Assert.False(Vaults());
                // Releasing Ctrl ends the crouch from the crawling case and does nothing in the
                // other cases.
                Release(Key.LeftCtrl);
                Wait(1.5f);
            }
        }

        [Fact]
        public void HeldJump_DoesNotChainASecondVault_WithinHalfASecond()
        {
            var step = new GameObject("Step");
            step.transform.position = new Vector3(0f, 1.5f, 4.6f);
            // The step spans heights 1 to 2 and z 4.2 to 5.0, forming a second ledge just past the
            // first.
            step.AddComponent<BoxCollider>().size = new Vector3(3f, 1f, 0.8f);
            Hold(Key.W);
            Wait(1.2f);
            Hold(Key.Space);
            Wait(0.2f);
            while (Player.rb.linearVelocity.y > 0.1f || Player.transform.position.y < 0.99f) Wait(1f / 60f);
            Wait(0.35f);
            Assert.Equal(1f, Player.transform.position.y, 2);
            Wait(0.6f);
            // About 0.95 s after landing, the still-held jump vaults onto the step top at height
            // 2.
            Assert.Equal(2f, Player.transform.position.y, 1);
        }

        [Fact]
        public void RealSlide_StartsAtSlideSpeed_KeepsCrouched_BleedsOff_AndEndsAfterItsDuration()
        {
            Player.transform.Rotate(0f, -90f, 0f, Space.World);
            Hold(Key.W);
            Wait(0.5f);
            Press(Key.C);
            Wait(0.1f);
            Assert.Contains("Slide start, speed 10.0", Log);
            Assert.True(Player.Crawling);
            // The slide starts at the logged speed of 10 and has barely slowed 0.1 s in.
            Assert.InRange(FlatSpeed, 9f, 10f);
            Wait(0.6f);
            Assert.InRange(FlatSpeed, 3f, 6.5f);
            Wait(0.5f);
            // The slide ends at about 0.9 s, and ending it also lifts the crouch.
            Assert.Matches(@"Slide end, t=0\.9\d\r?\n", Log);
            Assert.False(Player.Crawling);
        }

        [Fact]
        public void RealSlide_EndsOnJump_OnAWall_AndAfterTimeInTheAir()
        {
            Player.transform.Rotate(0f, -90f, 0f, Space.World);
            Hold(Key.W);
            Wait(0.5f);
            Press(Key.C);
            Wait(0.2f);
            Press(Key.Space);
            Wait(0.1f);
            // Jumping 0.2 s in ends the slide with the jump reason, at a t between 0.2 and 0.39.
            Assert.Matches(@"Slide end, t=0\.[23]\d \(jump\)", Log);
            Wait(1f);

            LevelGenerator.Generate();
            Player.transform.Rotate(0f, 90f, 0f, Space.World);
            Wait(0.2f);
            Press(Key.C);
            Wait(0.05f);
            Press(Key.D);
            Wait(0.5f);
            Assert.Contains("(blocked)", Log);
            Wait(1f);

            LevelGenerator.Generate();
            // The player starts on the ledge top at height 1. This slide must end after time in
            // the air, between 0.3 and 0.69 s.
            Player.transform.position = new Vector3(0f, 1f, 3.5f);
            Hold(Key.W);
            Wait(0.3f);
            Press(Key.C);
            Wait(1f);
            Assert.True(Regex.IsMatch(Log, @"Slide end, t=0\.[3-6]\d\r?\n"), Log);
        }

        [Fact]
        public void RealSlide_StartsNone_WithinTheCooldown_StandingStill_OrTurnedOff()
        {
            Press(Key.C);
            Wait(0.5f);
            Assert.DoesNotContain("Slide start", Log);

            Player.transform.Rotate(0f, -90f, 0f, Space.World);
            Hold(Key.W);
            Wait(0.3f);
            Set("Slide", "Enabled", false);
            Press(Key.C);
            Wait(0.3f);
            Assert.DoesNotContain("Slide start", Log);

            Set("Slide", "Enabled", true);
            Press(Key.C);
            Wait(1.1f);
            Press(Key.C);
            Wait(0.2f);
            // The first slide ended at about 0.9 s, yet the press at 1.1 s is refused, so only one
            // start is logged.
            Assert.Single(Regex.Matches(Log, "Slide start"));
        }
    }
}
