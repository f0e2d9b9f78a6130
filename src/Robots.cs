/*
 * Spawns hostile robots into singleplayer levels and provides the shared base class that those
 * robots build on. Robots.Update must run every frame, because it counts a five-second delay down
 * with Time.deltaTime after each newly generated level and then calls SpawnAll exactly once for
 * that level. SpawnNearPlayer is a separate entry point that places one drone and one crawler in
 * front of the camera. Each Robot registers itself in a static list for the weapon code and
 * flashes its scale when hit. It destroys itself at zero health, and it runs its subclass Tick
 * inside a try/catch.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace ArcRaidersMod
{
    // spawns drones and crawlers in singleplayer levels, a few seconds after the level is generated.
    internal static class Robots
    {
        /// <summary>
        /// Holds the LevelGenerator last seen. A different reference counts as a new level, and it
        /// is cleared to null outside levels, so re-entering even the same instance restarts the
        /// countdown.
        /// </summary>
        private static object lastLevel;
        private static bool spawned;
        /// <summary>
        /// Seconds still to wait before spawning; it is set to 5 for each new level.
        /// </summary>
        private static float delay;
        /// <summary>
        /// Never reset, so the multiplayer notice is logged once per session.
        /// </summary>
        private static bool warnedMulti;

        internal static void Update()
        {
            if (!Extras.RobotsEnabled.Value) return;
            if (!Extras.InLevelWorld() || !SemiFunc.RunIsLevel() || SemiFunc.RunIsArena())
            {
                lastLevel = null;
                return;
            }
            if (SemiFunc.IsMultiplayer())
            {
                if (!warnedMulti)
                {
                    warnedMulti = true;
                    Extras.Log.LogInfo("Robots: multiplayer detected, robots are singleplayer-only and stay disabled.");
                }
                return;
            }
            LevelGenerator gen = LevelGenerator.Instance;
            if (gen == null || !gen.Generated) return;
            // Comparison is by reference only, so a regenerated level with a new generator object
            // restarts the spawn cycle.
            if (!object.ReferenceEquals(gen, lastLevel))
            {
                lastLevel = gen;
                spawned = false;
                delay = 5f;
            }
            if (spawned) return;
            // At 60 fps, the 5-second delay reaches zero after about 300 frames.
            delay -= Time.deltaTime;
            if (delay > 0f) return;
            // The flag is set before SpawnAll, so an exception inside it does not cause a retry on
            // every following frame.
            spawned = true;
            SpawnAll();
        }

        /// <summary>
        /// Places the drone and crawler 8 units ahead of the player along the flattened camera
        /// direction, 2 units to either side of that point, so they end up 4 units apart.
        /// </summary>
        internal static void SpawnNearPlayer()
        {
            PlayerController pc = PlayerController.instance;
            Camera cam = Camera.main;
            if (pc == null || cam == null) return;
            Vector3 fwd = cam.transform.forward;
            fwd.y = 0f;
            // A horizontal length under 0.1 means the camera looks nearly straight up or down, so
            // world forward is used instead.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            // Cross(up, forward) gives the horizontal right-hand vector; for forward (0,0,1) it is
            // (1,0,0).
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 droneSpot = pc.transform.position + fwd * 8f;
            Vector3 crawlSpot = droneSpot + right * 2f;
            NavMeshHit h;
            // Only the crawler is snapped to the NavMesh within 6 units; if sampling fails, the
            // raw point is kept.
            if (NavMesh.SamplePosition(crawlSpot, out h, 6f, NavMesh.AllAreas)) crawlSpot = h.position;
            Drone.Create(droneSpot - right * 2f + Vector3.up * 2f);
            Crawler.Create(crawlSpot);
            Extras.Log.LogInfo("Robots: spawned a drone and a crawler near the player.");
        }

        /// <summary>
        /// Candidate spots are non-truck LevelPoints strictly between 22 and 160 units from the
        /// player. Picks are random with replacement, so several robots can share a spot.
        /// </summary>
        private static void SpawnAll()
        {
            PlayerController pc = PlayerController.instance;
            if (pc == null) return;
            Vector3 center = pc.transform.position;
            List<Vector3> spots = new List<Vector3>();
            LevelPoint[] pts = UnityEngine.Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None);
            for (int i = 0; i < pts.Length; i++)
            {
                if (pts[i] == null || pts[i].Truck) continue;
                Vector3 p = pts[i].transform.position;
                float d = Vector3.Distance(p, center);
                if (d > 22f && d < 160f) spots.Add(p);
            }
            // Negative config values clamp to zero. Indices below the drone count create drones
            // and the rest create crawlers.
            int drones = Mathf.Max(0, Extras.DroneCount.Value);
            int crawls = Mathf.Max(0, Extras.CrawlerCount.Value);
            int total = 0;
            for (int k = 0; k < drones + crawls; k++)
            {
                Vector3 p;
                if (spots.Count > 0) p = spots[UnityEngine.Random.Range(0, spots.Count)];
                else
                {
                    // With no candidate spots, it falls back to a random point on a ring 22 to 40
                    // units from the player at player height.
                    Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(22f, 40f);
                    p = center + new Vector3(off.x, 0f, off.y);
                }
                NavMeshHit h;
                if (NavMesh.SamplePosition(p, out h, 6f, NavMesh.AllAreas)) p = h.position;
                // Drones are lifted 1.8 units above the sampled ground point.
                if (k < drones) Drone.Create(p + Vector3.up * 1.8f);
                else Crawler.Create(p);
                total++;
            }
            Extras.Log.LogInfo("Robots: spawned " + total + " (" + drones + " drones, " + crawls + " crawlers).");
        }
    }

    // base for spawned robots; the weapons code aims at and damages these

    internal abstract class Robot : MonoBehaviour
    {
        /// <summary>
        /// Registered in Awake and removed in OnDestroy; Weapons scans it for aim assist. A
        /// subclass overriding Awake must call base.Awake to be listed.
        /// </summary>
        internal static readonly List<Robot> All = new List<Robot>();
        internal float Health = 50f;
        protected Vector3 baseScale = Vector3.one;
        /// <summary>
        /// Set to 1 on each hit and decays at 6 per second, so the swell fades in about 0.17 s. The
        /// peak scale is 1.12 times baseScale.
        /// </summary>
        private float punch;
        private bool dead;

        protected virtual void Awake()
        {
            All.Add(this);
        }

        /// <summary>
        /// Height above transform.position that aim assist aims at; subclasses may override it.
        /// </summary>
        internal virtual float AimHeight { get { return 0.6f; } }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        protected abstract void Tick(float dt);

        internal void Damage(float amount, Vector3 dir)
        {
            // Unity defers Destroy until the end of the frame, so further pellets in the same
            // frame can still reach this robot. The flag stops a second death.
            if (dead) return;
            Health -= amount;
            punch = 1f;
            Build.Sound("hit", transform.position, 0.6f);
            // OnHurt runs before the health check, so subclasses also react to the killing hit.
            OnHurt(dir);
            if (Health <= 0f) Die();
        }

        protected virtual void OnHurt(Vector3 dir) { }

        private void Die()
        {
            dead = true;
            Build.Puff(transform.position + Vector3.up * 0.5f, new Color(1f, 0.5f, 0.1f), 1.6f);
            Build.Sound("boom", transform.position, 1f);
            UnityEngine.Object.Destroy(gameObject);
        }

        private void Update()
        {
            if (dead) return;
            float dt = Time.deltaTime;
            if (punch > 0f)
            {
                punch = Mathf.MoveTowards(punch, 0f, dt * 6f);
                transform.localScale = baseScale * (1f + 0.12f * punch);
            }
            // A failing Tick is caught and passed to Extras.LogOnce under the type name, so one
            // broken robot does not break the frame.
            try { Tick(dt); }
            catch (Exception e) { Extras.LogOnce(GetType().Name + ".Tick", e); }
        }

        /// <summary>
        /// True when nothing solid lies between the points or when the first solid hit is a player
        /// collider. It checks every layer and ignores triggers.
        /// </summary>
        protected bool HasLineOfSight(Vector3 from, Vector3 to)
        {
            RaycastHit h;
            return !Physics.Linecast(from, to, out h, ~0, QueryTriggerInteraction.Ignore) ||
                   Extras.IsPlayerCollider(h.collider);
        }
    }
}
