/*
 * Moves the game's cameras to an over-the-shoulder position only while each camera renders, then
 * puts them back, so gameplay code that reads the camera transform still sees the first-person
 * pose. Update calls Tick to decide whether the effect is on and to keep the local avatar visible.
 * Render callbacks from both the built-in and the scriptable pipeline call Apply before a camera
 * draws and Restore after it. Apply records each camera's position and culling mask in
 * dictionaries, and one offset per frame is computed from the primary camera. RestoreAll clears
 * anything a missed end-of-render callback left behind.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ArcRaidersMod
{
    internal static class ThirdPerson
    {
        /// <summary>
        /// The user's toggle; rendering follows enabledNow, which also requires the player to be
        /// alive and in a level.
        /// </summary>
        internal static bool Active = false;

        private static readonly List<Camera> rig = new List<Camera>();
        /// <summary>
        /// A camera appears here only while it is offset. Apply refuses a camera that is already
        /// present, so when both pipelines' callbacks fire for the same camera the offset is not
        /// added twice.
        /// </summary>
        private static readonly Dictionary<Camera, Vector3> originalPos = new Dictionary<Camera, Vector3>();
        private static readonly Dictionary<Camera, int> originalMask = new Dictionary<Camera, int>();

        private static bool enabledNow = false;
        private static Camera primary = null;
        /// <summary>
        /// Offset computed once per frame by ComputeFrame and added to every affected camera.
        /// </summary>
        private static Vector3 frameDelta = Vector3.zero;
        private static int computedFrame = -1;
        /// <summary>
        /// Smoothed distance from the eye along the offset direction; 0 means the camera sits at
        /// the eye.
        /// </summary>
        private static float currentLength = 0f;

        // layer holding the local player's own visuals; the moved camera ORs it
        // into its culling mask so the avatar is rendered. -2 = not looked up yet.
        private static int localLayer = -2;

        // ------------------------------------------------------------------
        // hooks — built-in and scriptable render pipeline camera callbacks
        // ------------------------------------------------------------------

        internal static void Hook()
        {
            Camera.onPreCull += OnPreCull;
            Camera.onPostRender += OnPostRender;
            RenderPipelineManager.beginCameraRendering += OnBeginCamera;
            RenderPipelineManager.endCameraRendering += OnEndCamera;
        }

        internal static void Unhook()
        {
            Camera.onPreCull -= OnPreCull;
            Camera.onPostRender -= OnPostRender;
            RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
            RenderPipelineManager.endCameraRendering -= OnEndCamera;
            RestoreAll();
        }

        internal static void ResetSmoothing()
        {
            currentLength = 0f;
        }

        private static void OnPreCull(Camera cam) { Apply(cam); }
        private static void OnPostRender(Camera cam) { Restore(cam); }
        private static void OnBeginCamera(ScriptableRenderContext ctx, Camera cam) { Apply(cam); }
        private static void OnEndCamera(ScriptableRenderContext ctx, Camera cam) { Restore(cam); }

        // called from Update; refreshes enabled state and keeps the local avatar
        // visible — camera math itself runs in the render hooks
        internal static void Tick()
        {
            // Computed here in Update so every render callback in this frame sees the same
            // decision.
            enabledNow = ShouldBeActive();

            if (!enabledNow)
            {
                currentLength = 0f;
                return;
            }

            try
            {
                PlayerAvatar av = PlayerAvatar.instance;
                // Renewed each frame with a short window, so the self-view override lapses on its
                // own shortly after third person turns off.
                if (av != null && av.playerAvatarVisuals != null) av.playerAvatarVisuals.ShowSelfOverride(0.15f);
            }
            catch (System.Exception) { }
        }

        private static bool ShouldBeActive()
        {
            if (!Active || !ArcRaidersPlugin.CamEnabled.Value) return false;
            try
            {
                if (SemiFunc.IsMainMenu() || SemiFunc.MenuLevel()) return false;
                PlayerAvatar av = PlayerAvatar.instance;
                if (av == null || PlayerController.instance == null) return false;
                if (Refl.Get<bool>(av, "deadSet", false)) return false;
                if (Refl.Get<bool>(av, "spectating", false)) return false;
                if (Refl.Get<bool>(av, "isDisabled", false)) return false;
                return true;
            }
            catch (System.Exception) { return false; }
        }

        // ------------------------------------------------------------------
        // per-frame camera computation
        // ------------------------------------------------------------------

        private static void FindRig()
        {
            // The rig is the cameras under the controller's camera object. The primary is
            // Camera.main, or otherwise the first active rig camera.
            primary = null;
            rig.Clear();

            PlayerController ctrl = PlayerController.instance;
            if (ctrl != null && ctrl.cameraGameObject != null)
            {
                Camera[] all = ctrl.cameraGameObject.GetComponentsInChildren<Camera>(true);
                for (int i = 0; i < all.Length; i++) rig.Add(all[i]);
            }

            Camera main = Camera.main;
            if (main != null) primary = main;
            if (primary == null)
            {
                for (int i = 0; i < rig.Count; i++)
                {
                    if (rig[i] != null && rig[i].isActiveAndEnabled) { primary = rig[i]; break; }
                }
            }
        }

        private static bool ShouldAffect(Camera cam)
        {
            if (cam == null || primary == null) return false;
            if (cam == primary) return true;
            if (cam.cameraType != CameraType.Game) return false;

            Vector3 p0 = primary.transform.position;
            Vector3 saved;
            if (originalPos.TryGetValue(primary, out saved)) p0 = saved;
            // Also moves other game cameras within 0.5 m of the primary's unshifted position,
            // using the saved position if the primary is already offset, so stacked cameras stay
            // aligned.
            return (cam.transform.position - p0).sqrMagnitude < 0.25f;
        }

        private static bool ValidHit(RaycastHit h)
        {
            Collider c = h.collider;
            if (c == null || c.isTrigger) return false;
            if (h.rigidbody != null) return false;
            if (c.GetComponentInParent<PlayerAvatar>() != null) return false;
            return true;
        }

        private static void ComputeFrame()
        {
            computedFrame = Time.frameCount;

            Transform origin = primary.transform;
            Vector3 focus = origin.position;

            float goalLength = Mathf.Max(0.3f, ArcRaidersPlugin.CamDistance.Value);
            // Built from the primary's axes, so the offset follows aim. With the defaults and a
            // level view the goal length is sqrt(2.4² + 0.55² + 0.2²) ≈ 2.47 m.
            Vector3 toCam = -origin.forward * goalLength
                          + origin.right * ArcRaidersPlugin.CamShoulder.Value
                          + Vector3.up * ArcRaidersPlugin.CamHeight.Value;
            float goal = toCam.magnitude;
            if (goal < 0.01f) { frameDelta = Vector3.zero; return; }
            Vector3 dir = toCam / goal;

            // Hits at distance 0 or less are skipped, because a sphere already overlapping at the
            // eye would otherwise pin the camera to the head.
            RaycastHit[] hits = Physics.SphereCastAll(focus, ArcRaidersPlugin.CamRadius.Value, dir, goal, ~0, QueryTriggerInteraction.Ignore);
            float clearLength = goal;
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i].distance <= 0f) continue;
                if (!ValidHit(hits[i])) continue;
                if (hits[i].distance < clearLength) clearLength = hits[i].distance;
            }
            // stop short of whatever was hit
            clearLength = Mathf.Max(0.25f, clearLength - 0.08f);

            // The two rates pull the camera in quickly when something blocks it and ease it out
            // slowly. At 60 fps one frame covers about 39% of the gap when closing and about 10%
            // when opening; dt is capped at 0.1 s so a hitch cannot jump the camera.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            if (clearLength < currentLength)
                currentLength = Mathf.Lerp(currentLength, clearLength, 1f - Mathf.Exp(-30f * dt));
            else
                currentLength = Mathf.Lerp(currentLength, clearLength, 1f - Mathf.Exp(-6f * dt));

            frameDelta = dir * currentLength;
        }

        // ------------------------------------------------------------------
        // camera + avatar-layer manipulation
        // ------------------------------------------------------------------

        private static void Apply(Camera cam)
        {
            try
            {
                // Stops a camera from being offset twice within one render.
                if (!enabledNow || cam == null || originalPos.ContainsKey(cam)) return;
                if (primary == null || !primary.isActiveAndEnabled) FindRig();
                if (!ShouldAffect(cam)) return;
                if (computedFrame != Time.frameCount) ComputeFrame();

                originalPos[cam] = cam.transform.position;
                cam.transform.position = cam.transform.position + frameDelta;

                // -2 triggers a single lookup; NameToLayer returns -1 for an unknown layer, which
                // then disables the mask change for good.
                if (localLayer == -2) localLayer = LayerMask.NameToLayer("PlayerVisualsLocal");
                if (localLayer >= 0)
                {
                    originalMask[cam] = cam.cullingMask;
                    cam.cullingMask |= (1 << localLayer);
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Each dictionary is restored independently, so a camera whose mask was never changed
        /// still gets its position back.
        /// </summary>
        private static void Restore(Camera cam)
        {
            try
            {
                if (cam == null) return;
                Vector3 p;
                if (originalPos.TryGetValue(cam, out p))
                {
                    cam.transform.position = p;
                    originalPos.Remove(cam);
                }
                int m;
                if (originalMask.TryGetValue(cam, out m))
                {
                    cam.cullingMask = m;
                    originalMask.Remove(cam);
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Copies the keys first because Restore removes entries while looping. This returns any
        /// camera whose end-of-render callback did not fire back to its saved state.
        /// </summary>
        internal static void RestoreAll()
        {
            if (originalPos.Count == 0 && originalMask.Count == 0) return;
            List<Camera> keysP = new List<Camera>(originalPos.Keys);
            for (int i = 0; i < keysP.Count; i++) Restore(keysP[i]);
            List<Camera> keysM = new List<Camera>(originalMask.Keys);
            for (int i = 0; i < keysM.Count; i++) Restore(keysM[i]);
            originalPos.Clear();
            originalMask.Clear();
        }
    }
}
