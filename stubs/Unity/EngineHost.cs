// Stand-in for the Unity engine: the player loop that the host drives. It holds the scene table, builds
// scenes from it with placeholder objects, sends MonoBehaviour messages as Unity does, runs coroutines and
// carries out destroys and scene loads at the end of each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Player")]

namespace UnityEngine
{
    /// <summary>One entry of the host's scene table: the scripts on the scene's roots, the length
    /// of each array field ("field" or "Script.field") and the data files handed to TextAsset fields.</summary>
    public sealed class SceneSpec
    {
        public readonly Type[] Scripts;
        public readonly Dictionary<string, int> Arrays = new Dictionary<string, int>();
        public readonly Dictionary<string, string> Files = new Dictionary<string, string>();

        public SceneSpec(params Type[] scripts) { Scripts = scripts; }
        public SceneSpec Array(string field, int length) { Arrays[field] = length; return this; }
        public SceneSpec File(string field, string path) { Files[field] = path; return this; }
        /// <summary>Scene objects (by field name) that the scene holds switched off until a script shows them.</summary>
        public SceneSpec Inactive(params string[] fields) { foreach (string f in fields) Hidden.Add(f); return this; }
        public readonly HashSet<string> Hidden = new HashSet<string>();
        /// <summary>Scene objects (by field name of a script on a root) that the scene holds at a path under the script's object,
        /// e.g. a scroll view's "ScrollView/Viewport"; with no fields, an object at that path (under the
        /// first root) that no field points at, e.g. a row the editor left in a list.</summary>
        public SceneSpec Under(string path, params string[] fields) { if (fields.Length == 0) Paths.Add(path); foreach (string f in fields) Parents[f] = path; return this; }
        public readonly Dictionary<string, string> Parents = new Dictionary<string, string>();
        public readonly List<string> Paths = new List<string>();
        /// <summary>Components that the object at a path under the first root holds ("" the root itself), e.g. the
        /// ScrollRect of a scroll view that a GameObject field points at, or a second script on the screen's object.</summary>
        public SceneSpec Holds(string path, params Type[] components) { Held.Add(new KeyValuePair<string, Type[]>(path, components)); return this; }
        public readonly List<KeyValuePair<string, Type[]>> Held = new List<KeyValuePair<string, Type[]>>();
        /// <summary>A scene object (by field name) that the scene holds at a path under the script's object under
        /// another name, e.g. a cell template's label "panel1/rootItem1/TextId" that the script finds by name.</summary>
        public SceneSpec At(string path, string field) { Places[field] = path; return this; }
        public readonly Dictionary<string, string> Places = new Dictionary<string, string>();
        /// <summary>Where the scene lays out an object (a path under the first root, or under another root from its
        /// name): its anchored position and size, for a screen whose drops depend on where its areas are, e.g. a
        /// list below a grid, or a scroll view's content as wide as its pages.</summary>
        public SceneSpec Place(string path, float x, float y, float width, float height) { Layout[path] = new Rect(x, y, width, height); return this; }
        public readonly Dictionary<string, Rect> Layout = new Dictionary<string, Rect>();
        /// <summary>Values the scene gives a root's script and the objects it points at (a password field's
        /// content type, a dropdown's options, a label's text), set once its fields are filled, before any Awake.</summary>
        public SceneSpec Set<T>(Action<T> set) where T : Component { Values.Add(new KeyValuePair<Type, Action<Component>>(typeof(T), c => set((T)c))); return this; }
        public readonly List<KeyValuePair<Type, Action<Component>>> Values = new List<KeyValuePair<Type, Action<Component>>>();
    }

    internal sealed class SceneData
    {
        static int nextHandle = 1;
        public readonly string name;
        public readonly int handle = nextHandle++;
        public readonly List<GameObject> roots = new List<GameObject>();
        public bool loaded = true;
        public SceneData(string name) { this.name = name; }
    }

    public static class EngineHost
    {
        public const float FrameTime = 1f / 60f;

        public static IDictionary<string, SceneSpec> Scenes = new Dictionary<string, SceneSpec>();
        /// <summary>What a prefab that Resources.Load gives holds beyond placeholders, by its path.</summary>
        public static IDictionary<string, Action<GameObject>> Prefabs = new Dictionary<string, Action<GameObject>>();
        /// <summary>File that PlayerPrefs reads at start and writes on Save.</summary>
        public static string PrefsFile = "PlayerPrefs.json";
        /// <summary>Every exception a script threw inside a message or coroutine (Unity logs and goes on).</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        internal static SceneData activeScene, dontDestroyScene;
        internal static readonly List<SceneData> loadedScenes = new List<SceneData>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
        static readonly List<KeyValuePair<string, LoadSceneMode>> loadQueue = new List<KeyValuePair<string, LoadSceneMode>>();
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

        /// <summary>Frames since a scene was last loaded (0 on the frame that loaded one).</summary>
        public static int FramesSinceSceneLoad { get; private set; }

        // ========== start and frame loop ==========

        /// <summary>Reads PlayerPrefs from PrefsFile (the host may then set its own before Start).</summary>
        public static void LoadPrefs() { PlayerPrefs.load(); }

        /// <summary>Ends whatever ran before, runs [RuntimeInitializeOnLoadMethod] methods in Unity's
        /// order and loads the first scene.</summary>
        public static void Start(IDictionary<string, SceneSpec> scenes, string firstScene)
        {
            foreach (SceneData s in loadedScenes.ToArray()) foreach (GameObject g in s.roots.ToArray()) destroyNow(g);
            loadedScenes.Clear(); behaviours.Clear(); coroutines.Clear(); destroyQueue.Clear(); loadQueue.Clear(); unloadQueue.Clear(); watched.Clear();
            Exceptions.Clear();
            answerFrame = 0;
            Scenes = scenes;
            Time.reset();
            dontDestroyScene = new SceneData("DontDestroyOnLoad");
            activeScene = new SceneData("");
            loadedScenes.Add(dontDestroyScene);
            loadedScenes.Add(activeScene);
            runInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            runInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            runInitializers(RuntimeInitializeLoadType.BeforeSplashScreen);
            runInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
            loadNow(firstScene, LoadSceneMode.Single);
            runInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void runInitializers(RuntimeInitializeLoadType when)
        {
            string unity = typeof(Object).Assembly.GetName().Name;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!a.GetReferencedAssemblies().Any(r => r.Name == unity)) continue;
                foreach (Type t in a.GetTypes())
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var at = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (at != null && at.loadType == when) invoke(m, null);
                    }
            }
        }

        /// <summary>One frame of 1/60 s game time: Start, Update, coroutines, LateUpdate, then the
        /// end of the frame (destroys and scene loads).</summary>
        public static void Frame()
        {
            Time.advance();
            FramesSinceSceneLoad++;
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.destroyed && mb.awoken && !mb.started && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    object r = send(mb, "Start");
                    if (r is IEnumerator e) startCoroutine(mb, e);
                }
            foreach (MonoBehaviour mb in behaviours.ToArray()) if (!mb.destroyed && mb.started && mb.isActiveAndEnabled) send(mb, "Update");
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done || co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { co.done = true; coroutines.Remove(co); continue; }
                if (ready(co)) step(co);
                if (co.done) coroutines.Remove(co);
            }
            foreach (MonoBehaviour mb in behaviours.ToArray()) if (!mb.destroyed && mb.started && mb.isActiveAndEnabled) send(mb, "LateUpdate");
            foreach (var d in destroyQueue.ToArray())
                if (d.Value <= Time.time) { destroyQueue.Remove(d); if (!d.Key.destroyed) destroyNow(d.Key); }
            foreach (var u in unloadQueue.ToArray()) { unloadQueue.Remove(u); if (u.Key.loaded) unload(u.Key); u.Value.done = true; }
            foreach (var l in loadQueue.ToArray()) { loadQueue.Remove(l); loadNow(l.Key, l.Value); }
            foreach (AsyncOperation op in watched.ToArray()) if (op.isDone) { watched.Remove(op); op.raise(); }
        }

        // ========== messages ==========

        static object send(MonoBehaviour mb, string message)
        {
            string key = mb.GetType().FullName + ":" + message;
            MethodInfo m;
            if (!messages.TryGetValue(key, out m))
            {
                // Unity finds the message at any visibility, on the class or a base class.
                for (Type t = mb.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            return m == null ? null : invoke(m, mb);
        }

        static object invoke(MethodInfo m, object target)
        {
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { logException(e.InnerException); return null; }
        }

        internal static void logException(Exception e)
        {
            Exceptions.Add(e);
            Debug.LogException(e);
        }

        static void awake(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            send(mb, "Awake");
        }

        internal static void componentAdded(Component c)
        {
            var mb = c as MonoBehaviour;
            if (mb == null) return;
            behaviours.Add(mb);
            if (!c.gameObject.activeInHierarchy) return;
            awake(mb);
            if (mb.enabled && !mb.destroyed) send(mb, "OnEnable");
        }

        internal static void enabledChanged(MonoBehaviour mb)
        {
            if (mb.enabled) { awake(mb); send(mb, "OnEnable"); }
            else if (mb.awoken) send(mb, "OnDisable");
        }

        internal static void activationChanged(GameObject go, bool wasActive)
        {
            if (go.activeInHierarchy == wasActive) return;
            if (go.activeInHierarchy) enableTree(go); else disableTree(go);
        }

        static void enableTree(GameObject go)
        {
            if (!go.active || go.destroyed) return;
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    awake(mb);
                    if (mb.enabled && go.activeInHierarchy) send(mb, "OnEnable");
                }
            foreach (Transform child in go.transform.children.ToArray()) enableTree(child.gameObject);
        }

        static void disableTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed && mb.awoken)
                {
                    stopCoroutines(mb);
                    if (mb.enabled) send(mb, "OnDisable");
                }
            foreach (Transform child in go.transform.children.ToArray()) if (child.gameObject.active) disableTree(child.gameObject);
        }

        // ========== coroutines ==========

        internal static Coroutine startCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!mb.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = mb };
            co.stack.Push(routine);
            coroutines.Add(co);
            step(co);
            return co;
        }

        internal static void stopCoroutines(MonoBehaviour mb)
        {
            foreach (Coroutine co in coroutines) if (co.owner == (object)mb) co.done = true;
        }

        // Runs the coroutine up to its next yield; a nested IEnumerator runs at once, as in Unity.
        static void step(Coroutine co)
        {
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { logException(e); co.done = true; return; }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                if (top.Current is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = top.Current;
                co.waitFrame = Time.frameCount;
                if (co.wait is WaitForSeconds ws) co.deadline = Time.time + ws.seconds;
                else if (co.wait is WaitForSecondsRealtime wr) co.deadline = Time.realtimeSinceStartup + wr.seconds;
                return;
            }
        }

        static bool ready(Coroutine co)
        {
            if (co.wait is Coroutine other) return other.done;
            if (co.wait is AsyncOperation op) return op.isDone;
            if (co.wait is WaitForSeconds) return Time.time >= co.deadline;
            if (co.wait is WaitForSecondsRealtime) return Time.realtimeSinceStartup >= co.deadline;
            if (co.wait is WaitUntil wu) return wu.predicate();
            return Time.frameCount > co.waitFrame;
        }

        // ========== destroy ==========

        internal static void queueDestroy(Object obj, float t) { destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + t)); }

        internal static void destroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) disableTree(go);
                destroyTree(go);
                Transform p = go.transform.parentT;
                if (p != null) p.children.Remove(go.transform);
                go.moveToScene(null);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb && mb.awoken)
                {
                    stopCoroutines(mb);
                    if (mb.enabled && c.gameObject.activeInHierarchy) send(mb, "OnDisable");
                    send(mb, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
                behaviours.Remove(c as MonoBehaviour);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        static void destroyTree(GameObject go)
        {
            foreach (Component c in go.components)
                if (c is MonoBehaviour mb)
                {
                    stopCoroutines(mb);
                    if (mb.awoken) send(mb, "OnDestroy");
                    behaviours.Remove(mb);
                }
            foreach (Component c in go.components) c.destroyed = true;
            go.destroyed = true;
            foreach (Transform child in go.transform.children.ToArray()) destroyTree(child.gameObject);
        }

        // ========== scenes ==========

        internal static void queueLoad(string name, LoadSceneMode mode) { loadQueue.Add(new KeyValuePair<string, LoadSceneMode>(name, mode)); }

        static void loadNow(string name, LoadSceneMode mode)
        {
            SceneSpec spec;
            if (!Scenes.TryGetValue(name, out spec))
            {
                Debug.LogWarning("Scene '" + name + "' has no entry in the scene table: it loads empty.");
                spec = new SceneSpec();
            }
            if (mode == LoadSceneMode.Single)
                foreach (SceneData s in loadedScenes.ToArray()) if (s != dontDestroyScene) unload(s);
            var scene = new SceneData(name);
            loadedScenes.Add(scene);
            if (mode == LoadSceneMode.Single) activeScene = scene;
            Console.WriteLine("[unity] scene loaded: " + name);
            FramesSinceSceneLoad = 0;

            // Serialized fields are filled before any Awake, as Unity deserializes a scene.
            var roots = new List<GameObject>();
            foreach (Type script in spec.Scripts)
            {
                var go = new GameObject(script.Name, typeof(RectTransform));
                go.placeholder = true;
                // A screen of the game's 720x1280 reference size.
                ((RectTransform)go.transform).sizeDelta = new Vector2(720f, 1280f);
                go.active = false;
                go.moveToScene(scene);
                fill(go.AddComponent(script), spec, 0);
                roots.Add(go);
            }
            if (roots.Count > 0) foreach (string path in spec.Paths) roots[0].transform.Find(path);
            if (roots.Count > 0) foreach (var held in spec.Held) foreach (Type c in held.Value) placeholderComponent(held.Key == "" ? roots[0] : roots[0].transform.Find(held.Key).gameObject, c);
            if (roots.Count > 0)
                foreach (var l in spec.Layout)
                {
                    // A path that starts with another root's name is under that root (a second script's object).
                    GameObject other = roots.Find(r => r != roots[0] && l.Key.StartsWith(r.name + "/"));
                    var rt = (RectTransform)(other != null ? other.transform.Find(l.Key.Substring(other.name.Length + 1)) : roots[0].transform.Find(l.Key));
                    rt.anchoredPosition = new Vector2(l.Value.x, l.Value.y);
                    rt.sizeDelta = l.Value.size;
                }
            foreach (var v in spec.Values) v.Value(roots[System.Array.IndexOf(spec.Scripts, v.Key)].components.Find(v.Key.IsInstanceOfType));
            foreach (GameObject go in roots) go.SetActive(true);
            SceneManager.raiseLoaded(new Scene(scene), mode);
        }

        static readonly List<AsyncOperation> watched = new List<AsyncOperation>();
        internal static void watch(AsyncOperation op) { if (!watched.Contains(op)) watched.Add(op); }

        static readonly List<KeyValuePair<SceneData, AsyncOperation>> unloadQueue = new List<KeyValuePair<SceneData, AsyncOperation>>();

        internal static AsyncOperation queueUnload(SceneData s)
        {
            if (s == null || !s.loaded) return null;
            var op = new AsyncOperation();
            unloadQueue.Add(new KeyValuePair<SceneData, AsyncOperation>(s, op));
            return op;
        }

        static void unload(SceneData s)
        {
            foreach (GameObject g in s.roots.ToArray()) destroyNow(g);
            s.loaded = false;
            loadedScenes.Remove(s);
            if (s.name != "") Console.WriteLine("[unity] scene unloaded: " + s.name);
        }

        // ========== instantiate ==========

        internal static Object instantiate(Object original, Transform parent, bool worldSpace)
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                // An asset (material, texture): a copy of its values.
                var asset = (Object)cloneMethod.Invoke(original, null);
                asset.name = original.name + "(Clone)";
                return asset;
            }
            var map = new Dictionary<object, object>();
            GameObject copy = copyTree(src, map);
            copy.active = false;
            foreach (var pair in map) if (pair.Key is Component c) copyFields(c, (Component)pair.Value, map);
            copy.name = src.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, worldSpace);
            copy.SetActive(src.active);
            return (Object)map[original];
        }

        static readonly MethodInfo cloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static GameObject copyTree(GameObject src, Dictionary<object, object> map)
        {
            var g = src.transform is RectTransform ? new GameObject(src.name, typeof(RectTransform)) : new GameObject(src.name);
            g.active = false;
            g.placeholder = src.placeholder;
            map[src] = g;
            map[src.transform] = g.transform;
            foreach (Component c in src.components) if (!(c is Transform) && !c.destroyed) map[c] = g.AddComponent(c.GetType());
            foreach (Transform child in src.transform.children)
            {
                GameObject cg = copyTree(child.gameObject, map);
                cg.transform.SetParent(g.transform, false);
                cg.active = child.gameObject.active;
            }
            return g;
        }

        // Engine components copy all their values; a project script copies its serialized fields, as Unity does.
        // Listeners added at run time are not copied.
        static void copyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            bool engine = src.GetType().Assembly == typeof(Object).Assembly;
            for (Type t = src.GetType(); t != typeof(Component) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.Name == "parentT") continue;
                    bool isEngine = engine || t.Assembly == typeof(Object).Assembly;
                    if (!isEngine && (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || f.IsDefined(typeof(NonSerializedAttribute)))) continue;
                    f.SetValue(dst, remap(f.GetValue(src), map));
                }
            if (src is Behaviour b) ((Behaviour)dst).enabled = b.enabled;
        }

        static object remap(object v, Dictionary<object, object> map)
        {
            object mapped;
            if (v == null) return null;
            if (v is Object && map.TryGetValue(v, out mapped)) return mapped;
            if (v is Events.UnityEventBase) return Activator.CreateInstance(v.GetType(), true);
            if (v is System.Array a)
            {
                var na = System.Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(remap(a.GetValue(i), map), i);
                return na;
            }
            if (v is IList list && v.GetType().IsGenericType)
            {
                var nl = (IList)Activator.CreateInstance(v.GetType());
                foreach (object o in list) nl.Add(remap(o, map));
                return nl;
            }
            return v;
        }

        // ========== placeholders ==========

        static bool isUnityObject(Type t) { return typeof(Object).IsAssignableFrom(t); }

        static void fill(Component c, SceneSpec spec, int depth) { fill(c, c.GetType(), c.transform, spec, depth); }

        // o: a script, or a [Serializable] class of the project's that a script holds; its fields point at scene objects too.
        static void fill(object o, Type type, Transform at, SceneSpec spec, int depth)
        {
            for (Type t = type; t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || f.IsInitOnly) continue;
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsDefined(typeof(HideInInspector))) continue;
                    string key = t.Name + "." + f.Name;
                    Type ft = f.FieldType;
                    Type elem = ft.IsArray ? ft.GetElementType()
                        : ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) ? ft.GetGenericArguments()[0] : null;
                    if (elem != null && isUnityObject(elem))
                    {
                        int n;
                        if (!spec.Arrays.TryGetValue(key, out n) && !spec.Arrays.TryGetValue(f.Name, out n)) n = 0;
                        IList list = ft.IsArray ? (IList)System.Array.CreateInstance(elem, n) : (IList)Activator.CreateInstance(ft);
                        for (int i = 0; i < n; i++)
                        {
                            object one = make(elem, f.Name + "[" + i + "]", at, spec, depth);
                            if (ft.IsArray) list[i] = one; else list.Add(one);
                        }
                        f.SetValue(o, list);
                    }
                    else if (isUnityObject(ft)) f.SetValue(o, make(ft, f.Name, at, spec, depth));
                    // Its objects sit under an object named after the field (e.g. a screen's "viewTop" side).
                    else if (ft.IsClass && ft.IsDefined(typeof(SerializableAttribute), false) && ft.Assembly != typeof(Object).Assembly
                        && ft.Assembly != typeof(string).Assembly && depth < 3)
                    {
                        object v = f.GetValue(o) ?? Activator.CreateInstance(ft, true);
                        fill(v, ft, fieldObject(f.Name, at, spec).transform, spec, depth + 1);
                        f.SetValue(o, v);
                    }
                }
        }

        static object make(Type type, string name, Transform parent, SceneSpec spec, int depth)
        {
            if (type == typeof(GameObject)) return fieldObject(name, parent, spec);
            if (typeof(Component).IsAssignableFrom(type))
            {
                GameObject go = fieldObject(name, parent, spec);
                Component c = placeholderComponent(go, type);
                // A project script on a scene object has its own fields wired in the scene too.
                if (c != null && c.GetType().Assembly != typeof(Object).Assembly && depth < 3) fill(c, spec, depth + 1);
                return c;
            }
            if (type == typeof(TextAsset))
            {
                string file;
                return spec.Files.TryGetValue(name, out file) ? Resources.textAsset(file) : null;
            }
            if (type.IsAbstract) return null;
            var asset = (Object)Activator.CreateInstance(type, true);
            asset.name = name;
            return asset;
        }

        static GameObject fieldObject(string name, Transform parent, SceneSpec spec)
        {
            string path;
            // Only the fields of the scene's own scripts: a script on a scene object names its own.
            if (parent.parent == null && spec.Places.TryGetValue(name, out path))
            {
                GameObject at = parent.Find(path).gameObject;
                at.active = !spec.Hidden.Contains(name);
                return at;
            }
            if (parent.parent == null && spec.Parents.TryGetValue(name, out path)) parent = parent.Find(path);
            // A path given for another field may have made this object already.
            foreach (Transform c in parent.children)
                if (c.name == name) { c.gameObject.active = !spec.Hidden.Contains(name); return c.gameObject; }
            return placeholder(name, parent, !spec.Hidden.Contains(name));
        }

        internal static GameObject placeholder(string name, Transform parent, bool active = true)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.placeholder = true;
            go.active = active;
            go.transform.SetParent(parent, false);
            return go;
        }

        // Abstract types a scene object would hold under a concrete type.
        static readonly Dictionary<Type, Type> concrete = new Dictionary<Type, Type>
        {
            { typeof(TMPro.TMP_Text), typeof(TMPro.TextMeshProUGUI) },
            { typeof(UI.Graphic), typeof(UI.Image) },
            { typeof(UI.Selectable), typeof(UI.Button) },
        };

        internal static Component placeholderComponent(GameObject go, Type type, bool wired = false)
        {
            if (type == typeof(Transform) || type == typeof(RectTransform)) return go.transform;
            if (!typeof(Component).IsAssignableFrom(type)) return null;
            Type sub;
            if (concrete.TryGetValue(type, out sub)) type = sub;
            if (type.IsAbstract || type.IsInterface) return null;
            foreach (Component c in go.components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            if (wired && typeof(MonoBehaviour).IsAssignableFrom(type) && type.Assembly != typeof(Object).Assembly) return wiredScript(go, type);
            Component made = go.AddComponent(type);
            wire(made);
            return made;
        }

        // A project script that a scene or prefab object holds (asked for at run time) has its fields wired
        // before its Awake, as Unity loads them; an array keeps the length the script gives it (new X[3]).
        static Component wiredScript(GameObject go, Type type)
        {
            bool was = go.active;
            go.active = false;
            var mb = (MonoBehaviour)go.AddComponent(type);
            var spec = new SceneSpec();
            for (Type t = type; t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(mb) is IList list) spec.Array(t.Name + "." + f.Name, list.Count);
            fill(mb, spec, 1);
            go.active = was;
            if (go.activeInHierarchy) { awake(mb); if (mb.enabled && !mb.destroyed) send(mb, "OnEnable"); }
            return mb;
        }

        // The parts that a scene's UI object holds as children, wired as Unity's UI menu builds them.
        static void wire(Component c)
        {
            Transform t = c.transform;
            if (c is TMPro.TMP_InputField input)
            {
                input.textComponent = t.Find("Text Area/Text").gameObject.GetComponent<TMPro.TextMeshProUGUI>();
                input.placeholder = t.Find("Text Area/Placeholder").gameObject.GetComponent<TMPro.TextMeshProUGUI>();
            }
            else if (c is UI.ScrollRect scroll)
            {
                scroll.viewport = (RectTransform)t.Find("Viewport");
                scroll.content = (RectTransform)t.Find("Viewport/Content");
            }
            else if (c is UI.Toggle toggle) toggle.graphic = t.Find("Background/Checkmark").gameObject.GetComponent<UI.Image>();
            else if (c is UI.Button) t.Find("Text (TMP)").gameObject.GetComponent<TMPro.TextMeshProUGUI>();
            if (c is UI.Selectable sel) sel.targetGraphic = c.gameObject.GetComponent<UI.Image>();
        }

        // ========== lookups for the host ==========

        /// <summary>Every object of every loaded scene (DontDestroyOnLoad ones included), parents first.</summary>
        public static IEnumerable<GameObject> AllObjects()
        {
            var all = new List<GameObject>();
            foreach (SceneData s in loadedScenes.ToArray()) foreach (GameObject g in s.roots.ToArray()) addTree(g, all);
            return all;
        }
        internal static IEnumerable<GameObject> allObjects() { return AllObjects(); }
        static void addTree(GameObject g, List<GameObject> all)
        {
            all.Add(g);
            foreach (Transform c in g.transform.children) addTree(c.gameObject, all);
        }

        public static string PathOf(GameObject go)
        {
            string path = go.name;
            for (Transform t = go.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
            return path;
        }

        /// <summary>The object at "Root/Child/..." that exists now (nothing is made), active ones first.</summary>
        // "PATH#K" picks the K-th (from 0) of the objects at that path, e.g. the third cell of a grid.
        public static GameObject Find(string path)
        {
            int k = 0, hash = path.LastIndexOf('#');
            if (hash > 0 && int.TryParse(path.Substring(hash + 1), out k)) path = path.Substring(0, hash);
            else k = 0;
            GameObject best = null;
            foreach (GameObject g in AllObjects())
                if (PathOf(g) == path)
                {
                    if (hash > 0 && k-- > 0) continue;
                    if (g.activeInHierarchy || hash > 0) return g;
                    if (best == null) best = g;
                }
            return best;
        }

        /// <summary>Web requests sent and not yet answered.</summary>
        public static int RequestsInFlight
        {
            get
            {
                var list = Networking.UnityWebRequest.inFlight;
                lock (list) { if (list.RemoveAll(t => t.IsCompleted) > 0) answerFrame = Time.frameCount; return list.Count; }
            }
        }

        static int answerFrame;

        /// <summary>Frames run since an answer was seen to come in; the game takes an answer over on the
        /// frame after it arrives.</summary>
        public static int FramesSinceAnswer { get { return Time.frameCount - answerFrame; } }

        /// <summary>Blocks until a web request in flight finishes or the timeout passes.</summary>
        public static void WaitForRequests(int milliseconds)
        {
            var list = Networking.UnityWebRequest.inFlight;
            System.Threading.Tasks.Task[] tasks;
            lock (list) tasks = list.ToArray();
            if (tasks.Length > 0) System.Threading.Tasks.Task.WaitAny(tasks, milliseconds);
        }
    }
}
