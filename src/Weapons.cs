/*
 * Runs two player weapons, a pistol in slot 1 and a shotgun in slot 2, where slot 0 means nothing
 * is equipped. All per-weapon arrays are indexed by that slot. Weapons.Update is polled each frame
 * with the keyboard. It holsters when weapons are disabled, outside a level or while the avatar is
 * dead or disabled, and it refills ammo when a new LevelGenerator appears. It reads weapon keys,
 * advances fire, reload and flash timers, and keeps the camera-mounted view model built and
 * animated. A left click goes through TryFire to Fire, which optionally bends the shot toward a
 * visible robot and resolves each pellet with a raycast. OnGui draws the key hint, the ammo
 * readout and a crosshair using the same static state.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ArcRaidersMod
{
    // Pistol and shotgun with reload. Hitscan from the camera, with an optional
    // aim assist that bends the shot toward a visible robot near the crosshair.
    internal static class Weapons
    {
        /// <summary>
        /// Index 0 holds zeros for the empty slot, and firing and reloading are only reached with
        /// slot 1 or 2.
        /// </summary>
        private static readonly int[] mag = { 0, 12, 5 };
        private static readonly int[] magSize = { 0, 12, 5 };
        private static readonly int[] reserve = { 0, 72, 25 };
        /// <summary>
        /// Seconds between shots, then seconds per reload, per slot.
        /// </summary>
        private static readonly float[] fireDelay = { 0f, 0.28f, 0.95f };
        private static readonly float[] reloadTime = { 0f, 1.1f, 1.9f };
        private static readonly string[] names = { "", "PISTOL", "SHOTGUN" };

        private static int current;
        private static GameObject holder;
        private static readonly GameObject[] models = new GameObject[3];
        private static readonly Transform[] muzzles = new Transform[3];
        private static GameObject flashObj;
        /// <summary>
        /// The camera the holder is parented to; when Camera.main changes, EnsureModel rebuilds the
        /// view model.
        /// </summary>
        private static Camera mountCam;

        private static float fireTimer;
        private static float reloadTimer;
        private static bool reloading;
        /// <summary>
        /// Set to 1 per shot and eased to zero at 7 per second; it drives the recoil pose.
        /// </summary>
        private static float kick;
        private static float flashTimer;
        /// <summary>
        /// Seconds the key hint stays on screen; it is set to 12 on each new level.
        /// </summary>
        private static float helpTimer;
        private static object lastLevel;
        private static bool warnedCursor;
        private static GUIStyle style;

        internal static void Update(Keyboard kb)
        {
            if (!Extras.WeaponsEnabled.Value)
            {
                Holster();
                return;
            }
            if (!Extras.InLevelWorld())
            {
                Holster();
                return;
            }
            PlayerAvatar pa = PlayerAvatar.instance;
            // If the avatar reads as dead or disabled, the weapon is holstered.
            if (Refl.Get<bool>(pa, "deadSet", false) || Refl.Get<bool>(pa, "isDisabled", false))
            {
                Holster();
                return;
            }
            object lvl = LevelGenerator.Instance;
            // On a new level, both magazines are refilled and reserves are set to 72 and 25,
            // whatever was left before.
            if (lvl != null && lvl != lastLevel)
            {
                lastLevel = lvl;
                mag[1] = magSize[1];
                mag[2] = magSize[2];
                reserve[1] = 72;
                reserve[2] = 25;
                helpTimer = 12f;
            }
            float dt = Time.deltaTime;
            if (fireTimer > 0f) fireTimer -= dt;
            if (helpTimer > 0f) helpTimer -= dt;
            kick = Mathf.MoveTowards(kick, 0f, dt * 7f);
            if (kb != null)
            {
                // Pressing the key of the equipped weapon holsters it. If both keys land in one
                // frame, the pistol is equipped first and then the shotgun.
                if (kb[Extras.PistolKey.Value].wasPressedThisFrame) Equip(1);
                if (kb[Extras.ShotgunKey.Value].wasPressedThisFrame) Equip(2);
                if (current > 0 && kb[Extras.ReloadKey.Value].wasPressedThisFrame) StartReload();
            }
            if (reloading)
            {
                reloadTimer -= dt;
                // The reload completes on the first frame its timer reaches zero, before any click
                // in that frame is handled.
                if (reloadTimer <= 0f) FinishReload();
            }
            if (current > 0)
            {
                EnsureModel();
                AnimateModel(dt);
                Mouse m = Mouse.current;
                // Fire triggers only on the press, so holding the button does not repeat shots.
                if (m != null && m.leftButton.wasPressedThisFrame)
                {
                    // fire only while the cursor is locked; the first ignored click is logged once.
                    if (Cursor.lockState != CursorLockMode.Locked)
                    {
                        if (!warnedCursor)
                        {
                            warnedCursor = true;
                            Extras.Log.LogInfo("Weapons: fire ignored, cursor is not locked (state=" + Cursor.lockState + ", visible=" + Cursor.visible + ")");
                        }
                    }
                    else TryFire();
                }
            }
            // The muzzle flash hides after 0.05 s; its timer only runs while the flash is visible.
            if (flashObj != null && flashObj.activeSelf)
            {
                flashTimer -= dt;
                if (flashTimer <= 0f) flashObj.SetActive(false);
            }
        }

        private static void Holster()
        {
            // Holstering keeps ammo and any remaining fire delay, but drops a reload in progress.
            if (current != 0) { current = 0; reloading = false; }
            if (holder != null) holder.SetActive(false);
        }

        /// <summary>
        /// Equipping a new slot cancels any reload without changing ammo. It also blocks firing for
        /// 0.25 s.
        /// </summary>
        private static void Equip(int w)
        {
            if (current == w)
            {
                current = 0;
                reloading = false;
                if (holder != null) holder.SetActive(false);
                return;
            }
            current = w;
            reloading = false;
            fireTimer = 0.25f;
            EnsureModel();
        }

        private static void StartReload()
        {
            if (reloading || current == 0) return;
            // A reload is refused when the magazine is already full or the reserve is empty.
            if (mag[current] >= magSize[current] || reserve[current] <= 0) return;
            reloading = true;
            reloadTimer = reloadTime[current];
            Build.Sound("reload", ModelPos(), 0.5f);
        }

        private static void FinishReload()
        {
            reloading = false;
            // Example: shotgun mag 2, reserve 4 gives need 3, take 3, so mag 5, reserve 1. With
            // reserve 1, take 1, so mag 3, reserve 0.
            int need = magSize[current] - mag[current];
            int take = Mathf.Min(need, reserve[current]);
            mag[current] += take;
            reserve[current] -= take;
            Build.Sound("reload", ModelPos(), 0.5f);
        }

        /// <summary>
        /// Camera position, used as the reload sound source; it falls back to the world origin
        /// without a main camera.
        /// </summary>
        private static Vector3 ModelPos()
        {
            Camera cam = Camera.main;
            return cam != null ? cam.transform.position : Vector3.zero;
        }

        private static void TryFire()
        {
            if (reloading || fireTimer > 0f) return;
            // Clicking with an empty magazine starts a reload instead of firing.
            if (mag[current] <= 0)
            {
                StartReload();
                return;
            }
            mag[current]--;
            // The pistol can fire at most about 3.6 shots per second, the shotgun about 1 per
            // second.
            fireTimer = fireDelay[current];
            Fire(current);
            // Firing the last round starts a reload right away if reserve ammo remains.
            if (mag[current] <= 0 && reserve[current] > 0) StartReload();
        }

        private static void Fire(int w)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            kick = 1f;
            flashTimer = 0.05f;
            if (flashObj != null) flashObj.SetActive(true);
            Build.Sound(w == 2 ? "shotgun" : "pistol", cam.transform.position, 0.8f);
            // Per pellet damage is scaled by WeaponDamage. At 1.0, a full shotgun hit deals 8 × 14
            // = 112 and a pistol shot 28.
            int pellets = w == 2 ? 8 : 1;
            float spread = w == 2 ? 3.5f : 0.35f;
            float damage = (w == 2 ? 14f : 28f) * Extras.WeaponDamage.Value;
            Vector3 origin = cam.transform.position;
            Transform muzzle = muzzles[w];
            // Rays start at the camera, but tracers start at the muzzle, or 0.6 units ahead of the
            // camera if no muzzle exists.
            Vector3 mstart = muzzle != null ? muzzle.position : origin + cam.transform.forward * 0.6f;
            Quaternion aim = cam.transform.rotation;
            // AimAssist is a cone half-angle in degrees. It starts as the bar a robot must beat,
            // then tightens to each better angle, so the robot closest to the crosshair wins.
            float bestAngle = Extras.AimAssist.Value;
            Robot bestRobot = null;
            if (bestAngle > 0f)
            {
                for (int ri = 0; ri < Robot.All.Count; ri++)
                {
                    Robot rb = Robot.All[ri];
                    if (rb == null) continue;
                    Vector3 to = rb.transform.position + Vector3.up * rb.AimHeight - origin;
                    // Robots more than 70 units away are ignored.
                    if (to.magnitude > 70f) continue;
                    float angle = Vector3.Angle(cam.transform.forward, to);
                    if (angle >= bestAngle) continue;
                    RaycastHit wall;
                    // A robot is skipped when the first solid hit toward it is neither part of a
                    // robot nor a player collider.
                    if (Physics.Raycast(origin, to.normalized, out wall, to.magnitude, ~0, QueryTriggerInteraction.Ignore) && wall.collider.GetComponentInParent<Robot>() == null && !Extras.IsPlayerCollider(wall.collider))
                        continue;
                    bestAngle = angle;
                    bestRobot = rb;
                }
                if (bestRobot != null)
                    aim = Quaternion.LookRotation(bestRobot.transform.position + Vector3.up * bestRobot.AimHeight - origin);
            }
            for (int p = 0; p < pellets; p++)
            {
                // Random pitch and yaw offsets in degrees, up to ±3.5 for the shotgun and ±0.35
                // for the pistol, applied in the aim's local frame.
                Quaternion dir = aim * Quaternion.Euler(UnityEngine.Random.Range(-spread, spread), UnityEngine.Random.Range(-spread, spread), 0f);
                Vector3 fwd = dir * Vector3.forward;
                Vector3 end = origin + fwd * 80f;
                // Triggers are included so robot trigger colliders can be hit. Hits are sorted by
                // distance because RaycastAll returns them in no guaranteed order.
                RaycastHit[] hits = Physics.RaycastAll(origin, fwd, 80f, ~0, QueryTriggerInteraction.Collide);
                Array.Sort(hits, delegate (RaycastHit x, RaycastHit y) { return x.distance.CompareTo(y.distance); });
                for (int k = 0; k < hits.Length; k++)
                {
                    RaycastHit h = hits[k];
                    Collider c = h.collider;
                    // Player colliders are passed through so shots never stop on the shooter.
                    if (c == null || Extras.IsPlayerCollider(c)) continue;
                    Robot robot = c.GetComponentInParent<Robot>();
                    if (robot != null)
                    {
                        robot.Damage(damage, fwd);
                        end = h.point;
                        Build.Puff(end, new Color(1f, 0.7f, 0.2f), 0.25f);
                        break;
                    }
                    // Non-robot triggers are skipped. The first solid collider stops the pellet,
                    // and if it belongs to an EnemyHealth it takes the rounded damage, for example
                    // 14 × 1.5 = 21.
                    if (!c.isTrigger)
                    {
                        EnemyHealth eh = c.GetComponentInParent<EnemyHealth>();
                        if (eh != null)
                        {
                            try { eh.Hurt(Mathf.RoundToInt(damage), fwd); } catch (Exception e) { Extras.LogOnce("EnemyHealth.Hurt", e); }
                            Build.Sound("hit", h.point, 0.5f);
                        }
                        end = h.point;
                        Build.Puff(end, new Color(1f, 0.85f, 0.4f), 0.12f);
                        break;
                    }
                }
                // Without a hit, the tracer runs the full 80 units.
                Build.Tracer(mstart, end, new Color(1f, 0.85f, 0.35f), 0.025f, 0.06f);
            }
        }

        // view model
        private static void EnsureModel()
        {
            // Called every frame while armed and from Equip. It builds the holder and both models
            // once per camera, shows only the current model and moves the flash to the current
            // muzzle. The rest offset (0.2, -0.17, 0.62) in camera space matches the pose
            // AnimateModel eases toward.
            Camera cam = Camera.main;
            if (cam == null) return;
            // Unity's == treats a destroyed object as null, so a holder lost with its scene is
            // rebuilt here.
            if (holder == null || mountCam != cam)
            {
                if (holder != null) UnityEngine.Object.Destroy(holder);
                mountCam = cam;
                holder = new GameObject("ArcWeaponHolder");
                holder.transform.SetParent(cam.transform, false);
                holder.transform.localPosition = new Vector3(0.2f, -0.17f, 0.62f);
                models[1] = BuildPistol(holder.transform, out muzzles[1]);
                models[2] = BuildShotgun(holder.transform, out muzzles[2]);
                flashObj = Build.Part(holder.transform, PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.09f, new Color(1f, 0.8f, 0.3f), 6f);
                flashObj.SetActive(false);
            }
            holder.SetActive(true);
            models[1].SetActive(current == 1);
            models[2].SetActive(current == 2);
            if (flashObj != null && muzzles[current] != null)
                flashObj.transform.position = muzzles[current].position;
        }

        private static void AnimateModel(float dt)
        {
            if (holder == null) return;
            // rl follows a sine over reload progress, 0 to 1 and back to 0. At half of the
            // pistol's 1.1 s it is 1, so the gun drops 0.18, pitches 35° and rolls -10°.
            float rl = 0f;
            if (reloading)
                rl = Mathf.Sin(Mathf.Clamp01(1f - reloadTimer / Mathf.Max(0.01f, reloadTime[current])) * Mathf.PI);
            Vector3 target = new Vector3(0.2f, -0.17f - rl * 0.18f, 0.62f - kick * 0.07f);
            // 1 - exp(-25 dt) gives smoothing that does not depend on frame rate; at 60 fps it
            // closes about 34% of the gap per frame.
            holder.transform.localPosition = Vector3.Lerp(holder.transform.localPosition, target, 1f - Mathf.Exp(-25f * dt));
            Quaternion tr = Quaternion.Euler(-kick * 6f + rl * 35f, 0f, rl * -10f);
            holder.transform.localRotation = Quaternion.Slerp(holder.transform.localRotation, tr, 1f - Mathf.Exp(-25f * dt));
        }

        /// <summary>
        /// Builds a body, grip and glowing top strip; the empty Muzzle child at z 0.2 gives the
        /// tracer start and the flash position.
        /// </summary>
        private static GameObject BuildPistol(Transform parent, out Transform muzzle)
        {
            GameObject g = new GameObject("Pistol");
            g.transform.SetParent(parent, false);
            Color dark = new Color(0.32f, 0.34f, 0.38f);
            Color metal = new Color(0.6f, 0.62f, 0.66f);
            Color glow = new Color(1f, 0.45f, 0.08f);
            Build.Part(g.transform, PrimitiveType.Cube, new Vector3(0f, 0f, 0.05f), new Vector3(0.05f, 0.07f, 0.28f), metal, 0.3f);
            Build.Part(g.transform, PrimitiveType.Cube, new Vector3(0f, -0.075f, -0.03f), new Vector3(0.045f, 0.12f, 0.06f), dark, 0.3f);
            Build.Part(g.transform, PrimitiveType.Cube, new Vector3(0f, 0.045f, 0.06f), new Vector3(0.03f, 0.015f, 0.24f), glow, 1.2f);
            GameObject m = new GameObject("Muzzle");
            m.transform.SetParent(g.transform, false);
            m.transform.localPosition = new Vector3(0f, 0f, 0.2f);
            muzzle = m.transform;
            return g;
        }

        private static GameObject BuildShotgun(Transform parent, out Transform muzzle)
        {
            GameObject g = new GameObject("Shotgun");
            g.transform.SetParent(parent, false);
            Color dark = new Color(0.32f, 0.34f, 0.38f);
            Color metal = new Color(0.62f, 0.64f, 0.68f);
            Color glow = new Color(1f, 0.45f, 0.08f);
            Build.Part(g.transform, PrimitiveType.Cube, new Vector3(0f, 0f, 0.15f), new Vector3(0.06f, 0.08f, 0.55f), metal, 0.3f);
            // The cylinder is rotated 90° about x so it lies along the barrel.
            Build.Part(g.transform, PrimitiveType.Cylinder, new Vector3(0f, 0.01f, 0.4f), new Vector3(0.05f, 0.18f, 0.05f), dark, 0.3f).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            Build.Part(g.transform, PrimitiveType.Cube, new Vector3(0f, -0.07f, 0.28f), new Vector3(0.07f, 0.05f, 0.18f), dark, 0.3f);
            Build.Part(g.transform, PrimitiveType.Cube, new Vector3(0f, -0.08f, -0.08f), new Vector3(0.05f, 0.12f, 0.1f), dark, 0.3f);
            Build.Part(g.transform, PrimitiveType.Cube, new Vector3(0f, 0.05f, 0.1f), new Vector3(0.03f, 0.015f, 0.4f), glow, 1.2f);
            GameObject m = new GameObject("Muzzle");
            m.transform.SetParent(g.transform, false);
            // The muzzle sits at z 0.6, just past the front of the 0.55-long body centered at z
            // 0.15.
            m.transform.localPosition = new Vector3(0f, 0.01f, 0.6f);
            muzzle = m.transform;
            return g;
        }

        internal static void OnGui()
        {
            if (!Extras.WeaponsEnabled.Value || !Extras.InLevelWorld()) return;
            // The base style is created once; the smaller hint and crosshair styles are copied
            // from it on every call.
            if (style == null)
            {
                style = new GUIStyle();
                style.fontSize = 22;
                style.fontStyle = FontStyle.Bold;
                style.normal.textColor = new Color(1f, 0.6f, 0.15f);
            }
            if (helpTimer > 0f)
            {
                GUIStyle small = new GUIStyle(style);
                small.fontSize = 16;
                GUI.Label(new Rect(20f, Screen.height - 70f, 700f, 24f),
                    Extras.KeyName(Extras.PistolKey.Value) + " = pistol,  " + Extras.KeyName(Extras.ShotgunKey.Value) + " = shotgun,  " +
                    Extras.KeyName(Extras.ReloadKey.Value) + " = reload,  " + Extras.KeyName(Extras.SlideKey.Value) + " = slide", small);
            }
            if (current == 0) return;
            // Example readout: "SHOTGUN   3 / 20   RELOADING".
            string hud = names[current] + "   " + mag[current] + " / " + reserve[current] + (reloading ? "   RELOADING" : "");
            GUI.Label(new Rect(Screen.width - 380f, Screen.height - 70f, 360f, 30f), hud, style);
            GUIStyle cross = new GUIStyle(style);
            cross.alignment = TextAnchor.MiddleCenter;
            cross.fontSize = 18;
            // The "+" is centered in a 30×30 box at the middle of the screen.
            GUI.Label(new Rect(Screen.width * 0.5f - 15f, Screen.height * 0.5f - 15f, 30f, 30f), "+", cross);
        }
    }
}
