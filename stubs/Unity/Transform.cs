// Stand-in for the Unity engine: Transform and RectTransform, the object tree (names, parents, children).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            bool was = gameObject.activeInHierarchy;
            SceneData scene = gameObject.scene.data;
            if (parentT != null) parentT.children.Remove(this);
            parentT = p;
            if (p != null)
            {
                p.children.Add(this);
                gameObject.moveToScene(null);
            }
            else gameObject.moveToScene(scene ?? EngineHost.activeScene);
            EngineHost.activationChanged(gameObject, was);
        }

        public int GetSiblingIndex() { return parentT == null ? 0 : parentT.children.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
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
            if (parentT != null) parentT.children[parentT.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform c in children) c.parentT = this;
        }

        // A copy, so destroying or moving children inside the loop is safe.
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }
    }

    public class RectTransform : Transform
    {
    }
}
