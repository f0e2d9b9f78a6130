/*
 * Declares the Harmony patches that the plugin applies one class at a time. Two postfixes on
 * PlayerController hand the controller to Movement after Start and after every FixedUpdate. A
 * postfix on the enemy director's amount setup picks extra enemies, and two prefixes scale the
 * speed and acceleration passed to the enemy nav-mesh agent. The enemy patches check the
 * enemies-enabled setting at call time, so changing it affects later calls.
 */
using HarmonyLib;
using UnityEngine;

namespace ArcRaidersMod
{
    [HarmonyPatch(typeof(PlayerController), "Start")]
    internal static class PC_Start
    {
        private static void Postfix(PlayerController __instance) { Movement.ApplyBase(__instance); }
    }

    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    internal static class PC_FixedUpdate
    {
        private static void Postfix(PlayerController __instance) { Movement.FixedTick(__instance); }
    }

    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    internal static class ED_AmountSetup
    {
        /// <summary>
        /// Runs after the director has chosen its normal count, then invokes its own private
        /// picking method for the extra enemies.
        /// </summary>
        private static void Postfix(EnemyDirector __instance)
        {
            try
            {
                if (!ArcRaidersPlugin.EnemiesEnabled.Value) return;
                float mult = ArcRaidersPlugin.EnemyCount.Value;
                if (mult <= 1.001f) return;

                int total = Refl.Get<int>(__instance, "totalAmount", 0);
                // Example: 8 enemies with a multiplier of 1.5 gives RoundToInt(4) = 4 extra picks.
                // Multipliers of 1.001 or less return before this point.
                int extra = Mathf.RoundToInt(total * (mult - 1f));
                if (extra <= 0) return;

                System.Reflection.MethodInfo pick = AccessTools.Method(typeof(EnemyDirector), "PickEnemies");
                if (pick == null) return;

                System.Collections.Generic.List<EnemySetup> roster = Refl.Get<System.Collections.Generic.List<EnemySetup>>(__instance, "enemyListCurrent", null);
                if (roster == null) return;
                int countBefore = roster.Count;

                for (int i = 0; i < extra; i++)
                {
                    System.Collections.Generic.List<EnemySetup> tier = __instance.enemiesDifficulty1;
                    // Rolls are 0-99: below 20 (20%) picks the hardest tier, 20-54 (35%) the
                    // middle tier, and the remaining 45% the first tier.
                    int roll = Random.Range(0, 100);
                    if (roll < 20) tier = __instance.enemiesDifficulty3;
                    else if (roll < 55) tier = __instance.enemiesDifficulty2;
                    pick.Invoke(__instance, new object[] { tier });
                }

                // The total grows by how much the roster actually grew, not by the number of picks
                // requested, so it stays consistent if a pick adds nothing.
                int added = roster.Count - countBefore;
                if (added > 0) Refl.Set(__instance, "totalAmount", total + added);
                ArcRaidersPlugin.Log.LogInfo("Enemy count: " + total + " -> " + (total + added));
            }
            catch (System.Exception e)
            {
                ArcRaidersPlugin.Log.LogWarning("AmountSetup patch: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyNavMeshAgent), "UpdateAgent")]
    internal static class NMA_UpdateAgent
    {
        /// <summary>
        /// Multiplies the arguments before the original method sees them, so every speed set
        /// through this path is scaled; a multiplier of 1 leaves them as they are.
        /// </summary>
        private static void Prefix(ref float speed, ref float acceleration)
        {
            if (!ArcRaidersPlugin.EnemiesEnabled.Value) return;
            float m = ArcRaidersPlugin.EnemySpeed.Value;
            speed = speed * m;
            acceleration = acceleration * m;
        }
    }

    [HarmonyPatch(typeof(EnemyNavMeshAgent), "OverrideAgent")]
    internal static class NMA_OverrideAgent
    {
        private static void Prefix(ref float speed, ref float acceleration)
        {
            if (!ArcRaidersPlugin.EnemiesEnabled.Value) return;
            float m = ArcRaidersPlugin.EnemySpeed.Value;
            speed = speed * m;
            acceleration = acceleration * m;
        }
    }
}
