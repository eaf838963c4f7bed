// Stand-in for the Unity engine: simple physics. Bodies are spheres; boxes are static or triggers, axis-aligned.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum CollisionDetectionMode { Discrete, Continuous }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool useGravity = true;
        public bool isKinematic;
        public Vector3 linearVelocity;
        /// <summary>
        /// Nothing in this stub turns a body by its angular velocity, unlike Unity.
        /// </summary>
        public Vector3 angularVelocity;
        /// <summary>
        /// Constraints are never read in this stub, so nothing is frozen; Unity applies them.
        /// </summary>
        public RigidbodyConstraints constraints;
        /// <summary>
        /// Ignored here, so fast bodies can pass through thin colliders in any mode.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force / mass * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                default: linearVelocity += force; break;
            }
        }
    }

    public abstract class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        public Vector3 center;
        public abstract Bounds bounds { get; }
        internal Rigidbody body => GetComponent<Rigidbody>();
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;

        internal float worldRadius
        {
            get { Vector3 s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); }
        }

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * worldRadius * 2);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = Vector3.Scale(size, transform.lossyScale);
                return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
    }

    public struct ContactPoint
    {
        public Vector3 point;
        public Vector3 normal;
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public ContactPoint[] contacts { get; internal set; }
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
        public Rigidbody rigidbody => collider.body;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider.transform;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>(new EitherOrder());

        // A contact is between two colliders, whichever of them is named first.
        sealed class EitherOrder : IEqualityComparer<(Collider, Collider)>
        {
            public bool Equals((Collider, Collider) p, (Collider, Collider) q) =>
                ReferenceEquals(p.Item1, q.Item1) && ReferenceEquals(p.Item2, q.Item2) ||
                ReferenceEquals(p.Item1, q.Item2) && ReferenceEquals(p.Item2, q.Item1);
            public int GetHashCode((Collider, Collider) p) => p.Item1.GetHashCode() ^ p.Item2.GetHashCode();
        }

        internal static void Reset() => touching.Clear();

        static List<Collider> Colliders() =>
            Engine.ActiveObjects().SelectMany(g => g.components).OfType<Collider>().Where(c => c.enabled).ToList();

        /// <summary>
        /// Only Enter messages are sent here; Unity also sends Stay and Exit for collisions and
        /// triggers.
        /// </summary>
        internal static void Step(float dt)
        {
            var colliders = Colliders();
            var now = new HashSet<(Collider, Collider)>(new EitherOrder());
            foreach (var rb in Engine.ActiveObjects().SelectMany(g => g.components).OfType<Rigidbody>().ToList())
            {
                if (rb.destroyed || rb.isKinematic) continue;
                if (rb.useGravity) rb.linearVelocity += gravity * dt;
                rb.transform.position += rb.linearVelocity * dt;
                var own = rb.GetComponent<SphereCollider>();
                if (own == null || !own.enabled) continue;
                foreach (var other in colliders)
                {
                    if (other.destroyed || own.destroyed || other.gameObject == rb.gameObject) continue;
                    var pair = ((Collider)own, other);
                    if (now.Contains(pair) || !Contact(own, other, out Vector3 normal, out float depth, out Vector3 point)) continue;
                    bool trigger = own.isTrigger || other.isTrigger;
                    if (trigger && depth <= 0) continue;
                    now.Add(pair);
                    bool isNew = !touching.Contains(pair);
                    if (trigger)
                    {
                        if (isNew)
                        {
                            Notify(own, "OnTriggerEnter", other);
                            Notify(other, "OnTriggerEnter", own);
                        }
                        continue;
                    }
                    Rigidbody ob = other.body;
                    bool shared = ob != null && !ob.isKinematic;
                    if (depth > 0)
                    {
                        rb.transform.position += normal * (shared ? depth / 2 : depth);
                        if (shared) ob.transform.position -= normal * (depth / 2);
                    }
                    float into = Vector3.Dot(rb.linearVelocity, normal);
                    if (into < 0) rb.linearVelocity -= normal * into;
                    if (shared)
                    {
                        float intoOther = Vector3.Dot(ob.linearVelocity, -normal);
                        if (intoOther < 0) ob.linearVelocity += normal * intoOther;
                    }
                    if (isNew)
                    {
                        Notify(own, "OnCollisionEnter", new Collision { collider = other, contacts = new[] { new ContactPoint { point = point, normal = normal } } });
                        Notify(other, "OnCollisionEnter", new Collision { collider = own, contacts = new[] { new ContactPoint { point = point, normal = -normal } } });
                    }
                }
            }
            touching = now;
        }

        static void Notify(Collider receiver, string message, object arg)
        {
            if (receiver.destroyed) return;
            foreach (var b in receiver.gameObject.components.OfType<MonoBehaviour>().ToList())
                if (b.enabled) Engine.Send(b, message, arg);
        }

        // Contact of a sphere with another collider: the normal points from the other toward the sphere. Touching
        // (depth down to -Skin) keeps a contact alive, so that a body resting on something stays in contact.
        const float Skin = 0.01f;

        static bool Contact(SphereCollider s, Collider other, out Vector3 normal, out float depth, out Vector3 point)
        {
            Vector3 c = s.bounds.center;
            float r = s.worldRadius;
            if (other is SphereCollider o)
            {
                Vector3 d = c - o.bounds.center;
                float dist = d.magnitude;
                normal = dist > 1e-6f ? d / dist : Vector3.up;
                depth = r + o.worldRadius - dist;
                point = c - normal * r;
                return depth > -Skin;
            }
            // A rotated box collides as its axis-aligned bounds here, not as the turned box Unity
            // uses.
            Bounds b = other.bounds;
            Vector3 min = b.min, max = b.max;
            Vector3 closest = new Vector3(Mathf.Clamp(c.x, min.x, max.x), Mathf.Clamp(c.y, min.y, max.y), Mathf.Clamp(c.z, min.z, max.z));
            Vector3 diff = c - closest;
            float distance = diff.magnitude;
            if (distance > 1e-6f)
            {
                normal = diff / distance;
                depth = r - distance;
                point = closest;
                return depth > -Skin;
            }
            // The centre is inside the box: leave by the nearest face.
            float[] gaps = { c.x - min.x, max.x - c.x, c.y - min.y, max.y - c.y, c.z - min.z, max.z - c.z };
            Vector3[] faces = { Vector3.left, Vector3.right, Vector3.down, Vector3.up, Vector3.back, Vector3.forward };
            int k = Array.IndexOf(gaps, gaps.Min());
            normal = faces[k];
            depth = r + gaps[k];
            point = c;
            return true;
        }

        /// <summary>
        /// A ray starting inside a collider hits it at distance 0 here; Unity's raycasts miss such
        /// a collider.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) =>
            SphereCastAll(origin, 0f, direction, maxDistance);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance) =>
            SphereCastAll(origin, radius, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        /// <summary>
        /// The layer mask is ignored in this stub, unlike Unity, which skips colliders on layers
        /// outside it.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var col in Colliders())
            {
                if (col.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                float t;
                Vector3 normal;
                bool hit = col is SphereCollider s
                    ? RaySphere(origin, dir, s.bounds.center, s.worldRadius + radius, out t, out normal)
                    : RayBox(origin, dir, col.bounds, radius, out t, out normal);
                if (hit && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = col, distance = t, normal = normal, point = origin + dir * t - normal * radius });
            }
            return hits.ToArray();
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 normal)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), q = Vector3.Dot(m, m) - r * r;
            t = 0;
            normal = -d;
            if (q < 0) return true;
            float disc = b * b - q;
            if (disc <= 0 || b > 0) return false;
            t = -b - (float)Math.Sqrt(disc);
            normal = (o + d * t - c).normalized;
            return true;
        }

        static bool RayBox(Vector3 o, Vector3 d, Bounds b, float grow, out float t, out Vector3 normal)
        {
            Vector3 min = b.min - Vector3.one * grow, max = b.max + Vector3.one * grow;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = 0;
            t = 0;
            normal = -d;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f)
                {
                    if (os[i] <= mins[i] || os[i] >= maxs[i]) return false;
                    continue;
                }
                float t1 = (mins[i] - os[i]) / ds[i], t2 = (maxs[i] - os[i]) / ds[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                exit = Math.Min(exit, t2);
            }
            if (enter >= exit || exit <= 0) return false;
            if (enter <= 0) return true;
            t = enter;
            float sign = ds[axis] > 0 ? -1 : 1;
            normal = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            return true;
        }
    }
}
