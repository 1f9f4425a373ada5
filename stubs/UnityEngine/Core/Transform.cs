// Stand-in for Unity's Transform (UnityEngine): local pose, parent/child hierarchy and the world-space conversions.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        // Bumped by every change of a pose or parent: matrices (and collider bounds) cached before it are stale.
        internal static int Epoch;
        private int _toWorldEpoch = -1, _toLocalEpoch = -1;
        private Matrix4x4 _toWorld, _toLocal;

        internal Transform() { }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        /// <summary>
        /// Enumerates a copy of the child list taken when the loop starts, so children added or
        /// reparented during a foreach are neither skipped nor repeated. Unity's enumerator reads
        /// the live child list by index, so reparenting a child inside the loop shifts the rest and
        /// skips one.
        /// </summary>
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            for (Transform t = p; t != null; t = t._parent)
                if (t == this) return;
            bool was = gameObject.activeInHierarchy;
            SetParentSilently(p, worldPositionStays);
            bool now = gameObject.activeInHierarchy;
            if (was != now) Engine.ActiveChanged(gameObject, now);
        }
        internal void SetParentSilently(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            Epoch++;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == p) return true;
            return false;
        }

        // Path search below this transform ("a/b/c").
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t._children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public Vector3 localPosition { get => _localPosition; set { _localPosition = value; Changed(); } }
        public Quaternion localRotation { get => _localRotation; set { _localRotation = value.normalized; Changed(); } }
        public Vector3 localScale { get => _localScale; set { _localScale = value; Changed(); } }

        private void Changed() => Epoch++;
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => _parent != null ? _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition) : _localPosition;
            set => localPosition = _parent != null ? _parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * _localRotation : _localRotation;
            set => localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies the local scales component by component up the parent chain and ignores
        /// rotation. Unity derives lossyScale from the world matrix, so the two differ under a
        /// rotated parent with non-uniform scale: a parent scaled (2, 1, 1) and a child turned 90°
        /// about z give (2, 1, 1) here but about (1, 2, 1) in Unity.
        /// </summary>
        public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, _localScale) : _localScale;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (_toWorldEpoch == Epoch) return _toWorld;
                Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                _toWorld = _parent != null ? _parent.localToWorldMatrix * local : local;
                _toWorldEpoch = Epoch;
                return _toWorld;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                if (_toLocalEpoch == Epoch) return _toLocal;
                _toLocal = localToWorldMatrix.inverse;
                _toLocalEpoch = Epoch;
                return _toLocal;
            }
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            rotation = r;
            position = p;
        }
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = _localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);
    }
}
