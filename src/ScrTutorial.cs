/*
 * Builds a tabbed tutorial screen from the Sections strings. Start shows the scroll view for the
 * current language and hides the first content child as a card template. It then shrinks that view
 * to make room for a horizontal tab bar made in code, with one tab per section. Clicking a tab
 * recolors every tab, scrolls the chosen one into view and swaps the displayed card for a fresh
 * clone of the template, filled with that section's title, icon and body. Start must finish its
 * setup before showTab runs, because showTab depends on sr, template, tabBgs and tabTexts.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ScrTutorial : MonoBehaviour
{
    /// <summary>
    /// Both views should be assigned; Start turns exactly one on, chosen by Lang.IsVietnamese.
    /// </summary>
    public GameObject scrollViewEnglish, scrollViewVietnam;
    /// <summary>
    /// Indexed like Sections; a missing or null entry hides the card's icon instead of failing.
    /// </summary>
    public Sprite[] sectionIcons;
    /// <summary>
    /// The sprite swap is used only when both sprites are set; otherwise showTab tints the tabs
    /// with palette colors.
    /// </summary>
    public Sprite spTab, spTabActive;

    /// <summary>
    /// Each entry must begin with a [h]title[/h] header, which split turns into the tab label and
    /// card title. The rest goes to UiInfoPopup.Rich as the body. Array order sets the tab order
    /// and the sectionIcons index.
    /// </summary>
    static readonly string[] Sections = new[] {
        "[h]Goal[/h]\nAs [b]Kage[/] of your village, recruit legendary Ninjas, lead them through ever-tougher missions and summon [b]Tailed Beasts[/] to fight by your side.\n[*] Recruit Ninjas at [b]House 1[/]\n[*] Set up your team, then clear [b]Missions[/]\n[*] Level up and fuse your Ninjas to climb the rankings",
        "[h]Stats & currencies[/h]\n[*] [b]Atk[/]: damage dealt when attacking; [b]Def[/]: damage dealt when defending\n[*] [b]BP[/]: spent on battles. Builds up at [b]House 5[/], or buy more in the Shop\n[*] [b]Energy[/]: spent on Missions. Builds up at [b]House 4[/], which also gives bonus Gold\n[*] [y]Gold[/]: main currency - recruit Ninjas, upgrade gear. Earned from missions, buildings and plundering\n[*] [y]Diamond[/]: premium currency from top-ups, chests and events - unlocks top-tier Ninjas and gear\n[*] [b]Fame[/]: earned from the Beast Boss, spend it in the Shop",
        "[h]Ninja[/h]\n[*] [b]Level[/] [y]Lv 1~60[/]; [b]Star[/] [y]1~5[/] - more Stars mean better stats, growth and Ninjutsu\n[*] [b]Element[/]: Fire, Wind, Lightning, Earth, Water. [g]Fire > Wind > Lightning > Earth > Water > Fire[/] (each beats the next) - countering gives a stat bonus, [r]being countered gives a penalty[/]\n[*] [b]Rank[/]: fuse Ninjas from Normal to [y]Super[/] to [y]Kage[/] - higher ranks counter harder and resist the penalty ([g]Kage ignores it[/])\n[*] [b]Ninjutsu[/]: up to [y]2[/] unique skills with a chance to trigger in battle",
        "[h]Gear & Gems[/h]\n[*] Each Ninja has [y]2[/] gear slots: one [b]Atk[/], one [b]Def[/]\n[*] Gear levels up to [y]Lv 60[/] by feeding it other gear as fuel\n[*] [b]Gems[/] socket into gear for extra stats - [g]matching the slot color unlocks a hidden bonus[/]\n[*] Fuse [y]2[/] same-color Gems into a stronger one with Gold ([r]may fail[/])\n[*] Wrong slot color? [b]Recast[/] the gear for [y]100 Diamond[/]",
        "[h]Missions & Battles[/h]\n[*] [b]Missions[/]: clear story stages across many chapters for Gold, items and Ninjas; daily missions give extra rewards\n[*] [b]Rank Battle[/]: challenge nearby players to climb the rankings\n[*] [b]Plunder[/]: steal Gold from other players\n[*] [b]Guild Battle[/]: fight members of rival Guilds\n[*] Each battle costs [y]1 BP[/]\n[*] Your team fights in order - when a Ninja falls, the next steps in. The battle ends when one side has [r]no Ninja left[/]\n[*] Ninjutsu can trigger each round and shift the outcome",
        "[h]Tailed Beasts & Boss[/h]\n[*] Summon up to [y]5[/] Tailed Beasts to fight beside your team\n[*] Each Beast is built from numbered [b]Chips[/] - steal Chips in battle, then merge and upgrade them\n[*] [b]Beast Boss[/]: one shared Beast appears daily, flagged for Attack or Defense\n[*] Fight at [y]12:00-13:00[/] and [y]20:00-22:00[/] - free, just a [y]20s[/] cooldown\n[*] Every hit earns [b]Fame[/], the killing blow a big bonus, and the [g]Top 10 damage[/] get extra rewards at day's end",
        "[h]Buildings[/h]\n[*] [b]House 1[/]: spend Gold to recruit new Ninjas\n[*] [b]House 4[/]: idle here to build up Energy, plus bonus Gold\n[*] [b]House 5[/]: idle here to build up BP\n[*] Upgrade your village to unlock more Houses and features",
        "[h]Training & Fusion[/h]\n[*] Fuse [y]3[/] identical 5-Star Ninjas of the same element to awaken a [b]Super[/]\n[*] Fuse [y]2[/] Supers of different elements, or [y]5[/] different-element 5-Star Ninjas, to ascend into a [b]Kage[/]\n[*] Unhappy with an element? Reroll it for [y]100 Diamond[/]\n[*] At [y]Lv.60[/], [b]Ascend[/] (Ninja Soul + Gold) to restart at Lv.1 with a higher rank - [r]on failure only the materials are lost[/]",
        "[h]Team & Friends[/h]\n[*] Up to [y]10[/] Ninjas per team - more slots unlock as you level up\n[*] Save [y]3[/] formations ([b]A/B/C[/]) and switch anytime\n[*] Add [b]Friends[/] to battle, gift and chat; mark [b]Rivals[/] to settle the score later",
        "[h]Ultimate Trial[/h]\n[*] Climb up to [y]Stage 200[/] - Attack and Defend track separate progress, switch anytime\n[*] Every [y]3[/] stages spend Stars for a buff; every [y]5[/] stages claim a gift\n[*] Daily ranking by best stage pays [g]Gold, Diamond and items[/]",
        "[h]World War, Guild & Chat[/h]\n[*] [b]World War[/]: cross-server tournament - register your team and battle bracket rounds against real players. [r]Lose and you're out[/], win through to become [g]Champion[/]\n[*] [b]Guild[/]: create one for [y]3000 Diamond[/] or request to join ([r]the leader must approve[/])\n[*] Chat in the [b]Server[/] channel with everyone, or the [b]Guild[/] channel with your Guildmates",
    };

    void Start()
    {
        scrollViewEnglish.SetActive(!Lang.IsVietnamese);
        scrollViewVietnam.SetActive(Lang.IsVietnamese);
        GameObject view = Lang.IsVietnamese ? scrollViewVietnam : scrollViewEnglish;
        sr = view.GetComponentInChildren<ScrollRect>(true);
        // With no template child, Start returns before the tabs exist, so tabBgs stays null and no
        // tab is shown.
        if (sr == null || sr.content == null || sr.content.childCount == 0) return;
        // Child 0 stays in the content as the inactive template; showTab deletes only children
        // from index 1 up, so it survives every switch.
        template = sr.content.GetChild(0).gameObject;
        template.SetActive(false);
        buildTabs(view.transform as RectTransform);
        showTab(0);
    }

    ScrollRect sr;
    GameObject template;
    // Horizontal tab bar shown above the vertical content scroll.
    ScrollRect tabScroll;
    Image[] tabBgs;
    TextMeshProUGUI[] tabTexts;
    /// <summary>
    /// TabBarHeight sets both the bar's height and where the bar is placed below the view's
    /// original top edge.
    /// </summary>
    const float TabBarHeight = 72f, TabGap = 18f;

    void buildTabs(RectTransform view)
    {
        // Assuming a centered pivot, y plus half the height is the top edge. For example, y 0 and
        // height 1000 give a top of 500; after the 90-unit shrink and 45-unit shift, the view's
        // top is 410. The 72-unit bar is centered at 464 and spans 428 to 500.
        float topEdge = view.anchoredPosition.y + view.sizeDelta.y / 2f;
        const float barH = 90f;
        view.sizeDelta = new Vector2(view.sizeDelta.x, view.sizeDelta.y - barH);
        view.anchoredPosition = new Vector2(view.anchoredPosition.x, view.anchoredPosition.y - barH / 2f);

        RectTransform bar = ScrCommon.NewRect("TabBar", view.parent,
            new Vector2(view.anchoredPosition.x, topEdge - TabBarHeight / 2f), new Vector2(680, TabBarHeight));
        // RectMask2D clips tabs that overflow the 680-wide bar. The transparent Image gives the
        // bar a raycast surface, so dragging anywhere on it scrolls.
        bar.gameObject.AddComponent<RectMask2D>();
        bar.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);

        RectTransform row = ScrCommon.NewRect("Tabs", bar, Vector2.zero, new Vector2(0, TabBarHeight));
        // Anchoring the row at its left middle means anchoredPosition.x is the scroll offset,
        // which scrollTabIntoView negates.
        row.pivot = row.anchorMin = row.anchorMax = new Vector2(0, 0.5f);
        HorizontalLayoutGroup hlg = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        hlg.spacing = 10; hlg.padding = new RectOffset(8, 8, 8, 8);
        hlg.childAlignment = TextAnchor.MiddleLeft;
        // The layout group only positions the tabs, because each tab sets its own sizeDelta from
        // its measured label.
        hlg.childControlWidth = hlg.childControlHeight = false;
        hlg.childForceExpandWidth = hlg.childForceExpandHeight = false;
        // The row's width becomes the tabs' total width plus spacing and padding; anything past
        // 680 becomes scrollable range.
        row.gameObject.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

        tabScroll = bar.gameObject.AddComponent<ScrollRect>();
        tabScroll.content = row; tabScroll.viewport = bar;
        tabScroll.horizontal = true; tabScroll.vertical = false;
        tabScroll.movementType = ScrollRect.MovementType.Clamped;
        tabScroll.scrollSensitivity = 30;

        // The tabs borrow the template header's font and material so their labels match the card
        // titles.
        TextMeshProUGUI titleT = template.transform.Find("Header/Title").GetComponent<TextMeshProUGUI>();
        tabBgs = new Image[Sections.Length]; tabTexts = new TextMeshProUGUI[Sections.Length];
        for (int i = 0; i < Sections.Length; i++)
        {
            // Labels come from the translated string, so tab names follow the language; the body
            // is discarded here.
            split(Lang.T(Sections[i]), out string name, out _);
            RectTransform tab = ScrCommon.NewRect("Tab" + i, row, Vector2.zero, new Vector2(120, 56));
            Image bg = tab.gameObject.AddComponent<Image>();
            bg.sprite = spTab != null ? spTab : UiShapes.Round();
            bg.type = Image.Type.Sliced; bg.pixelsPerUnitMultiplier = 2;
            TextMeshProUGUI txt = ScrCommon.NewRect("Text", tab, Vector2.zero, new Vector2(120, 48))
                .gameObject.AddComponent<TextMeshProUGUI>();
            txt.font = titleT.font; txt.fontSharedMaterial = titleT.fontSharedMaterial;
            txt.fontStyle = FontStyles.Bold; txt.text = name;
            txt.fontSize = 26; txt.alignment = TextAlignmentOptions.Center;
            txt.textWrappingMode = TextWrappingModes.NoWrap; txt.raycastTarget = false;
            // Width is the label's preferred width plus 40, with a minimum of 120. A 150-wide
            // label gives 190; a 60-wide label gives 120. The text rect is 16 narrower, leaving 8
            // on each side.
            float width = Mathf.Max(120, txt.GetPreferredValues(name).x + 40);
            tab.sizeDelta = new Vector2(width, 56);
            ((RectTransform)txt.transform).sizeDelta = new Vector2(width - 16, 48);
            Button b = tab.gameObject.AddComponent<Button>();
            b.targetGraphic = bg; tab.gameObject.AddComponent<UiPressScale>();
            // The copy is needed because a C# for loop shares one i across all iterations;
            // capturing i directly would make every button pass Sections.Length.
            int idx = i; b.onClick.AddListener(() => showTab(idx));
            tabBgs[i] = bg; tabTexts[i] = txt;
        }
        // This forces the row width and tab positions to be computed now, so showTab(0) can
        // measure them in the same frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(row);
    }

    void showTab(int tab)
    {
        for (int i = 0; i < tabBgs.Length; i++)
        {
            bool active = i == tab;
            if (spTab != null && spTabActive != null)
            {
                tabBgs[i].sprite = active ? spTabActive : spTab;
                tabBgs[i].color = Color.white;
            }
            else tabBgs[i].color = active ? UiPalette.Gold : UiPalette.Wood;
            tabTexts[i].color = active ? UiPalette.Ink : UiPalette.TextOnDark;
        }
        scrollTabIntoView(tab);
        Transform content = sr.content;
        // Destroy is deferred to the end of the frame, so childCount does not change during the
        // loop; stopping at 1 keeps the template.
        for (int i = content.childCount - 1; i >= 1; i--) Destroy(content.GetChild(i).gameObject);
        GameObject card = Instantiate(template, content);
        card.SetActive(true);
        fillCard(card, tab);
        sr.StopMovement();
        // A value of 1 puts the vertical scroll at the top, so every new card opens at its start.
        sr.verticalNormalizedPosition = 1f;
        StartCoroutine(ScrCommon.PopRow(card.transform, 0));
    }

    void scrollTabIntoView(int tab)
    {
        RectTransform row = tabScroll.content;
        RectTransform t = (RectTransform)tabBgs[tab].transform;
        float viewW = ((RectTransform)tabScroll.transform).rect.width;
        // This is how far the row can slide. If all tabs fit in the bar, it is zero or less and
        // nothing scrolls.
        float scrollMax = row.rect.width - viewW;
        if (scrollMax <= 0) return;
        // This treats anchoredPosition.x as the tab's center and widens the tab by 8 on each side.
        // A tab centered at 975 with width 150 gives tLeft 892 and tRight 1058.
        float tLeft = t.anchoredPosition.x - t.rect.width / 2 - 8;
        float tRight = tLeft + t.rect.width + 16;
        // As the row scrolls it moves left, so the negated x is the row coordinate at the bar's
        // visible left edge.
        float left = -row.anchoredPosition.x;
        // The view moves only when the tab sticks out, and only by as much as needed. With viewW
        // 680 and left 0, tRight 1058 gives left 378; if the row is 1500 wide, scrollMax is 820
        // and the normalized position is about 0.46.
        if (tLeft < left) left = tLeft;
        else if (tRight > left + viewW) left = tRight - viewW;
        tabScroll.StopMovement();
        tabScroll.horizontalNormalizedPosition = Mathf.Clamp01(left / scrollMax);
    }

    void fillCard(GameObject card, int i)
    {
        split(Lang.T(Sections[i]), out string title, out string body);
        card.transform.Find("Header/Title").GetComponent<TextMeshProUGUI>().text = title;
        Image icon = card.transform.Find("Header/Icon").GetComponent<Image>();
        // The bounds check lets sectionIcons be shorter than Sections; the extra sections get no
        // icon.
        Sprite spr = sectionIcons != null && i < sectionIcons.Length ? sectionIcons[i] : null;
        // The raw sprite goes through LangSprite.Get, but visibility at the next line depends on
        // the raw sprite being non-null.
        icon.sprite = LangSprite.Get(spr);
        icon.gameObject.SetActive(spr != null);
        card.transform.Find("Body").GetComponent<TextMeshProUGUI>().text = UiInfoPopup.Rich(body);
    }

    // "[h]Title[/h]\nbody..." -> title "Title", body "body..."
    static void split(string s, out string title, out string body)
    {
        // Both searches find the first occurrence, so only the first header in a string counts.
        int open = s.IndexOf("[h]"), close = s.IndexOf("[/h]");
        // close < open also covers a missing "[/h]" (-1). Such a string becomes all body with an
        // empty title, which gives a blank tab label.
        if (open < 0 || close < open) { title = ""; body = s; return; }
        // The 3 and 4 skip the tag lengths. For "[h]Goal[/h]\nAs...", open is 0 and close is 7, so
        // the title is Substring(3, 4), "Goal". The body begins after index 11 with its leading
        // newlines removed.
        title = s.Substring(open + 3, close - open - 3);
        body = s.Substring(close + 4).TrimStart('\n');
    }
}
