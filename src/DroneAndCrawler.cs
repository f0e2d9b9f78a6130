/*
 * Two enemy robots built from primitive parts, each a Robot subclass that overrides AimHeight and
 * Tick. Each static Create builds a GameObject hierarchy with Build.Part, adds a trigger collider
 * and the component, then sets Health and baseScale. Each Tick reads the player position from
 * Extras.GetPlayerTarget, then moves, turns and attacks. Drone hovers just above the ground
 * beneath it, circles the player at about 7 units and fires a hitscan laser after a visible
 * windup. Crawler follows a NavMesh path when its agent starts on one, otherwise walks straight at
 * the player, and melees at close range.
 */
using System;




using BepInEx;

using BepInEx.Logging;

using HarmonyLib;

using UnityEngine;

using UnityEngine.AI;



namespace ArcRaidersMod

{
    /// <summary>
    /// THE SENTRY: a cheap flying orb turret.
    /// </summary>
    internal sealed class Drone : Robot
    {
        /// <summary>
        /// Zero, since the body sphere is centred on the pivot.
        /// </summary>
        internal override float AimHeight { get { return 0f; } }
        /// <summary>
        /// ring is spun every tick; eye is pulsed in scale during a windup.
        /// </summary>
        private Transform ring, eye;

        /// <summary>
        /// Smoothed velocity kept across ticks; it eases toward the desired velocity and loses its
        /// component into any surface it touches.
        /// </summary>
        private Vector3 vel;

        /// <summary>
        /// Counts down only while engaged, so the first windup cannot start until 3 seconds of
        /// engagement.
        /// </summary>
        private float shootTimer = 3f;

        /// <summary>
        /// Seconds of charge left before firing; above zero means a shot is charging.
        /// </summary>
        private float windup;

        /// <summary>
        /// Sign of sideways circling, +1 or -1; it also flips on collisions.
        /// </summary>
        private float orbit = 1f;

        private float orbitTimer = 3f;

        internal static void Create(Vector3 pos)

        {

            GameObject go = new GameObject("ArcSentryDrone");

            go.transform.position = pos;

            Color shell = new Color(0.16f, 0.17f, 0.2f);

            Color plating = new Color(0.32f, 0.34f, 0.38f);

            Color orange = new Color(1f, 0.42f, 0.05f);

            Build.Part(go.transform, PrimitiveType.Sphere, Vector3.zero, new Vector3(0.9f, 0.55f, 0.9f), shell, 0f);

            Build.Part(go.transform, PrimitiveType.Sphere, new Vector3(0f, 0.18f, 0f), new Vector3(0.55f, 0.3f, 0.55f), plating, 0f);

            GameObject ring = Build.Part(go.transform, PrimitiveType.Cylinder, Vector3.zero, new Vector3(1.25f, 0.025f, 1.25f), orange, 1.4f);

            GameObject eye = Build.Part(go.transform, PrimitiveType.Sphere, new Vector3(0f, 0.02f, 0.4f), new Vector3(0.22f, 0.22f, 0.22f), new Color(1f, 0.1f, 0.05f), 3f);

            // Four pads at 45, 135, 225 and 315 degrees, each 0.5 out from the centre and 0.1
            // below it.
            for (int i = 0; i < 4; i++)

            {

                float a = 45f + 90f * i;

                Vector3 p = Quaternion.Euler(0f, a, 0f) * new Vector3(0f, -0.1f, 0.5f);

                Build.Part(go.transform, PrimitiveType.Cylinder, p, new Vector3(0.14f, 0.05f, 0.14f), orange, 2.2f);

            }

            SphereCollider col = go.AddComponent<SphereCollider>();

            col.isTrigger = true;

            col.radius = 0.55f;

            Drone d = go.AddComponent<Drone>();

            d.Health = 45f;

            d.ring = ring.transform;

            d.eye = eye.transform;

            // Half of drones start circling each way.
            d.orbit = UnityEngine.Random.value > 0.5f ? 1f : -1f;

            d.baseScale = go.transform.localScale;

        }



        protected override void Tick(float dt)

        {

            ring.Rotate(0f, 140f * dt, 0f, Space.Self);

            Vector3 tp;

            bool alive = Extras.GetPlayerTarget(out tp);

            Vector3 p = transform.position;

            Vector3 toP = tp - p;

            Vector3 flat = new Vector3(toP.x, 0f, toP.z);

            float dist = flat.magnitude;

            // Falls back to the current facing when the player is almost straight above or below,
            // so the division is never by near zero.
            Vector3 dir = dist > 0.01f ? flat / dist : transform.forward;

            // Engagement uses full 3D distance under 45, while firing also needs flat distance
            // under 38.
            bool engage = alive && toP.magnitude < 45f;

            Vector3 want = Vector3.zero;

            if (engage)

            {

                orbitTimer -= dt;

                if (orbitTimer <= 0f)

                {

                    orbit = -orbit;

                    orbitTimer = UnityEngine.Random.Range(2.5f, 5f);

                }

                // Spring toward a 7-unit ring: at dist 12 it gives (12-7)*0.8 = 4 inward, at dist
                // 4 it gives -2.4 outward, clamped to -3..5.
                float radial = Mathf.Clamp((dist - 7f) * 0.8f, -3f, 5f);

                // Cross(up, dir) is the horizontal perpendicular, so the orbit adds 2.2 units/s of
                // sideways drift.
                want = dir * radial + Vector3.Cross(Vector3.up, dir) * orbit * 2.2f;

            }

            // If the downward ray finds nothing within 9.5 units below, the floor is assumed 4
            // below, so the target sits 2.3 below the drone and it sinks at the 3 units/s clamp.
            float floor = p.y - 4f;

            RaycastHit rh;

            if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out rh, 10f, -1, QueryTriggerInteraction.Ignore))

            {

                floor = rh.point.y;

            }

            // Hover 1.7 above the floor when engaged, 1.9 otherwise, with a 0.15 bob phased by
            // instance id so drones do not bob in step.
            float wantY = floor + (engage ? 1.7f : 1.9f) + Mathf.Sin(Time.time * 1.7f + GetInstanceID()) * 0.15f;

            // Proportional climb: being 1 unit low gives 2 units/s upward, capped at 3 either way.
            want.y = Mathf.Clamp((wantY - p.y) * 2f, -3f, 3f);

            // Frame-rate independent easing; at dt 0.016 the velocity moves about 4.7% of the way
            // to want.
            vel = Vector3.Lerp(vel, want, 1f - Mathf.Exp(-3f * dt));

            Vector3 step = vel * dt;

            RaycastHit hit;

            // A 0.4 sphere swept a little past the step; on a hit the drone slides along the
            // surface and reverses its circling. The slid step is not rechecked.
            if (step.sqrMagnitude > 1e-6f && Physics.SphereCast(p, 0.4f, step.normalized, out hit, step.magnitude + 0.15f, -1, QueryTriggerInteraction.Ignore))

            {

                vel = Vector3.ProjectOnPlane(vel, hit.normal);

                step = vel * dt;

                orbit = -orbit;

            }

            transform.position = p + step;

            if (alive)

            {

                Quaternion look = Quaternion.LookRotation(engage ? toP.normalized : transform.forward, Vector3.up);

                transform.rotation = Quaternion.Slerp(transform.rotation, look, 1f - Mathf.Exp(-5f * dt));

            }

            // Shooting timers freeze while not engaged.
            if (!engage) return;

            shootTimer -= dt;

            if (windup > 0f)

            {

                windup -= dt;

                float flick = 1f + 0.5f * Mathf.Sin(Time.time * 40f);

                // Flick runs 0.5 to 1.5, so the eye pulses between about 0.15 and 0.46 in scale.
                eye.localScale = Vector3.one * 0.22f * flick * 1.4f;

                if (windup <= 0f)

                {

                    eye.localScale = Vector3.one * 0.22f;

                    // Aims at the player position read on this tick, when the windup ends, not
                    // where it was when charging began.
                    FireAt(tp);

                }

            }

            else if (shootTimer <= 0f && dist < 38f && base.HasLineOfSight(transform.position + transform.forward * 0.4f, tp))

            {

                // Reached once cooldown has expired, flat distance is under 38 and the muzzle
                // point sees the player. Because shootTimer keeps falling during the 0.7 windup,
                // windups start 3 to 4.5 seconds apart.
                windup = 0.7f;

                shootTimer = UnityEngine.Random.Range(3f, 4.5f);

            }

        }



        private void FireAt(Vector3 tp)

        {

            Vector3 origin = transform.position + transform.forward * 0.5f;

            Vector3 dir = (tp - origin).normalized;

            // Up to 2.5 degrees of random pitch and yaw spread, so close shots can still miss.
            dir = Quaternion.Euler(UnityEngine.Random.Range(-2.5f, 2.5f), UnityEngine.Random.Range(-2.5f, 2.5f), 0f) * dir;

            float d = Vector3.Distance(origin, tp);

            Build.Sound("laser", origin, 0.9f);

            bool hitPlayer = false;

            // With no hit, the tracer stops 5 past the target, capped at the 60-unit ray length.
            Vector3 end = origin + dir * Mathf.Min(60f, d + 5f);

            RaycastHit rh;

            if (Physics.Raycast(origin, dir, out rh, 60f, -1, QueryTriggerInteraction.Ignore))

            {

                end = rh.point;

                hitPlayer = Extras.IsPlayerCollider(rh.collider);

            }

            Build.Tracer(origin, end, new Color(1f, 0.15f, 0.08f), 0.06f, 0.12f);

            // Damage lands only if the first non-trigger collider on the ray is the player's.
            if (hitPlayer) Extras.HurtPlayer(6f);

        }

    }



    /// <summary>
    /// THE CRAWLER: a four-legged scrap robot. It walks and melees,
    /// it does not leap or shoot. NavMesh driven when the level baked,
    /// direct chase otherwise.
    /// </summary>
    internal sealed class Crawler : Robot
    {
        /// <summary>
        /// Matches the capsule centre height of 0.7.
        /// </summary>
        internal override float AimHeight { get { return 0.7f; } }
        /// <summary>
        /// Stays null if AddComponent throws in Create.
        /// </summary>
        private NavMeshAgent agent;

        /// <summary>
        /// Hip pivots: 0 front-left, 1 front-right, 2 back-left, 3 back-right.
        /// </summary>
        private Transform[] legs = new Transform[4];

        /// <summary>
        /// Decided once in Create; the agent is never re-enabled later.
        /// </summary>
        private bool useAgent;

        private float phase;

        private float attackTimer;

        /// <summary>
        /// Starts at zero, so the first engaged tick sets a destination.
        /// </summary>
        private float repath;

        /// <summary>
        /// Previous tick's start position, used to measure speed whatever moved the body.
        /// </summary>
        private Vector3 lastPos;

        internal static void Create(Vector3 pos)

        {

            GameObject go = new GameObject("ArcCrawler");

            go.transform.position = pos;

            Color body = new Color(0.17f, 0.17f, 0.19f);

            Color steel = new Color(0.34f, 0.36f, 0.4f);

            Color orange = new Color(1f, 0.42f, 0.05f);

            Build.Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 0.75f, 0f), new Vector3(0.85f, 0.4f, 1.3f), body, 0f);

            Build.Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 0.98f, -0.1f), new Vector3(0.6f, 0.16f, 0.8f), steel, 0f);

            Build.Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 0.8f, 0.78f), new Vector3(0.5f, 0.3f, 0.35f), steel, 0f);

            Build.Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 0.84f, 0.97f), new Vector3(0.36f, 0.08f, 0.03f), new Color(1f, 0.12f, 0.05f), 3f);

            Build.Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 0.98f, -0.55f), new Vector3(0.5f, 0.05f, 0.1f), orange, 1.4f);

            Crawler c = go.AddComponent<Crawler>();

            Vector3[] hips = new Vector3[]

            {

                new Vector3(-0.46f, 0.7f, 0.5f),

                new Vector3(0.46f, 0.7f, 0.5f),

                new Vector3(-0.46f, 0.7f, -0.5f),

                new Vector3(0.46f, 0.7f, -0.5f),

            };

            for (int i = 0; i < 4; i++)

            {

                GameObject hip = new GameObject("Hip" + i);

                hip.transform.SetParent(go.transform, false);

                hip.transform.localPosition = hips[i];

                // Even indices are left hips, so each leg sits 0.06 further outward.
                float side = (i % 2 == 0) ? -1f : 1f;

                Build.Part(hip.transform, PrimitiveType.Cube, new Vector3(side * 0.06f, -0.33f, 0f), new Vector3(0.1f, 0.7f, 0.12f), steel, 0f);

                Build.Part(hip.transform, PrimitiveType.Cube, new Vector3(side * 0.06f, -0.68f, 0.05f), new Vector3(0.14f, 0.06f, 0.26f), orange, 0.8f);

                c.legs[i] = hip.transform;

            }

            CapsuleCollider col = go.AddComponent<CapsuleCollider>();

            col.isTrigger = true;

            col.center = new Vector3(0f, 0.7f, 0f);

            col.radius = 0.6f;

            col.height = 1.5f;

            col.direction = 1;

            c.Health = 90f;

            c.baseScale = go.transform.localScale;

            // An agent not placed on a NavMesh at spawn is disabled, and the direct chase is used
            // for this crawler from then on. Any exception is logged once under one shared key.
            try

            {

                c.agent = go.AddComponent<NavMeshAgent>();

                c.agent.speed = 3.6f;

                c.agent.acceleration = 14f;

                c.agent.angularSpeed = 420f;

                c.agent.stoppingDistance = 1.3f;

                c.agent.radius = 0.5f;

                c.agent.height = 1.3f;

                // Tick turns the body itself toward the velocity or the player.
                c.agent.updateRotation = false;

                c.useAgent = c.agent.isOnNavMesh;

                if (!c.useAgent) c.agent.enabled = false;

            }

            catch (Exception e)

            {

                c.useAgent = false;

                Extras.LogOnce("Crawler.Agent", e);

            }

            c.lastPos = pos;

        }



        protected override void Tick(float dt)

        {

            Vector3 tp;

            bool alive = Extras.GetPlayerTarget(out tp);

            Vector3 p = transform.position;

            Vector3 toP = new Vector3(tp.x - p.x, 0f, tp.z - p.z);

            float dist = toP.magnitude;

            bool engage = alive && dist < 40f;

            // The cooldown runs even while not engaged.
            if (attackTimer > 0f) attackTimer -= dt;

            Vector3 vel = Vector3.zero;

            if (engage)

            {

                // If any check fails on a later tick, the direct chase below runs that tick
                // instead.
                if (useAgent && agent != null && agent.enabled && agent.isOnNavMesh)

                {

                    repath -= dt;

                    if (repath <= 0f)

                    {

                        repath = 0.3f;

                        NavMeshHit nh;

                        // Snaps the player's position to the NavMesh within 3 units; with no
                        // match, the old destination is kept.
                        if (NavMesh.SamplePosition(tp, out nh, 3f, NavMesh.AllAreas)) agent.SetDestination(nh.position);

                    }

                    vel = agent.velocity;

                }

                else if (dist > 1.3f)

                {

                    // Direct chase at 3.2 units/s, stopping inside 1.3, the same as the agent's
                    // stopping distance.
                    vel = toP.normalized * 3.2f;

                    Vector3 next = p + vel * dt;

                    RaycastHit rh;

                    // Ground snap from 1 above down 3, so it climbs up to 1 unit or drops up to 2;
                    // on a miss the height is unchanged.
                    if (Physics.Raycast(next + Vector3.up * 1f, Vector3.down, out rh, 3f, -1, QueryTriggerInteraction.Ignore)) next.y = rh.point.y;

                    RaycastHit wall;

                    // When a wall is ahead it does not move this tick but still turns toward vel.
                    if (!Physics.SphereCast(p + Vector3.up * 0.8f, 0.4f, vel.normalized, out wall, vel.magnitude * dt + 0.2f, -1, QueryTriggerInteraction.Ignore))

                    {

                        transform.position = next;

                    }

                }

                // Faces the direction of motion above about 0.45 units/s, otherwise the player.
                Vector3 face = vel.sqrMagnitude > 0.2f ? new Vector3(vel.x, 0f, vel.z) : toP;

                if (face.sqrMagnitude > 1e-3f)

                {

                    Quaternion look = Quaternion.LookRotation(face.normalized, Vector3.up);

                    transform.rotation = Quaternion.Slerp(transform.rotation, look, 1f - Mathf.Exp(-8f * dt));

                }

                // Melee needs flat distance under 2 and height difference under 2.2, dealing 10
                // damage every 1.7 seconds at most.
                if (dist < 2f && Mathf.Abs(tp.y - p.y) < 2.2f && attackTimer <= 0f)

                {

                    attackTimer = 1.7f;

                    Extras.HurtPlayer(10f);

                    Build.Sound("hit", p, 0.9f);

                    Build.Puff(p + transform.forward * 0.9f + Vector3.up * 0.8f, new Color(1f, 0.3f, 0.1f), 0.4f);

                }

            }

            // p was read before this tick's move, so this is the speed over the previous tick.
            float speed = (p - lastPos).magnitude / Mathf.Max(0.0001f, dt);

            lastPos = p;

            // Speed is capped at 5; at 2 units/s the gait advances 6.4 radians per second, about
            // one stride each second.
            phase += dt * Mathf.Clamp(speed, 0f, 5f) * 3.2f;

            for (int i = 0; i < 4; i++)

            {

                // Legs 1 and 2 are offset by pi from legs 0 and 3, so diagonal pairs swing
                // together in a trot.
                float s = Mathf.Sin(phase + ((i == 1 || i == 2) ? Mathf.PI : 0f));

                // The swing reaches its full 32 degrees at 2 units/s or faster and shrinks to zero
                // when standing still.
                legs[i].localRotation = Quaternion.Euler(s * 32f * Mathf.Clamp01(speed / 2f), 0f, 0f);

            }

        }

    }

}
