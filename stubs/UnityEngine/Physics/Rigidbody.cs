// Stand-in for Unity's Rigidbody: integrates velocity, gravity and forces each fixed step, stopping at the colliders it moves into.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public class Rigidbody : Component
    {
        Vector3 m_Accel, m_AngularAccel;
        bool m_Sleeping;

        public float mass = 1f;
        public float linearDamping;
        public float angularDamping = 0.05f;
        public bool useGravity = true;
        public bool isKinematic;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public int solverIterations = 6;
        public int solverVelocityIterations = 1;
        public Vector3 centerOfMass;
        Vector3 m_Velocity;
        public Vector3 linearVelocity { get => m_Velocity; set { m_Velocity = value; m_Sleeping = false; } }
        public Vector3 angularVelocity;

        protected Rigidbody() { Physics.s_Bodies.Add(this); }

        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public void WakeUp() => m_Sleeping = false;
        public void Sleep() { m_Velocity = angularVelocity = Vector3.zero; m_Sleeping = true; }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            m_Sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: m_Accel += force / Mathf.Max(1E-6f, mass); break;
                case ForceMode.Acceleration: m_Accel += force; break;
                case ForceMode.Impulse: linearVelocity += force / Mathf.Max(1E-6f, mass); break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
        }
        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            m_Sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: m_AngularAccel += torque / Mathf.Max(1E-6f, mass); break;
                case ForceMode.Acceleration: m_AngularAccel += torque; break;
                case ForceMode.Impulse: angularVelocity += torque / Mathf.Max(1E-6f, mass); break;
                case ForceMode.VelocityChange: angularVelocity += torque; break;
            }
        }

        internal void Integrate(float dt)
        {
            Vector3 accel = m_Accel, angular = m_AngularAccel;
            m_Accel = m_AngularAccel = Vector3.zero;
            if (isKinematic || m_Sleeping) return;
            if (useGravity) accel += Physics.gravity;
            linearVelocity = (linearVelocity + accel * dt) / (1f + linearDamping * dt);
            angularVelocity = (angularVelocity + angular * dt) / (1f + angularDamping * dt);
            if (linearVelocity != Vector3.zero && Move(linearVelocity * dt, out bool resting))
            {
                // Resting on what stopped its fall: friction takes its sliding speed, and it stops turning.
                if (resting)
                {
                    m_Velocity -= Vector3.ClampMagnitude(new Vector3(m_Velocity.x, 0f, m_Velocity.z), Friction * Physics.gravity.magnitude * dt);
                    angularVelocity = Vector3.zero;
                }
                if (linearVelocity.sqrMagnitude < 0.01f) Sleep();
            }
            float speed = angularVelocity.magnitude;
            if (speed > 1E-6f) Turn(Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, angularVelocity / speed));
        }

        const float Friction = 0.6f;

        // A turn into a collider it did not already touch does not happen, and the body stops turning.
        void Turn(Quaternion turn)
        {
            List<Collider> own = Own();
            List<Collider> touching = Touching(own, Skin);
            Quaternion from = transform.rotation;
            transform.rotation = turn * from;
            if (own.Count == 0 || !Blocked(own, touching)) return;
            transform.rotation = from;
            angularVelocity = Vector3.zero;
        }

        List<Collider> Own()
        {
            var own = new List<Collider>();
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger && c.attachedRigidbody == this) own.Add(c);
            return own;
        }

        // Axis by axis: a move into a collider it did not already touch stops at the last free point (found by
        // halving the step), and the speed along that axis is lost; so a body rests on the ground (and sleeps there
        // once slow) and slides along walls. True when something stopped it; resting when it stopped a fall.
        bool Move(Vector3 delta, out bool resting)
        {
            resting = false;
            List<Collider> own = Own();
            if (own.Count == 0) { transform.position += delta; return false; }
            List<Collider> touching = Touching(own, Skin);
            bool stopped = false;
            for (int axis = 0; axis < 3; axis++)
            {
                if (delta[axis] == 0f) continue;
                Vector3 from = transform.position, step = Vector3.zero;
                step[axis] = delta[axis];
                transform.position = from + step;
                if (!Blocked(own, touching)) continue;
                float free = 0f, blocked = 1f;
                for (int i = 0; i < 8; i++)
                {
                    float mid = (free + blocked) * 0.5f;
                    transform.position = from + step * mid;
                    if (Blocked(own, touching)) blocked = mid; else free = mid;
                }
                transform.position = from + step * free;
                m_Velocity[axis] = 0f;
                stopped = true;
                resting |= axis == 1 && delta.y < 0f;
            }
            return stopped;
        }

        bool Blocked(List<Collider> own, List<Collider> touching)
        {
            foreach (Collider c in Touching(own)) if (!touching.Contains(c)) return true;
            return false;
        }

        // The other solid colliders the body's colliders overlap, on layers that collide with its own. What it
        // starts a move in is what it sinks into deeper than a skin: one resting flush on the ground still stands on it.
        List<Collider> Touching(List<Collider> own, float skin = 0f)
        {
            int mask = 0;
            for (int layer = 0; layer < 32; layer++) if (!Physics.s_IgnoredLayers[gameObject.layer, layer]) mask |= 1 << layer;
            int handle = gameObject.scene.GetPhysicsScene().m_Handle;
            var found = new List<Collider>();
            foreach (Collider c in own)
            {
                Matrix4x4 m = c.transform.localToWorldMatrix;
                List<Collider> hits = c is BoxCollider box
                    ? Physics.OverlapBoxCore(handle, m.MultiplyPoint3x4(box.center), Shrunk(Vector3.Scale(box.size * 0.5f, c.transform.lossyScale), skin), c.transform.rotation, mask, QueryTriggerInteraction.Ignore)
                    : Physics.OverlapBoxCore(handle, c.bounds.center, Shrunk(c.bounds.extents, skin), Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
                foreach (Collider hit in hits) if (hit.attachedRigidbody != this && !found.Contains(hit)) found.Add(hit);
            }
            return found;
        }

        static Vector3 Shrunk(Vector3 half, float skin) => Vector3.Max(Vector3.zero, half - Vector3.one * skin);

        const float Skin = 0.01f;
    }
}
