// Stand-in for the Unity engine's objects: Object with Unity's null rule, GameObject, Component, Transform,
// Behaviour and MonoBehaviour with its messages found by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public string name;
        public HideFlags hideFlags;

        public int GetInstanceID() => id;
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        /// <summary>Unity's null rule: a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => ReferenceEquals(this, o) || o == null && destroyed;
        public override int GetHashCode() => id;
        /// <summary>
        /// Gives the name alone, while Unity's Object.ToString appends the type in parentheses.
        /// </summary>
        public override string ToString() => name;

        public static void Destroy(Object o) => Destroy(o, 0f);
        /// <summary>Destroys at the end of the frame, or after t seconds.</summary>
        public static void Destroy(Object o, float t) { if (!Dead(o)) Engine.pendingDestroy.Add((o, Time.time + t)); }
        public static void DestroyImmediate(Object o) => Engine.DestroyNow(o);
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            // An object under a parent marks its root as kept; Unity only accepts root objects and
            // warns otherwise.
            if (go != null) go.transform.root.gameObject.kept = true;
        }
        /// <summary>
        /// The sort mode is ignored. Results come in the creation order of the objects, then of
        /// their components, while Unity sorts by instance ID when InstanceID is asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        bool active = true;
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            Engine.objects.Add(this);
            AddComponent<Transform>();
        }
        public GameObject() : this("New Game Object") { }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag: no OnEnable, OnDisable or delayed Awake is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            // The name is copied once, so renaming the object later leaves the component's name
            // behind; in Unity a component's name is always its object's.
            c.name = name;
            components.Add(c);
            // Awake runs at once even on an inactive object; Unity delays it until the object
            // becomes active.
            if (c is MonoBehaviour mb) Engine.Added(mb);
            return c;
        }
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool inactive, List<T> list)
        {
            if (!inactive && !t.gameObject.activeSelf) return;
            list.AddRange(t.gameObject.components.Where(c => !c.destroyed).OfType<T>());
            foreach (var child in t.children) Collect(child, inactive, list);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
            // No MeshFilter is added, unlike Unity's primitives.
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: changing it sends no OnEnable or OnDisable, unlike Unity's property.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
        }
        public void Rotate(float x, float y, float z, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(x, y, z);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }
    }

    /// <summary>
    /// The engine's loop, driven by the host: one Frame() is the host's input, fixed steps with physics,
    /// Update, the agents, rendering, OnGUI and the frame's destroys.
    /// </summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<(Object obj, float due)> pendingDestroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static float fixedTime;

        /// <summary>What each camera rendered this frame: the picture.</summary>
        public static readonly List<Shot> Picture = new List<Shot>();
        /// <summary>The GUI labels of this frame.</summary>
        public static readonly List<Label> Labels = new List<Label>();
        /// <summary>Sounds played since the host last cleared the list.</summary>
        public static readonly List<PlayedSound> Sounds = new List<PlayedSound>();

        public static IEnumerable<GameObject> Objects => objects.Where(o => !o.destroyed);

        static MethodInfo Message(Type t, string name)
        {
            if (messages.TryGetValue((t, name), out var m)) return m;
            for (Type s = t; s != null && m == null && s != typeof(MonoBehaviour); s = s.BaseType)
                m = s.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(t, name)] = m;
        }
        static void Send(MonoBehaviour b, string name)
        {
            MethodInfo m = Message(b.GetType(), name);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Engine] " + b.GetType().Name + "." + name + ": " + e.InnerException); }
        }
        static void SendAll(string name)
        {
            foreach (var b in behaviours.ToArray())
                if (b.isActiveAndEnabled) Send(b, name);
        }

        internal static void Added(MonoBehaviour b)
        {
            behaviours.Add(b);
            Send(b, "Awake");
        }

        /// <summary>Runs one frame at 60 a second.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = FrameTime;
            Time.time += FrameTime;
            InputSystem.Keyboard.current.BeginFrame();
            InputSystem.Mouse.current.BeginFrame();
            foreach (var b in behaviours.ToArray())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            while (fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                fixedTime += Time.fixedDeltaTime;
                // Time.time stays at the frame's time during fixed steps; in Unity it reads the
                // fixed time inside FixedUpdate.
                Time.deltaTime = Time.fixedDeltaTime;
                SendAll("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                InputSystem.Keyboard.current.EndFixedStep();
            }
            Time.deltaTime = FrameTime;
            SendAll("Update");
            foreach (var a in Object.FindObjectsByType<AI.NavMeshAgent>(FindObjectsSortMode.None)) a.Move(FrameTime);
            Render();
            Labels.Clear();
            // OnGUI is sent once a frame; Unity sends it once per GUI event, usually more than
            // once a frame.
            SendAll("OnGUI");
            foreach (var d in pendingDestroy.ToArray())
                if (d.due <= Time.time + 1e-5f) { pendingDestroy.Remove(d); DestroyNow(d.obj); }
        }

        /// <summary>Runs frames for the given seconds.</summary>
        public static void Run(float seconds)
        {
            for (int i = 0, n = (int)Math.Round(seconds / FrameTime); i < n; i++) Frame();
        }

        static void Render()
        {
            Picture.Clear();
            bool pipeline = Rendering.GraphicsSettings.currentRenderPipeline != null;
            foreach (var cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                if (!cam.isActiveAndEnabled) continue;
                if (pipeline) Rendering.RenderPipelineManager.Begin(cam);
                else Camera.onPreCull?.Invoke(cam);
                Picture.Add(new Shot(cam.name, cam.transform.position, cam.transform.forward, cam.cullingMask));
                if (pipeline) Rendering.RenderPipelineManager.End(cam);
                else Camera.onPostRender?.Invoke(cam);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray()) DestroyNow(c);
                go.transform.parent?.children.Remove(go.transform);
                go.destroyed = true;
                objects.Remove(go);
                return;
            }
            if (o is MonoBehaviour b)
            {
                // Only OnDestroy is sent; Unity sends OnDisable to an enabled behaviour first.
                Send(b, "OnDestroy");
                behaviours.Remove(b);
            }
            o.destroyed = true;
            if (o is Component comp && !(o is Transform)) comp.gameObject.components.Remove(comp);
        }

        /// <summary>A new scene: every root object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void LoadScene()
        {
            foreach (var go in objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.kept) DestroyNow(go);
        }

        /// <summary>The game quits: every object is destroyed.</summary>
        public static void Quit()
        {
            // No OnApplicationQuit is sent before the objects are destroyed, unlike Unity.
            foreach (var go in objects.ToArray())
                if (!go.destroyed && go.transform.parent == null) DestroyNow(go);
        }
    }

    public struct Shot
    {
        public string camera;
        public Vector3 position, direction;
        public int cullingMask;
        public Shot(string camera, Vector3 position, Vector3 direction, int cullingMask)
        {
            this.camera = camera; this.position = position; this.direction = direction; this.cullingMask = cullingMask;
        }
        public override string ToString() => camera + " at " + position + " looking " + direction + " mask 0x" + cullingMask.ToString("X8");
    }
}
