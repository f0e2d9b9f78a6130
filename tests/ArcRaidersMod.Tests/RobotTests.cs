/*
 * Checks the mod's robots, a sentry drone and a crawler built from plain mesh parts. It covers
 * when and where they spawn, when they never spawn, how they move and attack, and how their damage
 * scales. Robots are found by object name in Engine.Objects. Damage is read from the player's
 * health and from the count of played sounds by clip name. The constructor clears the sound list,
 * and xUnit builds a new instance for each test, so every test counts from zero.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ArcRaidersMod.Tests
{
    public class RobotTests : GameTest
    {
        static GameObject[] Robots(string name) => Engine.Objects.Where(o => o.name == name).ToArray();
        static int Health => Player.playerAvatarScript.playerHealth.health;
        static int Played(string sound) => Engine.Sounds.Count(s => s.clip.name == sound);
        // Level points that are not truck points and lie 22 to 160 m from the player.
        static readonly Vector3[] Eligible = { new Vector3(30f, 0f, 5f), new Vector3(-40f, 0f, 20f), new Vector3(100f, 0f, 100f), new Vector3(-150f, 0f, 30f) };

        /// <summary>
        /// Counts spawn lines first and waits until just before the 5 s mark. It then runs at most
        /// 12 frames until a new spawn line shows, so a missing spawn cannot hang the test.
        /// </summary>
        void WaitForSpawn()
        {
            int before = Regex.Matches(Log, "Robots: spawned").Count;
            Wait(4.9f);
            for (int i = 0; i < 12 && Regex.Matches(Log, "Robots: spawned").Count == before; i++) Engine.Frame();
        }

        public RobotTests() { Engine.Sounds.Clear(); }

        [Fact]
        public void RobotSpawns_FiveSecondsIntoEachLevel_AtFarLevelPoints_AndNearThePlayerOnF8()
        {
            WaitForSpawn();
            Assert.Contains("Robots: spawned 2 (1 drones, 1 crawlers).", Log);
            // The drone hovers 1.8 m above its level point.
            Assert.Contains(Robots("ArcSentryDrone").Single().transform.position - Vector3.up * 1.8f, Eligible);
            Assert.Contains(Robots("ArcCrawler").Single().transform.position, Eligible);
            Wait(6f);
            // Six seconds later there is still only one spawn line, so a level spawns robots once.
            Assert.Single(Regex.Matches(Log, "Robots: spawned 2"));

            LevelGenerator.Generate();
            WaitForSpawn();
            Assert.Equal(2, Regex.Matches(Log, "Robots: spawned 2").Count);

            LevelGenerator.Generate();
            Press(Key.F8);
            Engine.Frame();
            // F8 spawns the pair at once, within one frame, at fixed spots rather than at level
            // points.
            Assert.Contains("Robots: spawned a drone and a crawler near the player.", Log);
            Assert.Equal(new Vector3(-2f, 2f, 8f), Robots("ArcSentryDrone").Single().transform.position);
            Assert.Equal(new Vector3(2f, 0f, 8f), Robots("ArcCrawler").Single().transform.position);
        }

        [Fact]
        public void RobotSpawns_SkipTruckAndNearPoints()
        {
            Set("Robots", "SentryDrones", 0);
            Set("Robots", "Crawlers", 24);
            LevelGenerator.Generate();
            WaitForSpawn();
            Assert.Equal(24, Robots("ArcCrawler").Length);
            // 24 crawlers share only four eligible points, so points repeat. Even so, none lands
            // on a truck point or on a point nearer than 22 m.
            Assert.All(Robots("ArcCrawler"), c => Assert.Contains(c.transform.position, Eligible));
        }

        [Fact]
        public void NoRobots_InMultiplayer_InTheMenu_OrTurnedOff()
        {
            Action[] states =
            {
                () => SemiFunc.multiplayer = true,
                () => { SemiFunc.mainMenu = true; LevelGenerator.Generate(); },
                () => Set("Robots", "Enabled", false),
            };
            foreach (var enter in states)
            {
                enter();
                // Waiting 5.5 s passes the spawn mark, and F8 is tried as well, so neither path
                // may spawn a robot.
                Wait(5.5f);
                Press(Key.F8);
                Wait(0.1f);
                Assert.Empty(Robots("ArcSentryDrone").Concat(Robots("ArcCrawler")));
                // Flags are reset and the level is rebuilt, so the next state starts from a plain
                // singleplayer level.
                SemiFunc.mainMenu = SemiFunc.multiplayer = false;
                LevelGenerator.Generate();
            }
            // The multiplayer notice appears only once across all three states.
            Assert.Single(Regex.Matches(Log, "Robots: multiplayer detected, robots are singleplayer-only and stay disabled."));
        }

        [Fact]
        public void RobotBehaviour_PartsAndColliders_DroneCirclesAndShoots_CrawlerWalksAndHits()
        {
            Set("Robots", "SentryDrones", 0);
            Set("Robots", "Crawlers", 0);
            // Open floor, away from the wall and the ledge.
            Player.transform.position = new Vector3(-20f, 0f, -30f);
            Press(Key.F8);
            Engine.Frame();
            var drone = Robots("ArcSentryDrone").Single();
            var crawler = Robots("ArcCrawler").Single();
            foreach (var robot in new[] { drone, crawler })
            {
                Assert.True(robot.GetComponent<Collider>().isTrigger);
                var parts = robot.GetComponentsInChildren<MeshRenderer>(true);
                Assert.True(parts.Length >= 5);
                Assert.All(parts, r => Assert.Null(r.GetComponent<Collider>()));
                Assert.All(parts, r => Assert.Null(r.sharedMaterial.GetTexture("_MainTex")));
                Assert.All(parts, r => Assert.NotEqual(1f, r.sharedMaterial.GetColor("_Color").b));
            }

            UnityEngine.Object.Destroy(crawler);
            Wait(12f);
            Vector3 flat = drone.transform.position - Player.transform.position;
            Assert.InRange(drone.transform.position.y, 1.5f, 2.1f);
            Assert.InRange(new Vector2(flat.x, flat.z).magnitude, 5.5f, 8.5f);
            Assert.True(Played("laser") >= 2);
            // Each laser hit takes 6, so the loss is a nonzero multiple of 6.
            Assert.True(Health < 100 && (100 - Health) % 6 == 0, "health " + Health);

            UnityEngine.Object.Destroy(drone);
            int before = Health;
            Press(Key.F8);
            Wait(0.1f);
            UnityEngine.Object.Destroy(Robots("ArcSentryDrone").Single());
            crawler = Robots("ArcCrawler").Single();
            Transform hip = crawler.GetComponentsInChildren<Transform>(true).First(t => t.gameObject.name == "Hip0");
            Quaternion leg = hip.localRotation;
            Wait(1f);
            // The hip joint turns within a second, so the legs animate while the crawler walks.
            Assert.NotEqual(leg, hip.localRotation);
            Wait(5f);
            // Each crawler hit takes 10, so this means at least two hits in the six seconds.
            Assert.True(before - Health >= 20 && (before - Health) % 10 == 0, "health " + Health);
        }
    
        [Fact]
        public void RobotDamage_ScalesWithTheMultiplier_AndStopsWhenThePlayerIsDead()
        {
            Set("Robots", "DamageMultiplier", 2f);
            Player.playerAvatarScript.playerHealth.health = 45;
            CrawlerAt(new Vector3(2f, 0f, 8f));
            Wait(6f);
            // With a multiplier of 2, each crawler hit takes 20. Health goes 45 → 25 → 5 → 0 over
            // three hits and stops at zero.
            Assert.Equal(0, Health);
            Assert.True(Player.playerAvatarScript.deadSet);
            Assert.Equal(3, Played("hit"));
            Wait(4f);
            // No more hits land once the player is dead.
            Assert.Equal(3, Played("hit"));
        }

        [Fact]
        public void Crawler_OffTheNavmesh_ChasesStraightAtThePlayer()
        {
            var crawler = CrawlerAt(new Vector3(-10f, 5f, 0f));
            Wait(1f);
            Assert.Equal(5f, crawler.transform.position.y, 3);
            // Spawned 5 m up and off the navmesh, the crawler keeps its height and moves 3.2 m
            // along x in one second, straight toward the player.
            Assert.InRange(crawler.transform.position.x, -10f + 3.2f - 0.1f, -10f + 3.2f + 0.1f);
        }
    }
}
