/*
 * Checks the mod's enemy changes on a generated level: how large the director's roster becomes,
 * where the added picks come from, and the NavMesh agent speeds for walking and chasing. Director
 * and Enemies query the scene again on every access, so they see each regenerated level. Settings
 * changed through Set are used by the next generated level or on the following frames.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace ArcRaidersMod.Tests
{
    public class EnemyTests : GameTest
    {
        /// <summary>
        /// Single throws unless the scene holds exactly one director, so a duplicate director fails
        /// here.
        /// </summary>
        static EnemyDirector Director => Object.FindObjectsByType<EnemyDirector>(FindObjectsSortMode.None).Single();
        static EnemyHealth[] Enemies => Object.FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None);

        [Fact]
        public void EnemyCount_GrowsTheRosterByTheMultiplier_WithPicksFromTheTiers()
        {
            Assert.Contains("Enemy count: 6 -> 9", Log);
            Assert.Equal(9, Director.totalAmount);
            Assert.Equal(9, Director.enemyListCurrent.Count);
            var tiers = Director.enemiesDifficulty1.Concat(Director.enemiesDifficulty2).Concat(Director.enemiesDifficulty3);
            // The first six entries are the game's own roster. Only the three added after them
            // must each be found in one of the three difficulty tiers.
            Assert.All(Director.enemyListCurrent.Skip(6), pick => Assert.Contains(pick, tiers));
            Assert.Equal(9, Enemies.Length);
        }

        [Fact]
        public void EnemyCount_IsTheGames_WithAMultiplierOfOneOrLess_OrTurnedOff()
        {
            void AssertTheGamesCount()
            {
                LevelGenerator.Generate();
                Assert.Equal(6, Director.totalAmount);
                Assert.Equal(6, Enemies.Length);
            }
            Set("Enemies", "CountMultiplier", 1f);
            AssertTheGamesCount();
            Set("Enemies", "CountMultiplier", 0.5f);
            AssertTheGamesCount();
            // The multiplier stays above one here, so the unchanged count of 6 shows that turning
            // Enabled off overrides it.
            Set("Enemies", "CountMultiplier", 1.5f);
            Set("Enemies", "Enabled", false);
            AssertTheGamesCount();
        }

        [Fact]
        public void EnemySpeed_ScalesTheWalkAndTheChase()
        {
            Wait(0.1f);
            // These are the walking values scaled by 1.2: speed 2.5 becomes 3.0 and acceleration 6
            // becomes 7.2.
            Assert.All(Enemies, e => Assert.Equal(2.5f * 1.2f, e.GetComponent<NavMeshAgent>().speed, 3));
            Assert.All(Enemies, e => Assert.Equal(6f * 1.2f, e.GetComponent<NavMeshAgent>().acceleration, 3));
            var near = Enemies[0];
            near.transform.position = new Vector3(-5f, 0f, 0f);
            Wait(0.5f);
            // After the move the enemy chases, so the chase values apply instead: 4.5 × 1.2 = 5.4
            // for speed and 12 × 1.2 = 14.4 for acceleration.
            Assert.Equal(4.5f * 1.2f, near.GetComponent<NavMeshAgent>().speed, 3);
            Assert.Equal(12f * 1.2f, near.GetComponent<NavMeshAgent>().acceleration, 3);
            Assert.True(near.transform.position.x > -4f, "it chases the player");
        }

        [Fact]
        public void EnemySpeed_IsTheGames_WhenTurnedOff()
        {
            Set("Enemies", "Enabled", false);
            var near = Enemies[0];
            near.transform.position = new Vector3(-5f, 0f, 0f);
            Wait(0.5f);
            Assert.Equal(4.5f, near.GetComponent<NavMeshAgent>().speed, 3);
            // Only the moved enemy chases. The rest keep the plain walking speed.
            Assert.All(Enemies.Skip(1), e => Assert.Equal(2.5f, e.GetComponent<NavMeshAgent>().speed, 3));
        }
    }
}
