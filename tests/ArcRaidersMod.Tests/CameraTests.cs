/*
 * Drives the game through simulated time with GameTest's Wait and Press and checks the camera
 * poses recorded in Engine.Picture at render time. Each test expects two recorded shots per check
 * and compares them with the head position plus the shoulder offset that Offset builds. The offset
 * must show only in the rendered shots, while Camera.main's transform stays at the head between
 * renders.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ArcRaidersMod.Tests
{
    public class CameraTests : GameTest
    {
        static readonly Vector3 Head = new Vector3(0f, 1.6f, 0f);
        /// <summary>
        /// Bit for layer 9, which is PlayerVisualsLocal in the stub's layer table.
        /// </summary>
        const int LocalLayer = 1 << 9;

        static void AssertShots(Vector3 expected, float tolerance)
        {
            Assert.Equal(2, Engine.Picture.Count);
            foreach (var shot in Engine.Picture)
                Assert.True((shot.position - expected).magnitude < tolerance, shot + " expected at " + expected);
        }

        /// <summary>
        /// For shoulder 0.55 the vector (0.55, 0.2, -2.4) has length about 2.47, so scaling it to
        /// 2.39 gives about (0.53, 0.19, -2.32).
        /// </summary>
        static Vector3 Offset(float shoulder) => new Vector3(shoulder, 0.2f, -2.4f).normalized * 2.39f;

        [Fact]
        public void ThirdPerson_RendersBehindTheShoulder_TogglesAndSwaps()
        {
            Wait(2f);
            AssertShots(Head + Offset(0.55f), 0.02f);
            Assert.All(Engine.Picture, shot => Assert.NotEqual(0, shot.cullingMask & LocalLayer));
            Assert.Equal(Head, Camera.main.transform.position);
            Assert.Equal(0, Camera.main.cullingMask & LocalLayer);
            Assert.True(Player.playerAvatarScript.playerAvatarVisuals.showingSelf);

            Press(Key.F6);
            Wait(0.5f);
            AssertShots(Head, 0.001f);
            Assert.False(Player.playerAvatarScript.playerAvatarVisuals.showingSelf);

            Press(Key.F6);
            Wait(1f / 60f);
            // One frame after switching back on, the camera must be only a little way out from the
            // head, which shows the offset eases in rather than jumping.
            float first = (Engine.Picture[0].position - Head).magnitude;
            Assert.InRange(first, 0.01f, 0.5f);
            Wait(2f);
            AssertShots(Head + Offset(0.55f), 0.02f);

            Press(Key.F7);
            Wait(2f);
            try
            {
                AssertShots(Head + Offset(-0.55f), 0.02f);
                Assert.Contains("ShoulderOffset = -0.55", File.ReadAllText("BepInEx/config/arcmod.repo.arcraiders.cfg"));
            }
            finally { Press(Key.F7); Wait(0.1f); }
        }

        [Fact]
        public void BackingUpToAWall_PullsTheCameraInShortOfIt()
        {
            Player.transform.Rotate(0f, -90f, 0f, Space.World);
            Wait(2f);
            // Facing -x, the wall's face at x 2 is behind the player.
            Assert.All(Engine.Picture, shot => Assert.InRange(shot.position.x, 1.5f, 2f - 0.1f));
            // Within 2 of the head, so shorter than the free 2.39 offset.
            Assert.All(Engine.Picture, shot => Assert.InRange((shot.position - Head).magnitude, 1.6f, 2f));
        }

        [Fact]
        public void NoOffset_InTheMenu_WhenDeadSpectatingOrDisabled_OrTurnedOff()
        {
            Action[] states =
            {
                () => { SemiFunc.mainMenu = true; LevelGenerator.Generate(); },
                () => Player.playerAvatarScript.playerHealth.Hurt(100, false, -1, false),
                () => Player.playerAvatarScript.spectating = true,
                () => Player.playerAvatarScript.isDisabled = true,
                () => Set("Camera", "Enabled", false),
            };
            foreach (var enter in states)
            {
                SemiFunc.mainMenu = false;
                LevelGenerator.Generate();
                Wait(0.5f);
                // The wide tolerance allows for the offset still easing in after only half a
                // second.
                AssertShots(Head + Offset(0.55f), 0.3f);
                enter();
                Wait(0.5f);
                AssertShots(Head, 0.001f);
            }
        }

        [Fact]
        public void ScriptablePipelineCallbacks_GiveTheSameSingleOffset()
        {
            UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline = new UnityEngine.Rendering.RenderPipelineAsset();
            Wait(2f);
            AssertShots(Head + Offset(0.55f), 0.02f);
            Assert.Equal(Head, Camera.main.transform.position);
        }
    }
}
