// Stand-in for the Unity engine: Transform and RectTransform, the object tree (names, parents, children) and
// its geometry: local and world positions, rotation and scale, and RectTransform's anchored rects.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Transform keeps the parent-child tree and the local position, rotation and scale, and it
    /// computes world points by walking up through the parents. RectTransform derives its rect and
    /// local position from anchors, pivot and size against its parent's rect.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        internal Vector3 localPos;
        internal Quaternion localRot = Quaternion.identity;
        internal Vector3 localScl = Vector3.one;
        Vector3 euler;

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }

        public virtual Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = value; euler = toEuler(value); } }
        public Vector3 localEulerAngles { get { return euler; } set { euler = value; localRot = Quaternion.Euler(value.x, value.y, value.z); } }
        public Vector3 localScale { get { return localScl; } set { localScl = value; } }
        public void Rotate(float xAngle, float yAngle, float zAngle) { localRotation = localRot * Quaternion.Euler(xAngle, yAngle, zAngle); }

        public Vector3 lossyScale
        {
            // Scales are multiplied per axis and rotation is ignored; Unity's lossyScale takes
            // rotated parents into account.
            get { Vector3 s = localScl; for (Transform t = parentT; t != null; t = t.parentT) s = scale(s, t.localScl); return s; }
        }

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
            set { localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            for (Transform t = this; t != null; t = t.parentT) p = t.localPosition + t.localRot * scale(t.localScl, p);
            return p;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT != null) p = parentT.InverseTransformPoint(p);
            Quaternion q = localRot;
            p = new Quaternion(-q.x, -q.y, -q.z, q.w) * (p - localPosition);
            return new Vector3(div(p.x, localScl.x), div(p.y, localScl.y), div(p.z, localScl.z));
        }

        internal static Vector3 scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        internal static Vector2 scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
        static float div(float a, float b) { return b == 0f ? 0f : a / b; }

        // Unity's Z, X, Y order, in degrees 0..360.
        static Vector3 toEuler(Quaternion q)
        {
            float sinX = 2f * (q.w * q.x - q.y * q.z);
            float x = Math.Abs(sinX) >= 1f ? Math.Sign(sinX) * 90f : (float)(Math.Asin(sinX) * 180.0 / Math.PI);
            float y = (float)(Math.Atan2(2f * (q.w * q.y + q.x * q.z), 1f - 2f * (q.x * q.x + q.y * q.y)) * 180.0 / Math.PI);
            float z = (float)(Math.Atan2(2f * (q.w * q.z + q.x * q.y), 1f - 2f * (q.x * q.x + q.z * q.z)) * 180.0 / Math.PI);
            return new Vector3(wrap(x), wrap(y), wrap(z));
        }

        static float wrap(float a) { a %= 360f; return a < 0f ? a + 360f : a; }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            bool was = gameObject.activeInHierarchy;
            Vector3 world = position;
            SceneData scene = gameObject.scene.data;
            if (parentT != null) parentT.children.Remove(this);
            parentT = p;
            if (p != null)
            {
                p.children.Add(this);
                gameObject.moveToScene(null);
            }
            else gameObject.moveToScene(scene ?? EngineHost.activeScene);
            // Only the world position is kept here; Unity's worldPositionStays also keeps world
            // rotation and scale.
            if (worldPositionStays) position = world;
            EngineHost.activationChanged(gameObject, was);
        }

        /// <summary>
        /// A root gives 0 here; Unity gives its place among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() { return parentT == null ? 0 : parentT.children.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
            // On a root this does nothing, so SetAsFirstSibling and SetAsLastSibling leave the
            // root order as it is; Unity reorders the scene's roots.
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(System.Math.Max(0, System.Math.Min(index, parentT.children.Count)), this);
        }
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        // "A/B" walks down by name. On a placeholder a missing child is made, since the scene that
        // would hold it is not here.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.name == part) { next = c; break; }
                if (next == null && t.gameObject.placeholder) next = EngineHost.placeholder(part, t).transform;
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }

        internal void takeOver(Transform old)
        {
            parentT = old.parentT;
            localPos = old.localPos; localRot = old.localRot; localScl = old.localScl;
            if (parentT != null) parentT.children[parentT.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform c in children) c.parentT = this;
        }

        // A copy, so destroying or moving children inside the loop is safe.
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }
    }

    /// <summary>Every canvas is a screen-space overlay here, so screen points and world points are the same.</summary>
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return worldPoint; }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 p = rect.InverseTransformPoint(screenPoint);
            Rect r = rect.rect;
            return p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        Vector2 parentSize { get { return parentT is RectTransform p ? p.rect.size : Vector2.zero; } }

        public Rect rect
        {
            get
            {
                Vector2 ps = parentSize;
                Vector2 size = new Vector2(ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // The point in the parent's rect that anchoredPosition is measured from.
        Vector2 anchorReference
        {
            get
            {
                if (!(parentT is RectTransform p)) return Vector2.zero;
                Rect pr = p.rect;
                return new Vector2(pr.xMin + pr.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x),
                                   pr.yMin + pr.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 a = anchorReference + anchoredPosition; return new Vector3(a.x, a.y, localPos.z); }
            set { anchoredPosition = (Vector2)value - anchorReference; localPos.z = value.z; }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - scale(sizeDelta, pivot); }
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += scale(d, pivot);
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }
}
