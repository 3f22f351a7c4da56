/*
 * Lets the player pick one ninja and either raise it to Super or Kage by spending fuel ninjas, or
 * reroll its attribute for Diamond; `mode` 1, 2 or 3 chooses which. Start wires the buttons, moves
 * the scene's objects into a new layout, builds extra visuals in code, and then calls setMode,
 * which resets everything through clearSelected. Choosing a ninja in the picker grid (selectNinja)
 * loads a page of fuel rows. Each fuel tap updates three parallel collections of ids, attributes
 * and head sprites, then ends in refreshConversionButton, which enables or disables the button and
 * redraws the fusion-table nodes. convert sends the choice to the database procedure, plays either
 * the tier-up animation or the reveal panel, then clears the screen or reloads fuel for the same
 * ninja.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using ConnectSv;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

//Attribute editor: Super (3 identical ninjas) / Kage (5 ninjas, 1 per attribute) / attribute change for Diamond
public class ScrNinjaAttribute : MonoBehaviour
{
	/// <summary>
	/// Scene-assigned references; Start and the layout code use most of them without null checks,
	/// so they must all be set in the inspector.
	/// </summary>
	public GameObject panelPicker, rootPickerItem, panelInfo, panelConversionYesNo, panelReveal, panelNotice;
	public GameObject rootFuelItem, scrollFuel, goSuperHighlight, goKageHighlight, goAttributeHighlight;
	public Transform contentPicker, contentFuel;
	public Image imgSelected, imgRevealBg, imgRevealIcon, imageAttribute0, imageAttribute1;
	public TextMeshProUGUI txtSelectedName, txtSelectedLv, txtInfo, txtConversionYesNo, txtNotice, txtPage, txtDiamondConver;
	public Button btnOpenPicker, btnClosePicker, btnInfo, btnCloseInfo, btnConversion, btnConversionConfirm, btnConversionReject;
	public Button btnAll, btnClear, btnNext, btnPrevious, btnSuper, btnKage, btnAttribute, btnBack;
	public Sprite spRound, spRing, spPopupBg;
	public TMP_FontAsset fontTitle, fontUI;
	public Material matTitle, matUI;

	byte mode = 1; //1 Super, 2 Kage, 3 Attribute
	/// <summary>
	/// Holds only the current page of fuel rows; loadFuel replaces it and clearSelected sets it to
	/// null.
	/// </summary>
	DataTable dtFuel;
	/// <summary>
	/// selectedId 0 means no ninja is chosen, and most handlers return early on it. page is
	/// 1-based, and totalPages is derived from the TotalCount column in loadFuel.
	/// </summary>
	int selectedId = 0, page = 1, totalPages = 1;
	byte selectedStar, selectedAttribute, selectedTier;
	int selectedLv;
	/// <summary>
	/// Four values in the order Atk, Def, NextAtk, NextDef, taken from pickerStats. It stays null
	/// when the picker rows had no NextAtk column, and refreshStats then shows dashes.
	/// </summary>
	int[] selectedStats;
	string selectedImg = "", selectedName = "";
	HashSet<int> selectedFuelIds = new HashSet<int>();
	/// <summary>
	/// Kept in step with selectedFuelIds: every add and remove touches this map, the id set and
	/// selectedFuelHead together. fuelAttrOk scans these values to enforce distinct attributes.
	/// </summary>
	Dictionary<int, byte> selectedFuelAttr = new Dictionary<int, byte>();
	/// <summary>
	/// Cells of the current fuel page only. Selections made on other pages remain in the id set
	/// even though they have no entry here.
	/// </summary>
	List<FuelItem> fuelItems = new List<FuelItem>();
	/// <summary>
	/// Head sprite per chosen fuel id, read by refreshTable to draw the filled nodes.
	/// </summary>
	Dictionary<int, Sprite> selectedFuelHead = new Dictionary<int, Sprite>();

	//new layout
	const int MaxSlots = 5;
	/// <summary>
	/// NodeSize is the Kage node size and the size of the flying copies in tierUpFx. BarW is the
	/// pixel width a bar reaches at the largest shown value.
	/// </summary>
	const float NodeSize = 96f, BarW = 190f;
	const int PerRowMain = 3, PerRowFuel = 5;
	static readonly Color ColGold = new Color(0.953f, 0.757f, 0.290f), ColCream = new Color(0.96f, 0.9f, 0.76f);
	static readonly Color ColRed = new Color(0.753f, 0.224f, 0.169f), ColGreen = new Color(0.247f, 0.639f, 0.302f), ColSuper = new Color(0.627f, 0.416f, 0.878f), ColDark = new Color(0.23f, 0.15f, 0.08f, 0.92f);

	Image heroAura, heroGlow, previewAura, previewAura2, previewGlow, previewBg, previewImg, previewAttr, previewRibbon;
	RectTransform previewShine;
	Transform heroAttrT;
	RectTransform previewStage;
	Image stageRing;
	readonly Image[] previewRays = new Image[10], previewSparks = new Image[4];
	TextMeshProUGUI txtPreviewTag, txtQuestion, txtArrow, txtEffect, txtReason, txtListHint;
	/// <summary>
	/// Filled by buildGrid, keyed by ninja id and only when the result has a NextAtk column. It is
	/// cleared on every grid rebuild, so a lookup only finds ninjas from the latest picker load.
	/// </summary>
	readonly Dictionary<int, int[]> pickerStats = new Dictionary<int, int[]>();
	/// <summary>
	/// Separates "not loaded yet" from "loaded but empty", so the no-fuel hint in refreshPager does
	/// not flash while a request is still running.
	/// </summary>
	bool fuelLoaded = false;

	GameObject tableRoot;
	readonly RectTransform[] nodeRt = new RectTransform[MaxSlots];
	readonly Image[] nodeBg = new Image[MaxSlots], nodeRing = new Image[MaxSlots], nodeIcon = new Image[MaxSlots];
	/// <summary>
	/// Fuel id drawn in each node, or 0 for an empty slot. refreshTable rewrites it and onNodeTap
	/// and tierUpFx read it.
	/// </summary>
	readonly int[] nodeFuelId = new int[MaxSlots];
	Image[] barBase = new Image[2], barGain = new Image[2];
	TextMeshProUGUI[] txtVal = new TextMeshProUGUI[2];
	Image reasonPlate;

	//roll animation state
	Coroutine statAnim;

	/// <summary>
	/// A value type, so List.Find returns a copy. For an id that is not on the page, Find yields
	/// default(FuelItem), whose null `go` toggleFuel treats as "not found".
	/// </summary>
	struct FuelItem
	{
		public int id;
		public byte attribute, star;
		public Sprite head; //shown in the fuel nodes
		public GameObject go;
		public Transform tick; //selection tick on the cell
	}

	/// <summary>
	/// Captured in Start before anything changes the hero image, so clearSelected can put the
	/// scene's placeholder sprites back.
	/// </summary>
	Sprite defaultSelectedSprite, defaultAttributeSprite;
	//generated fallback sprites, used when no sprite is assigned in the scene
	static Sprite roundSprite, ringSprite;
	/// <summary>
	/// Uses the inspector sprite when one is set, otherwise the texture generated once and cached
	/// in the static field; ringSpr follows the same rule.
	/// </summary>
	Sprite roundSpr()
	{
		return spRound != null ? spRound : getRoundSprite();
	}
	Sprite ringSpr()
	{
		return spRing != null ? spRing : getRingSprite();
	}

	/// <summary>
	/// Order matters here: decorateFuelPanel and buildExtraUi must run before setMode. setMode
	/// reaches clearSelected, which writes to the bars, texts, hero aura and nodes that
	/// buildExtraUi creates.
	/// </summary>
	void Start()
	{
		//remember the scene's defaults so clearSelected can restore them
		defaultSelectedSprite = imgSelected.sprite;
		// The hero image's attribute badge is optional; when it is missing, defaultAttributeSprite
		// stays null and clearSelected skips restoring it.
		Transform attrT0 = imgSelected.transform.Find("ImageAttribute");
		if (attrT0 != null)
			defaultAttributeSprite = attrT0.GetComponent<Image>().sprite;

		panelPicker.SetActive(false);
		panelInfo.SetActive(false);
		panelConversionYesNo.SetActive(false);
		panelReveal.SetActive(false);
		panelNotice.SetActive(false);
		btnOpenPicker.onClick.AddListener(() => StartCoroutine(openPicker()));
		btnClosePicker.onClick.AddListener(() => panelPicker.SetActive(false));
		btnInfo.onClick.AddListener(() => panelInfo.SetActive(true));
		btnCloseInfo.onClick.AddListener(() => panelInfo.SetActive(false));
		// Falls back to SceneMain when no return scene is stored. It also resets the stored value
		// before loading, so a later back press from another screen does not reuse it.
		if (btnBack != null)
			btnBack.onClick.AddListener(() => { string scene = string.IsNullOrEmpty(ScrCommon.returnScene) ? "SceneMain" : ScrCommon.returnScene; ScrCommon.returnScene = "SceneMain"; SceneManager.LoadScene(scene); });
		btnAll.onClick.AddListener(() => selectAll());
		btnClear.onClick.AddListener(() => clearAllFuel());
		btnNext.onClick.AddListener(() => StartCoroutine(changePage(1)));
		btnPrevious.onClick.AddListener(() => StartCoroutine(changePage(-1)));
		btnSuper.onClick.AddListener(() => setMode(1));
		btnKage.onClick.AddListener(() => setMode(2));
		btnAttribute.onClick.AddListener(() => setMode(3));
		// Opens the confirmation only when a ninja is selected. Whether the button can be pressed
		// at all is decided in refreshConversionButton.
		btnConversion.onClick.AddListener(() =>
		{
			if (selectedId == 0)
				return;
			txtConversionYesNo.text = Lang.T("Convert ") + selectedName + "?";
			panelConversionYesNo.SetActive(true);
		});
		// The dialog is hidden before the conversion coroutine starts. The coroutine is run
		// through ScrCommon.Guarded rather than started directly.
		btnConversionConfirm.onClick.AddListener(() => { panelConversionYesNo.SetActive(false); StartCoroutine(ScrCommon.Guarded(this, convert())); });
		btnConversionReject.onClick.AddListener(() => panelConversionYesNo.SetActive(false));

		decorateFuelPanel();
		buildExtraUi();
		setMode(1);
	}

	/// <summary>
	/// Attributes 1 to 5 get the listed colours; 0 and any other value fall to grey.
	/// </summary>
	static Color elemColor(int a)
	{
		switch (a)
		{
			case 1: return new Color32(0xE8, 0x87, 0x3A, 0xFF); //fire
			case 2: return new Color32(0x7E, 0xC8, 0xA0, 0xFF); //wind
			case 3: return new Color32(0x5A, 0xA0, 0xD0, 0xFF); //water
			case 4: return new Color32(0xE0, 0xC0, 0x50, 0xFF); //lightning
			case 5: return new Color32(0xC8, 0x90, 0x50, 0xFF); //earth
			default: return new Color(0.7f, 0.7f, 0.7f);
		}
	}
	/// <summary>
	/// A null text is ignored. A font or material left unset in the inspector keeps whatever the
	/// text already had.
	/// </summary>
	void applyFont(TextMeshProUGUI t, bool title)
	{
		if (t == null)
			return;
		TMP_FontAsset f = title ? fontTitle : fontUI;
		Material m = title ? matTitle : matUI;
		if (f != null)
			t.font = f;
		if (m != null)
			t.fontSharedMaterial = m;
	}
	/// <summary>
	/// RectTransform is put first in the component list so the new object is a UI object from the
	/// start. Centre anchors make `pos` an offset from the parent's centre.
	/// </summary>
	RectTransform newRect(Transform parent, string name, Vector2 pos, Vector2 size, params Type[] comps)
	{
		Type[] all = new Type[comps.Length + 1];
		all[0] = typeof(RectTransform);
		for (int i = 0; i < comps.Length; i++)
			all[i + 1] = comps[i];
		GameObject g = new GameObject(name, all);
		g.transform.SetParent(parent, false);
		RectTransform rt = g.GetComponent<RectTransform>();
		rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
		rt.anchoredPosition = pos;
		rt.sizeDelta = size;
		return rt;
	}
	/// <summary>
	/// Sliced drawing is used only when the sprite has a 9-slice border. Otherwise it draws Simple,
	/// as it does for a null sprite, which gives a plain coloured rectangle like the rays and
	/// sparks. Raycasts are off so decorative images never take taps.
	/// </summary>
	Image newImage(Transform parent, string name, Vector2 pos, Vector2 size, Sprite sp, Color c)
	{
		Image im = newRect(parent, name, pos, size, typeof(Image)).GetComponent<Image>();
		im.sprite = sp;
		im.type = sp != null && sp.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
		im.color = c;
		im.raycastTarget = false;
		return im;
	}
	TextMeshProUGUI makeText(Transform parent, string name, Vector2 pos, Vector2 size, float fs, bool title, TextAlignmentOptions al, Color col)
	{
		TextMeshProUGUI t = newRect(parent, name, pos, size, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
		applyFont(t, title);
		t.fontSize = fs;
		t.alignment = al;
		t.color = col;
		t.raycastTarget = false;
		return t;
	}

	//move the scene's own objects to the new layout (missing objects are skipped)
	void place(Transform host, string name, float x, float y, float w, float h)
	{
		// Moves a named child of the host if it exists. A width of zero or less, as in the -1 the
		// callers pass, keeps the object's current size.
		RectTransform rt = host.Find(name) as RectTransform;
		if (rt == null)
			return;
		rt.anchoredPosition = new Vector2(x, y);
		if (w > 0f)
			rt.sizeDelta = new Vector2(w, h);
	}
	/// <summary>
	/// Repositions the scene's own controls by name. Coordinates are offsets from the host's
	/// centre, with the header near y 535, the tabs at 455 and the conversion button at -638.
	/// </summary>
	void layoutScreen(Transform host)
	{
		//back and info in the header row, above the mode tabs (tabs sit at y 455)
		place(host, "ButtonBack", -290f, 535f, -1f, -1f);
		place(host, "ButtonInfo", 270f, 535f, 120f, 64f);
		string[] tabs = { "ButtonSuper", "ButtonKage", "ButtonAttribute" };
		for (int i = 0; i < 3; i++)
		{
			// Three tabs spaced 216 apart and centred, at x -216, 0 and 216.
			float x = -216f + i * 216f;
			place(host, tabs[i], x, 455f, 208f, 68f); //same width/height on both states so the highlight lines up
			// Each tab has a second object with the same name plus "0"; it is given the identical
			// rect so the two line up.
			place(host, tabs[i] + "0", x, 455f, 208f, 68f);
		}
		//the hero circle on the left
		place(host, "ButtonOpenPicker", -215f, 290f, 200f, 200f);
		// The press-scale component is switched off while the button's scale is forced back to
		// one, then switched on again.
		UiPressScale ps = btnOpenPicker.GetComponent<UiPressScale>();
		if (ps != null)
			ps.enabled = false;
		host.Find("ButtonOpenPicker").localScale = Vector3.one;
		if (ps != null)
			ps.enabled = true;
		Transform tAscend = btnOpenPicker.transform.Find("TextAscend");
		if (tAscend != null)
			tAscend.gameObject.SetActive(false);
		//attribute icon in the top-left corner of the hero circle
		heroAttrT = btnOpenPicker.transform.Find("ImageAttribute");
		// Moves the badge to the circle's top-left: (-66, 66) inside a 200-wide circle puts a
		// 56-pixel icon near the corner.
		if (heroAttrT != null)
		{
			RectTransform raT = (RectTransform)heroAttrT;
			raT.anchorMax = raT.anchorMin = new Vector2(0.5f, 0.5f);
			raT.anchoredPosition = new Vector2(-66f, 66f);
			raT.sizeDelta = new Vector2(56f, 56f);
		}
		Transform oldAttr = host.Find("ImageAttribute0");
		if (oldAttr != null)
			oldAttr.gameObject.SetActive(false);
		place(host, "TextSelectedName", -215f, 152f, 220f, 54f);
		//All / Clear on one line above the results list
		place(host, "ButtonAll", -250f, -252f, -1f, -1f);
		place(host, "ButtonClear", 250f, -252f, -1f, -1f);
		RectTransform rtAll = host.Find("ButtonAll") as RectTransform, rtClear = host.Find("ButtonClear") as RectTransform;
		if (rtAll != null && rtClear != null)
		{
			// Mirrors the All button's left edge for the Clear button's right edge. With All at
			// -250 and width 160, gap is -330, so a 160-wide Clear lands at 330 - 80 = 250.
			float gap = rtAll.anchoredPosition.x - rtAll.sizeDelta.x * 0.5f;
			rtClear.anchoredPosition = new Vector2(-gap - rtClear.sizeDelta.x * 0.5f, rtClear.anchoredPosition.y);
		}
		place(host, "ButtonPrevious", -110f, -252f, 48f, 48f);
		place(host, "ButtonNext", 110f, -252f, 48f, 48f);
		place(host, "TextPage", 0f, -252f, 120f, 28f);
		//the fuel list below the header controls
		place(host, "ScrollFuel", 0f, -415f, 620f, 270f);
		//the Diamond readout takes the fusion table's spot; the conversion button sits at the bottom
		place(host, "ImageBgTextDiamond", 0f, -116f, -1f, -1f);
		place(host, "TextDiamondConver", 0f, -116f, -1f, -1f);
		place(host, "ButtonConversion", 0f, -638f, 360f, 76f);
		//controls and texts: fonts and colours
		string[] live = { "ButtonSuper", "ButtonKage", "ButtonAttribute", "ButtonSuper0", "ButtonKage0", "ButtonAttribute0", "ButtonInfo", "ButtonAll", "ButtonClear" };
		// Fonts for tab and header buttons. Tab labels get 30 and the rest 26; selected tabs (the
		// "0" objects) and All/Clear get dark brown text, the others white.
		foreach (string nm in live)
		{
			Transform b = host.Find(nm);
			if (b == null)
				continue;
			TextMeshProUGUI t = b.GetComponentInChildren<TextMeshProUGUI>(true);
			applyFont(t, false);
			if (t == null)
				continue;
			bool evo = nm.StartsWith("ButtonSuper") || nm.StartsWith("ButtonKage") || nm.StartsWith("ButtonAttribute");
			t.fontSize = evo ? 30f : 26f;
			// Only the selected-state tab objects end in "0", so this marks the highlighted
			// copies.
			bool selTab = evo && nm.EndsWith("0");
			t.color = selTab || nm == "ButtonAll" || nm == "ButtonClear" ? new Color(0.25f, 0.14f, 0.04f) : Color.white;
			if (nm == "ButtonInfo")
			{
				LocalizedText lt = t.GetComponent<LocalizedText>(); //LocalizedText refreshes its own text
				if (lt != null)
					lt.english = "?";
				t.text = "?";
				applyFont(t, true);
				t.fontSize = 44f;
			}
		}
		TextMeshProUGUI tConv = btnConversion.GetComponentInChildren<TextMeshProUGUI>(true);
		applyFont(tConv, true);
		if (tConv != null)
			tConv.fontSize = 40f;
		applyFont(txtSelectedName, true);
		txtSelectedName.color = Color.white;
		txtSelectedName.alignment = TextAlignmentOptions.Center;
		txtSelectedName.textWrappingMode = TextWrappingModes.Normal; //wraps two lines, never clips long names
		txtSelectedName.enableAutoSizing = true;
		txtSelectedName.fontSizeMin = 16f;
		txtSelectedName.fontSizeMax = 28f;
		applyFont(txtPage, false);
		txtPage.fontSize = 22f;
		applyFont(txtDiamondConver, true);
		txtDiamondConver.fontSize = 32f;
		// The info text takes the font asset's own default material, not matUI.
		if (fontUI != null)
		{
			txtInfo.font = fontUI;
			txtInfo.fontSharedMaterial = fontUI.material;
		}
		txtInfo.color = new Color(0.2f, 0.11f, 0.03f);
		txtInfo.fontStyle = FontStyles.Bold;
		txtInfo.alignment = TextAlignmentOptions.TopLeft;
		txtInfo.textWrappingMode = TextWrappingModes.Normal; //wraps (never clips); autosize 16-26 keeps it inside the card
		txtInfo.enableAutoSizing = true;
		txtInfo.fontSizeMin = 16f;
		txtInfo.fontSizeMax = 26f;
		txtInfo.richText = true;
	}
	/// <summary>
	/// Everything built here is parented to the conversion button's parent, the same host that
	/// layoutScreen rearranges. The later SetAsLastSibling calls depend on sharing that parent.
	/// </summary>
	void buildExtraUi()
	{
		Transform host = btnConversion.transform.parent;
		layoutScreen(host);

		//popup frame for the picker and info panels
		Sprite popupBg = spPopupBg;
		// The popup frame is applied only when a popup sprite is assigned and the scroll view
		// exists; otherwise the picker keeps its scene look.
		Transform pickerPanel = panelPicker.transform.Find("ScrollViewNinjaPicker");
		if (popupBg != null && pickerPanel != null)
		{
			Image pimg = pickerPanel.GetComponent<Image>();
			pimg.sprite = popupBg;
			pimg.type = Image.Type.Simple;
			((RectTransform)pickerPanel).sizeDelta = new Vector2(690f, 940f);
			//inset the scroll area inside the frame
			RectTransform prArea = pickerPanel.Find("ScrollArea") as RectTransform;
			if (prArea != null)
			{
				prArea.sizeDelta = new Vector2(-200f, -240f);
				prArea.anchoredPosition = new Vector2(0f, -10f);
			}
			// Forces a layout pass so rect sizes read later, such as the content widths used to
			// place grid items, reflect the resized frame.
			Canvas.ForceUpdateCanvases();
		}
		Transform infoPanel = panelInfo.transform.Find("Box");
		if (popupBg != null && infoPanel != null)
		{
			infoPanel.GetComponent<Image>().sprite = popupBg;
			((RectTransform)infoPanel).sizeDelta = new Vector2(640f, 718f);
		}

		//attribute-coloured ring + glow around the hero circle
		int heroIdx = btnOpenPicker.transform.GetSiblingIndex();
		Vector2 heroPos = btnOpenPicker.GetComponent<RectTransform>().anchoredPosition;
		heroGlow = newImage(host, "HeroGlow", heroPos, new Vector2(236f, 236f), getGlowSprite(), new Color(1f, 1f, 1f, 0.2f));
		heroAura = newImage(host, "HeroAura", heroPos, new Vector2(214f, 214f), ringSpr(), Color.white);
		// Putting the glow at the hero's index pushes the hero up by one, and the aura then takes
		// heroIdx + 1, pushing it up again. The result is glow, then aura, then hero, with both
		// rings drawn behind the portrait.
		heroGlow.transform.SetSiblingIndex(heroIdx); //behind the hero
		heroAura.transform.SetSiblingIndex(heroIdx + 1);

		//preview of the result on the right: a framed stage with glow, rotating rays, twinkling sparks and a pulsing ring
		Vector2 pvPos = new Vector2(165f, heroPos.y);
		// The stage sits to the right of the hero at the same height. Its RectMask2D clips the
		// oversized glow and rays to the 272×254 frame.
		previewStage = newRect(host, "PreviewStage", pvPos, new Vector2(272f, 254f), typeof(Image), typeof(RectMask2D));
		Image stageBg = previewStage.GetComponent<Image>();
		stageBg.sprite = roundSpr();
		stageBg.type = Image.Type.Sliced;
		stageBg.color = new Color(0.12f, 0.08f, 0.05f, 0.96f);
		stageBg.raycastTarget = false;
		//behind the disc: soft light pool, then the rays (coloured in refreshHero)
		previewGlow = newImage(previewStage, "PreviewGlow", Vector2.zero, new Vector2(420f, 420f), getGlowSprite(), new Color(1f, 1f, 1f, 0f));
		// Rays start fully transparent and without a sprite; refreshHero colours them and Update
		// rotates them.
		for (int i = 0; i < previewRays.Length; i++)
			previewRays[i] = newImage(previewStage, "PreviewRay" + i, Vector2.zero, new Vector2(16f, 420f), null, new Color(1f, 1f, 1f, 0f));
		for (int i = 0; i < previewSparks.Length; i++)
		{
			// One spark per corner: i 0 to 3 give (-112, 100), (112, 100), (-112, -100) and (112,
			// -100).
			Vector2 sp = new Vector2(i % 2 == 0 ? -112f : 112f, i < 2 ? 100f : -100f);
			previewSparks[i] = newImage(previewStage, "PreviewSpark" + i, sp, new Vector2(22f, 22f), null, Color.white);
			previewSparks[i].rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
		}
		// The ring is inserted at child index 4 of the stage, so stage children added after it,
		// such as the sparks, draw above it.
		stageRing = stretchImage(previewStage, "StageRing", ringSpr(), 0f, 4);
		// These sit on the host after the stage, so they draw over it. They are layered outer ring
		// 250, inner ring 238 and disc 226, each smaller one on top.
		previewAura2 = newImage(host, "PreviewAura2", pvPos, new Vector2(250f, 250f), ringSpr(), Color.white);
		previewAura = newImage(host, "PreviewAura", pvPos, new Vector2(238f, 238f), ringSpr(), Color.white);
		previewBg = newImage(host, "PreviewBg", pvPos, new Vector2(226f, 226f), roundSpr(), new Color(0.15f, 0.1f, 0.06f, 0.92f));
		//the portrait and its moving shine sit in a clipped rect
		RectTransform clip = newRect(host, "PreviewClip", pvPos, new Vector2(216f, 216f), typeof(RectMask2D));
		// Portrait and shine go inside a 216-square RectMask2D, so the tilted 340-tall shine never
		// shows outside the disc.
		previewImg = newImage(clip, "PreviewImg", Vector2.zero, new Vector2(216f, 216f), null, Color.white);
		previewImg.preserveAspect = true;
		Image shine = newImage(clip, "PreviewShine", Vector2.zero, new Vector2(46f, 340f), null, new Color(1f, 1f, 1f, 0.28f));
		shine.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 20f);
		previewShine = shine.rectTransform;
		// The attribute badge sits at the disc's top-left, mirroring the hero badge offset of
		// (-66, 66) at a slightly larger distance.
		previewAttr = newImage(host, "PreviewAttr", pvPos + new Vector2(-78f, 78f), new Vector2(56f, 56f), null, Color.white);
		previewRibbon = newImage(host, "PreviewRibbon", new Vector2(pvPos.x, 146f), new Vector2(236f, 48f), roundSpr(), ColSuper);
		txtQuestion = makeText(host, "TextQuestion", pvPos, new Vector2(200f, 140f), 120f, true, TextAlignmentOptions.Center, ColGold);
		txtQuestion.text = "?";
		txtPreviewTag = makeText(host, "TextPreviewTag", new Vector2(pvPos.x, 146f), new Vector2(230f, 48f), 36f, true, TextAlignmentOptions.Center, Color.white);
		// The arrow sits between the hero at x -215 and the preview at x 165, at the same height.
		txtArrow = makeText(host, "TextArrow", new Vector2(-37f, heroPos.y), new Vector2(70f, 80f), 64f, true, TextAlignmentOptions.Center, ColGold);
		txtArrow.text = "»";

		//ATK / DEF readout plate under the hero and the preview
		Image plate = newImage(host, "StatPlate", new Vector2(0f, 66f), new Vector2(640f, 100f), roundSpr(), ColDark);
		// The gold outline is created as the plate's first child so anything added to the plate
		// later draws above it.
		Image statRing = stretchImage(plate.transform, "PlateRing", ringSpr(), 0f, 0);
		statRing.color = new Color(0.95f, 0.76f, 0.29f, 0.8f);
		for (int i = 0; i < 2; i++)
		{
			// ATK row at y 84, DEF row at y 44, both inside the plate centred at 66.
			float y = i == 0 ? 84f : 44f;
			makeText(host, i == 0 ? "LabelAtk" : "LabelDef", new Vector2(-255f, y), new Vector2(90f, 40f), 30f, true, TextAlignmentOptions.MidlineLeft, ColGold).text = i == 0 ? "ATK" : "DEF";
			// The left pivot makes the bar grow rightwards from x -205 as its width changes.
			RectTransform bar = newRect(host, i == 0 ? "BarAtk" : "BarDef", new Vector2(-205f, y), new Vector2(BarW, 24f), typeof(Image));
			bar.pivot = new Vector2(0f, 0.5f);
			bar.anchoredPosition = new Vector2(-205f, y);
			Image back = bar.GetComponent<Image>();
			back.sprite = roundSpr();
			back.type = Image.Type.Sliced;
			back.color = new Color(0.1f, 0.06f, 0.03f, 0.95f);
			back.raycastTarget = false;
			// The base and gain parts are children of the bar. setBars places the gain right after
			// the base so together they read as current value plus increase.
			barBase[i] = barPart(bar, "Base", ColGold);
			barGain[i] = barPart(bar, "Gain", ColGreen);
			txtVal[i] = makeText(host, i == 0 ? "ValAtk" : "ValDef", new Vector2(150f, y), new Vector2(290f, 40f), 32f, true, TextAlignmentOptions.MidlineRight, Color.white);
			txtVal[i].enableAutoSizing = true;
			txtVal[i].fontSizeMin = 18f;
			txtVal[i].fontSizeMax = 32f;
		}
		txtEffect = makeText(host, "TextEffect", new Vector2(0f, 14f), new Vector2(640f, 32f), 22f, false, TextAlignmentOptions.Center, new Color(0.35f, 0.23f, 0.1f));
		txtEffect.textWrappingMode = TextWrappingModes.NoWrap;
		txtEffect.enableAutoSizing = true;
		txtEffect.fontSizeMin = 15f;
		txtEffect.fontSizeMax = 22f;
		txtEffect.gameObject.SetActive(false);

		//the fusion table: one tappable node per fuel ninja
		tableRoot = newRect(host, "FusionTable", new Vector2(0f, -116f), new Vector2(620f, 240f)).gameObject;
		// Builds five node slots once; refreshTable then decides how many show and where. The
		// table sits at y -116, the same spot layoutScreen gives the Diamond readout, which shows
		// only in mode 3, when the nodes are hidden.
		for (int i = 0; i < MaxSlots; i++)
		{
			RectTransform nrt = newRect(tableRoot.transform, "Node" + i, Vector2.zero, new Vector2(NodeSize, NodeSize), typeof(Image), typeof(Button));
			nodeRt[i] = nrt;
			Image bgIm = nrt.GetComponent<Image>();
			bgIm.sprite = roundSpr();
			bgIm.type = Image.Type.Sliced;
			nodeBg[i] = bgIm;
			nodeRing[i] = stretchImage(nrt, "NodeRing", ringSpr(), 0f, 0);
			Image icon = newImage(nrt, "Icon", Vector2.zero, Vector2.zero, null, Color.white);
			icon.rectTransform.anchorMin = Vector2.zero;
			icon.rectTransform.anchorMax = Vector2.one;
			icon.rectTransform.offsetMin = new Vector2(8f, 8f);
			icon.rectTransform.offsetMax = new Vector2(-8f, -8f);
			icon.preserveAspect = true;
			nodeIcon[i] = icon;
			// The copy gives each lambda its own index. Capturing the loop variable would hand
			// every node the value the loop ends on.
			int idx = i;
			nrt.GetComponent<Button>().onClick.AddListener(() => onNodeTap(idx));
		}
		//reason plate + empty-list hint
		reasonPlate = newImage(host, "ReasonPlate", new Vector2(0f, -572f), new Vector2(560f, 34f), roundSpr(), ColDark);
		// The reason text and its plate share y -572, just above the conversion button. The list
		// hint sits over the fuel scroll area at y -415.
		txtReason = makeText(host, "TextReason", new Vector2(0f, -572f), new Vector2(540f, 34f), 22f, false, TextAlignmentOptions.Center, ColCream);
		txtListHint = makeText(host, "TextListHint", new Vector2(0f, -415f), new Vector2(480f, 80f), 24f, false, TextAlignmentOptions.Center, ColCream);
		txtListHint.textWrappingMode = TextWrappingModes.Normal;

		//the tab controls sit in front of everything so the new objects never cover the buttons
		string[] tabs = { "ButtonSuper", "ButtonKage", "ButtonAttribute", "ButtonSuper0", "ButtonKage0", "ButtonAttribute0", "ButtonBack", "ButtonInfo" };
		// Pulls the tab, back and info buttons to the end of the host's children so the objects
		// created above cannot cover or block them.
		foreach (string tb in tabs)
		{
			Transform b = host.Find(tb);
			if (b != null)
				b.SetAsLastSibling();
		}
	}

	//rounded bar pieces anchored to the left of the bar
	Image barPart(RectTransform bar, string name, Color c)
	{
		// Starts at zero width, anchored and pivoted at the bar's left middle, so setting
		// sizeDelta.x alone grows it rightwards from that edge.
		RectTransform rt = newRect(bar, name, Vector2.zero, new Vector2(0f, 24f), typeof(Image));
		rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
		rt.pivot = new Vector2(0f, 0.5f);
		rt.anchoredPosition = Vector2.zero;
		Image im = rt.GetComponent<Image>();
		im.sprite = roundSpr();
		im.type = Image.Type.Sliced;
		im.color = c;
		im.raycastTarget = false;
		return im;
	}

	//idle flair: the hero's aura gently pulses/glows, the preview aura breathes, light rays drift and twinkles travel
	void Update()
	{
		// The hero aura pulses ±4% at 2.5 rad/s only while it is active, which refreshHero ties to
		// a ninja being selected.
		if (heroAura != null && heroAura.gameObject.activeSelf)
		{
			float s = 1f + 0.04f * Mathf.Sin(Time.time * 2.5f);
			heroAura.rectTransform.localScale = new Vector3(s, s, 1f);
			heroGlow.rectTransform.localScale = new Vector3(s * 0.98f, s * 0.98f, 1f);
		}
		// The preview parts are all switched together in refreshHero, so the aura's active state
		// stands for the whole preview.
		if (previewAura == null || !previewAura.gameObject.activeSelf)
			return;
		float t = Time.time;
		float k = 1f + 0.035f * Mathf.Sin(t * 3f);
		previewAura.rectTransform.localScale = new Vector3(k, k, 1f);
		// Aura2 scales by 2 - k, the mirror of the inner aura around 1. When the inner one is at
		// 1.035 the outer is at 0.965, so the two rings breathe in opposite phase.
		previewAura2.rectTransform.localScale = new Vector3(2f - k, 2f - k, 1f);
		previewGlow.rectTransform.localScale = new Vector3(k, k, 1f);
		// Rays are spread 36 degrees apart and turn 18 degrees per second. The shine below sweeps
		// from x -260 to 260 every 2.8 s; at t = 1.4 it crosses the centre.
		for (int i = 0; i < previewRays.Length; i++)
			previewRays[i].rectTransform.localRotation = Quaternion.Euler(0f, 0f, i * 36f + t * 18f);
		//white light streak crossing the portrait (clipped by the mask)
		previewShine.anchoredPosition = new Vector2(Mathf.Repeat(t, 2.8f) / 2.8f * 520f - 260f, 0f);
		//stars twinkle along at different phases
		for (int i = 0; i < previewSparks.Length; i++)
		{
			// tw runs from 0 to 1, giving a scale of 0.5 to 1.5 and an alpha of 0.25 to 1. The
			// 1.7-radian offset per spark keeps the four out of step.
			float tw = 0.5f + 0.5f * Mathf.Sin(t * 4f + i * 1.7f);
			previewSparks[i].rectTransform.localScale = new Vector3(0.5f + tw, 0.5f + tw, 1f);
			Color c = previewSparks[i].color;
			previewSparks[i].color = new Color(c.r, c.g, c.b, 0.25f + 0.75f * tw);
		}
	}

	/// <summary>
	/// "N0" rounds to a whole number and adds group separators in the current culture, e.g. 12345
	/// becomes "12,345".
	/// </summary>
	static string num(int v)
	{
		return v.ToString("N0");
	}

	//bar width scales with the value; the largest value fills the bar
	void setBars(float atk, float def, float nAtk, float nDef, bool showNext)
	{
		// The largest of the shown values sets full scale, and the floor of 1 avoids dividing by
		// zero when all stats are 0. Example: atk 1000, def 800, next 1200/900 gives maxV 1200.
		float maxV = Mathf.Max(1f, Mathf.Max(Mathf.Max(atk, def), showNext ? Mathf.Max(nAtk, nDef) : 0f));
		float[] v = { atk, def }, nv = { nAtk, nDef };
		for (int i = 0; i < 2; i++)
		{
			// Continuing the example, ATK base = 190·1000/1200 ≈ 158 and gain = 190·200/1200 ≈ 32;
			// DEF base ≈ 127 and gain ≈ 16. A drop in the next value is clamped to zero gain.
			float w = BarW * v[i] / maxV;
			float gw = showNext ? BarW * Mathf.Max(0f, nv[i] - v[i]) / maxV : 0f;
			barBase[i].rectTransform.sizeDelta = new Vector2(w, 24f);
			// The gain part starts where the base ends, so the green segment extends the gold one.
			barGain[i].rectTransform.anchoredPosition = new Vector2(w, 0f);
			barGain[i].rectTransform.sizeDelta = new Vector2(gw, 24f);
			// The 0.5 threshold means a gain is only shown when it rounds to at least +1. The text
			// then shows the next value with the difference, e.g. "1,200 +200".
			bool up = showNext && nv[i] - v[i] >= 0.5f;
			string val = num(Mathf.RoundToInt(up ? nv[i] : v[i]));
			if (up)
				val += " <size=70%><color=#6fe07f>+" + num(Mathf.RoundToInt(nv[i] - v[i])) + "</color></size>";
			txtVal[i].text = val;
		}
	}

	//the readout rolls up to the new values
	IEnumerator tweenBars(float[] from, float[] to, bool showNext)
	{
		// Runs about half a second with a smoothstep ease. The setBars call after the loop lands
		// exactly on the targets whatever the frame timing, and clearing statAnim marks the tween
		// finished.
		const float dur = 0.5f;
		float t = 0f;
		while (t < dur)
		{
			float k = Mathf.SmoothStep(0f, 1f, t / dur);
			setBars(Mathf.Lerp(from[0], to[0], k), Mathf.Lerp(from[1], to[1], k), Mathf.Lerp(from[2], to[2], k), Mathf.Lerp(from[3], to[3], k), showNext);
			yield return null;
			t += Time.deltaTime;
		}
		setBars(to[0], to[1], to[2], to[3], showNext);
		statAnim = null;
	}
	/// <summary>
	/// Stops any running tween first so two coroutines never write the bars in the same frame.
	/// </summary>
	void runTween(float[] from, float[] to, bool showNext)
	{
		if (statAnim != null)
			StopCoroutine(statAnim);
		statAnim = StartCoroutine(tweenBars(from, to, showNext));
	}

	/// <summary>
	/// Stops a running roll before anything else, so the dash placeholders cannot be overwritten by
	/// a tween still in progress.
	/// </summary>
	void refreshStats()
	{
		if (statAnim != null)
		{
			StopCoroutine(statAnim);
			statAnim = null;
		}
		// No stats known: the bars collapse to zero width, then the "0" texts setBars writes are
		// replaced with dashes.
		if (selectedStats == null)
		{
			setBars(0f, 0f, 0f, 0f, false);
			txtVal[0].text = "-";
			txtVal[1].text = "-";
			return;
		}
		int[] s = selectedStats; //pickerStats row: Atk, Def, NextAtk, NextDef (Attribute change shows no gain)
		// Attribute change has no stat gain, so the bars roll up from zero to the current values
		// only; in the other modes the green gain appears as well.
		bool showNext = mode != 3;
		runTween(new float[] { 0f, 0f, 0f, 0f }, new float[] { s[0], s[1], s[2], s[3] }, showNext);
	}

	//hero aura + preview of the target tier (or the new attribute)
	void refreshHero()
	{
		// Without a selection, the hero aura, badge and the whole preview are hidden and the
		// method returns before colouring anything.
		bool has = selectedId != 0;
		Color auraC = has ? elemColor(selectedAttribute) : new Color(1f, 1f, 1f, 0f);
		heroAura.gameObject.SetActive(has);
		heroGlow.gameObject.SetActive(has);
		heroAura.color = auraC;
		heroGlow.color = new Color(auraC.r, auraC.g, auraC.b, 0.3f);
		if (heroAttrT != null)
			heroAttrT.gameObject.SetActive(has);

		bool show = has;
		// Super and Kage previews show the portrait and its new-tier attribute badge. Attribute
		// mode shows only the "?" on the disc.
		bool wide = show && mode != 3; //becoming a Super or Kage: ninja + attribute in the preview
		previewStage.gameObject.SetActive(show);
		previewAura.gameObject.SetActive(show);
		previewAura2.gameObject.SetActive(show);
		previewGlow.gameObject.SetActive(show);
		previewBg.gameObject.SetActive(show);
		// The portrait's parent is the clipping rect, so hiding it hides both the portrait and the
		// moving shine.
		previewImg.transform.parent.gameObject.SetActive(wide);
		previewAttr.gameObject.SetActive(wide);
		foreach (Image r in previewRays)
			r.gameObject.SetActive(show);
		foreach (Image s in previewSparks)
			s.gameObject.SetActive(show);
		previewRibbon.gameObject.SetActive(show);
		txtQuestion.gameObject.SetActive(show && mode == 3);
		txtPreviewTag.gameObject.SetActive(show);
		txtArrow.gameObject.SetActive(show);
		if (!show)
			return;

		// Purple for Super; gold for Kage and for attribute change.
		Color aura = mode == 3 ? ColGold : (mode == 1 ? ColSuper : ColGold);
		previewAura.color = aura;
		previewAura2.color = new Color(aura.r, aura.g, aura.b, 0.45f);
		stageRing.color = new Color(aura.r, aura.g, aura.b, 0.9f);
		previewGlow.color = new Color(aura.r, aura.g, aura.b, 0.6f);
		foreach (Image r in previewRays)
			r.color = new Color(aura.r, aura.g, aura.b, 0.45f);
		foreach (Image s in previewSparks)
			s.color = new Color(1f, 1f, 1f, 1f);
		previewRibbon.color = new Color(aura.r * 0.7f, aura.g * 0.7f, aura.b * 0.7f, 1f);
		// Attribute mode stops here, so previewImg and previewAttr keep their last sprites while
		// hidden.
		if (mode == 3)
		{
			txtPreviewTag.text = Lang.T("New attribute");
			return;
		}
		// The preview badge is loaded for the target tier, 1 for Super or 2 for Kage, not the
		// ninja's current tier.
		byte tier = (byte)(mode == 1 ? 1 : 2);
		previewImg.sprite = imgSelected.sprite;
		previewAttr.sprite = ScrCommon.LoadAttributeSprite(selectedAttribute, tier);
		previewAttr.enabled = previewAttr.sprite != null;
		txtPreviewTag.text = (tier == 1 ? Lang.T("Super") : Lang.T("Kage")).ToUpper();
	}

	void onNodeTap(int idx)
	{
		// Empty nodes hold 0 and ignore taps; a filled node deselects its fuel exactly as tapping
		// the list cell would.
		int fid = nodeFuelId[idx];
		if (fid != 0)
			removeFuel(fid);
	}

	//the fuel nodes: 2 for Super, 1 or 4 for Kage, none for Attribute; a filled node shows the fuel's head
	void refreshTable()
	{
		// Every node is reset and its fuel id cleared first, so nodes beyond the required count
		// never keep a stale id.
		int n = maxFuelCount();
		int shown = mode == 3 ? 0 : n;
		for (int i = 0; i < MaxSlots; i++)
		{
			nodeRt[i].gameObject.SetActive(i < shown);
			nodeRt[i].sizeDelta = mode == 2 ? new Vector2(NodeSize, NodeSize) : new Vector2(112f, 112f); //Kage's nodes are smaller so they fit the plate
			nodeFuelId[i] = 0;
		}
		if (mode == 3)
			return;
		//every required node is shown: filled ones first, then the empty slots
		List<int> filled = new List<int>(selectedFuelIds);
		// The row is centred on x 0. For Super n = 2 and spacing 170 put nodes at -85 and 85; for
		// Kage from normal n = 4 and spacing 118 put them at -177, -59, 59 and 177.
		float spacing = mode == 2 ? 118f : 170f;
		// Filled nodes take the fuel ids in the set's enumeration order. The remaining slots up to
		// n are drawn dimmed and empty.
		float x0 = -(n - 1) * spacing * 0.5f;
		for (int i = 0; i < n; i++)
		{
			nodeRt[i].anchoredPosition = new Vector2(x0 + i * spacing, 0f);
			if (i < filled.Count)
			{
				Sprite head;
				selectedFuelHead.TryGetValue(filled[i], out head);
				paintNode(i, head, mode == 1 ? ColSuper : ColGold, true, true);
				nodeFuelId[i] = filled[i];
			}
			else
			{
				paintNode(i, null, mode == 1 ? ColSuper : ColGold, false, true);
				nodeIcon[i].enabled = false;
			}
		}
	}
	/// <summary>
	/// Filled nodes get an opaque brown slot, a full-alpha ring and a white icon. Empty ones are
	/// dark, with the ring at 55% alpha. Both callers in refreshTable pass tappable as true.
	/// </summary>
	void paintNode(int i, Sprite sp, Color ring, bool filled, bool tappable)
	{
		//brown slot with a coloured ring; empty slots are dimmed
		nodeBg[i].color = filled ? new Color(0.48f, 0.29f, 0.13f, 0.97f) : new Color(0.15f, 0.1f, 0.06f, 0.75f);
		nodeRing[i].color = new Color(ring.r, ring.g, ring.b, filled ? 1f : 0.55f);
		nodeIcon[i].sprite = sp;
		nodeIcon[i].color = filled ? Color.white : new Color(1f, 1f, 1f, 0.45f);
		nodeIcon[i].enabled = sp != null;
		nodeBg[i].raycastTarget = tappable;
	}

	//overshoot ease for the evolution banner
	static float easeOutBack(float k)
	{
		// A back-ease curve that goes from 0 to 1 but overshoots in between. At k = 0 it gives 1 -
		// 2.70158 + 1.70158 = 0, and at k = 0.8 about 1.047, so the banner swells past full size
		// before settling.
		return 1f + 2.70158f * Mathf.Pow(k - 1f, 3f) + 1.70158f * Mathf.Pow(k - 1f, 2f);
	}

	//the tier-up reveal: fuel flies into the centre, the hero fades in, flash, rays, rings and sparks burst, the screen shakes, the new tier banner pops and the new stats count up
	IEnumerator tierUpFx(Sprite hero, byte newTier, int oldAtk, int oldDef, int newAtk, int newDef)
	{
		// A self-contained 4.2 s animation built under a temporary root and destroyed at the end.
		// Times below are t from the start and bt = t - 0.95 for the burst. The host itself is
		// shaken, so its start position is saved and restored.
		Transform host = btnConversion.transform.parent;
		RectTransform hostRt = (RectTransform)host;
		Vector2 hostPos0 = hostRt.anchoredPosition;
		Color tc = newTier == 1 ? ColSuper : ColGold;
		Vector2 center = new Vector2(0f, 90f);

		// The full-size root carries the dimming Image and a Button, so it draws on top and
		// catches every tap during the effect.
		RectTransform root = newRect(host, "TierFx", Vector2.zero, new Vector2(1000f, 1400f), typeof(Image), typeof(Button));
		root.SetAsLastSibling();
		Image dim = root.GetComponent<Image>();
		dim.color = new Color(0f, 0f, 0f, 0f);
		// Taps count only after t > 1.2; a tap then ends the loop on the next frame and jumps to
		// cleanup.
		bool allowSkip = false, skip = false;
		root.GetComponent<Button>().onClick.AddListener(() => { if (allowSkip) skip = true; }); //tap anywhere once it settles -> jump straight to the result

		//the fuel leaves the table and flies into the centre
		List<RectTransform> fly = new List<RectTransform>();
		List<Vector2> flyFrom = new List<Vector2>();
		for (int i = 0; i < MaxSlots; i++)
		{
			// Only nodes that are shown, hold a fuel id and have a head sprite get a flying copy.
			if (!nodeRt[i].gameObject.activeSelf || nodeFuelId[i] == 0 || nodeIcon[i].sprite == null)
				continue;
			// The node's world position is converted into the root's local space, so the copy
			// starts exactly over the node.
			Vector3 lp = root.InverseTransformPoint(nodeRt[i].position);
			Image f = newImage(root, "FxFuel" + i, new Vector2(lp.x, lp.y), new Vector2(NodeSize, NodeSize), nodeIcon[i].sprite, Color.white);
			fly.Add(f.rectTransform);
			flyFrom.Add(new Vector2(lp.x, lp.y));
		}

		// Every effect image starts at zero alpha and is faded in by the timeline below.
		Image aura = newImage(root, "FxAura", center, new Vector2(380f, 380f), ringSpr(), new Color(tc.r, tc.g, tc.b, 0f));
		Image glow = newImage(root, "FxGlow", center, new Vector2(620f, 620f), getGlowSprite(), new Color(tc.r, tc.g, tc.b, 0f));
		Image[] rays = new Image[12];
		for (int i = 0; i < rays.Length; i++)
		{
			rays[i] = newImage(root, "FxRay" + i, center, new Vector2(16f, 760f), null, new Color(tc.r, tc.g, tc.b, 0f));
			rays[i].rectTransform.localRotation = Quaternion.Euler(0f, 0f, i * 15f);
		}
		Image[] rings = new Image[3];
		for (int i = 0; i < rings.Length; i++)
			rings[i] = newImage(root, "FxRing" + i, center, new Vector2(200f, 200f), ringSpr(), new Color(1f, 1f, 1f, 0f));
		Image heroImg = newImage(root, "FxHero", center, new Vector2(300f, 300f), hero, new Color(1f, 1f, 1f, 0f));
		heroImg.preserveAspect = true;
		Image fl = newImage(root, "FxFlash", Vector2.zero, new Vector2(1000f, 1400f), null, new Color(1f, 1f, 1f, 0f));

		//ring around the hero and the sparks that burst out with the flash
		Image heroRing = newImage(root, "FxHeroRing", center, new Vector2(316f, 316f), ringSpr(), new Color(tc.r, tc.g, tc.b, 0f));
		RectTransform[] sp = new RectTransform[36];
		Image[] spImg = new Image[36];
		Vector2[] vel = new Vector2[36];
		float[] spin = new float[36];
		for (int i = 0; i < 36; i++)
		{
			// Each spark gets a random direction, a speed of 180–620 px/s and a spin of up to
			// ±360°/s. Every third one is white, the rest are tier coloured.
			float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f), v = UnityEngine.Random.Range(180f, 620f);
			vel[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * v;
			spin[i] = UnityEngine.Random.Range(-360f, 360f);
			spImg[i] = newImage(root, "FxSpark" + i, center, new Vector2(UnityEngine.Random.Range(12f, 26f), UnityEngine.Random.Range(12f, 26f)), null, i % 3 == 0 ? Color.white : tc);
			spImg[i].color = new Color(spImg[i].color.r, spImg[i].color.g, spImg[i].color.b, 0f);
			sp[i] = spImg[i].rectTransform;
		}

		TextMeshProUGUI banner = makeText(root, "FxBanner", new Vector2(0f, -190f), new Vector2(720f, 130f), 104f, true, TextAlignmentOptions.Center, tc);
		banner.text = ((newTier == 1 ? Lang.T("Super") : Lang.T("Kage")).ToUpper()) + "!";
		banner.rectTransform.localScale = Vector3.zero;
		//new stats fade in one after the other
		TextMeshProUGUI lAtk = makeText(root, "FxAtk", new Vector2(0f, -300f), new Vector2(640f, 56f), 44f, true, TextAlignmentOptions.Center, Color.white);
		TextMeshProUGUI lDef = makeText(root, "FxDef", new Vector2(0f, -360f), new Vector2(640f, 56f), 44f, true, TextAlignmentOptions.Center, Color.white);
		lAtk.color = new Color(1f, 1f, 1f, 0f);
		lDef.color = new Color(1f, 1f, 1f, 0f);
		TextMeshProUGUI tap = makeText(root, "FxTap", new Vector2(0f, -450f), new Vector2(600f, 36f), 24f, false, TextAlignmentOptions.Center, ColCream);
		tap.text = Lang.T("Tap to continue");
		tap.color = new Color(ColCream.r, ColCream.g, ColCream.b, 0f);

		const float dur = 4.2f;
		for (float t = 0f; t < dur && !skip; t += Time.deltaTime)
		{
			// Both dimming and skipping are driven by t. The dim reaches 80% black at t = 0.4.
			allowSkip = t > 1.2f;
			dim.color = new Color(0f, 0f, 0f, 0.8f * Mathf.Clamp01(t / 0.4f));

			// The flight takes 0.55 s with a quadratic ease-in (e = fk²) and shrinks each copy
			// from scale 1 to 0.25. After that the copies are hidden.
			float fk = Mathf.Clamp01(t / 0.55f);
			for (int i = 0; i < fly.Count; i++) //ease-in flight into the centre, shrinking as it goes
			{
				float e = fk * fk;
				fly[i].anchoredPosition = Vector2.Lerp(flyFrom[i], center, e);
				float f = Mathf.Lerp(1f, 0.25f, e);
				fly[i].localScale = new Vector3(f, f, 1f);
				if (t > 0.55f)
					fly[i].gameObject.SetActive(false); //arrived -> hidden
			}

			// The hero, its ring, aura and glow fade in together between t = 0.3 and t = 0.95,
			// which is where the burst begins.
			float aHero = Mathf.Clamp01((t - 0.3f) / 0.65f);
			heroImg.color = new Color(1f, 1f, 1f, aHero);
			heroRing.color = new Color(tc.r, tc.g, tc.b, aHero);
			aura.color = new Color(tc.r, tc.g, tc.b, 0.7f * aHero);
			glow.color = new Color(tc.r, tc.g, tc.b, 0.7f * aHero);
			// A fast ±5% throb applies only before the burst; after t = 0.95 the aura and glow
			// hold scale 1.
			float kp = 1f + 0.05f * Mathf.Sin(t * 14f) * (t < 0.95f ? aHero : 0f);
			aura.rectTransform.localScale = new Vector3(kp, kp, 1f);
			glow.rectTransform.localScale = new Vector3(kp * 1.05f, kp * 1.05f, 1f);

			//the burst starts once the hero has faded in
			float bt = t - 0.95f;
			// Everything below runs only once the burst has started.
			if (bt >= 0f)
			{
				//white flash fades over half a second, the hero swells and settles
				float fl2 = Mathf.Clamp01(bt / 0.5f);
				fl.color = new Color(1f, 1f, 1f, 0.95f * (1f - fl2));
				// The hero swells along half a sine over 0.6 s, peaking at 1.22 when bt = 0.3 and
				// returning to 1.
				float sk = 1f + 0.22f * Mathf.Sin(Mathf.Clamp01(bt / 0.6f) * Mathf.PI);
				heroImg.rectTransform.localScale = new Vector3(sk, sk, 1f);
				//rays whirl around the hero and fade
				for (int i = 0; i < rays.Length; i++)
				{
					// Rays fade from 55% alpha to zero over 1.6 s, keep turning at 40°/s and thin
					// to half width as the flash fades.
					float rk = Mathf.Clamp01(1f - bt / 1.6f);
					rays[i].color = new Color(tc.r, tc.g, tc.b, 0.55f * rk);
					rays[i].rectTransform.localRotation = Quaternion.Euler(0f, 0f, i * 15f + bt * 40f);
					rays[i].rectTransform.sizeDelta = new Vector2(16f * (1f - fl2 * 0.5f), 760f);
				}
				//expanding energy rings, staggered
				for (int i = 0; i < rings.Length; i++)
				{
					// Rings start 0.15 s apart, grow from 0.4 to 4.2 over 0.9 s and fade as they
					// grow. The first ring is white, the others tier coloured.
					float rt = Mathf.Clamp01((bt - i * 0.15f) / 0.9f);
					float s = Mathf.Lerp(0.4f, 4.2f, rt);
					rings[i].rectTransform.localScale = new Vector3(s, s, 1f);
					rings[i].color = new Color(i == 0 ? 1f : tc.r, i == 0 ? 1f : tc.g, i == 0 ? 1f : tc.b, rt > 0f ? 0.9f * (1f - rt) : 0f);
				}
				//sparks burst outward, arc and fade
				for (int i = 0; i < sp.Length; i++)
				{
					// Constant velocity plus a downward -260·bt² term makes each spark fly out and
					// curve downward.
					Vector2 q = center + vel[i] * bt + new Vector2(0f, -260f * bt * bt);
					sp[i].anchoredPosition = q;
					sp[i].localRotation = Quaternion.Euler(0f, 0f, 45f + spin[i] * bt);
					Color c = spImg[i].color;
					// Alpha 1.3 - bt/1.5 stays at full until bt = 0.45 and reaches zero at bt =
					// 1.95.
					spImg[i].color = new Color(c.r, c.g, c.b, Mathf.Clamp01(1.3f - bt / 1.5f));
				}
				//impact shake on the burst
				float sh = bt < 0.4f ? 14f * (1f - bt / 0.4f) : 0f;
				// The shake amplitude falls linearly from 14 px to 0 over the first 0.4 s of the
				// burst. The host is moved back to its saved position after the loop.
				hostRt.anchoredPosition = hostPos0 + new Vector2(UnityEngine.Random.Range(-sh, sh), UnityEngine.Random.Range(-sh, sh));
				//the tier banner punches in right after
				float b1 = Mathf.Clamp01((bt - 0.15f) / 0.45f);
				// The banner scales in between bt 0.15 and 0.6 on the overshoot curve, and stays
				// at zero scale before that.
				float s1 = b1 <= 0f ? 0f : easeOutBack(b1);
				banner.rectTransform.localScale = new Vector3(s1, s1, 1f);

				//the new stats count up: ATK then DEF
				float b2 = Mathf.Clamp01((bt - 0.6f) / 0.9f);
				// The count-up runs from bt 0.6 to 1.5 with smoothstep. ATK fades in from bt 0.5
				// and DEF from bt 0.7, each over 0.2 s.
				float sm = Mathf.SmoothStep(0f, 1f, b2);
				int va = Mathf.RoundToInt(Mathf.Lerp(oldAtk, newAtk, sm));
				int vd = Mathf.RoundToInt(Mathf.Lerp(oldDef, newDef, sm));
				lAtk.color = new Color(1f, 1f, 1f, Mathf.Clamp01((bt - 0.5f) / 0.2f));
				lDef.color = new Color(1f, 1f, 1f, Mathf.Clamp01((bt - 0.7f) / 0.2f));
				lAtk.text = "<color=#f3c14a>ATK</color>  " + num(va) + "  <size=75%><color=#6fe07f>+" + num(va - oldAtk) + "</color></size>";
				lDef.text = "<color=#f3c14a>DEF</color>  " + num(vd) + "  <size=75%><color=#6fe07f>+" + num(vd - oldDef) + "</color></size>";

				// The tap hint appears after bt 1.8 and pulses between 60% and 100% alpha. Taps
				// are already accepted from t 1.2.
				tap.color = new Color(ColCream.r, ColCream.g, ColCream.b, Mathf.Clamp01((bt - 1.8f) / 0.4f) * (0.6f + 0.4f * Mathf.Sin(t * 5f)));
			}
			yield return null;
		}
		// Cleanup after a full run or a skip. Destroying the root removes every effect object at
		// once, because all were created under it.
		hostRt.anchoredPosition = hostPos0;
		Destroy(root.gameObject);
	}

	/// <summary>
	/// Removes the id from all three parallel collections. The list cell is repainted only when it
	/// is on the current page; the nodes are redrawn through refreshConversionButton.
	/// </summary>
	void removeFuel(int id)
	{
		selectedFuelIds.Remove(id);
		selectedFuelAttr.Remove(id);
		selectedFuelHead.Remove(id);
		// FindIndex returns -1 when the fuel was chosen on another page, so nothing in the list is
		// repainted.
		int i = fuelItems.FindIndex(x => x.id == id);
		if (i >= 0 && fuelItems[i].go != null)
			paintCell(fuelItems[i].go.transform, fuelItems[i].tick, fuelItems[i].star, false);
		refreshConversionButton();
	}

	/// <summary>
	/// Builds the rich-text body of the info panel for the current mode. Attribute mode has no
	/// battle section because its battle string is empty.
	/// </summary>
	string infoText()
	{
		string title, cost, reward, battle;
		if (mode == 1)
		{
			title = "<color=#6f35b8>" + Lang.T("Super").ToUpper() + "</color>";
			cost = Lang.T("<b><color=#c0392b>3 identical ninjas</color></b>: yours + 2 more of the same character (any attribute), 5-Star, not Super yet, not in your team (Lv/Ascend equal or lower than yours).");
			reward = Lang.T("<b><color=#3fa34d>ATK/DEF up</color></b> (shown on the screen) plus the Super edge in battle.");
			battle = Lang.T("Countered: only <b><color=#c0392b>-5%</color></b>. Countering: <b><color=#3fa34d>+25% ATK/DEF</color></b>.");
		}
		else if (mode == 2)
		{
			title = "<color=#a86a00>" + Lang.T("Kage").ToUpper() + "</color>";
			cost = Lang.T("<b><color=#c0392b>Super to Kage:</color></b> 1 more Super ninja of the same character (any attribute).\n<b><color=#c0392b>Normal to Kage:</color></b> 4 more ninjas of the same character - with yours they must cover all <b>5 attributes</b>.\nFuel ninjas: 5-Star, not in your team (Lv/Ascend equal or lower than yours).\nOnly Kage-rank characters (Kage, Akatsuki, Sannin...) can ascend to Kage.");
			reward = Lang.T("<b><color=#3fa34d>ATK/DEF up</color></b> (shown on the screen) plus the Kage edge in battle.");
			battle = Lang.T("<b><color=#3fa34d>Immune to counters</color></b>. Countering: <b><color=#3fa34d>+30% ATK/DEF</color></b>, non-Kage foes <b><color=#c0392b>-15%</color></b>.");
		}
		else
		{
			title = "<color=#2f6fb0>" + Lang.T("Attribute") + "</color>";
			cost = Lang.T("A normal or Super ninja and <b><color=#c0392b>100 Diamond</color></b>.");
			reward = Lang.T("A new <b><color=#3fa34d>random attribute</color></b>, different from the current one. Stats do not change.");
			battle = "";
		}
		// "<size=50%>\n</size>" inserts a half-height blank line as a gap between sections.
		string t = "<size=140%><b>" + title + "</b></size>\n<size=50%>\n</size><b><color=#5a3a1a>" + Lang.T("Requirement") + "</color></b>\n" + cost
			+ "\n<size=50%>\n</size><b><color=#5a3a1a>" + Lang.T("Reward") + "</color></b>\n" + reward;
		if (battle != "")
			t += "\n<size=50%>\n</size><b><color=#5a3a1a>" + Lang.T("In battle") + "</color></b>\n" + battle;
		return t;
	}

	/// <summary>
	/// The highlight object marks the active tab and that tab's plain button is hidden. Attribute
	/// mode swaps the fuel list and its controls for the Diamond readout.
	/// </summary>
	void setMode(byte newMode)
	{
		mode = newMode;
		goSuperHighlight.SetActive(mode == 1);
		goKageHighlight.SetActive(mode == 2);
		goAttributeHighlight.SetActive(mode == 3);
		btnSuper.gameObject.SetActive(mode != 1);
		btnKage.gameObject.SetActive(mode != 2);
		btnAttribute.gameObject.SetActive(mode != 3);

		bool attrMode = mode == 3;
		btnAll.gameObject.SetActive(!attrMode);
		btnClear.gameObject.SetActive(!attrMode);
		scrollFuel.SetActive(!attrMode);
		txtDiamondConver.gameObject.SetActive(attrMode);
		Transform diamondBg = txtDiamondConver.transform.parent.Find("ImageBgTextDiamond");
		if (diamondBg != null)
			diamondBg.gameObject.SetActive(attrMode);

		txtInfo.text = infoText();
		// Switching modes drops the current selection, so fuel chosen under another mode's rules
		// never carries over.
		clearSelected();
	}

	/// <summary>
	/// Asks the database procedure for eligible ninjas for the current mode. The grid is built even
	/// for a null or empty result, clearing old cards, and a notice explains the empty case.
	/// </summary>
	IEnumerator openPicker()
	{
		DataTable dt = null;
		// The callback stores the table; dt stays null if no callback arrives before the yield
		// completes.
		yield return Connect.Exec3("EXECUTE dbo.P3NinjaAttributePicker @Mode = " + mode, delegate (DataTable d) { dt = d; });
		buildGrid(contentPicker, rootPickerItem, dt, delegate (int id, string img, string name, byte star, int lv, int lvExp, byte attribute, byte ascend, byte tier)
		{
			selectNinja(id, img, name, star, lv, attribute, ascend, tier);
		});
		ScrCommon.ShowPanel(this, panelPicker);
		if (dt == null || dt.Rows.Count == 0)
			StartCoroutine(notice(Lang.T("No eligible ninja.")));
	}

	//x of the first column so the row of items is centred in the content
	float computeX0(RectTransform rtContent, RectTransform rtRoot, float spacingX, int perRow)
	{
		// Centre of the first item: the width left after perRow items is split evenly, plus half
		// an item. Content 620 wide, items 100 wide, spacing 120 and 5 per row give (620 - 580)/2
		// + 50 = 70.
		float scaledW = rtRoot.sizeDelta.x;
		return (rtContent.rect.width - ((perRow - 1) * spacingX + scaledW)) / 2f + (scaledW / 2f);
	}

	//picker grid: 3 per row, one card per group of identical ninjas
	void buildGrid(Transform content, GameObject rootItem, DataTable dt, Action<int, string, string, byte, int, int, byte, byte, byte> onClick)
	{
		// Child 0 is the template, so destroying children from the end down to index 1 keeps it
		// for Instantiate.
		for (int i = content.childCount - 1; i >= 1; i--) //child 0 is the template
			Destroy(content.GetChild(i).gameObject);
		// Stats are rebuilt for this load only, so selectNinja can only find rows from the latest
		// picker result.
		pickerStats.Clear();

		// The template is active while it is measured and cloned; clones copy that state. It is
		// deactivated again after the loop.
		rootItem.SetActive(true);
			RectTransform rrItem = rootItem.GetComponent<RectTransform>();
			// The card scale comes from UiPickerSkin.Fit for three per row, and both the spacing
			// and the first-column x use the scaled size.
			float itemScale = UiPickerSkin.Fit(content.GetComponent<RectTransform>(), rrItem, PerRowMain);
			float cpSpacingX = rrItem.sizeDelta.x * itemScale + 0f;
			float cpSpacingY = rrItem.sizeDelta.y * itemScale + 0f;
			float cpX0 = UiPickerSkin.X0(content.GetComponent<RectTransform>(), rrItem, PerRowMain, itemScale);
			float cpY0 = rrItem.anchoredPosition.y - 16f;

		// Cards fill rows left to right; col wraps to 0 and row advances after PerRowMain cards.
		int col = 0, row = 0, placed = 0;
		if (dt != null)
			foreach (UiPickerGroup.Group g in UiPickerGroup.Build(dt, new string[] { "Img", "Star", "Lv", "LvExp", "Attribute", "Ascend", "Tier" }))
			{
				DataRow r = g.row;
			int id = int.Parse(r["Id"].ToString());
			string img = r["Img"].ToString();
			string name = Lang.Ninja(r["Name"].ToString());
			byte star = byte.Parse(r["Star"].ToString());
			int lv = int.Parse(r["Lv"].ToString());
			int lvExp = int.Parse(r["LvExp"].ToString());
			byte attr = byte.Parse(r["Attribute"].ToString());
			byte ascend = byte.Parse(r["Ascend"].ToString());
			// Tier is optional in the result; without the column every card is treated as tier 0.
			byte tier = r.Table.Columns.Contains("Tier") ? byte.Parse(r["Tier"].ToString()) : (byte)0;
			// Stats are stored only when NextAtk exists, and the Atk, Def and NextDef columns are
			// then parsed too.
			if (r.Table.Columns.Contains("NextAtk")) //current and next stats for the ATK/DEF bars
				pickerStats[id] = new int[] { int.Parse(r["Atk"].ToString()), int.Parse(r["Def"].ToString()), int.Parse(r["NextAtk"].ToString()), int.Parse(r["NextDef"].ToString()) };
			float cpPx = cpX0 + col * cpSpacingX;
			float cpPy = cpY0 - (row * cpSpacingY);
			GameObject item = Instantiate(rootItem);
			item.transform.SetParent(content, false);
			item.GetComponent<RectTransform>().anchoredPosition = new Vector2(cpPx, cpPy);
			item.SetActive(true);
			UiPickerFx.StaggerIn(this, item.transform, placed);
			UiPickerGroup.Badge(item.transform, g.count, 0, 1f);
			// Portraits are loaded from the head variant of the image path, e.g. "ninja/x" becomes
			// "ninja/head/x".
			string headImg = img.Replace("ninja/", "ninja/head/");
			Image iconImg = item.transform.Find("ImageIcon").GetComponent<Image>();
			iconImg.sprite = ScrCommon.LoadSprite("Images/" + headImg); //head portrait
			UiNinjaCard.Fit(iconImg, 120f, itemScale);
			applyFrame(iconImg, star, tier);

			//Lv on the portrait's corner, element opposite, name under it
			UiNinjaCard.LvBadge(iconImg, lv, null);
			Image attrImg = item.transform.Find("ImageAttribute").GetComponent<Image>();
			attrImg.sprite = ScrCommon.LoadAttributeSprite(attr, tier);
			attrImg.color = Color.white;
			UiNinjaCard.PlaceElement(attrImg.rectTransform, iconImg);
			Transform tName = item.transform.Find("TextName");
			if (tName != null)
				UiNinjaCard.PlaceNameBelow((RectTransform)tName, iconImg, 6f);

			//name with the tier suffix
			Transform tNameT = item.transform.Find("TextName");
			if (tNameT != null) {
				TextMeshProUGUI txtName = tNameT.GetComponent<TextMeshProUGUI>(); txtName.text = name + UiPickerFx.TierTag(tier, false);
				//UI font on the picker cards, in dark brown
				if (fontUI != null)
				{
					txtName.font = fontUI;
					txtName.fontSharedMaterial = fontUI.material;
				}
				txtName.color = new Color(0.3f, 0.18f, 0.06f);
				txtName.fontStyle = FontStyles.Bold;
				txtName.fontSize = 19f; txtName.lineSpacing = -30f;
			}

			//no ascend badge on the picker cards
			Transform tAscend = item.transform.Find("TextAscend");
			if (tAscend != null)
				tAscend.gameObject.SetActive(false);

			// The locals are declared inside the loop body, so each card's lambda captures its own
			// row's values.
			item.GetComponent<Button>().onClick.AddListener(() => onClick.Invoke(id, img, name, star, lv, lvExp, attr, ascend, tier));
			placed++;
			col++;
			if (col >= PerRowMain)
			{
				col = 0;
				row++;
			}
		}
		// The card count is passed on so the content height matches the rows actually placed.
		rootItem.SetActive(false);
		layoutContent(content, rrItem, cpSpacingY, placed, PerRowMain, 16f);
	}

	void layoutContent(Transform content, RectTransform rtRoot, float spacingY, int placedCount, int perRow, float topPad = 0f)
	{
			RectTransform rrContent = content.GetComponent<RectTransform>();
			// Rows are rounded up: 7 cards at 3 per row give 3 rows. With no cards the content
			// height becomes 0.
			int cpRows = placedCount > 0 ? Mathf.CeilToInt((float)placedCount / perRow) : 0;
			float scaledH = rtRoot.sizeDelta.y * rtRoot.localScale.y;
			// Height is the span between first and last row plus one scaled card, 40 of padding
			// and topPad; with 3 rows that is 2·spacingY + cardH + 40 + topPad.
			rrContent.sizeDelta = new Vector2(rrContent.sizeDelta.x, placedCount > 0 ? (cpRows - 1) * spacingY + scaledH + 40f + topPad : 0f); //+40 = padding above and below
		// The list scrolls back to the top after each rebuild.
		ScrollRect sr = content.GetComponentInParent<ScrollRect>();
		if (sr)
			sr.verticalNormalizedPosition = 1f;
	}

	//smooth coverage of a rounded square, v: 1 inside / 0 outside
	static float roundCover(int x, int y, int n, float inset, float radius)
	{
		// ax and ay are the distances past the flat middle band of the square into a corner zone;
		// both are 0 away from the corners.
		float ax = Mathf.Max(0f, Mathf.Max(inset + radius - x, x - (n - 1 - inset - radius)));
		float ay = Mathf.Max(0f, Mathf.Max(inset + radius - y, y - (n - 1 - inset - radius)));
		// Anti-aliased coverage: 1 inside the radius, 0 outside, with a one-pixel ramp. For n 48,
		// radius 20, pixel (0,0) is 28.3 from the corner centre, giving 0; pixel (24,24) gives 1.
		return Mathf.Clamp01(radius - Mathf.Sqrt(ax * ax + ay * ay) + 0.5f);
	}

	//ring glow behind the portrait
	static Sprite glowSprite;
	//rounded-square ring: outer radius 20, 3px stroke, 9-sliced so it scales to any size
	static Sprite getRingSprite()
	{
		// Generated once and shared through the static field by every instance.
		if (ringSprite != null)
			return ringSprite;
		const int N = 48;
		Texture2D t = new Texture2D(N, N, TextureFormat.RGBA32, false);
		for (int y = 0; y < N; y++)
			for (int x = 0; x < N; x++)
			{
				// The outer rounded square minus one inset by 3 px with radius 17 leaves a 3-pixel
				// band of coverage.
				float outer = roundCover(x, y, N, 0f, 20f), inner = roundCover(x, y, N, 3f, 17f);
				t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(outer - inner)));
			}
		t.filterMode = FilterMode.Bilinear;
		t.Apply();
		// A 20-pixel border on each side lets Sliced images stretch the straight edges and keep
		// the corners.
		ringSprite = Sprite.Create(t, new Rect(0f, 0f, N, N), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(20f, 20f, 20f, 20f));
		return ringSprite;
	}
	/// <summary>
	/// Soft round spot: alpha falls from 1 at the centre to 0 at half the texture width, squared
	/// for a softer edge.
	/// </summary>
	static Sprite getGlowSprite()
	{
		if (glowSprite != null)
			return glowSprite;
		const int N = 64;
		Texture2D t = new Texture2D(N, N, TextureFormat.RGBA32, false);
		for (int y = 0; y < N; y++)
			for (int x = 0; x < N; x++)
			{
				// Distance from the pixel grid's centre (31.5, 31.5), normalised by 32. Corner
				// pixels exceed 1 and become fully transparent.
				float d = Mathf.Sqrt((x - (N - 1) / 2f) * (x - (N - 1) / 2f) + (y - (N - 1) / 2f) * (y - (N - 1) / 2f)) / (N / 2f);
				float a = Mathf.Clamp01(1f - d); //radial falloff, squared for a soft edge
				t.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
			}
		t.filterMode = FilterMode.Bilinear;
		t.Apply();
		glowSprite = Sprite.Create(t, new Rect(0f, 0f, N, N), new Vector2(0.5f, 0.5f), 100f);
		return glowSprite;
	}

	//solid rounded-square texture, 9-sliced so every frame keeps its corner radius at any size
	static Sprite getRoundSprite()
	{
		// Cached in a static field like the ring, so the texture is built at most once.
		if (roundSprite != null)
			return roundSprite;
		const int N = 32;
		Texture2D t = new Texture2D(N, N, TextureFormat.RGBA32, false);
		for (int y = 0; y < N; y++)
			for (int x = 0; x < N; x++)
			{
				// The flat middle band is pixels 14 to 17; distances are measured from it. Pixel
				// (0,0) is 19.8 away and transparent, while (14,0) is exactly 14 away and half
				// covered.
				float dx = Mathf.Max(0, Mathf.Max(14 - x, x - 17)), dy = Mathf.Max(0, Mathf.Max(14 - y, y - 17));
				float d = Mathf.Sqrt(dx * dx + dy * dy);
				t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(14f - d + 0.5f)));
			}
		t.filterMode = FilterMode.Bilinear;
		t.Apply();
		// The 14-pixel slice border equals the corner radius, so every frame keeps the same
		// rounded corners at any size.
		roundSprite = Sprite.Create(t, new Rect(0f, 0f, N, N), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(14f, 14f, 14f, 14f));
		return roundSprite;
	}

	//child of `parent` that spans it plus `pad` on each side (created once, reused by name)
	Image stretchImage(Transform parent, string name, Sprite sp, float pad, int siblingIndex)
	{
		// The child is found by name and reused. paintCell can run many times on one cell without
		// stacking images, but pad and sibling index apply only on creation.
		Transform t = parent.Find(name);
		if (t == null)
		{
			GameObject g = new GameObject(name, typeof(RectTransform), typeof(Image));
			g.transform.SetParent(parent, false);
			g.transform.SetSiblingIndex(siblingIndex);
			RectTransform rt = g.GetComponent<RectTransform>();
			rt.anchorMin = Vector2.zero;
			rt.anchorMax = Vector2.one;
			rt.offsetMin = new Vector2(-pad, -pad);
			rt.offsetMax = new Vector2(pad, pad);
			Image im = g.GetComponent<Image>();
			im.sprite = sp;
			im.type = Image.Type.Sliced; //corner radius kept, scales to any cell size
			im.raycastTarget = false;
			t = g.transform;
		}
		return t.GetComponent<Image>();
	}

	//fuel cell: background + ring tinted by the star colour; selected cells are brighter with a gold ring and show the tick
	void paintCell(Transform item, Transform tick, int star, bool selected)
	{
		// The tick is optional on a cell; without it only the colours show the selection.
		if (tick != null)
			tick.gameObject.SetActive(selected);
		// Star is clamped to 1–6, so a cell with 0 stars, the default when the Star column is
		// missing, is coloured as 1 star.
		Color rare = UiRarityGlow.StarColor(Mathf.Clamp(star, 1, 6));
		Image cover = stretchImage(item, "CellBg", roundSpr(), 4f, 0), ring = stretchImage(item, "CellRing", ringSpr(), 4f, 1);
		cover.color = selected ? new Color(rare.r * 0.55f, rare.g * 0.55f, rare.b * 0.55f, 0.95f) : new Color(rare.r * 0.22f, rare.g * 0.22f, rare.b * 0.22f, 0.85f);
		ring.color = selected ? new Color(1f, 0.85f, 0.3f, 1f) : new Color(rare.r, rare.g, rare.b, 0.55f);
	}

	//frame the fuel list: brown tint, gold outer ring, brown inner line and a gold diamond on each corner
	void decorateFuelPanel()
	{
		// Decorates the scroll view that holds the fuel content; without one nothing is changed.
		ScrollRect parentRsr = contentFuel.GetComponentInParent<ScrollRect>();
		if (parentRsr == null)
			return;
		Image panelImg = parentRsr.GetComponent<Image>();
		if (panelImg != null)
			panelImg.color = new Color(0.23f, 0.15f, 0.08f, 0.94f);
		Transform panelT = parentRsr.transform;
		Color gold = new Color(0.95f, 0.76f, 0.29f, 1f);
		stretchImage(panelT, "ListBorderOuter", ringSpr(), 8f, 0).color = gold; //gold outer ring
		stretchImage(panelT, "ListBorderInner", ringSpr(), 2f, 1).color = new Color(0.48f, 0.29f, 0.13f, 1f); //brown inner line
		RectTransform prt = panelT as RectTransform;
		// Corner diamonds sit 4 px outside the panel's current rect. Existing ones are moved
		// rather than recreated.
		float hw = prt.rect.width / 2f + 4f, hh = prt.rect.height / 2f + 4f;
		Vector2[] corners = { new Vector2(-hw, hh), new Vector2(hw, hh), new Vector2(-hw, -hh), new Vector2(hw, -hh) };
		for (int i = 0; i < 4; i++)
		{
			Transform existing = panelT.Find("ListCorner" + i);
			if (existing != null)
			{
				((RectTransform)existing).anchoredPosition = corners[i];
				continue;
			}
			GameObject cg = new GameObject("ListCorner" + i, typeof(RectTransform), typeof(Image));
			cg.transform.SetParent(panelT, false);
			cg.transform.SetSiblingIndex(2); //above the borders, under the content
			RectTransform crt = cg.GetComponent<RectTransform>();
			crt.anchorMin = crt.anchorMax = new Vector2(0.5f, 0.5f);
			crt.sizeDelta = new Vector2(22f, 22f);
			crt.anchoredPosition = corners[i];
			crt.localRotation = Quaternion.Euler(0f, 0f, 45f);
			Image cim = cg.GetComponent<Image>();
			cim.color = new Color(0.95f, 0.76f, 0.29f, 1f);
			cim.raycastTarget = false;
		}
	}

	void applyFrame(Image icon, int star, int tier = 0)
	{
		// The extra flag tells UiCardSparks whether the icon is the hero portrait.
		UiCardSparks.ApplyFrame(icon, star, tier, icon == imgSelected, null, true);
	}

	//tier suffix for the selected ninja's name
	static string tierTag(byte tier)
	{
		// Used for the hero's name; any tier other than 1 or 2 adds nothing.
		if (tier == 1)
			return " [" + Lang.T("Super") + "]";
		if (tier == 2)
			return " [" + Lang.T("Kage") + "]";
		return "";
	}

	//name + attribute badge of the selected ninja
	void refreshSelectedView()
	{
		// Wrapping is turned back on here because clearSelected switches it off for the one-line
		// prompt.
		txtSelectedName.textWrappingMode = TextWrappingModes.Normal;
		txtSelectedName.text = selectedName + tierTag(selectedTier);
		txtSelectedLv.text = "";
		Sprite attrSp = ScrCommon.LoadAttributeSprite(selectedAttribute, selectedTier);
		imageAttribute0.sprite = attrSp;
		imageAttribute0.enabled = true;
		//the hero circle's own attribute badge
		Transform t = imgSelected.transform.Find("ImageAttribute");
		if (t != null)
		{
			Image im = t.GetComponent<Image>();
			im.sprite = attrSp;
			im.color = Color.white;
		}
		// Redraws the preview and the fusion nodes after the name and badges, so they reflect the
		// current tier and attribute.
		refreshHero();
		refreshTable();
	}

	/// <summary>
	/// Called from the picker card. It replaces the selection, resets all fuel state before any
	/// load, then either loads fuel (Super/Kage) or checks the Diamond balance (attribute mode).
	/// </summary>
	void selectNinja(int id, string img, string name, byte star, int lv, byte attribute, byte ascend, byte tier)
	{
		selectedId = id;
		selectedStar = star;
		selectedAttribute = attribute;
		selectedTier = tier;
		selectedLv = lv;
		selectedImg = img;
		selectedName = name;
		// Leaves selectedStats null when this id had no stats row; refreshStats then shows dashes.
		pickerStats.TryGetValue(id, out selectedStats);
		// Marked not loaded, so the "no matching fuel" hint stays hidden until loadFuel finishes.
		fuelLoaded = false;
		selectedFuelIds.Clear();
		selectedFuelAttr.Clear();
		selectedFuelHead.Clear();
		refreshConversionButton();

		imgSelected.sprite = ScrCommon.LoadSprite("Images/" + img.Replace("ninja/", "ninja/head/"));
		imgSelected.color = Color.white;
		UiNinjaCard.Fit(imgSelected, 196f, UiNinjaCard.ScaleInCanvas(imgSelected.transform));
		applyFrame(imgSelected, star, tier);
		UiNinjaCard.LvBadge(imgSelected, lv, null);
		ScrCommon.ShowAscendBadge(imgSelected.transform.Find("TextAscend"), ascend);
		refreshSelectedView();

		refreshStats();
		panelPicker.SetActive(false);
		// A new selection always starts at the first fuel page.
		page = 1;
		if (mode == 3)
		{
			refreshDiamond(); //attribute change: no fuel
		}
		else
			StartCoroutine(loadFuel());
	}

	/// <summary>
	/// Fetches one page of fuel for the selected ninja, excluding the ninja itself by id, then
	/// rebuilds the grid, pager and button state.
	/// </summary>
	IEnumerator loadFuel()
	{
		// Without a selected ninja no request is made and the current list stays as it is.
		if (selectedId == 0)
			yield break;
		dtFuel = null;
		yield return Connect.Exec3("EXECUTE dbo.P3NinjaAttributeFuel @ExcludeId = " + selectedId + ", @Mode = " + mode + ", @Page = " + page, delegate (DataTable d) { dtFuel = d; });
		// Pages hold 50 rows: a TotalCount of 120 gives ceil(2.4) = 3 pages. An empty result or a
		// missing column leaves 1 page.
		totalPages = 1;
		if (dtFuel != null && dtFuel.Rows.Count > 0 && dtFuel.Columns.Contains("TotalCount"))
		{
			int totalCount = int.Parse(dtFuel.Rows[0]["TotalCount"].ToString());
			totalPages = Mathf.Max(1, Mathf.CeilToInt(totalCount / (float)50));
		}
		buildFuelGrid();
		fuelLoaded = true;
		refreshPager();
		refreshConversionButton();
	}

	void refreshPager()
	{
		// Pager arrows appear only with a selection outside attribute mode and more than one page.
		// Previous hides on page 1 and Next on the last page.
		bool pager = selectedId != 0 && mode != 3 && totalPages > 1;
		txtPage.gameObject.SetActive(selectedId != 0 && mode != 3);
		btnPrevious.gameObject.SetActive(pager && page > 1);
		btnNext.gameObject.SetActive(pager && page < totalPages);
		txtPage.text = page + " / " + totalPages;
		if (txtListHint != null) //empty state hint
		{
			// The hint shows with no selection, or after a load that placed no cells; attribute
			// mode never shows it.
			bool hint = mode != 3 && (selectedId == 0 || (fuelLoaded && fuelItems.Count == 0));
			txtListHint.gameObject.SetActive(hint);
			txtListHint.text = selectedId == 0 ? Lang.T("Choose a ninja to see fuel") : Lang.T("No matching fuel ninjas");
		}
	}

	//results list: 5 per row, column pitch capped at 125
	void buildFuelGrid()
	{
		// Keeps the template at child 0 and rebuilds the cell list from scratch for the new page.
		for (int i = contentFuel.childCount - 1; i >= 1; i--)
			Destroy(contentFuel.GetChild(i).gameObject);
		fuelItems.Clear();

		rootFuelItem.SetActive(true);
			RectTransform rrItem = rootFuelItem.GetComponent<RectTransform>();
			float contentWidth = contentFuel.GetComponent<RectTransform>().rect.width;
			float spacingX = Mathf.Min(125f, (contentWidth - rrItem.sizeDelta.x - 20f) / 4f); //5 cells span the width minus 20
			float spacingY = rrItem.sizeDelta.y + 0f;
			// Example: content 620 and cell 100 give (620 - 100 - 20)/4 = 125, which is exactly
			// the cap; a 560-wide content gives 110.
			float x0 = computeX0(contentFuel.GetComponent<RectTransform>(), rrItem, spacingX, PerRowFuel);
			float y0 = rrItem.anchoredPosition.y;

		int col = 0, row = 0, placed = 0;
		if (dtFuel != null)
			foreach (DataRow r in dtFuel.Rows)
			{
			int id = int.Parse(r["Id"].ToString());
			string img = r["Img"].ToString();
			string name = Lang.Ninja(r["Name"].ToString());
			int lv = int.Parse(r["Lv"].ToString());
			byte attr = byte.Parse(r["Attribute"].ToString());
			byte ascend = r.Table.Columns.Contains("Ascend") ? byte.Parse(r["Ascend"].ToString()) : (byte)0;
			byte star = r.Table.Columns.Contains("Star") ? byte.Parse(r["Star"].ToString()) : (byte)0;
			byte tier = r.Table.Columns.Contains("Tier") ? byte.Parse(r["Tier"].ToString()) : (byte)0;
			float px = x0 + col * spacingX, py = y0 - (row * spacingY);
			GameObject item = Instantiate(rootFuelItem);
			item.transform.SetParent(contentFuel, false);
			item.GetComponent<RectTransform>().anchoredPosition = new Vector2(px, py);
			item.SetActive(true);

			string headImg = img.Replace("ninja/", "ninja/head/");
			Image iconImg = item.transform.Find("ImageIcon").GetComponent<Image>();
			iconImg.sprite = ScrCommon.LoadSprite("Images/" + headImg); //head portrait
			UiNinjaCard.Fit(iconImg, 88f, 1f);
			applyFrame(iconImg, star, tier);

			//Lv on the portrait's corner; element opposite
			UiNinjaCard.LvBadge(iconImg, lv, null);
			Image attrImg = item.transform.Find("ImageAttribute").GetComponent<Image>();
			attrImg.sprite = ScrCommon.LoadAttributeSprite(attr, tier);
			attrImg.color = Color.white;
			UiNinjaCard.PlaceElement(attrImg.rectTransform, iconImg);
			item.transform.Find("TextLv").gameObject.SetActive(false); //the corner badge shows it now

			ScrCommon.ShowAscendBadge(item.transform.Find("TextAscend"), ascend);
			Transform tick = item.transform.Find("ImageTick");
			// A cell whose id is already in the selection is painted as chosen, so selections
			// survive paging to another page and back.
			paintCell(item.transform, tick, star, selectedFuelIds.Contains(id));

			// A per-iteration copy for the click handler, so each cell toggles its own id.
			int capturedId = id;
			item.GetComponent<Button>().onClick.AddListener(() => toggleFuel(capturedId));
			// The record keeps the sprite loaded for this cell, and toggleFuel hands it to the
			// node table.
			fuelItems.Add(new FuelItem { id = id, attribute = attr, star = star, head = iconImg.sprite, go = item, tick = tick });
			placed++;
			col++;
			if (col >= PerRowFuel)
			{
				col = 0;
				row++;
			}
		}
		rootFuelItem.SetActive(false);
		layoutContent(contentFuel, rrItem, spacingY, placed, PerRowFuel, 0f);
	}

	//Super: 2 fuel ninjas; Kage: 1 from Super or 4 from normal, one per attribute; Attribute: none at all
	int maxFuelCount()
	{
		// Super takes two fuel ninjas; with the hero that makes three of the same character.
		if (mode == 1)
			return 2;
		// A Super hero (tier 1) needs one more fuel for Kage; any other tier needs four.
		if (mode == 2)
			return selectedTier == 1 ? 1 : 4;
		return 0;
	}
	bool fuelAttrOk(byte attr)
	{
		// Only Kage from a normal ninja restricts attributes. Every other case accepts any
		// attribute, including duplicates.
		if (mode != 2 || selectedTier != 0)
			return true; //Super fuel can share attributes; Kage is the 5-attribute condition
		// Fuel must differ from the hero and from each fuel already chosen. Example: hero fire (1)
		// with wind (2) chosen accepts water but rejects another wind or fire; four accepted fuels
		// plus the hero cover five distinct attributes.
		if (attr == selectedAttribute)
			return false;
		foreach (KeyValuePair<int, byte> kv in selectedFuelAttr)
			if (kv.Value == attr)
				return false;
		return true;
	}
	void toggleFuel(int id)
	{
		// The copy has a null `go` when the id is not on this page; the tap is then ignored.
		FuelItem item = fuelItems.Find(x => x.id == id);
		if (item.go == null)
			return;
		if (selectedFuelIds.Contains(id))
		{
			removeFuel(id);
			return;
		}
		// A full selection or a clashing attribute makes the tap do nothing, with no message.
		if (selectedFuelIds.Count >= maxFuelCount() || !fuelAttrOk(item.attribute))
			return;
		selectedFuelIds.Add(id);
		selectedFuelAttr[id] = item.attribute;
		selectedFuelHead[id] = item.head;
		paintCell(item.go.transform, item.tick, item.star, true);
		refreshConversionButton();
	}

	/// <summary>
	/// Repaints only this page's cells, but all three collections are cleared, so fuel chosen on
	/// other pages is dropped too.
	/// </summary>
	void clearAllFuel()
	{
		foreach (FuelItem item in fuelItems)
			paintCell(item.go.transform, item.tick, item.star, false);
		selectedFuelIds.Clear();
		selectedFuelAttr.Clear();
		selectedFuelHead.Clear();
		refreshConversionButton();
	}
	void selectAll()
	{
		// Does nothing without a hero or with an empty page.
		if (selectedId == 0 || fuelItems.Count == 0)
			return;
		int max = maxFuelCount();
		foreach (FuelItem item in fuelItems)
		{
			// Picks greedily in list order up to the limit. Each accepted fuel is added before the
			// next check, so fuelAttrOk also rejects clashes among the fuel picked in this call.
			if (selectedFuelIds.Count >= max)
				break;
			if (selectedFuelIds.Contains(item.id) || !fuelAttrOk(item.attribute))
				continue;
			selectedFuelIds.Add(item.id);
			selectedFuelAttr[item.id] = item.attribute;
			selectedFuelHead[item.id] = item.head;
			paintCell(item.go.transform, item.tick, item.star, true);
		}
		refreshConversionButton();
	}

	/// <summary>
	/// Moves one page forward or back and reloads. Fuel already chosen stays selected because
	/// loadFuel does not clear the collections.
	/// </summary>
	IEnumerator changePage(int delta)
	{
		if (selectedId == 0)
			yield break;
		int newPage = page + delta;
		// Out-of-range requests are ignored, so a tap on an arrow that should be hidden does
		// nothing.
		if (newPage < 1 || newPage > totalPages)
			yield break;
		page = newPage;
		yield return loadFuel();
	}

	void refreshDiamond()
	{
		int diamond = 0;
		// If the stored balance does not parse, diamond stays 0, so the text turns red and the
		// button stays disabled.
		int.TryParse(ScrMain.strDiamond, out diamond);
		txtDiamondConver.text = Lang.T("Diamond: ") + ScrCommon.ShortNumber(diamond) + " / 100";
		txtDiamondConver.color = diamond >= 100 ? new Color32(0x22, 0x8B, 0x22, 0xFF) : new Color32(0xDC, 0x31, 0x32, 0xFF);
		refreshConversionButton();
	}

	/// <summary>
	/// Every selection change ends here. It recomputes whether conversion is allowed, sets the
	/// reason line and redraws the nodes through refreshTable.
	/// </summary>
	void refreshConversionButton()
	{
		bool ok;
		if (selectedId == 0)
			ok = false;
		else if (mode == 3)
		{
			int diamond = 0;
			int.TryParse(ScrMain.strDiamond, out diamond);
			ok = diamond >= 100;
		}
		else
			ok = selectedFuelIds.Count == maxFuelCount(); //with fuel: nodes already show what's missing
		// Super and Kage require exactly the required fuel count; attribute mode requires at least
		// 100 Diamond. The reason line is filled only for missing Diamond.
		btnConversion.interactable = ok;
		//the reason line shows only the actual blocker
		string reason = "";
		if (selectedId == 0)
			reason = ""; //the Tap prompt is enough on its own
		else if (!ok && mode == 3)
			reason = Lang.T("Need 100 Diamond");
		txtReason.text = reason;
		if (reasonPlate != null)
			reasonPlate.gameObject.SetActive(reason != "");
		// Redraws the nodes, so the table follows every change to the fuel selection.
		refreshTable();
	}

	/// <summary>
	/// Sends the hero, mode and fuel list, then plays the matching reveal and updates local state
	/// from the returned row. No local state changes when the call fails.
	/// </summary>
	IEnumerator convert()
	{
		if (selectedId == 0)
			yield break;
		// The fuel ids are joined as a comma list such as "12,57"; the string is empty when no
		// fuel is selected, as in attribute mode.
		string fuel = selectedFuelIds.Count > 0 ? string.Join(",", selectedFuelIds) : "";
		DataTable dt = null;
		yield return Connect.Exec3("EXECUTE dbo.P1NinjaAttribute @Id = " + selectedId + ", @Mode = " + mode + ", @FuelIds = N'" + fuel + "'", delegate (DataTable d) { dt = d; });
		// A null table, no rows or Result "0" all count as failure: a notice is shown and the
		// selection stays as it was.
		if (dt == null || dt.Rows.Count == 0 || dt.Rows[0]["Result"].ToString() == "0")
		{
			StartCoroutine(notice(Lang.T("Conversion Failed!")));
			yield break;
		}
		byte newAttribute = byte.Parse(dt.Rows[0]["NewAttribute"].ToString());
		// A missing NewTier column is read as tier 0.
		byte newTier = dt.Rows[0].Table.Columns.Contains("NewTier") ? byte.Parse(dt.Rows[0]["NewTier"].ToString()) : (byte)0;
		//the converted ninja's element for its new tier
		imageAttribute1.sprite = ScrCommon.LoadAttributeSprite(newAttribute, newTier);
		imageAttribute1.enabled = true;
		//Super/Kage with new stats get the tier-up reveal; otherwise the standard reveal panel
		bool hasEvo = dt.Rows[0].Table.Columns.Contains("NewAtk") && mode != 3;
		// The tier-up animation plays only when new stats are returned and the mode is not
		// attribute change; otherwise the standard reveal runs with the full image.
		if (hasEvo)
		{
			int eAtk = int.Parse(dt.Rows[0]["NewAtk"].ToString()), eDef = int.Parse(dt.Rows[0]["NewDef"].ToString());
			// Without known old stats the new ones stand in for them, so the count-up starts at
			// the final values and shows +0.
			int[] os = selectedStats != null ? selectedStats : new int[] { eAtk, eDef, eAtk, eDef };
			yield return tierUpFx(imgSelected.sprite, newTier, os[0], os[1], eAtk, eDef);
		}
		else
		{
			Sprite imgSp = ScrCommon.LoadSprite("Images/" + selectedImg);
			yield return ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, null, imgSp, "", 1.2f, UiHalo.Style.Burst);
		}
		// The new attribute is stored before the views are refreshed, so the badges and aura show
		// it.
		selectedAttribute = newAttribute;
		if (mode == 3)
		{
			refreshSelectedView();
				// The Diamond balance comes from the returned row, and refreshDiamond then decides
				// whether another change is allowed.
				ScrMain.strDiamond = dt.Rows[0]["Diamond"].ToString();
			ScrMain.needReload = true;
			refreshDiamond(); //the new balance decides whether another change is possible
		}
		else
		{
			ScrMain.needReload = true;
			selectedTier = newTier;
			refreshSelectedView(); //the converted ninja now shows its new-tier name & attribute
			// A Super result, or a Kage result at tier 2 or above, ends the flow by clearing the
			// screen. A Kage-mode result below tier 2 keeps the ninja, resets its fuel and reloads
			// page 1, where maxFuelCount now follows the new tier.
			if (mode == 1 || selectedTier >= 2)
			{
				//no further tier-up on this tab -> back to choosing a ninja
				clearSelected();
			}
			else
			{
				//the same ninja can go on to the next tier: fuel reset and reloaded
				selectedFuelIds.Clear();
				selectedFuelAttr.Clear();
				selectedFuelHead.Clear();
				page = 1;
				yield return loadFuel();
			}
		}
	}

	//fresh state like the first screen-open: "Tap to choose", no ninja/fuel
	void clearSelected()
	{
		// Returns the screen to the first-open state: no hero, no fuel, default sprites and the
		// choose prompt.
		selectedId = 0;
		selectedStar = 0;
		selectedAttribute = 0;
		selectedTier = 0;
		selectedLv = 0;
		selectedImg = "";
		selectedName = "";
		selectedStats = null;
		fuelLoaded = false;
		imgSelected.sprite = defaultSelectedSprite;
		imgSelected.color = Color.white;
		txtSelectedName.textWrappingMode = TextWrappingModes.NoWrap;
		txtSelectedName.text = Lang.T("Tap to choose a ninja");
		txtSelectedLv.text = "";
		imageAttribute0.enabled = false;
		ScrCommon.ShowAscendBadge(imgSelected.transform.Find("TextAscend"), 0);
		if (defaultAttributeSprite != null)
		{
			Transform t = imgSelected.transform.Find("ImageAttribute");
			if (t != null)
				t.GetComponent<Image>().sprite = defaultAttributeSprite;
		}
		// The cell list and the fuel cells are dropped as well, so no handler can toggle fuel for
		// a ninja that is no longer selected.
		dtFuel = null;
		selectedFuelIds.Clear();
		selectedFuelAttr.Clear();
		selectedFuelHead.Clear();
		fuelItems.Clear();
		page = 1;
		totalPages = 1;
		// Child 0 is kept as the template, as in buildFuelGrid.
		for (int i = contentFuel.childCount - 1; i >= 1; i--)
			Destroy(contentFuel.GetChild(i).gameObject);
		// Attribute mode refreshes the balance readout, which also re-evaluates the button.
		if (mode == 3)
			refreshDiamond();
		refreshStats();
		refreshHero();
		refreshConversionButton();
		refreshPager();
		// The frame is reset with star 0 and no tier, and the Lv badge is given -1 instead of a
		// level.
		applyFrame(imgSelected, 0);
		UiNinjaCard.LvBadge(imgSelected, -1, null);
	}

	/// <summary>
	/// Wraps ScrCommon.Notice so callers can start it with StartCoroutine; it passes 2 seconds as
	/// the last argument.
	/// </summary>
	IEnumerator notice(string message)
	{
		yield return ScrCommon.Notice(panelNotice, txtNotice, message, 2f);
	}
}
