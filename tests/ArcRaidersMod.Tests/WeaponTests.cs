/*
 * Checks the mod's pistol and shotgun. It covers equipping with 4 and 5, firing with a mouse
 * click, reloading with T, and the HUD label showing magazine and reserve. It also covers damage
 * to the mod's robots and the game's enemies, and the cases where weapons refuse to fire or are
 * holstered. Fire runs one frame after the click, so each shot is handled before the next check,
 * and Equip waits 0.3 s after the key. Pressing the key of the weapon already held holsters it, so
 * several tests end with no weapon out.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ArcRaidersMod.Tests
{
    public class WeaponTests : GameTest
    {
        public WeaponTests() { Engine.Sounds.Clear(); }

        /// <summary>
        /// Returns the HUD label, or null when no weapon is drawn.
        /// </summary>
        static string Hud => Engine.Labels.Select(l => l.text).FirstOrDefault(t => t.StartsWith("PISTOL") || t.StartsWith("SHOTGUN"));
        static int Played(string sound) => Engine.Sounds.Count(s => s.clip.name == sound);
        static void Fire() { Mouse.current.Click(); Engine.Frame(); }

        void Equip(Key key)
        {
            Press(key);
            Wait(0.3f);
        }

        [Fact]
        public void Weapons_EquipFireReloadAndHolster_WithTheHud()
        {
            Assert.Contains(Engine.Labels, l => l.text == "4 = pistol,  5 = shotgun,  T = reload,  C = slide");
            Equip(Key.Digit4);
            // The weapon holder hangs under the main camera.
            Assert.Equal(Camera.main.transform, Named("ArcWeaponHolder").transform.parent);
            Assert.NotNull(Named("Pistol"));
            Assert.Equal("PISTOL   12 / 72", Hud);

            Fire();
            Assert.Equal("PISTOL   11 / 72", Hud);
            Assert.Equal(1, Played("pistol"));
            Assert.NotNull(Named("ArcTracer"));

            Press(Key.T);
            Wait(1f);
            // One second into the reload, the magazine is not yet refilled.
            Assert.Equal("PISTOL   11 / 72   RELOADING", Hud);
            Assert.Equal(1, Played("reload"));
            Wait(0.2f);
            // The pistol reload takes between 1 and 1.2 s and moves one round from reserve. A
            // second reload sound has played by then.
            Assert.Equal("PISTOL   12 / 71", Hud);
            Assert.Equal(2, Played("reload"));

            Equip(Key.Digit5);
            Assert.Null(Named("Pistol"));
            Assert.NotNull(Named("Shotgun"));
            Fire();
            Assert.Equal("SHOTGUN   4 / 25", Hud);
            Assert.Equal(1, Played("shotgun"));
            Press(Key.T);
            Wait(1.8f);
            Assert.EndsWith("RELOADING", Hud);
            Wait(0.2f);
            // The shotgun reload takes between 1.8 and 2 s.
            Assert.Equal("SHOTGUN   5 / 24", Hud);

            Equip(Key.Digit5);
            Assert.Null(Hud);
            Assert.Null(Named("ArcWeaponHolder"));
            Wait(12f);
            // Twelve seconds later every label is gone, the key help line included.
            Assert.Empty(Engine.Labels);
        }

        [Fact]
        public void Reload_IsAutomaticWhenEmpty_NotWhenFullOrWithoutReserve_AndANewLevelRefills()
        {
            Set("Robots", "Enabled", false);
            Equip(Key.Digit5);
            Press(Key.T);
            Wait(0.1f);
            Assert.Equal(0, Played("reload"));
            // 5 rounds in the magazine plus 25 in reserve make 30 shots. The 2 s pauses let each
            // empty magazine reload itself, so 5 automatic reloads play 10 reload sounds.
            for (int shot = 0; shot < 30; shot++) { Fire(); Wait(2f); }
            Assert.Equal("SHOTGUN   0 / 0", Hud);
            Press(Key.T);
            Wait(0.1f);
            // With no reserve left, T starts no reload.
            Assert.DoesNotContain("RELOADING", Hud);
            Assert.Equal(10, Played("reload"));

            LevelGenerator.Generate();
            Wait(0.1f);
            Assert.Equal("SHOTGUN   5 / 25", Hud);
            Assert.Contains(Engine.Labels, l => l.text.EndsWith("= slide"));
            Equip(Key.Digit5);
        }

        [Fact]
        public void Shots_DamageRobots_WithAimAssist_ThroughThePlayersOwnColliders()
        {
            Set("Robots", "SentryDrones", 0);
            Set("Robots", "Crawlers", 0);
            var crawler = CrawlerAt(new Vector3(0f, 0f, 12f));
            // Turned 15° away from the crawler, the shot can only hit through aim assist. The hand
            // collider sits on the shot line and must not stop the shot.
            Player.transform.Rotate(0f, 15f, 0f, Space.World);
            // A collider of the player's own, on the line of the shot.
            var hand = new GameObject("Hand");
            hand.transform.SetParent(Player.transform, false);
            hand.transform.position = new Vector3(0f, 1.56f, 0.5f);
            hand.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            Equip(Key.Digit4);

            Fire();
            Assert.Equal(1, Played("hit"));
            Assert.True(crawler.transform.localScale.x > 1f, "the hit pulses");
            for (int shot = 0; shot < 2; shot++) { Wait(0.3f); Fire(); }
            Assert.NotNull(Named("ArcCrawler"));
            Wait(0.3f);
            Fire();
            Engine.Frame();
            // Four pistol shots destroy the crawler, which is gone one frame later with a boom.
            Assert.Null(Named("ArcCrawler"));
            Assert.Equal(1, Played("boom"));
            Equip(Key.Digit4);
        }

        [Fact]
        public void Shots_MissARobotOutsideTheAimAssistAngle_AndScaleWithTheDamageMultiplier()
        {
            Set("Weapons", "AimAssistDegrees", 8f);
            Set("Weapons", "DamageMultiplier", 2f);
            CrawlerAt(new Vector3(0f, 0f, 12f));
            Player.transform.Rotate(0f, 15f, 0f, Space.World);
            Equip(Key.Digit4);
            Fire();
            // 15° lies outside the 8° aim assist, so the shot misses.
            Assert.Equal(0, Played("hit"));
            Player.transform.Rotate(0f, -15f, 0f, Space.World);
            Wait(0.3f);
            Fire();
            Wait(0.3f);
            Fire();
            Engine.Frame();
            // With damage doubled, two shots destroy a crawler that took four shots before.
            Assert.Null(Named("ArcCrawler"));
            Equip(Key.Digit4);
        }

        [Fact]
        public void Shots_HurtTheGamesEnemies_AndTheirTracersAndPuffsFreeTheirMaterials()
        {
            var enemy = UnityEngine.Object.FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None).First();
            enemy.transform.position = new Vector3(0f, 0.5f, 14f);
            Equip(Key.Digit5);
            Fire();
            Assert.InRange(enemy.health, 100 - 8 * 14, 100 - 14);
            // Each shotgun pellet that hits takes 14, so the loss is 14 times a count from one to
            // eight.
            Assert.Equal(0, (100 - enemy.health) % 14);
            var materials = Engine.Objects.Where(o => o.name == "ArcTracer" || o.name == "Sphere" && o.transform.parent == null)
                .Select(o => o.GetComponent<Renderer>().sharedMaterial).ToList();
            Assert.True(materials.Count > 8, "tracers and impact puffs");
            Wait(0.5f);
            // Destroyed Unity objects compare equal to null, so this checks that every collected
            // material was destroyed within 0.5 s.
            Assert.All(materials, m => Assert.True(m == null, "a spent tracer's or puff's material is destroyed"));
            Equip(Key.Digit5);
        }

        [Fact]
        public void Weapons_DoNotFireWithAFreeCursor_AndHolsterOutsideALevel_WhenDeadOrDisabled_OrTurnedOff()
        {
            Equip(Key.Digit4);
            Press(Key.Escape);
            Wait(0.1f);
            Fire();
            Fire();
            Assert.Equal(0, Played("pistol"));
            // Two refused clicks log the notice only once.
            Assert.Single(Log.Split('\n'), line => line.Contains("Weapons: fire ignored, cursor is not locked (state=None, visible=True)"));
            Press(Key.Escape);
            Equip(Key.Digit4);

            Action[] states =
            {
                () => { SemiFunc.mainMenu = true; LevelGenerator.Generate(); },
                () => Player.playerAvatarScript.deadSet = true,
                () => Player.playerAvatarScript.isDisabled = true,
                () => Set("Weapons", "Enabled", false),
            };
            foreach (var enter in states)
            {
                // Each case starts from a normal level with the pistol drawn. The state must then
                // holster the pistol within 0.1 s.
                SemiFunc.mainMenu = false;
                LevelGenerator.Generate();
                Equip(Key.Digit4);
                Assert.NotNull(Hud);
                enter();
                Wait(0.1f);
                Assert.Null(Hud);
                Assert.Null(Named("ArcWeaponHolder"));
            }
        }
    }
}
