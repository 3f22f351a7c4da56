/*
 * Animates a halo sprite: it scales its parent holder in with an overshoot, spins the image, and
 * pulses its opacity. The animation uses unscaled time, so it keeps running when Time.timeScale is
 * 0. Add builds a holder with an image child, attaches this component and picks a style. SetStyle,
 * Restart and OnEnable all reset the animation clock.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>头像框内的动态光纹（newui/fx_halo_*）：缓慢旋转 + 呼吸；按星级变换造型。</summary>
public class UiHalo : MonoBehaviour
{
    /// <summary>序号对应 Images/newui/fx_halo_{序号}。</summary>
    public enum Style
    {
        Burst,      // 金光四射（默认）
        StarSwirl,  // 星云漩涡
        Fire,       // 赤金火焰
        Sparkle,    // 彩虹闪耀闪光
        Cloud,      // 暗紫星云
        Swirl,      // 橙金漩涡
        Diamond,    // 金绿钻石环
        Sakura,     // 樱花漩涡
        Segment,    // 分段宝石环
        Orbit,      // 轨道飞星
    }

    public static Sprite SpriteOf(Style s)
    {
        // The enum's ordinal picks the file, so reordering Style changes which sprite each value
        // loads.
        return ScrCommon.LoadSprite("Images/newui/fx_halo_" + (int)s);
    }

    /// <summary>按宠物星级返回光纹造型：4 星钻石环、5 星以上轨道飞星，其余漩涡。</summary>
    public static Style ForStar(int star)
    {
        // For example, 3 stars gives Swirl, 4 gives Diamond and 7 gives Orbit.
        return star >= 5 ? Style.Orbit : (star == 4 ? Style.Diamond : Style.Swirl);
    }

    public float spin = 12f;    // 度/秒
    public float breathe = 0.12f;
    public float popTime = 0.3f;
    public float alpha = 0.9f;  // 峰值不透明度
    public Graphic follow;      // 可选：光纹不透明度再乘以它的 alpha

    private Image img;
    private float age;          // 自身动画时钟（入场与呼吸的相位从 0 起算）

    /// <summary>在 parent 上叠一层旋转光纹。</summary>
    public static UiHalo Add(Transform parent, Style style, Vector2 pos, float size, float alpha = 0.9f)
    {
        // The holder is scaled and its child image is rotated. This is why Box returns the parent.
        RectTransform holder = ScrCommon.NewRect("Halo", parent, pos, new Vector2(size, size));
        Image img = ScrCommon.NewImage("Spin", holder, null, Color.white, Vector2.zero, new Vector2(size, size), false);
        // 保持源图比例，不拉伸。
        img.preserveAspect = true;
        UiHalo h = img.gameObject.AddComponent<UiHalo>();
        h.img = img;
        h.alpha = alpha;
        h.SetStyle(style);
        return h;
    }

    public RectTransform Box
    {
        get { return (RectTransform)transform.parent; }
    }

    public void SetStyle(Style style)
    {
        Sprite next = SpriteOf(style);
        img.sprite = next;
        // When the sprite is missing, the image is disabled rather than showing a blank square.
        img.enabled = next != null;
        Restart();
    }

    /// <summary>换造型或重新入场时调用：呼吸从 0 重新起算，保证入场峰值不透明。</summary>
    public void Restart()
    {
        age = 0;
        apply();
    }

    void OnEnable()
    {
        age = 0;
        apply();
    }

    void Update()
    {
        age += Time.unscaledDeltaTime;
        transform.Rotate(0f, 0f, -spin * Time.unscaledDeltaTime);
        apply();
    }

    void apply()
    {
        // AddComponent runs OnEnable before Add assigns img, so this guard skips that first call.
        if (img == null)
        {
            return;
        }
        float t = Mathf.Clamp01(age / popTime);
        // The scale rises from 0 to 1.1 during the first 70% of popTime, then settles to 1. With
        // popTime 0.3, the peak comes at 0.21 s and the scale is 1 from 0.3 s on.
        float scale = t < 0.7f ? Mathf.Lerp(0f, 1.1f, t / 0.7f) : Mathf.Lerp(1.1f, 1f, (t - 0.7f) / 0.3f);
        Box.localScale = new Vector3(scale, scale, 1f);
        // Opacity fades in over the first half of popTime and swings ±breathe with a period of
        // 1.25 s (sin of age·1.6π). With alpha 0.9 the peak of 1.008 is clamped to 1.
        float target = alpha * (1f + breathe * Mathf.Sin(age * Mathf.PI * 1.6f)) * Mathf.Clamp01(t * 2f);
        if (follow != null)
        {
            target *= follow.color.a;
        }
        Color c = img.color;
        c.a = Mathf.Clamp01(target);
        img.color = c;
    }
}
