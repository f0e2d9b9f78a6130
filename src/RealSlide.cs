using UnityEngine;
using UnityEngine.InputSystem;

namespace ArcRaidersMod
{
    /// <summary>
    /// A real slide: press the slide key while running and the player keeps speed for a
    /// short time while crouched, then stands back up. Works by tagging the player's own crouch
    /// (the game's CrouchOverride input) and driving the velocity, so it rides on the level's
    /// movement instead of fighting it.
    /// </summary>
    internal static class RealSlide
    {
        /// <summary>
        /// Static state: only one slide exists at a time, and it carries over between ticks.
        /// </summary>
        static bool requested;
        static bool sliding;
        static float timer;
        static float total;
        static float startSpeed;
        static float cooldown;
        static float airTime;
        static float age;
        static Vector3 dir;

        /// <summary>
        /// Only sets a flag. The next FixedTick consumes it, and it is dropped rather than queued
        /// if a slide can't start.
        /// </summary>
        internal static void Request() { requested = true; }

        internal static void FixedTick(PlayerController pc)
        {
            if (!Extras.SlideEnabled.Value || pc == null || pc.rb == null) return;
            float dt = Time.fixedDeltaTime;
            // The cooldown counts down every tick, including while sliding, but it is only reset
            // when a slide ends.
            if (cooldown > 0f) cooldown -= dt;

            var av = pc.playerAvatarScript;
            // Being dead, disabled or tumbling cancels a slide without starting the cooldown.
            if (av == null || Refl.Get(av, "deadSet", false) || Refl.Get(av, "isDisabled", false) ||
                Refl.Get(av, "isTumbling", false))
            {
                sliding = false;
                requested = false;
                return;
            }

            bool grounded = pc.CollisionGrounded != null &&
                            Refl.Get(pc.CollisionGrounded, "Grounded", false);
            var v = pc.rb.linearVelocity;
            Vector3 flat = new Vector3(v.x, 0f, v.z);

            if (!sliding)
            {
                if (requested && cooldown <= 0f)
                {
                    requested = false;
                    if (grounded)
                    {
                        // Slide in the move direction if the player is pushing, else along travel.
                        Vector3 inp = pc.InputDirection;
                        inp.y = 0f;
                        Vector3 d;
                        // A squared magnitude of 0.04 means an input length of 0.2. Below that,
                        // the body's travel direction is used, which needs more than 1.5 m/s.
                        if (inp.sqrMagnitude > 0.04f) d = inp.normalized;
                        else if (flat.magnitude > 1.5f) d = flat.normalized;
                        else d = Vector3.zero;

                        if (d != Vector3.zero)
                        {
                            sliding = true;
                            dir = d;
                            // The 0.3 s floor also keeps total above zero for the division in
                            // frac.
                            total = Mathf.Max(0.3f, Extras.SlideTime.Value);
                            timer = total;
                            age = 0f;
                            airTime = 0f;
                            // Running at 9 m/s gives 9 * 1.25 = 11.25, which beats the default 10,
                            // so the slide starts at 11.25.
                            startSpeed = Mathf.Max(Extras.SlideSpeed.Value, flat.magnitude * 1.25f);
                            Extras.Log.LogInfo("Slide start, speed " + startSpeed.ToString("0.0"));
                        }
                    }
                }
                else
                {
                    // A request made during the cooldown is discarded.
                    requested = false;
                }
                if (!sliding) return;
            }

            requested = false;
            timer -= dt;
            age += dt;
            airTime = grounded ? 0f : airTime + dt;

            // End on jump or when the slide gets stopped (e.g. running into a wall).
            bool jump = SemiFunc.InputDown(InputKey.Jump);
            // After a 0.15 s grace period, real speed under 30% of the start speed (for example
            // 3.4 of 11.25) means something stopped the body.
            bool blocked = age > 0.15f && flat.magnitude < startSpeed * 0.3f;
            // Leaving the ground for up to 0.3 s (bumps, small drops) does not end the slide.
            if (timer <= 0f || airTime > 0.3f || jump || blocked)
            {
                Extras.Log.LogInfo("Slide end, t=" + age.ToString("0.00") +
                    (jump ? " (jump)" : blocked ? " (blocked)" : ""));
                sliding = false;
                cooldown = Extras.SlideCooldown.Value;
                return;
            }

            // Steer a little with WASD, friction bleeds the speed off over the slide.
            Vector3 inputDir = pc.InputDirection;
            inputDir.y = 0f;
            if (inputDir.sqrMagnitude > 0.04f)
                dir = Vector3.RotateTowards(dir, inputDir.normalized, 1.3f * dt, 0f);

            float frac = 1f - timer / total;
            // Quadratic ease: at half the duration frac² = 0.25, giving 82.5% of the start speed.
            // It reaches 30% at the end.
            float speed = Mathf.Lerp(startSpeed, startSpeed * 0.30f, frac * frac);

            // Only horizontal velocity is replaced. y is kept so gravity and slopes still act.
            v.x = dir.x * speed;
            v.z = dir.z * speed;
            pc.rb.linearVelocity = v;

            // Tag this as a crouch so the player stays crouched for the whole slide.
            pc.CrouchOverride(0.2f);
        }
    }
}
