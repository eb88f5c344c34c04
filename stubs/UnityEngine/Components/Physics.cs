// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Bodies keep what is set on them; position and rotation are the transform's. Of physics only the least
    // runs (World): a moving body with a sphere falls onto mesh colliders and reports its contacts.
    public sealed class Rigidbody : Component
    {
        public Rigidbody() { World.s_Bodies.Add(this); }

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        /// <summary>
        /// Returns the transform's position, unlike Unity, which adds the body's center-of-mass
        /// offset.
        /// </summary>
        public Vector3 worldCenterOfMass { get { return position; } }

        public Vector3 position
        {
            get { return transform != null ? transform.position : Vector3.zero; }
            set { if (transform != null) transform.position = value; }
        }
        public Quaternion rotation
        {
            get { return transform != null ? transform.rotation : Quaternion.identity; }
            set { if (transform != null) transform.rotation = value; }
        }

        /// <summary>
        /// Moves the transform at once, whereas Unity applies MovePosition during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector3 position) { this.position = position; }
        /// <summary>
        /// Empty, like the two methods below: forces, torques and sleeping have no effect here,
        /// while in Unity they change the body's motion or state.
        /// </summary>
        public void AddForce(Vector3 force) { }
        public void AddRelativeTorque(Vector3 torque, ForceMode mode) { }
        public void Sleep() { }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// A zero-size box at the object's position; SphereCollider does not override this, so its
        /// bounds are zero-size too, unlike Unity, which encloses the collider's shape.
        /// </summary>
        public virtual Bounds bounds { get { return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero); } }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds { get { return transform == null ? new Bounds(center, size) : BoundsUtil.Transform(new Bounds(center, size), transform); } }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    // Without a mesh of its own it takes the one its object shows (a mesh built at run time).
    public sealed class MeshCollider : Collider
    {
        public MeshCollider() { World.s_Meshes.Add(this); }
        public Mesh sharedMesh { get; set; }
        internal Mesh shape
        {
            get
            {
                if (sharedMesh != null) return sharedMesh;
                var filter = gameObject.FindComponent(typeof(MeshFilter)) as MeshFilter;
                return filter != null ? filter.sharedMesh : null;
            }
        }
    }

    // The least physics, after each FixedUpdate: moving bodies with a sphere fall under gravity and rest on
    // mesh colliders; a sphere meeting a mesh sends OnTriggerEnter/Exit (either is a trigger, any body) or
    // OnCollisionEnter/Exit (a moving body) to both objects, as the engine does.
    internal static class World
    {
        internal static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        internal static readonly List<MeshCollider> s_Meshes = new List<MeshCollider>();
        static readonly HashSet<KeyValuePair<Collider, Collider>> s_Contacts = new HashSet<KeyValuePair<Collider, Collider>>();

        internal static void Step(float dt)
        {
            s_Bodies.RemoveAll(b => b.m_Destroyed);
            s_Meshes.RemoveAll(m => m.m_Destroyed);
            var now = new HashSet<KeyValuePair<Collider, Collider>>();
            foreach (var body in s_Bodies.ToArray())
            {
                if (!body.detectCollisions || body.m_Destroyed || !body.gameObject.activeInHierarchy) continue;
                var sphere = body.gameObject.FindComponent(typeof(SphereCollider)) as SphereCollider;
                if (sphere == null || !sphere.enabled) continue;
                if (!body.isKinematic)
                {
                    if (body.useGravity) body.velocity += Physics.gravity * dt;
                    body.position += body.velocity * dt;
                }
                foreach (var mesh in s_Meshes)
                {
                    if (!mesh.enabled || !mesh.gameObject.activeInHierarchy || mesh.gameObject.FindComponent(typeof(Rigidbody)) != null) continue;
                    bool trigger = sphere.isTrigger || mesh.isTrigger;
                    Vector3 push;
                    if (!trigger && body.isKinematic || !Touches(sphere, mesh, out push)) continue;
                    var pair = new KeyValuePair<Collider, Collider>(sphere, mesh);
                    now.Add(pair);
                    if (!trigger)
                    {
                        body.position += push;
                        var n = push.normalized;
                        var v = body.velocity;
                        float into = Vector3.Dot(v, n);
                        if (into < 0) v -= n * into;
                        body.velocity = v * 0.9f;
                    }
                    if (!s_Contacts.Contains(pair)) Send(pair, trigger, "Enter");
                }
            }
            foreach (var pair in s_Contacts)
                if (!now.Contains(pair) && !pair.Key.m_Destroyed && !pair.Value.m_Destroyed) Send(pair, pair.Key.isTrigger || pair.Value.isTrigger, "Exit");
            s_Contacts.Clear();
            s_Contacts.UnionWith(now);
        }

        static void Send(KeyValuePair<Collider, Collider> pair, bool trigger, string phase)
        {
            if (trigger)
            {
                pair.Key.gameObject.SendMessage("OnTrigger" + phase, pair.Value, SendMessageOptions.DontRequireReceiver);
                pair.Value.gameObject.SendMessage("OnTrigger" + phase, pair.Key, SendMessageOptions.DontRequireReceiver);
            }
            else
            {
                pair.Key.gameObject.SendMessage("OnCollision" + phase, new Collision { collider = pair.Value }, SendMessageOptions.DontRequireReceiver);
                pair.Value.gameObject.SendMessage("OnCollision" + phase, new Collision { collider = pair.Key }, SendMessageOptions.DontRequireReceiver);
            }
        }

        // How far the sphere must move out of the mesh's nearest triangle, if it reaches into it.
        static bool Touches(SphereCollider sphere, MeshCollider collider, out Vector3 push)
        {
            push = Vector3.zero;
            var mesh = collider.shape;
            if (mesh == null) return false;
            var t = collider.transform;
            var c = sphere.transform.TransformPoint(sphere.center);
            float r = sphere.radius;
            var local = t.InverseTransformPoint(c);   // meshes here are not scaled: the test runs in the mesh's space
            var v = mesh.rawVertices;
            var tri = mesh.rawTriangles;
            float best = r * r;
            Vector3 nearest = Vector3.zero;
            bool hit = false;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], b = v[tri[i + 1]], d = v[tri[i + 2]];
                if (local.x + r < Math.Min(a.x, Math.Min(b.x, d.x)) || local.x - r > Math.Max(a.x, Math.Max(b.x, d.x))) continue;
                var p = Closest(local, a, b, d);
                float sq = (p - local).sqrMagnitude;
                if (sq < best) { best = sq; nearest = p; hit = true; }
            }
            if (!hit) return false;
            var w = t.TransformPoint(nearest);
            var away = c - w;
            float dist = away.magnitude;
            push = dist > 1e-5f ? away * ((r - dist) / dist) : Vector3.up * r;
            return true;
        }

        // The point of triangle abc nearest to p.
        static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }

    /// <summary>
    /// Only collider is filled; Unity's Collision also carries contact points, relative velocity
    /// and impulse.
    /// </summary>
    public class Collision
    {
        public Collider collider { get; internal set; }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
        public GameObject gameObject { get { return collider != null ? collider.gameObject : null; } }
    }

    public class Joint : Component
    {
        public Vector3 axis { get; set; } = Vector3.right;
    }

    public sealed class HingeJoint : Joint { }

    public sealed class CharacterJoint : Joint { }

    // Casts hit nothing.
    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);

        /// <summary>
        /// Both casts always miss and give a default hit, unlike Unity, which tests them against
        /// the scene's colliders.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = new RaycastHit(); return false; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = new RaycastHit(); return false; }

        static readonly HashSet<long> s_Ignored = new HashSet<long>();
        static long Pair(Collider a, Collider b)
        {
            long x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x << 32) ^ (uint)y : (y << 32) ^ (uint)x;
        }
        /// <summary>
        /// The pair is only recorded: World.Step never reads s_Ignored, so ignored colliders still
        /// touch and send messages here, unlike Unity, where they stop colliding.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) s_Ignored.Add(Pair(collider1, collider2)); else s_Ignored.Remove(Pair(collider1, collider2));
        }
    }
}
