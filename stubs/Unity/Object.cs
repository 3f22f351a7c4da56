// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
// Destroyed objects compare equal to null, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        string objName = "";
        internal bool destroyed;

        public string name
        {
            get { return this is Component c && !ReferenceEquals(c.go, null) ? c.go.objName : objName; }
            set { if (this is Component c && !ReferenceEquals(c.go, null)) c.go.objName = value; else objName = value; }
        }

        static bool isNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static implicit operator bool(Object o) { return !isNull(o); }
        public static bool operator ==(Object a, Object b)
        {
            bool an = isNull(a), bn = isNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && isNull(this); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        /// <summary>
        /// Gives the short type name, where Unity writes the full one, such as "Cube
        /// (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        // Unity destroys at the end of the frame (or after t seconds of game time).
        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t) { if (!isNull(obj)) EngineHost.queueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (!isNull(obj)) EngineHost.destroyNow(obj); }

        // A deep copy of the object's hierarchy and components; references inside the copy point into the copy.
        public static T Instantiate<T>(T original) where T : Object { return (T)EngineHost.instantiate(original, null, false); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)EngineHost.instantiate(original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)EngineHost.instantiate(original, parent, instantiateInWorldSpace);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            Transform root = go.transform;
            while (root.parent != null) root = root.parent;
            root.gameObject.moveToScene(EngineHost.dontDestroyScene);
        }

        public static T[] FindObjectsByType<T>() where T : Object { return FindObjectsByType<T>(FindObjectsInactive.Exclude); }
        /// <summary>
        /// This stub takes no FindObjectsSortMode, which every Unity overload of FindObjectsByType
        /// requires.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineHost.allObjects())
            {
                if (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components) if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        // Stands for a scene or prefab object that is not here: Find makes missing children and
        // GetComponent adds missing components.
        internal bool placeholder;
        internal SceneData sceneData;
        Transform tr;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            tr = new Transform();
            attach(tr);
            moveToScene(EngineHost.activeScene);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get { return tr; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (tr.parent == null || tr.parent.gameObject.activeInHierarchy); } }
        public Scene scene { get { return new Scene(root().sceneData); } }

        GameObject root() { Transform t = tr; while (t.parent != null) t = t.parent; return t.gameObject; }

        internal void moveToScene(SceneData s)
        {
            if (sceneData != null) sceneData.roots.Remove(this);
            sceneData = s;
            if (s != null && tr.parent == null && !s.roots.Contains(this)) s.roots.Add(this);
        }

        void attach(Component c) { c.go = this; components.Add(c); }

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            EngineHost.activationChanged(this, was);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return tr;
            if (type == typeof(RectTransform))
            {
                // A RectTransform takes the place of the plain Transform, keeping parent and children.
                if (tr is RectTransform) return tr;
                var rt = new RectTransform();
                rt.takeOver(tr);
                components[components.IndexOf(tr)] = rt;
                rt.go = this;
                tr.destroyed = true;
                tr = rt;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            attach(c);
            EngineHost.componentAdded(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (!c.destroyed && c is T t) return t;
            // A scene keeps its camera and event system on objects of their own: asking a screen's object for one finds none.
            if (placeholder && typeof(T) != typeof(Camera) && typeof(T) != typeof(EventSystems.EventSystem))
            { Component made = EngineHost.placeholderComponent(this, typeof(T), true); if (made is T t2) return t2; }
            return default(T);
        }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void collect<T>(GameObject g, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (Component c in g.components) if (!c.destroyed && c is T t) list.Add(t);
            foreach (Transform child in g.tr.children.ToArray()) collect(child.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = tr; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.components) if (!c.destroyed && c is T found) return found;
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }
        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return go.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return go.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return go.GetComponentInParent<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                if (go != null && go.activeInHierarchy && this is MonoBehaviour mb) EngineHost.enabledChanged(mb);
            }
        }
        public bool isActiveAndEnabled { get { return isEnabled && go != null && go.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine) { return EngineHost.startCoroutine(this, routine); }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { EngineHost.stopCoroutines(this); }

        // Calls the named method after time seconds, then every repeatRate seconds.
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            // Runs as an ordinary coroutine here, so StopAllCoroutines and StopCoroutine end it,
            // unlike Unity, where only CancelInvoke stops an InvokeRepeating call.
            StartCoroutine(repeat(methodName, time, repeatRate));
        }

        IEnumerator repeat(string methodName, float time, float repeatRate)
        {
            System.Reflection.MethodInfo m = null;
            for (Type t = GetType(); m == null && t != null; t = t.BaseType)
                m = t.GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            yield return new WaitForSeconds(time);
            // If no parameterless method of that name is found, this stub waits the first delay
            // and then stops silently, where Unity logs an error that the method could not be
            // called.
            while (m != null)
            {
                m.Invoke(this, null);
                yield return new WaitForSeconds(repeatRate);
            }
        }
    }

    public class ScriptableObject : Object
    {
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}
