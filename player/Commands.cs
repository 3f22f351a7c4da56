/*
 * Runs the game's scenes from text commands. Start loads PlayerPrefs, brings up the first scene
 * and runs one frame. Each Execute call splits a line into words and passes them to a handler,
 * which finds a scene object by its path and fires that object's UI events. Settle then runs
 * frames until requests and scene loads go quiet. Show prints the active objects without running
 * any frames. The static field focused carries the focused input field from one command to the
 * next, so Start must run before any Execute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Player
{
    /// <summary>The player's commands, one a line: show, click, type, key, drag, call, wait, quit.
    /// After each one but show the frames run on until nothing is loading or waiting for the server.</summary>
    public static class Commands
    {
        /// <summary>
        /// The input field that a click or type last focused, or null. Key Return submits it, and
        /// the next focus change ends its edit.
        /// </summary>
        static TMP_InputField focused;

        /// <summary>Starts the game: PlayerPrefs from the file, then the given prefs, then the first scene.</summary>
        public static void Start(string prefsFile, IDictionary<string, string> prefs)
        {
            // Cleared so that a field left over from an earlier Start gets no end-edit events in
            // the new scenes.
            focused = null;
            // The file is named before LoadPrefs, and the given prefs are written after it, so a
            // --pref value overrides a stored key of the same name.
            EngineHost.PrefsFile = prefsFile;
            EngineHost.LoadPrefs();
            foreach (var p in prefs)
            {
                int i; float f;
                // Tried in the order int, float, string under the invariant culture. "5" becomes
                // an int, "0.5" and "1e3" become floats (1e3 has no integer form), and "abc"
                // becomes a string.
                if (int.TryParse(p.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) PlayerPrefs.SetInt(p.Key, i);
                else if (float.TryParse(p.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) PlayerPrefs.SetFloat(p.Key, f);
                else PlayerPrefs.SetString(p.Key, p.Value);
            }
            // Set before EngineHost.Start, so the prefab setups are in place before the first
            // scene loads.
            EngineHost.Prefabs = SceneTable.Prefabs();
            EngineHost.Start(SceneTable.All(), SceneTable.FirstScene);
            // One frame, so the first scene has started and can be looked at before it moves on.
            EngineHost.Frame();
        }

        /// <summary>
        /// A blank line gives "" and show returns its listing directly. A word run does not know
        /// gives "unknown command: WORD" without settling. Any other command settles afterwards,
        /// even when it threw. For example, "type ipfName my  name" splits into [type, ipfName, my,
        /// name], and rest is "my name".
        /// </summary>
        public static string Execute(string line)
        {
            // Runs of spaces collapse, so typed text keeps only single spaces between words.
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            string rest = w.Length > 2 ? string.Join(" ", w.Skip(2)) : "";
            string result;
            if (w[0] == "show") return Show();
            try { result = run(w, rest); }
            catch (Exception e)
            {
                // As Unity's event system does, a handler that throws is logged and the player goes on.
                EngineHost.logException(e);
                result = "exception: " + e.Message;
            }
            // Null comes only from run's default case. Handlers return "" on success or a message.
            if (result == null) return "unknown command: " + w[0];
            // Settles after a caught exception too, since a handler may have started a request or
            // a scene load before it threw.
            Settle();
            return result;
        }

        static string run(string[] w, string rest)
        {
            string result;
            switch (w[0])
            {
                // A path may hold spaces (a label in a button's name); two trailing numbers are the point.
                case "click": result = w.Length > 3 && isNumber(w[w.Length - 2]) && isNumber(w[w.Length - 1])
                    ? click(string.Join(" ", w.Skip(1).Take(w.Length - 3)), number(w[w.Length - 2]), number(w[w.Length - 1]))
                    : click(string.Join(" ", w.Skip(1))); break;
                // The path is a single word here, while rest carries everything after it, so typed
                // text may hold spaces.
                case "type": result = type(arg(w, 1), rest); break;
                case "key": result = key(arg(w, 1)); break;
                // Missing or unparsable numbers become 0, so "drag obj" fires the drag events with
                // no movement.
                case "drag": result = drag(arg(w, 1), number(arg(w, 2)), number(arg(w, 3))); break;
                // The words after the target are handed over unparsed; convert turns each one into
                // its parameter type.
                case "call": result = call(arg(w, 1), w.Skip(2).ToArray()); break;
                // With no number, wait runs zero frames.
                case "wait": result = wait(w.Length > 1 ? number(w[1]) : 0f); break;
                default: return null;
            }
            return result;
        }

        /// <summary>
        /// Gives "" past the end of the words, so a short command reaches its handler rather than
        /// throwing.
        /// </summary>
        static string arg(string[] w, int i) { return i < w.Length ? w[i] : ""; }
        static bool isNumber(string s) { float f; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f); }
        /// <summary>
        /// Unlike isNumber, this never fails and gives 0 for text that is not a number.
        /// </summary>
        static float number(string s) { float f; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : 0f; }

        /// <summary>Runs frames until no web request is in flight or just answered and nothing has changed scene for a few frames.</summary>
        public static void Settle()
        {
            // The wall clock bounds the loop: after 60 seconds it stops with no message, whatever
            // is still pending.
            var clock = Stopwatch.StartNew();
            // quiet counts consecutive settled frames, and three in a row end the loop.
            for (int quiet = 0; quiet < 3 && clock.Elapsed.TotalSeconds < 60; )
            {
                if (EngineHost.RequestsInFlight > 0) EngineHost.WaitForRequests(50);
                EngineHost.Frame();
                // A frame counts only if no request is out, at least one frame has passed since
                // the last answer, and the last scene load is more than one frame old. Any other
                // frame resets the count to 0.
                quiet = EngineHost.RequestsInFlight == 0 && EngineHost.FramesSinceAnswer > 0 && EngineHost.FramesSinceSceneLoad > 1 ? quiet + 1 : 0;
            }
        }

        /// <summary>
        /// Runs round(seconds / FrameTime) frames. With FrameTime at 1/60, wait 0.5 runs 30 frames
        /// and wait 0.001 runs none. Unlike Settle, it does not wait for the game to go quiet.
        /// </summary>
        static string wait(float seconds)
        {
            // Frames here take no time, so each waits for the answers in flight, as on a device an
            // answer from this machine comes in before the next 1/60 s frame.
            for (int i = 0; i < (int)Math.Round(seconds / EngineHost.FrameTime); i++)
            {
                if (EngineHost.RequestsInFlight > 0) EngineHost.WaitForRequests(50);
                EngineHost.Frame();
            }
            // Returns "" so Execute settles after the fixed frames.
            return "";
        }

        // ========== show ==========

        public static string Show()
        {
            // The first line always names the active scene, even when no object is listed.
            var sb = new StringBuilder("scene: " + SceneManager.GetActiveScene().name + "\n");
            foreach (GameObject go in EngineHost.AllObjects())
            {
                // An inactive object, or one under an inactive parent, is left out, so a closed
                // panel's children disappear from the listing.
                if (!go.activeInHierarchy) continue;
                string path = EngineHost.PathOf(go);
                // A scene object that is not here (a panel, a status line) shows only whether it is up.
                if (go.placeholder && go.GetComponentsInChildren<Component>(true).All(c => c is Transform))
                    sb.Append("object ").Append(path).Append('\n');
                // One object can give several lines; for example, a button that holds its own text
                // gives a text line and then a button line.
                var input = firstOf<TMP_InputField>(go);
                if (input != null) sb.Append("input ").Append(path).Append(": \"").Append(input.text).Append("\"\n");
                // An input field's own label and placeholder show as the field's value.
                var text = firstOf<TMP_Text>(go);
                // GetComponentInParent from the parent checks the parent and all its ancestors. So
                // text anywhere below an input field is dropped, while text on the field's own
                // object stays.
                if (text != null && go.transform.parent != null && go.transform.parent.GetComponentInParent<TMP_InputField>() != null) text = null;
                // A disabled text component is not listed, though its object is active.
                if (text != null && text.enabled) sb.Append("text ").Append(path).Append(": \"").Append(text.text).Append("\"\n");
                var toggle = firstOf<Toggle>(go);
                if (toggle != null) sb.Append("toggle ").Append(path).Append(": ").Append(toggle.isOn ? "on" : "off").Append('\n');
                var dropdown = firstOf<TMP_Dropdown>(go);
                // An out-of-range value prints only the number. With two options and value 2, the
                // line is "dropdown path: 2".
                if (dropdown != null)
                    sb.Append("dropdown ").Append(path).Append(": ").Append(dropdown.value)
                      .Append(dropdown.value < dropdown.options.Count ? " \"" + dropdown.options[dropdown.value].text + "\"" : "").Append('\n');
                var button = firstOf<Button>(go);
                if (button != null) sb.Append("button ").Append(path).Append(button.interactable ? "" : " (not interactable)").Append('\n');
            }
            return sb.ToString();
        }

        // Only what the object holds now: a look must not add components to a placeholder.
        static T firstOf<T>(GameObject go) { return on<T>(go).FirstOrDefault(); }
        /// <summary>
        /// Takes components from the whole subtree, inactive ones included, then keeps only those
        /// on go itself, so a child's button never answers for its parent. The cast goes through
        /// object because T may be an interface, such as IPointerClickHandler.
        /// </summary>
        static IEnumerable<T> on<T>(GameObject go) { return go.GetComponentsInChildren<T>(true).Where(c => ((Component)(object)c).gameObject == go); }

        // ========== click, type, key, drag ==========

        static string click(string path) { return click(path, float.NaN, float.NaN); }

        // x, y: the point from the object's top-left corner (a name in a text); otherwise its centre.
        static string click(string path, float x, float y)
        {
            // Returns a message rather than throwing when the path finds nothing or the object is
            // inactive.
            GameObject go = EngineHost.Find(path);
            if (go == null) return "no object " + path;
            if (!go.activeInHierarchy) return path + " is not active";
            var rt = go.transform as RectTransform;
            // The offset runs right from the rect's left edge and down from its top edge. With
            // xMin -50, yMax 20 and x 10, y 5, the local point is (-40, 15) before TransformPoint.
            var press = new PointerEventData { position = float.IsNaN(x) || rt == null ? go.transform.position
                : rt.TransformPoint(new Vector3(rt.rect.xMin + x, rt.rect.yMax - y, 0f)) };
            // Down, up, then click, as a real tap orders them, all sharing one event to the
            // handlers on the object itself.
            foreach (var h in on<IPointerDownHandler>(go)) h.OnPointerDown(press);
            foreach (var h in on<IPointerUpHandler>(go)) h.OnPointerUp(press);
            foreach (var h in on<IPointerClickHandler>(go)) h.OnPointerClick(press);
            var input = firstOf<TMP_InputField>(go);
            // An input field takes focus and stops here, so a field that is also a button never
            // gets onClick.
            if (input != null) { focus(input); return ""; }
            // Any other click ends the current field's edit first, even when the click then finds
            // nothing to act on.
            focus(null);
            var button = firstOf<Button>(go);
            if (button != null)
            {
                // The pointer handlers above have already run by this point; only onClick is held
                // back.
                if (!button.interactable) return path + " is not interactable";
                button.onClick.Invoke();
                return "";
            }
            var toggle = firstOf<Toggle>(go);
            // Setting isOn flips the toggle and, through its setter, raises its value-changed
            // event.
            if (toggle != null) { toggle.isOn = !toggle.isOn; return ""; }
            return "nothing to click on " + path;
        }

        /// <summary>
        /// Focus moves at most once per change. The old field gets onEndEdit, then onDeselect, with
        /// its text; the new field gets onSelect. Null only ends the old field's edit.
        /// </summary>
        static void focus(TMP_InputField input)
        {
            if (focused == input) return;
            if (focused != null)
            {
                focused.isFocused = false;
                focused.onEndEdit.Invoke(focused.text);
                focused.onDeselect.Invoke(focused.text);
            }
            focused = input;
            if (input == null) return;
            input.isFocused = true;
            input.onSelect.Invoke(input.text);
        }

        static string type(string path, string text)
        {
            GameObject go = EngineHost.Find(path);
            if (go == null) return "no object " + path;
            // A dropdown is matched by exact option text first, then by an integer index. With
            // options [English, Tiếng Việt], "English" picks 0, "1" picks 1, and "French" gives
            // "no option French".
            var dropdown = firstOf<TMP_Dropdown>(go);
            if (dropdown != null)
            {
                int i = dropdown.options.FindIndex(o => o.text == text);
                if (i < 0 && !int.TryParse(text, out i)) return "no option " + text;
                dropdown.value = i;
                return "";
            }
            var input = firstOf<TMP_InputField>(go);
            if (input == null) return "no input field at " + path;
            // Focus comes before the text, so the previous field's end-edit and this field's
            // onSelect fire before the value changes.
            focus(input);
            // The whole text is replaced, not appended, and the field stays focused until a later
            // click or Return.
            input.text = text;
            return "";
        }

        static string key(string name)
        {
            KeyCode code;
            // The key name ignores case, so "return" and "Return" both give KeyCode.Return.
            if (!Enum.TryParse(name, true, out code)) return "unknown key " + name;
            Input.Press(code);
            // Return on a focused field submits its text, then drops focus, which also fires
            // onEndEdit and onDeselect.
            if (code == KeyCode.Return && focused != null)
            {
                TMP_InputField f = focused;
                f.onSubmit.Invoke(f.text);
                focus(null);
            }
            return "";
        }

        static string drag(string path, float dx, float dy)
        {
            GameObject go = EngineHost.Find(path);
            if (go == null) return "no object " + path;
            // The move comes in five equal steps with a frame after each. dx 100 gives positions
            // 20, 40, 60, 80 and 100, each with delta 20. End-drag then sees the final position.
            const int steps = 5;
            var data = new PointerEventData { position = new Vector2(0, 0) };
            foreach (var h in on<IBeginDragHandler>(go)) h.OnBeginDrag(data);
            for (int i = 1; i <= steps; i++)
            {
                data.delta = new Vector2(dx / steps, dy / steps);
                data.position = new Vector2(dx * i / steps, dy * i / steps);
                foreach (var h in on<IDragHandler>(go)) h.OnDrag(data);
                EngineHost.Frame();
            }
            foreach (var h in on<IEndDragHandler>(go)) h.OnEndDrag(data);
            return "";
        }

        // ========== call ==========

        static string call(string target, string[] args)
        {
            // The split is at the last dot, so "ScrCommon.LoadSprite" gives the type ScrCommon,
            // and "A.B.M" looks for a type whose full name is "A.B".
            int dot = target.LastIndexOf('.');
            if (dot < 0) return "call Type.Method [ARG...]";
            string typeName = target.Substring(0, dot), methodName = target.Substring(dot + 1);
            // Only the assembly holding ScrCheckUpdate is searched, and the first type whose short
            // or full name matches wins.
            Type type = typeof(ScrCheckUpdate).Assembly.GetTypes().FirstOrDefault(t => t.Name == typeName || t.FullName == typeName);
            if (type == null) return "no type " + typeName;
            // Any visibility and either static or instance qualify, but only the argument count
            // tells overloads apart, so the first match with that count is used.
            MethodInfo m = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length == args.Length);
            if (m == null) return "no method " + methodName + " with " + args.Length + " argument(s) on " + typeName;
            object self = null;
            if (!m.IsStatic)
            {
                // An instance method runs on a live object of that type, inactive ones included.
                // An active and enabled one is preferred, and otherwise the first found is used.
                var live = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include).Where(type.IsInstanceOfType).ToList();
                self = live.FirstOrDefault(b => b.isActiveAndEnabled) ?? live.FirstOrDefault();
                if (self == null) return "no live " + typeName;
            }
            ParameterInfo[] ps = m.GetParameters();
            var values = new object[ps.Length];
            // A conversion failure throws here, outside the invoke's catch, and Execute reports
            // it.
            for (int i = 0; i < ps.Length; i++) values[i] = convert(args[i], ps[i].ParameterType);
            object r;
            try { r = m.Invoke(self, values); }
            catch (TargetInvocationException e) { Console.WriteLine("Exception: " + e.InnerException); return "exception: " + e.InnerException.Message; }
            // An IEnumerator returned to an instance method runs as a coroutine on that object and
            // prints nothing. From a static method, it is printed like any other value.
            if (r is IEnumerator routine && self is MonoBehaviour mb) mb.StartCoroutine(routine);
            // What a method gives back is printed, a sprite with its size (e.g. ScrCommon.LoadSprite PATH).
            else if (m.ReturnType != typeof(void)) return r is Sprite sp ? sp + " " + sp.rect.width + "x" + sp.rect.height : r + "";
            // A void method, or a started coroutine, gives "", so Execute settles.
            return "";
        }

        static object convert(string s, Type t)
        {
            // A GameObject comes from its path and may be null. A Component is the first one of
            // the wanted type on that object itself. Enums ignore case. Anything else goes through
            // Convert.ChangeType under the invariant culture, so "3" gives int 3 and "true" gives
            // bool true.
            if (t == typeof(string)) return s;
            if (t == typeof(GameObject)) return EngineHost.Find(s);
            if (typeof(Component).IsAssignableFrom(t))
            {
                GameObject go = EngineHost.Find(s);
                return go == null ? null : on<Component>(go).FirstOrDefault(t.IsInstanceOfType);
            }
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}
