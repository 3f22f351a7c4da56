using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Swaps scene and code-loaded sprites between English and Vietnamese using the LangSpriteMap
/// asset; maps are built once and kept until statics reset.
/// </summary>
public static class LangSprite
{
    static Dictionary<Sprite, Sprite> toVi, toEn;  // ảnh gắn sẵn trên scene
    static Dictionary<string, Sprite> byPath;      // ảnh nạp bằng code theo đường dẫn

    /// <summary>
    /// Clears the maps before each play session so a run without domain reload does not reuse
    /// sprites from the previous one.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void resetStatics() { toVi = toEn = null; byPath = null; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
    static void hookSceneLoaded() { SceneManager.sceneLoaded -= onSceneLoaded; SceneManager.sceneLoaded += onSceneLoaded; }
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void applyInitialScene() { apply(); }

    static void onSceneLoaded(Scene scene, LoadSceneMode mode) { apply(); }

    // đổi sprite sau khi scene đã dựng (ảnh rẽ nhánh theo cờ lang)
    static void apply()
    {
        // In English with nothing loaded yet there is nothing to swap back, so the asset is not
        // even loaded.
        if (!Lang.IsVietnamese && toVi == null) return;
        if (!load()) return;
        // Includes inactive objects so panels opened later already show the right language.
        foreach (Image img in Object.FindObjectsByType<Image>(FindObjectsInactive.Include))
        {
            Sprite s = Get(img.sprite);
            if (s != img.sprite) img.sprite = s;
        }
        foreach (Selectable sel in Object.FindObjectsByType<Selectable>(FindObjectsInactive.Include))
        {
            // Only sprite-swap transitions use these sprites; other modes are left alone.
            if (sel.transition != Selectable.Transition.SpriteSwap) continue;
            SpriteState ss = sel.spriteState;
            ss.highlightedSprite = Get(ss.highlightedSprite);
            ss.pressedSprite = Get(ss.pressedSprite);
            ss.selectedSprite = Get(ss.selectedSprite);
            ss.disabledSprite = Get(ss.disabledSprite);
            sel.spriteState = ss;
        }
    }

    public static Sprite Get(Sprite s)
    {
        // Returns the input unchanged when null, when English has never loaded a map, or when the
        // map is empty.
        if (s == null || (Lang.IsVietnamese == false && toVi == null) || load() == false) return s;
        Dictionary<Sprite, Sprite> map = Lang.IsVietnamese ? toVi : toEn;
        // Sprites with no pair stay as they are, so calling this twice is harmless.
        return map.TryGetValue(s, out Sprite o) ? o : s;
    }

    // lấy bản lang theo đường dẫn gốc (ảnh nạp từ Resources bằng code), null nếu không có
    public static Sprite GetByPath(string path)
    {
        // Only Vietnamese has path overrides; English callers fall through to the normal load.
        if (path == null || Lang.IsVietnamese == false) return null;
        if (load() == false) return null;
        return byPath.TryGetValue(path, out Sprite o) ? o : null;
    }

    static bool load()
    {
        // toVi doubles as the "already loaded" flag; a missing or empty asset still counts as
        // loaded and returns false every time.
        if (toVi != null) return toVi.Count > 0 || byPath.Count > 0;
        toVi = new Dictionary<Sprite, Sprite>();
        toEn = new Dictionary<Sprite, Sprite>();
        byPath = new Dictionary<string, Sprite>();
        LangSpriteMap m = Resources.Load<LangSpriteMap>("LangSpriteMap");
        if (m != null) foreach (LangSpriteMap.Entry e in m.entries)
            {
                // bỏ qua cặp thiếu bản vi
                if (e.vi == null) continue;
                // A pair without an English sprite is reached only by path.
                if (e.en != null) //có ảnh gắn sẵn trên scene: gắn theo instance
                {
                    toVi[e.en] = e.vi;
                    toEn[e.vi] = e.en;
                }
                // A later entry with the same path overwrites an earlier one.
                if (string.IsNullOrEmpty(e.path) == false) byPath[e.path] = e.vi; //có ảnh nạp qua code: gắn theo đường dẫn
            }
        return toVi.Count > 0 || byPath.Count > 0;
    }
}
