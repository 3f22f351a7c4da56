using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Opponent card shown before a fight: name, level, the team's heads, a badge over a tinted
/// burst with its value bar, a reward hint, and the Visit / Battle / Battle x3 buttons. The
/// screen that opens it fills the fields and wires onBattle / onBattle3; the card itself only
/// lays out its buttons, shows and hides. ScrBattle keeps one in its scene (init), ScrTails
/// loads one from Resources/Prefabs/PrefabBattleDetail (Load).
/// </summary>
public class UiBattleDetail : MonoBehaviour
{
    /// <summary>Head slots looked up when none are wired, one per Img1..Img3 column.</summary>
    const int Slots = 3;
    const float ButtonGap = 24f;

    public TextMeshProUGUI txtName;
    public TextMeshProUGUI txtLv;
    public Image[] imgNinja;
    public Image imgBadge;
    public TextMeshProUGUI txtValue;    // its parent is the value bar the caller turns on or off
    public TextMeshProUGUI txtHint;
    public Button btnVisit;             // listeners belong to the caller, cleared on every open

    public Action onBattle;
    public Action onBattle3;

    Button btnBattle;
    Button btnBattle3;
    Button btnClose;
    Image imgBurst;
    bool ready;

    /// <summary>
    /// Loads the card onto host's root canvas, hidden until Open. Null when the prefab is
    /// missing; the caller then starts the fight without the card.
    /// </summary>
    public static UiBattleDetail Load(Component host)
    {
        GameObject prefab = Resources.Load<GameObject>("Prefabs/PrefabBattleDetail");
        if (prefab == null || host == null) return null;
        Canvas canvas = host.GetComponentInParent<Canvas>();
        // Without a canvas above it the card goes under host itself, which is part of the screen.
        Transform parent = canvas != null ? canvas.rootCanvas.transform : host.transform;
        GameObject go = Instantiate(prefab, parent, false);
        go.transform.SetAsLastSibling();
        // Raised like the other popups so it draws above the screen's panels.
        ScrCommon.OnTop(go, 300);
        UiBattleDetail d = go.GetComponent<UiBattleDetail>();
        d.init();
        go.SetActive(false);
        return d;
    }

    /// <summary>
    /// One-time wiring; a second call does nothing. Fields the scene or prefab left empty are
    /// looked up by child name.
    /// </summary>
    public void init()
    {
        if (ready) return;
        ready = true;
        if (txtName == null) txtName = find<TextMeshProUGUI>("TextName");
        if (txtLv == null) txtLv = find<TextMeshProUGUI>("TextLv");
        if (imgBadge == null) imgBadge = find<Image>("ImageBadge");
        if (txtValue == null) txtValue = find<TextMeshProUGUI>("BarValue/TextValue");
        if (txtHint == null) txtHint = find<TextMeshProUGUI>("TextHint");
        if (btnVisit == null) btnVisit = find<Button>("ButtonVisit");
        if (imgNinja == null || imgNinja.Length == 0)
        {
            imgNinja = new Image[Slots];
            for (int i = 0; i < Slots; i++) imgNinja[i] = find<Image>("ImageNinja" + (i + 1));
        }
        btnBattle = find<Button>("ButtonBattle");
        btnBattle3 = find<Button>("ButtonBattle3");
        btnClose = find<Button>("ButtonClose");
        imgBurst = find<Image>("ImageBurst");

        label(btnVisit, Lang.T("Visit"));
        label(btnBattle, Lang.T("Battle"));
        label(btnBattle3, Lang.T("Battle") + " x3");
        // The actions are read at click time, so callers can rewire them before every open.
        btnBattle.onClick.AddListener(() => { if (onBattle != null) onBattle(); });
        btnBattle3.onClick.AddListener(() => { if (onBattle3 != null) onBattle3(); });
        if (btnClose != null) btnClose.onClick.AddListener(Close);
        // A burst with no art assigned falls back to the generated rays, so the tint still shows.
        if (imgBurst != null && imgBurst.sprite == null) imgBurst.sprite = UiShapes.Rays();
    }

    /// <summary>
    /// Fills head slot index from a raw Img column; null or DBNull hides the slot. Star 0 keeps
    /// the frame the card already draws.
    /// </summary>
    public void SetNinja(int index, object img, int star, int tier)
    {
        if (index < 0 || index >= imgNinja.Length) return;
        Image head = imgNinja[index];
        if (img == null || img == DBNull.Value) { head.gameObject.SetActive(false); return; }
        // The column holds the full-body path; the card shows the head art under ninja/head/.
        head.sprite = ScrCommon.LoadSprite("Images/" + img.ToString().Replace("ninja/", "ninja/head/"));
        head.gameObject.SetActive(true);
        // Same 120-size portraits as the rest of the detail card.
        UiNinjaCard.Fit(head, 120f);
        UiCardSparks.ApplyFrame(head, star, tier, true, null, true);
    }

    /// <summary>
    /// Tints the burst behind the badge and shows it again, since a guild card hides it.
    /// </summary>
    public void SetBurst(Color color)
    {
        if (imgBurst == null) return;
        imgBurst.color = color;
        imgBurst.gameObject.SetActive(true);
    }

    /// <summary>
    /// visit: the opponent is a player who can be visited; battle3: the mode offers the x3 run.
    /// The shown buttons sit side by side, centred, in the order Visit, Battle, Battle x3.
    /// </summary>
    public void Layout(bool visit, bool battle3)
    {
        btnVisit.gameObject.SetActive(visit);
        btnBattle3.gameObject.SetActive(battle3);
        List<RectTransform> row = new List<RectTransform>();
        if (visit) row.Add((RectTransform)btnVisit.transform);
        row.Add((RectTransform)btnBattle.transform);
        if (battle3) row.Add((RectTransform)btnBattle3.transform);

        // Positions assume the buttons are anchored on the card's centre line.
        float width = -ButtonGap;
        foreach (RectTransform rt in row) width += rt.sizeDelta.x + ButtonGap;
        float x = -width * 0.5f;
        foreach (RectTransform rt in row)
        {
            rt.anchoredPosition = new Vector2(x + rt.sizeDelta.x * rt.pivot.x, rt.anchoredPosition.y);
            x += rt.sizeDelta.x + ButtonGap;
        }
    }

    // shown last among its siblings so it draws over the list it was opened from
    public void Open()
    {
        transform.SetAsLastSibling();
        gameObject.SetActive(true);
    }

    // hidden, not destroyed: the callers keep the card and refill it on the next open
    public void Close()
    {
        gameObject.SetActive(false);
    }

    T find<T>(string path) where T : Component
    {
        Transform t = transform.Find(path);
        return t != null ? t.GetComponent<T>() : null;
    }

    // sets a button's TMP label, if it has one
    static void label(Button b, string s)
    {
        TextMeshProUGUI l = b == null ? null : b.GetComponentInChildren<TextMeshProUGUI>(true);
        if (l != null) l.text = s;
    }
}
