// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // No physics runs: bodies keep what is set on them; position and rotation are the transform's.
    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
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

        public void MovePosition(Vector3 position) { this.position = position; }
        public void AddForce(Vector3 force) { }
        public void AddRelativeTorque(Vector3 torque, ForceMode mode) { }
        public void Sleep() { }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds { get { return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero); } }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds { get { return transform == null ? new Bounds(center, size) : BoundsUtil.Transform(new Bounds(center, size), transform); } }
    }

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

    // Nothing is there to hit: casts miss, overlaps are empty.
    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = new RaycastHit(); return false; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = new RaycastHit(); return false; }

        static readonly HashSet<long> s_Ignored = new HashSet<long>();
        static long Pair(Collider a, Collider b)
        {
            long x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x << 32) ^ (uint)y : (y << 32) ^ (uint)x;
        }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) s_Ignored.Add(Pair(collider1, collider2)); else s_Ignored.Remove(Pair(collider1, collider2));
        }
    }
}
