// Stand-in for Unity's Transform: position, rotation and scale in a parent/child hierarchy.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        Matrix4x4 m_LocalToWorld;
        bool m_Dirty = true;

        protected Transform() { }

        public bool hasChanged { get; set; } = true;

        // A cached world matrix is dirty whenever any ancestor moved; dirty always spreads to the whole subtree.
        void Changed() { hasChanged = true; MarkDirty(); }
        void MarkDirty()
        {
            if (m_Dirty) return;
            m_Dirty = true;
            foreach (Transform c in m_Children) { c.hasChanged = true; c.MarkDirty(); }
        }

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; Changed(); } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = Quaternion.Normalize(value); Changed(); } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; Changed(); } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (m_Dirty)
                {
                    Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                    m_LocalToWorld = m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
                    m_Dirty = false;
                }
                return m_LocalToWorld;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => localToWorldMatrix.GetPosition();
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        /// <summary>
        /// This stub multiplies the scales component by component and ignores parent rotation.
        /// Unity's lossyScale accounts for a rotated parent, so the two can differ under rotation.
        /// </summary>
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            m_LocalPosition = localPosition; m_LocalRotation = Quaternion.Normalize(localRotation); Changed();
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_Parent != null) p = m_Parent.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition), m_LocalScale);
        }
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));
        static Vector3 Divide(Vector3 v, Vector3 s) =>
            new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo) =>
            position += relativeTo == Space.World ? translation : TransformDirection(translation);
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("A transform cannot be parented to itself or its children."); return; }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = m_GameObject.activeInHierarchy;
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            p?.m_Children.Add(this);
            m_Dirty = false; Changed();
            if (worldPositionStays)
            {
                localRotation = p == null ? rot : Quaternion.Inverse(p.rotation) * rot;
                localScale = p == null ? scale : Divide(scale, p.lossyScale);
                position = pos;
            }
            Lifecycle.ActiveChanged(m_GameObject, wasActive);
        }

        public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        /// <summary>
        /// An out-of-range index throws the list's ArgumentOutOfRangeException here. Unity throws a
        /// UnityException reporting that the transform child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_Children[index];
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_Parent) if (t == p) return true;
            return false;
        }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_Children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < m_Children.Count; i++) yield return m_Children[i];
        }
    }
}
