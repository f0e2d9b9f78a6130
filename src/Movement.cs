/*
 * Scales slide, jump and air-jump values on the local PlayerController and adds a ledge vault
 * driven by the rigidbody. ApplyBase runs from Update and from the Start postfix, and it scales
 * the controller's fields only once per controller instance. FixedTick runs after every physics
 * step: it rescales the slide vectors when a slide begins and runs a small vault state machine.
 * The vault has three phases: probe for a ledge, then move the rigidbody toward a landing point,
 * then a 0.5 s cooldown. Static fields hold that state between steps, so it assumes a single local
 * controller.
 */
using UnityEngine;

namespace ArcRaidersMod
{
    // Slide boost + extra air-jump budget + ledge vault.
    internal static class Movement
    {
        /// <summary>
        /// Controller whose fields have already been scaled; comparing against it stops the
        /// multipliers from compounding on repeated calls.
        /// </summary>
        private static PlayerController configured = null;
        private static bool wasSliding = false;

        /// <summary>
        /// Vault state lives across FixedUpdate calls: the target is in rigidbody-position space,
        /// vaultDir is the flat move direction, and vaultTimer caps the duration.
        /// </summary>
        private static bool vaulting = false;
        private static Vector3 vaultTarget;
        private static Vector3 vaultDir;
        private static float vaultTimer = 0f;
        private static float vaultCooldown = 0f;

        internal static void ApplyBase(PlayerController pc)
        {
            try
            {
                if (pc == null) return;
                if (configured != pc)
                {
                    configured = pc;
                    // Duration is clamped to at least 0.1. With 1.4, SlideTime grows by 1.4 and
                    // SlideDecay shrinks by the same factor, so the slide lasts longer and slows
                    // more gently.
                    float dur = Mathf.Max(0.1f, ArcRaidersPlugin.SlideDuration.Value);
                    pc.SlideTime = pc.SlideTime * dur;
                    pc.SlideDecay = pc.SlideDecay / dur;
                    pc.JumpForce = pc.JumpForce * Mathf.Max(0.1f, ArcRaidersPlugin.JumpMultiplier.Value);
                    wasSliding = false;
                    vaulting = false;
                }

                int want = ArcRaidersPlugin.ExtraJumps.Value;
                // Only raises the extra-jump field to the configured minimum and never lowers a
                // larger value set elsewhere; 0 leaves it untouched.
                if (want > 0)
                {
                    int have = Refl.Get<int>(pc, "JumpExtra", 0);
                    if (have < want) Refl.Set(pc, "JumpExtra", want);
                }
            }
            catch (System.Exception) { }
        }

        // called every FixedUpdate from the live controller
        internal static void FixedTick(PlayerController pc)
        {
            try
            {
                if (pc == null) return;
                RealSlide.FixedTick(pc);
                SlideTick(pc);
                VaultTick(pc);
            }
            catch (System.Exception) { }
        }

        private static void SlideTick(PlayerController pc)
        {
            bool sliding = pc.Sliding;
            // Acts only on the first physics step of a slide, so the slide vectors are scaled once
            // per slide rather than on every step.
            if (sliding && !wasSliding)
            {
                float boost = ArcRaidersPlugin.SlideBoost.Value;
                // Skipped when the boost is effectively 1 or not positive. A boost of 1.35 makes
                // both slide vectors 35% longer.
                if (boost > 0.01f && Mathf.Abs(boost - 1f) > 0.001f)
                {
                    Vector3 cur = Refl.Get<Vector3>(pc, "SlideDirectionCurrent", Vector3.zero);
                    Vector3 dir = Refl.Get<Vector3>(pc, "SlideDirection", Vector3.zero);
                    Refl.Set(pc, "SlideDirectionCurrent", cur * boost);
                    Refl.Set(pc, "SlideDirection", dir * boost);
                }
            }
            wasSliding = sliding;
        }

        /// <summary>
        /// Rejects triggers, anything with a rigidbody, and colliders on any player avatar, so only
        /// static world geometry can count as a ledge.
        /// </summary>
        private static bool ValidHit(RaycastHit h)
        {
            Collider c = h.collider;
            if (c == null || c.isTrigger) return false;
            if (h.rigidbody != null) return false;
            if (c.GetComponentInParent<PlayerAvatar>() != null) return false;
            return true;
        }

        // RaycastAll, not Raycast, so hits on the player's own body, triggers
        // and loose physics objects can be skipped in favour of the nearest wall.
        private static bool Probe(Vector3 origin, Vector3 dir, float len, out RaycastHit best)
        {
            best = new RaycastHit();
            RaycastHit[] hits = Physics.RaycastAll(origin, dir, len, ~0, QueryTriggerInteraction.Ignore);
            float bd = float.MaxValue;
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (!ValidHit(h)) continue;
                if (h.distance < bd) { bd = h.distance; best = h; found = true; }
            }
            return found;
        }

        private static void VaultTick(PlayerController pc)
        {
            if (pc.rb == null) return;
            float dt = Time.fixedDeltaTime;
            // The cooldown counts down even while a vault is running, but it is only set when a
            // vault finishes.
            if (vaultCooldown > 0f) vaultCooldown -= dt;

            if (vaulting)
            {
                VaultContinue(pc, dt);
                return;
            }

            if (!ArcRaidersPlugin.VaultEnabled.Value || vaultCooldown > 0f) return;

            PlayerAvatar av = pc.playerAvatarScript;
            if (av == null) return;
            if (Refl.Get<bool>(av, "isTumbling", false)) return;
            if (Refl.Get<bool>(av, "deadSet", false)) return;
            if (Refl.Get<bool>(av, "isDisabled", false)) return;
            if (pc.Crawling) return;

            // A fresh jump press always qualifies; holding jump also qualifies only when the auto
            // option is on.
            bool wants = SemiFunc.InputDown(InputKey.Jump);
            if (!wants && ArcRaidersPlugin.VaultAuto.Value)
                wants = SemiFunc.InputHold(InputKey.Jump);
            if (!wants) return;

            Vector3 move = pc.InputDirection;
            move.y = 0f;
            // Requires horizontal input of at least 0.2 in magnitude (0.04 squared), so standing
            // still never vaults.
            if (move.sqrMagnitude < 0.04f) return;
            move.Normalize();

            Collider col = pc.col;
            if (col == null) return;
            Bounds b = col.bounds;
            float feet = b.min.y;
            // Clamped to 0.6 m so the downward probe below always has length.
            float maxHeight = Mathf.Max(0.6f, ArcRaidersPlugin.VaultMaxHeight.Value);

            // ---- 1) is there a ledge in front of us, just above our feet?
            RaycastHit front;
            Vector3 chest = new Vector3(b.center.x, feet + 0.3f, b.center.z);
            // Casts forward 0.9 m from 0.3 m above the feet, at the collider's horizontal center.
            if (!Probe(chest, move, 0.9f, out front)) return;
            // a surface we can stand on (floor) is not a ledge we vault
            if (front.normal.y > 0.5f) return;

            // ---- 2) find the ledge top: cast down from above the obstacle
            Vector3 over = new Vector3(front.point.x, feet + maxHeight + 0.1f, front.point.z) + move * 0.35f;
            float down = maxHeight - 0.3f;
            if (down < 0.1f) return;
            RaycastHit top;
            if (!Probe(over, Vector3.down, down, out top)) return;
            if (top.normal.y < 0.7f) return; // not a walkable surface

            // ---- 3) the player's own body must fit at the landing spot
            Vector3 landing = new Vector3(top.point.x, top.point.y + b.extents.y + 0.05f, top.point.z) + move * 0.25f;
            float bodyTop = Mathf.Max(0.5f, b.size.y * 0.9f);
            RaycastHit overhead;
            // Any hit within max(0.5, 90% of body height) above the ledge top means the body would
            // not fit there, so the vault is abandoned.
            if (Probe(top.point + Vector3.up * 0.05f, Vector3.up, bodyTop, out overhead)) return;

            // keep the rigidbody's offset from the collider center
            Vector3 offset = pc.rb.position - b.center;
            vaultTarget = landing + offset;
            vaultDir = move;
            vaultTimer = 0f;
            vaulting = true;
        }

        /// <summary>
        /// Ends once within 0.12 m of the target or after 0.7 s, so a blocked vault cannot hold the
        /// player indefinitely. On arrival it keeps 3 m/s of forward velocity and starts a 0.5 s
        /// cooldown.
        /// </summary>
        private static void VaultContinue(PlayerController pc, float dt)
        {
            vaultTimer += dt;
            Vector3 pos = pc.rb.position;
            Vector3 delta = vaultTarget - pos;
            float speed = Mathf.Max(1f, ArcRaidersPlugin.VaultSpeed.Value);

            bool done = delta.magnitude < 0.12f || vaultTimer > 0.7f;
            if (done)
            {
                // keep a bit of forward momentum on arrival
                pc.rb.linearVelocity = vaultDir * 3f;
                vaulting = false;
                vaultCooldown = 0.5f;
                return;
            }

            Vector3 v;
            // While the target is still more than 0.1 m higher, the body rises at full speed with
            // 35% forward drift; after that it moves flat toward the target at 80% speed. At the
            // default 6.5 that is 6.5 m/s up plus 2.275 m/s forward.
            if (delta.y > 0.1f) v = Vector3.up * speed + vaultDir * (speed * 0.35f);
            else
            {
                Vector3 fwd = delta;
                fwd.y = 0f;
                v = fwd.normalized * (speed * 0.8f);
            }
            pc.rb.linearVelocity = v;
            pc.AntiGravity(0.1f);
        }
    }
}
