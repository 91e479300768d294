// Stand-in for Unity's Rigidbody: integrates velocity, gravity and forces each fixed step (no contact response).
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
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;

        protected Rigidbody() { Physics.s_Bodies.Add(this); }

        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public void WakeUp() => m_Sleeping = false;
        public void Sleep() { m_Sleeping = true; linearVelocity = angularVelocity = Vector3.zero; }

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
            if (linearVelocity != Vector3.zero) transform.position += linearVelocity * dt;
            float speed = angularVelocity.magnitude;
            if (speed > 1E-6f)
                transform.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, angularVelocity / speed) * transform.rotation;
        }
    }
}
