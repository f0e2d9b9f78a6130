// Stand-in for the Unity engine's cameras, render pipeline hooks, shaders, materials, renderers, GUI,
// screen, cursor and audio. Nothing is drawn: each camera's pose and mask at render time is the picture.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity rendering, GUI and audio with no output: GUI.Label and
    /// AudioSource.PlayClipAtPoint only record into Engine.Labels and Engine.Sounds, ignoring the
    /// style, and Shader.Find knows only the three listed shaders and returns a new instance on
    /// each call.
    /// </summary>
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPostRender;
        public int cullingMask = -1;
        public CameraType cameraType = CameraType.Game;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.isActiveAndEnabled && c.tag == "MainCamera") return c;
                return null;
            }
        }
    }

    public static class LayerMask
    {
        // The game's layers by index.
        static readonly string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "PlayerVisualsLocal", "Enemy" };
        /// <summary>
        /// Layer names come from this fixed table, not from the project's settings.
        /// </summary>
        public static int NameToLayer(string name) => Array.IndexOf(layers, name);
    }

    public class Texture : Object { }

    public class Shader : Object
    {
        internal string[] properties;
        /// <summary>
        /// Always true here, whatever the shader.
        /// </summary>
        public bool isSupported => true;
        static readonly Dictionary<string, string[]> builtIn = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseColor", "_BaseMap", "_Metallic", "_Smoothness", "_EmissionColor" },
        };
        public static Shader Find(string name) =>
            builtIn.TryGetValue(name, out var p) ? new Shader { name = name, properties = p } : null;
    }

    public class Material : Object
    {
        public Shader shader;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public Material(Material source) : this(source.shader)
        {
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }
        public bool HasProperty(string name) => shader != null && Array.IndexOf(shader.properties, name) >= 0;
        public void SetTexture(string name, Texture t) => values[name] = t;
        public void SetColor(string name, Color c) => values[name] = c;
        public void SetFloat(string name, float f) => values[name] = f;
        public void EnableKeyword(string k) => keywords.Add(k);
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : new Color(1f, 1f, 1f);
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
    }

    public class Renderer : Component
    {
        public bool receiveShadows = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public float startWidth, endWidth;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 p) => points[index] = p;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public struct Label
    {
        public Rect rect;
        public string text;
        public override string ToString() => rect + " \"" + text + "\"";
    }

    public static class GUI
    {
        public static void Label(Rect position, string text, GUIStyle style) => Engine.Labels.Add(new Label { rect = position, text = text });
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        internal float[] data;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] source, int offsetSamples)
        {
            Array.Copy(source, 0, data, offsetSamples, Math.Min(source.Length, data.Length - offsetSamples));
            return true;
        }
    }

    public struct PlayedSound
    {
        public AudioClip clip;
        public Vector3 position;
        public float volume;
        public override string ToString() => clip.name + " (" + clip.samples + " samples) at " + position + " volume " + volume.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    public class AudioSource : Behaviour
    {
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) =>
            Engine.Sounds.Add(new PlayedSound { clip = clip, position = position, volume = volume });
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public struct ScriptableRenderContext { }
    public class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline;
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;
        /// <summary>
        /// Handlers get a default context that has nothing to render into.
        /// </summary>
        internal static void Begin(Camera cam) => beginCameraRendering?.Invoke(default, cam);
        internal static void End(Camera cam) => endCameraRendering?.Invoke(default, cam);
    }
}
