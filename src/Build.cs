/*
 * Builds flat-colored visuals and synthesized sounds at runtime from Unity primitives, with no
 * imported assets. GetBase looks for a usable material once and caches it. Mat clones that
 * template for each color, and Part and Puff attach those clones to primitives with their
 * colliders removed. Tracer and PuffFx later destroy both the objects and the materials made for
 * them. Sound builds a mono clip per kind on first use through Clip and caches it by name, and
 * failures are reported through Extras.LogOnce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ArcRaidersMod
{
    /// <summary>
    /// Procedural primitives + a sound synthesizer, so weapons and robots are pure code, with no
    /// asset bundle to ship. Meshes are made from Unity's built-in cube/sphere/capsule.
    /// </summary>
    internal static class Build
    {
        /// <summary>
        /// Template that Mat clones; it is filled in only during the first GetBase call and never
        /// edited afterwards.
        /// </summary>
        static Material baseMat;
        /// <summary>
        /// Set on the first GetBase call so the shader search runs once; after a failed search,
        /// later calls return null without retrying.
        /// </summary>
        static bool searched;

        /// <summary>
        /// Tries lit shaders by name for the active pipeline, then copies a colored material from
        /// the scene, then falls back to Sprites/Default. Every outcome, null included, is decided
        /// on the first call.
        /// </summary>
        static Material GetBase()
        {
            if (baseMat != null) return baseMat;
            if (searched) return null;
            searched = true;
            try
            {
                // A non-null pipeline asset means a scriptable pipeline is active, so only the URP
                // and HDRP lit shaders are worth trying; null means the built-in pipeline and its
                // Standard shader.
                bool urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline != null;
                string[] names = urp
                    ? new[] { "Universal Render Pipeline/Lit", "HDRP/Lit", "Universal Render Pipeline/Simple Lit" }
                    : new[] { "Standard", "Legacy Shaders/Diffuse" };
                for (int i = 0; i < names.Length; i++)
                {
                    var sh = Shader.Find(names[i]);
                    // Shader.Find can return a shader that this GPU or pipeline cannot run, so
                    // isSupported filters those out before the first match is kept.
                    if (sh != null && sh.isSupported) { baseMat = new Material(sh); break; }
                }
                // Last resort: borrow a shader the game already uses.
                if (baseMat == null)
                {
                    foreach (var mr in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
                    {
                        var m = mr.sharedMaterial;
                        if (m == null || m.shader == null) continue;
                        if (m.HasProperty("_BaseColor") || m.HasProperty("_Color"))
                        {
                            // The new Material copies the game's material, so the cached template
                            // is independent of it.
                            baseMat = new Material(m);
                            break;
                        }
                    }
                }
            }
            catch (Exception e) { Extras.LogOnce("Build.GetBase", e); }
            // Also reached after an exception thrown partway through the search, so a
            // half-finished search still ends with the sprite fallback when possible.
            if (baseMat == null)
            {
                var sh = Shader.Find("Sprites/Default");
                if (sh != null) baseMat = new Material(sh);
            }
            return baseMat;
        }

        /// <summary>
        /// Returns a new material on every call, so the caller owns it and must destroy it. Each
        /// property is set only if the shader has it, so one routine serves URP names (_BaseColor,
        /// _BaseMap, _Smoothness) and built-in names (_Color, _MainTex, _Glossiness).
        /// </summary>
        internal static Material Mat(Color c, float glow)
        {
            var src = GetBase();
            var m = src != null ? new Material(src) : new Material(Shader.Find("Sprites/Default"));
            try
            {
                // Flat color parts, no textures to tile.
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", null);
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", null);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.35f);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.45f);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.45f);
                // Color times float scales every channel, alpha included. For example, glow 3 on
                // pure red gives an emission of (3, 0, 0), which is brighter than the base color.
                if (glow > 0f && m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", c * glow);
                }
            }
            catch { /* keep what we have */ }
            return m;
        }

        internal static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale,
            Color c, float glow)
        {
            var go = GameObject.CreatePrimitive(type);
            var col = go.GetComponent<Collider>();
            // DestroyImmediate removes the collider at once, whereas Destroy waits until the end
            // of the frame. This keeps the new part out of physics queries made in the same frame.
            if (col != null) UnityEngine.Object.DestroyImmediate(col);
            // Passing false keeps the local transform values, so pos and scale below are measured
            // in the parent's space.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            var r = go.GetComponent<Renderer>();
            if (r != null)
            {
                r.sharedMaterial = Mat(c, glow);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            return go;
        }

        // ---- tracers and impacts ----

        internal static void Tracer(Vector3 a, Vector3 b, Color c, float width, float life)
        {
            try
            {
                // The line runs from a to b in world space and tapers to 40% of its width at b.
                var go = new GameObject("ArcTracer");
                var lr = go.AddComponent<LineRenderer>();
                lr.positionCount = 2;
                lr.SetPosition(0, a);
                lr.SetPosition(1, b);
                lr.startWidth = width;
                lr.endWidth = width * 0.4f;
                lr.sharedMaterial = Mat(c, 3f);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // The tracer and its material remove themselves after life seconds.
                UnityEngine.Object.Destroy(go, life);
                // Destroying the GameObject does not free a material created with new Material, so
                // the material needs its own timed Destroy.
                UnityEngine.Object.Destroy(lr.sharedMaterial, life);
            }
            catch (Exception e) { Extras.LogOnce("Tracer", e); }
        }

        internal static void Puff(Vector3 pos, Color c, float size)
        {
            try
            {
                // The sphere is not parented, so its position and scale are in world space.
                var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                var col = go.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.DestroyImmediate(col);
                go.transform.position = pos;
                // Starts at 30% of size, which is the same value PuffFx's Lerp begins at, so the
                // first frame does not jump.
                go.transform.localScale = Vector3.one * size * 0.3f;
                var r = go.GetComponent<Renderer>();
                r.sharedMaterial = Mat(c, 4f);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var fx = go.AddComponent<PuffFx>();
                fx.Size = size;
            }
            catch (Exception e) { Extras.LogOnce("Puff", e); }
        }

        // ---- sounds, synthesized ----

        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Renders seconds × 44100 mono samples of f(time, noise), where noise is uniform in [-1,
        /// 1), and clamps each sample to [-1, 1]. The check against null rebuilds a cached clip
        /// that has been destroyed. For example, 0.25 s gives 11025 samples.
        /// </summary>
        static AudioClip Clip(string name, float seconds, Func<float, float, float> f)
        {
            AudioClip cached;
            if (clips.TryGetValue(name, out cached) && cached != null) return cached;
            const int rate = 44100;
            // The cast truncates: 0.08 s × 44100 gives 3528 samples.
            int n = (int)(rate * seconds);
            var data = new float[n];
            // Seeding from the name makes each kind reuse the same noise sequence for as long as
            // the string hash stays the same.
            var rng = new System.Random(name.GetHashCode());
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                data[i] = Mathf.Clamp(f(t, noise), -1f, 1f);
            }
            // The clip is created with streaming turned off, and SetData then fills it with the
            // whole buffer.
            var clip = AudioClip.Create(name, n, 1, rate, false);
            clip.SetData(data, 0);
            clips[name] = clip;
            return clip;
        }

        /// <summary>
        /// Matches kind against fixed names; an unknown kind leaves clip null and plays nothing.
        /// Most formulas mix decaying noise with a decaying sine, where 6.2832 ≈ 2π turns the next
        /// number into a frequency in Hz (140 Hz for the pistol). Once a clip is cached, its lambda
        /// is ignored.
        /// </summary>
        internal static void Sound(string kind, Vector3 pos, float volume)
        {
            try
            {
                AudioClip clip = null;
                if (kind == "pistol")
                    clip = Clip(kind, 0.25f, (t, nz) =>
                        nz * Mathf.Exp(-t * 40f) * 0.8f + Mathf.Sin(6.2832f * 140 * t) * Mathf.Exp(-t * 28f) * 0.6f);
                else if (kind == "shotgun")
                    clip = Clip(kind, 0.45f, (t, nz) =>
                        nz * Mathf.Exp(-t * 14f) * 0.9f + Mathf.Sin(6.2832f * 70 * t) * Mathf.Exp(-t * 12f) * 0.7f);
                else if (kind == "laser")
                    clip = Clip(kind, 0.30f, (t, nz) =>
                        Mathf.Sin(6.2832f * (1100 - 2200 * t) * t) * Mathf.Exp(-t * 9f) * 0.6f);
                else if (kind == "hit")
                    clip = Clip(kind, 0.08f, (t, nz) => nz * Mathf.Exp(-t * 60f) * 0.6f);
                else if (kind == "boom")
                    clip = Clip(kind, 0.7f, (t, nz) =>
                        nz * Mathf.Exp(-t * 6f) * 0.8f + Mathf.Sin(6.2832f * 55 * t) * Mathf.Exp(-t * 5f) * 0.6f);
                else if (kind == "reload")
                    clip = Clip(kind, 0.12f, (t, nz) =>
                        (Mathf.Sin(6.2832f * 900 * t) * 0.3f + nz * 0.3f) * Mathf.Exp(-t * 35f));

                // PlayClipAtPoint creates a temporary AudioSource at pos, which Unity removes once
                // the clip has finished.
                if (clip != null)
                    AudioSource.PlayClipAtPoint(clip, pos, volume);
            }
            catch (Exception e) { Extras.LogOnce("Sound", e); }
        }
    }

    /// <summary>
    /// Grows from 30% to full size over 0.3 s, then destroys its object and its material.
    /// </summary>
    internal sealed class PuffFx : MonoBehaviour
    {
        /// <summary>
        /// Final world scale of the puff; Puff sets it.
        /// </summary>
        internal float Size = 1f;
        float t;
        void Update()
        {
            t += Time.deltaTime;
            // Mathf.Lerp clamps f to 1, so the scale never goes past Size. For example, at t =
            // 0.15 s f is 0.5 and the scale is Size × 0.65.
            float f = t / 0.3f;
            transform.localScale = Vector3.one * Size * Mathf.Lerp(0.3f, 1f, f);
            // The material was made by Mat just for this puff, so it is destroyed together with
            // the object.
            if (f >= 1f) { Destroy(GetComponent<Renderer>().sharedMaterial); Destroy(gameObject); }
        }
    }
}
