/*
 * Stand-in for the Unity engine's physics: Rigidbody (AddForce adds to velocity), ForceMode,
 * Collider with BoxCollider (world bounds and ClosestPoint of a rotated box) and Collision. The
 * contact pass sends OnCollisionStay to both objects of every pair of enabled, non-trigger colliders
 * on active objects whose world bounds intersect; nothing moves by itself.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }

        public float mass { get; set; } = 1f;

        /// <summary>
        /// Impulse and VelocityChange change the velocity at once; Force and Acceleration over one
        /// frame's time.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            // Unity applies a force added this way at its next physics step, over the fixed time
            // step; this stub changes velocity at once and scales Force and Acceleration by
            // Time.deltaTime.
            float scale = mode == ForceMode.VelocityChange || mode == ForceMode.Acceleration ? 1f : 1f / mass;
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration)
            {
                scale *= Time.deltaTime;
            }

            velocity += force * scale;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 half = size * 0.5f;
                Bounds b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                    b.Encapsulate(transform.TransformPoint(center + corner));
                }

                return b;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position) - center;
            Vector3 half = size * 0.5f;
            Vector3 clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return transform.TransformPoint(center + clamped);
        }
    }

    public class Collision
    {
        public Collision(Collider other)
        {
            collider = other;
        }

        public Collider collider { get; }

        public GameObject gameObject => collider.gameObject;

        public Transform transform => collider.transform;
    }

    public static class Physics
    {
        internal static void ContactPass()
        {
            List<Collider> colliders = Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && !c.isTrigger)
                .ToList();

            for (int i = 0; i < colliders.Count; i++)
            {
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider a = colliders[i];
                    Collider b = colliders[j];
                    // Unity sends collision messages only for colliders in actual contact, with a
                    // Rigidbody on at least one of them; this pass needs no Rigidbody and uses
                    // overlapping world bounds alone.
                    if (!a || !b || a.gameObject == b.gameObject || !a.bounds.Intersects(b.bounds))
                    {
                        continue;
                    }

                    Touch(a, b);
                    Touch(b, a);
                }
            }
        }

        private static void Touch(Collider self, Collider other)
        {
            foreach (MonoBehaviour b in self.gameObject.components.OfType<MonoBehaviour>().ToArray())
            {
                if (b && b.isActiveAndEnabled)
                {
                    HostLoop.Send(b, "OnCollisionStay", new Collision(other));
                }
            }
        }
    }
}
