// Stand-in for Unity's physics (UnityEngine): layers, colliders as plain shapes, rays and overlaps as distance checks against them and a flat ground at y = 0; no simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }

    public struct LayerMask
    {
        // The game's layers by name.
        private static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["Ignore Raycast"] = 2, ["World"] = 11, ["Projectile"] = 13, ["EntityPrecise"] = 17,
        };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) => layers.TryGetValue(layerName, out int layer) ? layer : -1;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    /// <summary>
    /// Unlike Unity, where each collider answers for its own shape, a collider here that does not
    /// override ClosestPoint is treated as the single point at its transform, both in ray marching
    /// and in OverlapSphere.
    /// </summary>
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        // The point of the shape nearest to position (position itself when inside).
        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;

        internal float Scale
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center), offset = position - c;
            float r = radius * Scale;
            return offset.magnitude <= r ? position : c + offset.normalized * r;
        }
    }

    // A segment along its direction (0 x, 1 y, 2 z) with a radius.
    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            float s = Scale;
            Vector3 axis = transform.TransformDirection(direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward);
            Vector3 c = transform.TransformPoint(center);
            r = radius * s;
            // Unlike Unity, which scales a capsule's radius by the larger scale across its axis
            // and its height by the scale along it, this stub scales both by the largest of all
            // three axes.
            float half = Math.Max(0f, height * s * 0.5f - r);
            a = c - axis * half;
            b = c + axis * half;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 onAxis = a + ab * t, offset = position - onAxis;
            return offset.magnitude <= r ? position : onAxis + offset.normalized * r;
        }
    }

    // Axis-aligned in world space from its center and size.
    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        private Bounds bounds
        {
            get
            {
                Vector3 s = Vector3.Scale(size, transform.lossyScale);
                return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Bounds b = bounds;
            Vector3 min = b.min, max = b.max;
            return new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool useGravity = true;
        public bool isKinematic;
        public RigidbodyConstraints constraints;
        public CollisionDetectionMode collisionDetectionMode;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        /// <summary>
        /// Unity moves the body during the next physics step; this stub sets the transform at once.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        private static BoxCollider ground;

        // The flat ground: a wide box on the World layer whose top is y = 0, made when first needed.
        public static Collider groundCollider
        {
            get
            {
                if (!ground)
                {
                    var go = new GameObject("Ground") { layer = 11 };
                    ground = go.AddComponent<BoxCollider>();
                    ground.center = new Vector3(0f, -500f, 0f);
                    ground.size = new Vector3(200000f, 1000f, 200000f);
                }
                return ground;
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            foreach (RaycastHit hit in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!hitInfo.collider || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                }
            }
            return hitInfo.collider;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        // Marches along the ray by each shape's distance (sphere tracing); a shape holding the origin is not hit.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Vector3 normal = -d;
                float t = 0f;
                // Unlike Unity's exact shape tests, the march gives up after 256 steps, so a ray
                // that grazes a shape nearly edge-on may report no hit. A reported point lies
                // within 0.0001 of the surface, and its normal is the direction away from the
                // shape measured one step earlier.
                for (int i = 0; i < 256 && t <= maxDistance; i++)
                {
                    Vector3 p = origin + d * t, offset = p - c.ClosestPoint(p);
                    float gap = offset.magnitude;
                    if (gap < 0.0001f)
                    {
                        if (t > 0f)
                        {
                            hits.Add(new RaycastHit { point = p, normal = normal, distance = t, collider = c });
                        }
                        break;
                    }
                    normal = offset / gap;
                    t += gap;
                }
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Candidates(layerMask, queryTriggerInteraction).FindAll(c => (c.ClosestPoint(position) - position).magnitude <= radius).ToArray();
        }

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            _ = groundCollider;
            return new List<Collider>(Array.FindAll(Object.FindObjectsOfType<Collider>(),
                c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)));
        }
    }
}
