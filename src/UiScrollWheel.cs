using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Faster mouse/touchpad wheel scrolling for ALL ScrollRects in the game: sets each vertical
/// ScrollRect's scrollSensitivity itself.
///
/// One instance installs by itself -- no scene/prefab needed, even on scroll areas built in
/// code at runtime: it watches every scene load, and also rescans every 30 frames for
/// ScrollRects created later.
/// </summary>
public class UiScrollWheel : MonoBehaviour
{
    const float Sensitivity = 40f;        // lines per wheel notch (Unity default is 1)
    static UiScrollWheel instance;
    readonly HashSet<ScrollRect> seen = new HashSet<ScrollRect>();
    int tick;

    /// <summary>Install once at game start, before any scene loads.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Init()
    {
        // Guards against a second install; the static field keeps the one instance across scene
        // loads.
        if (instance != null) return;
        GameObject go = new GameObject("UiScrollWheel");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<UiScrollWheel>();
    }

    void Awake()
    {
        SceneManager.sceneLoaded += onSceneLoaded;
        Apply();
    }
    void OnDestroy()
    {
        SceneManager.sceneLoaded -= onSceneLoaded;
    }

    void onSceneLoaded(Scene s, LoadSceneMode m)
    {
        // Destroyed objects compare equal to null in Unity, so this prunes them and keeps the set
        // from growing with every scene.
        seen.RemoveWhere(sr => sr == null);   // forget scroll rects destroyed by the scene change
        Apply();
    }

    void LateUpdate()
    {
        // The tick counter is reset inside Apply, so a scene load also restarts the 30-frame
        // countdown.
        if (++tick >= 30) Apply();
    }

    /// <summary>Bump every newly seen, un-tuned vertical ScrollRect to the faster sensitivity.</summary>
    void Apply()
    {
        tick = 0;
        // includeInactive: lists inside closed tabs/popups must be fast the moment they open
        ScrollRect[] rects = FindObjectsByType<ScrollRect>(FindObjectsInactive.Include);
        for (int i = 0; i < rects.Length; i++)
        {
            ScrollRect sr = rects[i];
            // Each ScrollRect is handled only once, so a sensitivity set later by other code is
            // never overwritten on the next rescan.
            if (!seen.Add(sr)) continue;
            // Only lists still at or below the default of 1 are raised, so any list tuned on
            // purpose keeps its own value; horizontal-only lists are left alone.
            if (sr.vertical && sr.scrollSensitivity <= 1f) sr.scrollSensitivity = Sensitivity;
        }
    }
}
