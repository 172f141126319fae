// Stand-in for UnityEngine's physics (colliders, Rigidbody, queries, contacts); not Unity.
using System.Collections.Generic;
using System.Linq;
using static System.MathF;

namespace UnityEngine
{
    /// <summary>
    /// UseGlobal always lets triggers through here. Unity follows Physics.queriesHitTriggers
    /// instead, which is true by default but can be turned off, and this stub has no such setting.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore }
    public enum ForceMode { Acceleration }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct Ray
    {
        Vector3 dir;
        public Vector3 origin;
        public Vector3 direction { get => dir; set => dir = value.normalized; }
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; dir = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public struct ContactPoint { public Vector3 point, normal; }

    // What one side of a contact is told about the other side.
    public class Collision
    {
        public Collider collider;
        public ContactPoint[] contacts;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal abstract Physics.Shape GetShape();
        internal static Vector3 Abs(Vector3 v) => new Vector3(System.MathF.Abs(v.x), System.MathF.Abs(v.y), System.MathF.Abs(v.z));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Physics.Shape GetShape()
        {
            var s = Abs(transform.lossyScale);
            var c = transform.TransformPoint(center);
            return new Physics.Shape { a = c, b = c, r = radius * Max(s.x, Max(s.y, s.z)) };
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1; // 0 x, 1 y, 2 z
        internal override Physics.Shape GetShape()
        {
            var s = Abs(transform.lossyScale);
            var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float across = direction == 0 ? Max(s.y, s.z) : direction == 2 ? Max(s.x, s.y) : Max(s.x, s.z);
            float r = radius * across, half = Max(0f, height * along / 2f - r);
            var c = transform.TransformPoint(center);
            var w = transform.rotation * axis;
            return new Physics.Shape { a = c - w * half, b = c + w * half, r = r };
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Physics.Shape GetShape()
        {
            var s = transform.lossyScale;
            var h = Abs(new Vector3(size.x * s.x, size.y * s.y, size.z * s.z)) * 0.5f;
            return new Physics.Shape { box = true, a = transform.TransformPoint(center), q = transform.rotation, h = h };
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// angularVelocity is stored but Simulate never applies it, so bodies here never rotate.
        /// Unity integrates it, and contacts add spin there too.
        /// </summary>
        public Vector3 velocity, angularVelocity;
        public bool useGravity = true, isKinematic, detectCollisions = true;

        // Applied at once: src calls it from FixedUpdate, before the physics step.
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            velocity += force * Time.fixedDeltaTime;
        }
    }

    public static class Physics
    {
        const float Skin = 0.001f;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        static (Collider, Collider) Key(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);

        /// <summary>
        /// Empty here, because GetShape reads each collider's transform whenever a query or
        /// Simulate runs, so a moved object is seen at once. In Unity this call pushes pending
        /// Transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) ignored.Add(Key(collider1, collider2));
            else ignored.Remove(Key(collider1, collider2));
        }

        // Live, active (World's list), enabled colliders that the mask and trigger rule let through.
        static IEnumerable<Collider> Query(int mask, QueryTriggerInteraction q) =>
            global::StandIn.World.LiveComponents<Collider>().Where(c => c && c.enabled
                && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Query(layerMask, queryTriggerInteraction).Where(c => c.GetShape().SD(position, out _) <= radius).ToArray();

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (var h in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        static IEnumerable<RaycastHit> Cast(Vector3 o, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            if (dir.sqrMagnitude < 1e-12f) yield break;
            dir = dir.normalized;
            foreach (var c in Query(mask, q))
                if (c.GetShape().Ray(o, dir, out float t, out Vector3 n) && t <= max)
                    yield return new RaycastHit { point = o + dir * t, normal = n, distance = t, collider = c };
        }

        // Called by the World once per frame after the FixedUpdate pass.
        internal static void Simulate(float dt)
        {
            // Only non-kinematic bodies move, and only Enter messages are sent. Unlike Unity,
            // there is no OnCollisionStay/Exit or OnTriggerStay/Exit. A kinematic Rigidbody
            // crossing a static trigger raises no OnTriggerEnter here, where Unity sends one.
            // Bodies also have no mass or drag.
            var all = global::StandIn.World.LiveComponents<Collider>().Where(c => c && c.enabled)
                .Select(c => (c, rb: c.attachedRigidbody)).Where(e => !e.rb || e.rb.detectCollisions).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            var events = new List<(GameObject, string, object)>();
            foreach (var rb in global::StandIn.World.LiveComponents<Rigidbody>().ToArray())
            {
                if (!rb || rb.isKinematic) continue;
                if (rb.useGravity) rb.velocity += gravity * dt;
                var root = rb.transform.root;
                var mine = rb.detectCollisions ? all.Where(e => e.rb == rb).Select(e => e.c).ToArray() : new Collider[0];
                var others = all.Where(e => e.c.transform.root != root).Select(e => e.c).ToArray();
                // Substeps keep a fast body from passing through thin colliders.
                float size = mine.Length == 0 ? 1f : mine.Min(c => c.GetShape().Size);
                int steps = System.Math.Clamp((int)Ceiling(rb.velocity.magnitude * dt / Max(0.05f, size / 2f)), 1, 20);
                for (int s = 0; s < steps; s++)
                {
                    rb.transform.position += rb.velocity * (dt / steps);
                    foreach (var c in mine)
                        foreach (var o in others)
                        {
                            var k = Key(c, o);
                            if (ignored.Contains(k) || !Contact(c.GetShape(), o.GetShape(), out var p, out var n, out float depth)) continue;
                            bool trigger = c.isTrigger || o.isTrigger;
                            if (!trigger)
                            {
                                // Push out of the other collider and drop the velocity into it (stop or slide).
                                if (depth > 0f) rb.transform.position += n * depth;
                                // Only the velocity component into the other collider is removed,
                                // with no bounce or friction. Unity's default material has
                                // friction, so a body that would slow down there keeps sliding
                                // here.
                                float vn = Vector3.Dot(rb.velocity, n);
                                if (vn < 0f) rb.velocity -= n * vn;
                            }
                            if (!now.Add(k) || touching.Contains(k)) continue;
                            if (trigger)
                            {
                                events.Add((rb.gameObject, "OnTriggerEnter", o));
                                events.Add((o.gameObject, "OnTriggerEnter", c));
                            }
                            else
                            {
                                events.Add((rb.gameObject, "OnCollisionEnter", new Collision { collider = o, contacts = new[] { new ContactPoint { point = p, normal = n } } }));
                                events.Add((o.gameObject, "OnCollisionEnter", new Collision { collider = c, contacts = new[] { new ContactPoint { point = p, normal = -n } } }));
                            }
                        }
                }
            }
            touching = now;
            foreach (var (go, message, arg) in events)
                if (go) global::StandIn.World.SendMessage(go, message, arg);
        }

        // Contact of mover c with o: a point on the surface, the normal pointing from o toward c, and the overlap.
        static bool Contact(Shape c, Shape o, out Vector3 point, out Vector3 normal, out float depth)
        {
            point = normal = default; depth = 0f;
            if (Vector3.Distance(c.Mid, o.Mid) > c.Reach + o.Reach + Skin) return false;
            if (!c.box) return Touch(c, o, out point, out normal, out depth);
            // Unlike Unity, two BoxColliders here pass through each other and send no message.
            if (o.box) return false; // box against box is not modelled
            bool hit = Touch(o, c, out point, out normal, out depth);
            normal = -normal;
            return hit;
        }

        // s is a sphere/capsule: find the point of its axis deepest in o (o's signed distance is convex).
        static bool Touch(Shape s, Shape o, out Vector3 point, out Vector3 normal, out float depth)
        {
            float lo = 0f, hi = 1f;
            if ((s.b - s.a).sqrMagnitude > 1e-12f)
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (o.SD(s.At(m1), out _) < o.SD(s.At(m2), out _)) hi = m2; else lo = m1;
                }
            var p = s.At((lo + hi) / 2f);
            float d = o.SD(p, out normal);
            depth = s.r - d;
            point = p - normal * d;
            return d < s.r + Skin;
        }

        // A collider in world space: a segment a-b with radius r (sphere when a == b), or an oriented box
        // centred at a with rotation q and half extents h.
        internal struct Shape
        {
            const float Eps = 1e-4f; // a ray starting on the surface and heading in still hits
            public bool box;
            public Vector3 a, b, h;
            public float r;
            public Quaternion q;

            public Vector3 Mid => box ? a : (a + b) * 0.5f;
            public float Reach => box ? h.magnitude : Vector3.Distance(a, b) / 2f + r;
            public float Size => box ? Min(h.x, Min(h.y, h.z)) : r;
            public Vector3 At(float t) => a + (b - a) * t;

            Vector3 OnSeg(Vector3 p)
            {
                var d = b - a;
                float dd = Vector3.Dot(d, d);
                return dd < 1e-12f ? a : a + d * System.Math.Clamp(Vector3.Dot(p - a, d) / dd, 0f, 1f);
            }

            static float C(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
            static Vector3 Axis(int i, float s) => new Vector3(i == 0 ? s : 0f, i == 1 ? s : 0f, i == 2 ? s : 0f);

            // Signed distance from p to the surface (negative inside), with the outward normal there.
            public float SD(Vector3 p, out Vector3 n)
            {
                if (!box)
                {
                    var d = p - OnSeg(p);
                    float m = d.magnitude;
                    n = m > 1e-6f ? d / m : Vector3.up;
                    return m - r;
                }
                var l = Quaternion.Inverse(q) * (p - a);
                var cl = new Vector3(System.Math.Clamp(l.x, -h.x, h.x), System.Math.Clamp(l.y, -h.y, h.y), System.Math.Clamp(l.z, -h.z, h.z));
                var off = l - cl;
                float dist = off.magnitude;
                if (dist > 0f) { n = q * (off / dist); return dist; }
                int k = 0;
                for (int i = 1; i < 3; i++) if (Abs(C(l, i)) - C(h, i) > Abs(C(l, k)) - C(h, k)) k = i;
                n = q * Axis(k, C(l, k) < 0f ? -1f : 1f);
                return Abs(C(l, k)) - C(h, k);
            }

            // First entry of a ray (unit v) into the shape; a ray starting inside does not hit it.
            public bool Ray(Vector3 o, Vector3 v, out float t, out Vector3 n)
            {
                t = float.PositiveInfinity; n = default;
                if (box)
                {
                    var iq = Quaternion.Inverse(q);
                    Vector3 lo = iq * (o - a), lv = iq * v;
                    float near = float.NegativeInfinity, far = float.PositiveInfinity;
                    int axis = -1;
                    for (int i = 0; i < 3; i++)
                    {
                        float p = C(lo, i), d = C(lv, i), e = C(h, i);
                        if (Abs(d) < 1e-9f) { if (Abs(p) > e) return false; continue; }
                        float t1 = (-e - p) / d, t2 = (e - p) / d;
                        if (Min(t1, t2) > near) { near = Min(t1, t2); axis = i; }
                        far = Min(far, Max(t1, t2));
                    }
                    if (axis < 0 || near < -Eps || near > far) return false;
                    t = Max(near, 0f);
                    n = q * Axis(axis, C(lv, axis) > 0f ? -1f : 1f);
                    return true;
                }
                if (SD(o, out _) < -Eps) return false;
                Sphere(a, o, v, ref t, ref n);
                var sd = b - a;
                float dd = Vector3.Dot(sd, sd);
                if (dd > 1e-12f)
                {
                    Sphere(b, o, v, ref t, ref n);
                    // The side of the cylinder between the two end spheres.
                    var m = o - a;
                    var vp = v - sd * (Vector3.Dot(v, sd) / dd);
                    var mp = m - sd * (Vector3.Dot(m, sd) / dd);
                    float A = Vector3.Dot(vp, vp), B = Vector3.Dot(mp, vp), Cc = Vector3.Dot(mp, mp) - r * r;
                    float disc = B * B - A * Cc;
                    if (A > 1e-12f && disc >= 0f)
                    {
                        float tc = (-B - Sqrt(disc)) / A;
                        float s = Vector3.Dot(m + v * tc, sd) / dd;
                        if (tc >= -Eps && tc < t && s >= 0f && s <= 1f) { t = Max(tc, 0f); n = (mp + vp * t) / r; }
                    }
                }
                return t < float.PositiveInfinity;
            }

            void Sphere(Vector3 c, Vector3 o, Vector3 v, ref float best, ref Vector3 n)
            {
                var m = o - c;
                float bb = Vector3.Dot(m, v), disc = bb * bb - (Vector3.Dot(m, m) - r * r);
                if (disc < 0f) return;
                float t = -bb - Sqrt(disc);
                if (t >= -Eps && t < best) { best = Max(t, 0f); n = (m + v * best) / r; }
            }
        }
    }
}
