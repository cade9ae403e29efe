// Stand-in for Unity's Transform and RectTransform hierarchy, and RectTransformUtility.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) { return m_children[index]; }
        /// <summary>
        /// A transform with no parent gets 0 here, and SetSiblingIndex does nothing for it, while
        /// Unity orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() { return m_parent is null ? 0 : m_parent.m_children.IndexOf(this); }

        public void SetSiblingIndex(int index)
        {
            if (m_parent is null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Clamp(index, 0, m_parent.m_children.Count), this);
        }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_children)
                {
                    if (!child.m_destroyed && child.gameObject.name == part) { next = child; break; }
                }
                if (next is null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is object; t = t.m_parent)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == null) parent = null;
            if (parent is object && parent.IsChildOf(this)) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            bool before = gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            bool after = gameObject.activeInHierarchy;
            if (before != after) Lifecycle.ActivationChanged(gameObject, after);
        }

        private static float Div(float a, float b) { return b == 0f ? a : a / b; }

        internal virtual Vector3 GetLocalPosition() { return m_localPosition; }
        internal virtual void SetLocalPosition(Vector3 value) { m_localPosition = value; }

        public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent is null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
            return m_parent is null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = (m_parent is null ? position : m_parent.InverseTransformPoint(position)) - localPosition;
            p = Quaternion.Inverse(m_localRotation) * p;
            return new Vector3(Div(p.x, m_localScale.x), Div(p.y, m_localScale.y), Div(p.z, m_localScale.z));
        }

        public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }
    }

    public sealed class RectTransform : Transform
    {
        internal Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_anchoredPosition;
        internal Vector2 m_sizeDelta = new Vector2(100f, 100f);
        internal Vector2 m_pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }

        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_sizeDelta -= offset;
                m_anchoredPosition += Vector2.Scale(offset, Vector2.one - m_pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_sizeDelta += offset;
                m_anchoredPosition += Vector2.Scale(offset, m_pivot);
            }
        }

        internal bool IsRootCanvas
        {
            get
            {
                if (m_parent is RectTransform) return false;
                Canvas canvas = GetComponent<Canvas>();
                return canvas != null && canvas.renderMode != RenderMode.WorldSpace;
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (IsRootCanvas) size = new Vector2(Screen.width, Screen.height);
                else
                {
                    Vector2 parentSize = m_parent is RectTransform p ? p.rect.size : Vector2.zero;
                    size = Vector2.Scale(parentSize, m_anchorMax - m_anchorMin) + m_sizeDelta;
                }
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 Reference()
        {
            if (!(m_parent is RectTransform p)) return Vector2.zero;
            Rect r = p.rect;
            Vector2 anchor = m_anchorMin + Vector2.Scale(m_anchorMax - m_anchorMin, m_pivot);
            return r.min + Vector2.Scale(r.size, anchor);
        }

        internal override Vector3 GetLocalPosition()
        {
            if (IsRootCanvas) return new Vector3(Screen.width * m_pivot.x, Screen.height * m_pivot.y, 0f);
            Vector2 xy = Reference() + m_anchoredPosition;
            return new Vector3(xy.x, xy.y, m_localPosition.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            m_anchoredPosition = new Vector2(value.x, value.y) - Reference();
            m_localPosition.z = value.z;
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return cam == null ? new Vector2(worldPoint.x, worldPoint.y) : cam.WorldToScreenPoint(worldPoint);
        }
    }
}
