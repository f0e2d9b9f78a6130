// Stand-in for the Unity engine's physics and navigation: colliders as world boxes, rigidbodies moved by
// a plain physics step, ray and sphere casts, and a navmesh made of the walkable tops of static boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity physics with every collider reduced to the world axis-aligned box around it,
    /// so spheres, capsules and rotated boxes are hit and pushed by that box rather than by their
    /// true shape; rigidbodies only take gravity and are pushed out of static colliders, never out
    /// of one another or out of other bodies.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>Half size in local space, before the transform's scale.</summary>
        internal abstract Vector3 LocalExtents { get; }
        internal abstract Vector3 LocalCenter { get; }
        /// <summary>The world box around the collider.</summary>
        public Bounds bounds
        {
            get
            {
                Vector3 e = Vector3.Scale(LocalExtents, transform.lossyScale);
                Quaternion q = transform.rotation;
                Vector3 ax = q * Vector3.right, ay = q * Vector3.up, az = q * Vector3.forward;
                Vector3 w = new Vector3(
                    Math.Abs(ax.x) * Math.Abs(e.x) + Math.Abs(ay.x) * Math.Abs(e.y) + Math.Abs(az.x) * Math.Abs(e.z),
                    Math.Abs(ax.y) * Math.Abs(e.x) + Math.Abs(ay.y) * Math.Abs(e.y) + Math.Abs(az.y) * Math.Abs(e.z),
                    Math.Abs(ax.z) * Math.Abs(e.x) + Math.Abs(ay.z) * Math.Abs(e.y) + Math.Abs(az.z) * Math.Abs(e.z));
                return new Bounds(transform.TransformPoint(LocalCenter), w * 2f);
            }
        }
        internal bool Live => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Vector3 LocalExtents => size * 0.5f;
        internal override Vector3 LocalCenter => center;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Vector3 LocalExtents => Vector3.one * radius;
        internal override Vector3 LocalCenter => center;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Vector3 LocalExtents
        {
            get
            {
                Vector3 e = Vector3.one * radius;
                float h = Math.Max(height * 0.5f, radius);
                if (direction == 0) e.x = h; else if (direction == 1) e.y = h; else e.z = h;
                return e;
            }
        }
        internal override Vector3 LocalCenter => center;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public bool useGravity = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        static IEnumerable<Collider> Colliders(QueryTriggerInteraction q) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.Live && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        /// <summary>Static solid colliders: no rigidbody, not a trigger.</summary>
        internal static IEnumerable<Collider> Static() =>
            Colliders(QueryTriggerInteraction.Ignore).Where(c => c.attachedRigidbody == null);

        /// <summary>A ray (radius 0) or a swept sphere against one collider's box, grown by the radius.</summary>
        static bool Cast(Collider c, Vector3 o, Vector3 dir, float radius, float max, out RaycastHit hit)
        {
            hit = default;
            Bounds b = c.bounds;
            // A sphere cast is taken as a ray against the box grown by the radius on every axis,
            // so unlike Unity it also hits the box's corners and edges slightly early.
            b.extents += Vector3.one * radius;
            if (b.Contains(o))
            {
                // A ray that starts inside a collider does not see it; a sphere cast reports distance 0.
                if (radius <= 0f) return false;
                // A sphere that starts overlapping gets its own origin as the hit point, where
                // Unity gives the zero vector.
                hit = new RaycastHit { point = o, normal = -dir, distance = 0f, collider = c };
                return true;
            }
            float tmin = 0f, tmax = max;
            Vector3 n = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                float od = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
                float dd = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
                float lo = axis == 0 ? b.min.x : axis == 1 ? b.min.y : b.min.z;
                float hi = axis == 0 ? b.max.x : axis == 1 ? b.max.y : b.max.z;
                if (Math.Abs(dd) < 1e-8f) { if (od < lo || od > hi) return false; continue; }
                float t1 = (lo - od) / dd, t2 = (hi - od) / dd;
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tmin)
                {
                    tmin = t1;
                    n = new Vector3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0);
                }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            hit = new RaycastHit { distance = tmin, normal = n, point = o + dir * tmin - n * radius, collider = c };
            return true;
        }

        static RaycastHit[] CastAll(Vector3 o, Vector3 dir, float radius, float max, QueryTriggerInteraction q)
        {
            dir = dir.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(q))
                if (Cast(c, o, dir, radius, max, out var h)) hits.Add(h);
            return hits.ToArray();
        }

        static bool First(RaycastHit[] hits, out RaycastHit hit)
        {
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        /// <summary>
        /// layerMask is ignored by every query here, unlike Unity, which only reports colliders on
        /// layers in the mask.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            CastAll(origin, direction, 0f, maxDistance, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            First(CastAll(origin, direction, 0f, maxDistance, q), out hit);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction q) =>
            Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, q);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            CastAll(origin, direction, radius, maxDistance, q);
        /// <summary>As in Unity, the single cast does not report colliders that the sphere starts in.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            First(CastAll(origin, direction, radius, maxDistance, q).Where(h => h.distance > 0f).ToArray(), out hit);

        /// <summary>
        /// The physics step: gravity, the body moved by its velocity, then pushed out of static solid
        /// colliders along the shallowest axis, its velocity into them dropped.
        /// </summary>
        internal static void Step(float dt)
        {
            var solids = Static().ToList();
            foreach (var rb in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (rb.useGravity) rb.linearVelocity += gravity * dt;
                rb.position += rb.linearVelocity * dt;
                var own = rb.GetComponentsInChildren<Collider>(false).Where(c => c.Live && !c.isTrigger).ToList();
                foreach (var body in own)
                    foreach (var s in solids)
                    {
                        Bounds a = body.bounds, b = s.bounds;
                        float px = Math.Min(a.max.x - b.min.x, b.max.x - a.min.x);
                        float py = Math.Min(a.max.y - b.min.y, b.max.y - a.min.y);
                        float pz = Math.Min(a.max.z - b.min.z, b.max.z - a.min.z);
                        if (px <= 0f || py <= 0f || pz <= 0f) continue;
                        Vector3 v = rb.linearVelocity;
                        if (py <= px && py <= pz)
                        {
                            float s1 = a.center.y > b.center.y ? 1f : -1f;
                            rb.position += new Vector3(0f, py * s1, 0f);
                            if (v.y * s1 < 0f) v.y = 0f;
                        }
                        else if (px <= pz)
                        {
                            float s1 = a.center.x > b.center.x ? 1f : -1f;
                            rb.position += new Vector3(px * s1, 0f, 0f);
                            if (v.x * s1 < 0f) v.x = 0f;
                        }
                        else
                        {
                            float s1 = a.center.z > b.center.z ? 1f : -1f;
                            rb.position += new Vector3(0f, 0f, pz * s1);
                            if (v.z * s1 < 0f) v.z = 0f;
                        }
                        rb.linearVelocity = v;
                    }
            }
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The nearest point on the walkable top of a static solid box within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            bool found = false;
            float best = maxDistance;
            foreach (var c in Physics.Static())
            {
                if (!(c is BoxCollider)) continue;
                Bounds b = c.bounds;
                Vector3 p = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x, b.max.x), b.max.y, Mathf.Clamp(sourcePosition.z, b.min.z, b.max.z));
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= best) { best = d; found = true; hit = new NavMeshHit { position = p, distance = d }; }
            }
            return found;
        }
    }

    /// <summary>Moves straight toward its destination on the navmesh at its speed and acceleration.</summary>
    public class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// angularSpeed, radius and height are never read: the agent walks straight at its
        /// destination with no path around obstacles and faces its velocity at once, unlike Unity,
        /// which plans a path and turns at angularSpeed.
        /// </summary>
        public float speed = 3.5f, acceleration = 8f, angularSpeed = 120f, stoppingDistance, radius = 0.5f, height = 2f;
        public bool updateRotation = true;
        public Vector3 destination;
        public Vector3 velocity;
        bool hasPath;

        public bool isOnNavMesh => NavMesh.SamplePosition(transform.position, out _, 0.5f, NavMesh.AllAreas);
        public bool SetDestination(Vector3 target)
        {
            destination = target;
            hasPath = true;
            return isOnNavMesh;
        }

        internal void Move(float dt)
        {
            if (!enabled || !isOnNavMesh) return;
            Vector3 to = destination - transform.position;
            to.y = 0f;
            Vector3 want = hasPath && to.magnitude > stoppingDistance ? to.normalized * speed : Vector3.zero;
            velocity = Vector3.MoveTowards(velocity, want, acceleration * dt);
            Vector3 p = transform.position + velocity * dt;
            if (NavMesh.SamplePosition(p, out var h, 1f, NavMesh.AllAreas)) p = h.position;
            transform.position = p;
            if (updateRotation && velocity.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(velocity);
        }
    }
}
