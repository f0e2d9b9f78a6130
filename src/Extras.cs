/*
 * Holds the BepInEx config entries, the shared log and small helpers used by the slide, weapons
 * and robots code. Init must run before Update, OnGui or any helper, because the entries and Log
 * are null until it binds them. Each frame, Update reads the keyboard and forwards key presses to
 * RealSlide, Weapons and Robots. Robots.Update runs in its own try so that a failure in input
 * handling cannot skip it. LogOnce ensures a repeated failure is written only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ArcRaidersMod
{
    /// <summary>
    /// New-content extras bundled with the main mod: a real movement slide, shoot-able battle
    /// robots, and a weapon system. None of these touch the menus, lobby or multiplayer UI.
    /// </summary>
    internal static class Extras
    {
        /// <summary>
        /// Assigned only in Init; LogOnce calls it directly.
        /// </summary>
        internal static ManualLogSource Log;

        // Slide
        internal static ConfigEntry<bool> SlideEnabled;
        internal static ConfigEntry<Key> SlideKey;
        internal static ConfigEntry<float> SlideSpeed;
        internal static ConfigEntry<float> SlideTime;
        internal static ConfigEntry<float> SlideCooldown;

        // Weapons
        internal static ConfigEntry<bool> WeaponsEnabled;
        internal static ConfigEntry<Key> PistolKey;
        internal static ConfigEntry<Key> ShotgunKey;
        internal static ConfigEntry<Key> ReloadKey;
        internal static ConfigEntry<float> WeaponDamage;
        internal static ConfigEntry<float> AimAssist;

        // Robots
        internal static ConfigEntry<bool> RobotsEnabled;
        internal static ConfigEntry<int> DroneCount;
        internal static ConfigEntry<int> CrawlerCount;
        internal static ConfigEntry<float> RobotDamage;
        internal static ConfigEntry<Key> SpawnKey;

        /// <summary>
        /// Bind reads each value from the config file, or adds it with the default when it is
        /// missing. Section and key strings are what the file stores, so renaming one drops the
        /// user's saved value.
        /// </summary>
        internal static void Init(ConfigFile cfg, ManualLogSource log)
        {
            Log = log;

            SlideEnabled = cfg.Bind("Slide", "Enabled", true, "Real slide: press the slide key while running.");
            SlideKey = cfg.Bind("Slide", "Key", Key.C, "Key that starts a slide.");
            SlideSpeed = cfg.Bind("Slide", "Speed", 10f, "Minimum slide start speed (m/s).");
            SlideTime = cfg.Bind("Slide", "Duration", 0.9f, "Slide duration in seconds.");
            SlideCooldown = cfg.Bind("Slide", "Cooldown", 0.5f, "Seconds before you can slide again.");

            WeaponsEnabled = cfg.Bind("Weapons", "Enabled", true, "Give the player a pistol and a shotgun.");
            PistolKey = cfg.Bind("Weapons", "PistolKey", Key.Digit4, "Equip / holster the pistol.");
            ShotgunKey = cfg.Bind("Weapons", "ShotgunKey", Key.Digit5, "Equip / holster the shotgun.");
            ReloadKey = cfg.Bind("Weapons", "ReloadKey", Key.T, "Reload.");
            WeaponDamage = cfg.Bind("Weapons", "DamageMultiplier", 1f, "Weapon damage multiplier.");
            AimAssist = cfg.Bind("Weapons", "AimAssistDegrees", 20f,
                "Shots snap to a robot within this angle of the crosshair (0 = off).");

            RobotsEnabled = cfg.Bind("Robots", "Enabled", true, "Spawn the mod's robots in levels (singleplayer only).");
            DroneCount = cfg.Bind("Robots", "SentryDrones", 1, "Flying sentry drones per level.");
            CrawlerCount = cfg.Bind("Robots", "Crawlers", 1, "Walking crawlers per level.");
            RobotDamage = cfg.Bind("Robots", "DamageMultiplier", 1f, "Damage the robots deal to you.");
            SpawnKey = cfg.Bind("Robots", "SpawnKey", Key.F8,
                "Spawn one drone and one crawler in front of you (singleplayer, for testing and fun).");
        }

        /// <summary>
        /// Keys of failures already reported; it grows with each distinct failure and is never
        /// cleared.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();

        internal static void LogOnce(string where, Exception e)
        {
            // The key combines place, exception type and message. A failure repeated every frame
            // logs once, but the same place failing with a new message logs again.
            string key = where + ":" + e.GetType().Name + ":" + e.Message;
            if (logged.Add(key))
                Log.LogWarning(where + " failed: " + e);
        }

        /// <summary>
        /// Keyboard.current is null when no keyboard exists; the key checks then skip, but
        /// Weapons.Update still receives the null.
        /// </summary>
        internal static void Update()
        {
            try
            {
                var kb = Keyboard.current;
                if (kb != null && SlideEnabled.Value && kb[SlideKey.Value].wasPressedThisFrame)
                    RealSlide.Request();
                Weapons.Update(kb);
                // Spawning on key press is allowed only inside a level and only in singleplayer.
                if (kb != null && RobotsEnabled.Value && kb[SpawnKey.Value].wasPressedThisFrame &&
                    InLevelWorld() && !SemiFunc.IsMultiplayer())
                    Robots.SpawnNearPlayer();
            }
            catch (Exception e) { LogOnce("Extras.Update", e); }
            // Runs even if the input block above threw, so robots keep updating.
            try { Robots.Update(); } catch (Exception e) { LogOnce("Robots.Update", e); }
        }

        internal static void OnGui()
        {
            try { Weapons.OnGui(); } catch (Exception e) { LogOnce("Extras.OnGui", e); }
        }

        // ---- shared helpers ----

        internal static bool InLevelWorld()
        {
            // Menus count as outside the level, and so does any moment when either player
            // singleton is missing.
            if (SemiFunc.IsMainMenu() || SemiFunc.MenuLevel()) return false;
            return PlayerAvatar.instance != null && PlayerController.instance != null;
        }

        /// <summary>Position our weapon follows / our robots target: the player's body center.</summary>
        internal static bool GetPlayerTarget(out Vector3 pos)
        {
            // On every false return pos stays Vector3.zero.
            pos = Vector3.zero;
            var pc = PlayerController.instance;
            var av = PlayerAvatar.instance;
            if (pc == null || av == null) return false;
            // A dead avatar, marked by a set deadSet flag, gives no target.
            if (Refl.Get(av, "deadSet", false)) return false;
            // Aims half a metre above the controller's origin, not at its feet.
            pos = pc.transform.position + Vector3.up * 0.5f;
            return true;
        }

        internal static string KeyName(Key k)
        {
            var s = k.ToString();
            // Strips the "Digit" prefix so Key.Digit4 shows as "4"; other keys such as F8 or T
            // pass through unchanged.
            return s.StartsWith("Digit") ? s.Substring(5) : s;
        }

        /// <summary>Damage the player without knocking them out cold.</summary>
        internal static void HurtPlayer(float amount)
        {
            try
            {
                var av = PlayerAvatar.instance;
                if (av == null || av.playerHealth == null) return;
                // Scales by RobotDamage, rounds, and never goes below 1. For example, 3 × 0.1 =
                // 0.3 rounds to 0 and is raised to 1.
                int d = Mathf.Max(1, Mathf.RoundToInt(amount * RobotDamage.Value));
                av.playerHealth.Hurt(d, false, -1, false);
            }
            catch (Exception e) { LogOnce("HurtPlayer", e); }
        }

        internal static bool IsPlayerCollider(Collider c)
        {
            if (c == null) return false;
            // Checks the collider's own object and its parents, so a collider on any child of the
            // player counts as the player.
            return c.GetComponentInParent<PlayerController>() != null ||
                   c.GetComponentInParent<PlayerAvatar>() != null;
        }
    }
}
