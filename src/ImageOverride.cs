/*
 * Begin creates one persistent host whose load coroutine reads manifest.json, keeps entries with a
 * string current and a settings object, and downloads them at most four at a time. Each decoded
 * image becomes a sprite stored by its path in the Vietnamese-only or the any-language dictionary,
 * and done is set once every download has ended. WaitReady lets callers wait for that with a
 * timeout, and TryGet reads the dictionaries, which stay empty until downloads land.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using ConnectSv;

// Swaps a few art assets for custom ones listed in a manifest on the server.
// An asset is either for Vietnamese only or for any language; whatever is not
// overridden keeps the art baked into the build.
public class ImageOverride : MonoBehaviour
{
    static ImageOverride instance;
    static bool done;

    // lang == "vi" applies only to Vietnamese; anything else applies to either
    // language.
    static readonly Dictionary<string, Sprite> anyLang = new Dictionary<string, Sprite>();
    static readonly Dictionary<string, Sprite> viOnly = new Dictionary<string, Sprite>();

    const int Parallel = 4;

    /// <summary>
    /// SubsystemRegistration runs before the first scene loads, so statics left over from an
    /// earlier editor play session without a domain reload are cleared.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void resetStatics()
    {
        instance = null;
        done = false;
        anyLang.Clear();
        viOnly.Clear();
    }

    static string baseUrl()
    {
        string b = LocalApi.MapWeb("https://game.example/api").TrimEnd('/');
        if (b.EndsWith("/api")) b = b.Substring(0, b.Length - 4);
        return b + "/img-override/";
    }

    public static void Begin()
    {
        // Later calls are ignored while a host exists, so the load starts at most once.
        if (instance != null) return;
        var go = new GameObject("ImageOverride");
        UnityEngine.Object.DontDestroyOnLoad(go);
        instance = go.AddComponent<ImageOverride>();
        instance.StartCoroutine(instance.load());
    }

    // Waits until the downloads finish or the timeout passes. Any failure
    // falls straight through - the art baked into the build takes over.
    public static IEnumerator WaitReady(float timeout)
    {
        float end = Time.realtimeSinceStartup + timeout;
        // Returns at once if Begin was never called; a failed manifest still sets done quickly
        // because the download loop has nothing to wait for.
        while (instance != null && !done && Time.realtimeSinceStartup < end)
            yield return null;
    }

    public static bool TryGet(string path, out Sprite sp)
    {
        sp = null;
        if (path == null) return false;
        if (Lang.IsVietnamese)
        {
            if (viOnly.TryGetValue(path, out sp)) return true;
            // The art already has a Vietnamese version in LangSprite, so the
            // shared override is not used.
            if (LangSprite.GetByPath(path) != null) return false;
        }
        return anyLang.TryGetValue(path, out sp);
    }

    IEnumerator load()
    {
        string root = baseUrl();
        string json = null;
        using (UnityWebRequest req = UnityWebRequest.Get(root + "manifest.json"))
        {
            req.timeout = 10;
            yield return req.SendWebRequest();
            // Any failure leaves json null, which gives an empty item list below.
            if (req.result == UnityWebRequest.Result.Success) json = req.downloadHandler.text;
        }

        var items = new List<Dictionary<string, object>>();
        var j = json == null ? null : MiniJson.Parse(json) as Dictionary<string, object>;
        object list, one;
        if (j != null && j.TryGetValue("items", out list) && list is List<object>)
            foreach (object o in (List<object>)list)
            {
                var m = o as Dictionary<string, object>;
                if (m == null) continue;
                // These checks are what let fetch cast current and settings directly.
                if (!m.TryGetValue("current", out one) || !(one is string)) continue;
                if (!m.TryGetValue("settings", out one) || !(one is Dictionary<string, object>)) continue;
                items.Add(m);
            }

        // At most Parallel downloads run at a time.
        int next = 0, running = 0;
        while (next < items.Count || running > 0)
        {
            while (running < Parallel && next < items.Count)
            {
                running++;
                // The lambda captures running itself, so each finished fetch lowers the count this
                // loop tests; with ten items, four start at once and each frame refills freed
                // slots until all ten end.
                StartCoroutine(fetch(root, items[next++], () => running--));
            }
            yield return null;
        }
        done = true;
    }

    IEnumerator fetch(string root, Dictionary<string, object> item, Action onDone)
    {
        using (UnityWebRequest req = UnityWebRequest.Get(root + (string)item["current"]))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                Sprite sp = makeSprite(req.downloadHandler.data, (Dictionary<string, object>)item["settings"]);
                if (sp != null)
                {
                    // A lang of exactly "vi" picks viOnly, and any other value or none picks
                    // anyLang.
                    string path = str(item, "path");
                    sp.name = path;
                    (str(item, "lang") == "vi" ? viOnly : anyLang)[path] = sp;
                }
            }
        }
        // Reached whether the request succeeded or failed, so the slot is freed either way.
        onDone();
    }

    static Sprite makeSprite(byte[] bytes, Dictionary<string, object> s)
    {
        string filter = str(s, "filter");
        // The 2x2 size is a placeholder that LoadImage replaces with the image's own size; a
        // nonzero mipmap setting enables mipmaps.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, num(s, "mipmap", 0) != 0);
        // Passing true marks the texture non-readable after upload, freeing its CPU copy; bytes
        // that fail to decode destroy the texture and skip the item.
        if (!tex.LoadImage(bytes, true)) { UnityEngine.Object.Destroy(tex); return null; }
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = filter == "point" ? FilterMode.Point : filter == "trilinear" ? FilterMode.Trilinear : FilterMode.Bilinear;

        var border = Vector4.zero;
        object box;
        if (s.TryGetValue("border", out box))
        {
            var a = box as List<object>;
            // The border is used only when exactly four numbers are given, in left, bottom, right,
            // top order; otherwise the sprite has no nine-slice border.
            if (a != null && a.Count == 4) border = new Vector4(toF(a[0]), toF(a[1]), toF(a[2]), toF(a[3]));
        }
        // A missing or nonpositive ppu falls back to 100, and a missing pivot is the centre (0.5,
        // 0.5).
        float ppu = num(s, "ppu", 100f);
        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
            new Vector2(num(s, "pivotX", 0.5f), num(s, "pivotY", 0.5f)),
            ppu > 0 ? ppu : 100f, 0, SpriteMeshType.FullRect, border);
    }

    static string str(Dictionary<string, object> d, string key)
    {
        object v; return d.TryGetValue(key, out v) && v != null ? v.ToString() : "";
    }

    static float num(Dictionary<string, object> d, string key, float fallback)
    {
        object v; if (!d.TryGetValue(key, out v) || v == null) return fallback;
        // Booleans map to 1 or 0, so "mipmap": true acts like 1.
        if (v is bool) return (bool)v ? 1 : 0;
        return toF(v);
    }
    /// <summary>
    /// Invariant culture keeps "0.5" parsing the same under any device locale.
    /// </summary>
    static float toF(object v) { return Convert.ToSingle(v, CultureInfo.InvariantCulture); }
}
