// Stand-in for Unity's physics: sphere colliders and rigidbodies. Casts and overlaps answer from the
// colliders in the scene; each fixed step integrates velocity, forces and gravity, pushes touching bodies
// apart and sends OnCollisionEnter / OnCollisionStay with the contact point and normal.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public struct LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
            "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "smoke"
        };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal bool Live => !m_destroyed && enabled && gameObject != null && gameObject.activeInHierarchy;

        /// <summary>
        /// Unity returns the point on the collider's surface, or the position itself when that lies
        /// inside; this base stub always returns the transform's position, so only SphereCollider
        /// gives a real answer.
        /// </summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);

        /// <summary>
        /// The radius is measured along the transform's x axis alone, so a non-uniform scale
        /// behaves differently than in Unity, which scales a sphere collider by the largest of its
        /// three axis scales.
        /// </summary>
        internal float WorldRadius
        {
            get
            {
                Vector3 a = transform.TransformPoint(center), b = transform.TransformPoint(center + Vector3.right * radius);
                return Vector3.Distance(a, b);
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 offset = position - WorldCenter;
            float r = WorldRadius;
            return offset.magnitude <= r ? position : WorldCenter + offset.normalized * r;
        }
    }

    public class Rigidbody : Component
    {
        private Vector3 _velocityChange;
        private Vector3 _acceleration;

        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: _acceleration += force / mass; break;
                case ForceMode.Acceleration: _acceleration += force; break;
                case ForceMode.Impulse: _velocityChange += force / mass; break;
                default: _velocityChange += force; break;
            }
        }

        internal void Integrate(float step)
        {
            Vector3 gravity = useGravity ? Physics.gravity : Vector3.zero;
            linearVelocity += _velocityChange + (_acceleration + gravity) * step;
            _velocityChange = Vector3.zero;
            _acceleration = Vector3.zero;
            transform.position += linearVelocity * step;
        }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider thisCollider { get; internal set; }
        public Collider otherCollider { get; internal set; }
    }

    public class Collision
    {
        private readonly ContactPoint[] _contacts;

        internal Collision(Collider collider, ContactPoint contact, Vector3 relativeVelocity)
        {
            this.collider = collider;
            _contacts = new[] { contact };
            this.relativeVelocity = relativeVelocity;
        }

        public Collider collider { get; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Vector3 relativeVelocity { get; }
        public int contactCount => _contacts.Length;
        public ContactPoint GetContact(int index) => _contacts[index];
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;
        private static readonly HashSet<(Collider, Collider)> Touching = new HashSet<(Collider, Collider)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Every query and the fixed step see only SphereColliders, so other collider kinds are
        /// never hit, whereas Unity's queries test every collider type.
        /// </summary>
        private static IEnumerable<SphereCollider> Colliders(int layerMask, QueryTriggerInteraction triggers)
            => Resources.FindObjectsOfTypeAll<SphereCollider>()
                .Where(c => c.Live && (layerMask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        /// <summary>
        /// A ray that starts inside a sphere gets a hit at distance 0 here, through the overlap
        /// branch of SphereCastAll; Unity's raycasts do not report colliders the ray starts inside.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (SphereCollider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                Vector3 center = collider.WorldCenter;
                float reach = collider.WorldRadius + radius;
                Vector3 offset = origin - center;
                float b = Vector3.Dot(offset, dir);
                float c = offset.sqrMagnitude - reach * reach;
                if (c <= 0f)
                {
                    hits.Add(new RaycastHit { collider = collider, distance = 0f, point = Vector3.zero, normal = -dir });
                    continue;
                }
                float discriminant = b * b - c;
                if (b > 0f || discriminant < 0f) continue;
                float distance = -b - (float)Math.Sqrt(discriminant);
                if (distance > maxDistance) continue;
                Vector3 normal = (origin + dir * distance - center).normalized;
                hits.Add(new RaycastHit { collider = collider, distance = distance, normal = normal, point = center + normal * collider.WorldRadius });
            }
            return hits.ToArray();
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, count);
            return count;
        }

        /// <summary>
        /// A sphere that already overlaps a collider gets a hit at distance 0, which the sort puts
        /// first; Unity's SphereCast does not report colliders the sphere overlaps at the start.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(hit => hit.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, queryTriggerInteraction)
                .Where(c => Vector3.Distance(position, c.WorldCenter) <= radius + c.WorldRadius)
                .ToArray<Collider>();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }

        /// <summary>One fixed step: integrate the moving bodies, then separate and report the touching pairs.</summary>
        internal static void Simulate(float step)
        {
            Rigidbody[] bodies = Resources.FindObjectsOfTypeAll<Rigidbody>()
                .Where(b => !b.isKinematic && b.gameObject.activeInHierarchy).ToArray();
            foreach (Rigidbody body in bodies) body.Integrate(step);
            SphereCollider[] colliders = Colliders(AllLayers, QueryTriggerInteraction.Ignore).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            foreach (Rigidbody body in bodies)
            {
                foreach (SphereCollider own in colliders.Where(c => c.attachedRigidbody == body))
                {
                    foreach (SphereCollider other in colliders)
                    {
                        Rigidbody otherBody = other.attachedRigidbody;
                        if (otherBody == body || now.Contains((other, own))) continue;
                        Vector3 offset = own.WorldCenter - other.WorldCenter;
                        float depth = own.WorldRadius + other.WorldRadius - offset.magnitude;
                        if (depth <= 0f) continue;
                        Vector3 normal = offset.sqrMagnitude > 1e-8f ? offset.normalized : Vector3.up;
                        Vector3 relative = body.linearVelocity - (otherBody != null ? otherBody.linearVelocity : Vector3.zero);
                        Separate(body, otherBody != null && !otherBody.isKinematic ? otherBody : null, normal, depth);
                        var contact = new ContactPoint { point = other.WorldCenter + normal * other.WorldRadius, normal = normal, thisCollider = own, otherCollider = other };
                        now.Add((own, other));
                        // A pair that stops touching just drops out of Touching, with no
                        // OnCollisionExit, and trigger colliders were filtered out above, so they
                        // get no OnTrigger messages; Unity sends both kinds.
                        string message = Touching.Contains((own, other)) || Touching.Contains((other, own)) ? "OnCollisionStay" : "OnCollisionEnter";
                        Report(own, new Collision(other, contact, relative), message);
                        var reverse = new ContactPoint { point = contact.point, normal = -normal, thisCollider = other, otherCollider = own };
                        Report(other, new Collision(own, reverse, -relative), message);
                    }
                }
            }
            Touching.Clear();
            Touching.UnionWith(now);
        }

        private static void Separate(Rigidbody body, Rigidbody other, Vector3 normal, float depth)
        {
            float share = other == null ? 1f : other.mass / (body.mass + other.mass);
            body.transform.position += normal * (depth * share);
            float into = Vector3.Dot(body.linearVelocity, normal);
            if (into < 0f) body.linearVelocity -= normal * into;
            if (other == null) return;
            other.transform.position -= normal * (depth * (1f - share));
            float otherInto = Vector3.Dot(other.linearVelocity, -normal);
            if (otherInto < 0f) other.linearVelocity += normal * otherInto;
        }

        private static void Report(Collider collider, Collision collision, string message)
        {
            GameObject target = collider.attachedRigidbody != null ? collider.attachedRigidbody.gameObject : collider.gameObject;
            foreach (Component component in target.m_components.ToArray())
                if (component is Behaviour behaviour && behaviour.isActiveAndEnabled && !behaviour.m_destroyed)
                    EngineLoop.Send(behaviour, message, collision);
        }
    }
}
