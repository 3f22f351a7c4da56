/*
 * Drives the key-opening screen. It rearranges existing scene objects into three chest cards
 * (bronze, silver, gold), fetches key counts from the server, and lets the player open a key with
 * an animated reveal. Start builds the layout and popup tabs once. loadStatus then fills counts
 * and multiplier badges and styles each card through applyCard. openKey calls the server, plays
 * punchChest and the reveal popup, then reruns loadStatus so counts and styling follow the new
 * totals. The cards array, indexed 1 to 3 by tier, is shared by applyCard, punchChest and the
 * treasure list, so buildLayout must run before any of them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using ConnectSv;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ScrKey : MonoBehaviour
{
    // ---- Chest cards (index 1=bronze 2=silver 3=gold).
    private class ChestCard
    {
        public RectTransform Card, Chest, Fx, Pill;
        public Image Border, Glow, KeyIcon, Rays, Flash;
        public CanvasGroup Group;
        public TextMeshProUGUI BtnLabel;
        public Button Btn;
    }
    /// <summary>
    /// Indexed by tier 1 to 3 to match the key type sent to the server; slot 0 stays null.
    /// buildLayout fills it, and applyCard and punchChest return early on a slot that was never
    /// built.
    /// </summary>
    private readonly ChestCard[] cards = new ChestCard[4];
    /// <summary>
    /// Star rating per tier, passed to UiRarityGlow.StarColor so each tier's tint comes from the
    /// shared rarity palette; index 0 is a placeholder so tier numbers can be used directly as
    /// indexes.
    /// </summary>
    private static readonly int[] cardStar = new int[] { 0, 3, 4, 6 };

    public TextMeshProUGUI txtBronze;
    public TextMeshProUGUI txtSilver;
    public TextMeshProUGUI txtGold;
    public TextMeshProUGUI txtXBronze;
    public TextMeshProUGUI txtXSilver;
    public TextMeshProUGUI txtXGold;
    public TextMeshProUGUI txtInfo;

    public GameObject btnBronze;
    public GameObject btnSilver;
    public GameObject btnGold;
    public GameObject btnInfo;
    public GameObject btnCloseInfo;
    public GameObject panelInfo;

    public GameObject btnListTreasure;
    public GameObject panelListTreasure;
    public GameObject btnCloseTreasure;
    public RectTransform contentTreasure;

    public GameObject panelReveal;
    public GameObject panelNotice;
    public TextMeshProUGUI txtNotice;
    public Image imgRevealBg;
    public Image imgRevealIcon;
    public TextMeshProUGUI txtRevealLabel;

    // ---- Multiplier reward art: the server flags a 2x/4x/8x reward and the
    // popup shows a multiplier sprite.
    public Sprite spMultiplier;                      // fallback only (no 2x/4x/8x art)
    /// <summary>
    /// One overlay Image per multiplier label, created on the first showMult call for that label
    /// and reused on every later status refresh, so repeated loads don't stack images.
    /// </summary>
    private readonly Dictionary<TextMeshProUGUI, Image> multImages = new Dictionary<TextMeshProUGUI, Image>();

    // ---- Treasure-list template row (kept hidden at index 0 of the content).
    private GameObject rootTreasureRow;
    private int primaryKey = 0;

    // ---- Treasure-list geometry: section header / item row heights.
    private const float ListHeaderH = 56f;
    private const float ListRowH = 52f;
    private const float ListGap = 4f;

    IEnumerator Start()
    {
        // Child 0 of the list content is the template row. It is hidden here, openTreasureList
        // deletes only the children after it, and its text supplies the item-row style.
        rootTreasureRow = contentTreasure.GetChild(0).gameObject;
        rootTreasureRow.SetActive(false);

        panelInfo.SetActive(false);
        panelListTreasure.SetActive(false);
        panelReveal.SetActive(false);

        // Must run before the click listeners and loadStatus, because it fills cards and reparents
        // the buttons and count labels those steps touch.
        buildLayout();

        // Each tier button passes its tier number (1 bronze, 2 silver, 3 gold) as the key type,
        // with the open coroutine wrapped by ScrCommon.Guarded.
        btnBronze.GetComponent<Button>().onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this,openKey(1))));
        btnSilver.GetComponent<Button>().onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this,openKey(2))));
        btnGold.GetComponent<Button>().onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this,openKey(3))));

        btnInfo.GetComponent<Button>().onClick.AddListener(() => panelInfo.SetActive(true));
        btnCloseInfo.GetComponent<Button>().onClick.AddListener(() => panelInfo.SetActive(false));
        btnCloseTreasure.GetComponent<Button>().onClick.AddListener(() => panelListTreasure.SetActive(false));

        // The Guide popup gets Guide as its active tab. The Rewards popup on the next line gets
        // Rewards active, and its body is the scroll view instead of the info text.
        buildTabs(panelInfo.transform, txtInfo.rectTransform,false);
        buildTabs(panelListTreasure.transform, (RectTransform)panelListTreasure.transform.Find("Scroll View"),true);

        UiInfoPopup.Setup(btnInfo, txtInfo,
            Lang.T("[h]Open Keys for a chance at big rewards[/h]\n" +
                   "[*] Each Key type has its [g]own treasure pool[/]\n" +
                   "[*] Open the [b]Rewards[/] tab to see what you could win"));

        // Key counts arrive only after this server call; until then the cards keep the look
        // buildLayout gave them.
        yield return loadStatus();
    }

    // ---- Popup tabs: two pills, the inactive one switches to the other popup.
    private void buildTabs(Transform popup,RectTransform body,bool rewardsActive)
    {
        TextMeshProUGUI style=btnBronze.GetComponentInChildren<TextMeshProUGUI>(true);
        // The body is moved down to y -62 and fixed at 470 high so the tab pills at y 232 sit
        // above it without overlapping.
        body.anchoredPosition=new Vector2(body.anchoredPosition.x,-62);
        body.sizeDelta=new Vector2(body.sizeDelta.x,470);
        string[] labels={"Guide","Rewards"};
        for(int i=0;i<2;i++)
        {
            // Parsed as (i==1)==rewardsActive: in the Rewards popup tab 1 is active, in the Guide
            // popup tab 0 is.
            bool active=i==1==rewardsActive;
            RectTransform tab=ScrCommon.NewRect("Tab"+i,popup,new Vector2(i==0?-112:112,232),new Vector2(208,ListHeaderH));
            Image fill=tab.gameObject.AddComponent<Image>();
            fill.sprite=UiShapes.Round();
            fill.type=Image.Type.Sliced;
            fill.pixelsPerUnitMultiplier=2;
            fill.color=active?UiPalette.Gold:UiPalette.Wood;
            TextMeshProUGUI text=ScrCommon.NewRect("Text",tab,Vector2.zero,new Vector2(200,48)).gameObject.AddComponent<TextMeshProUGUI>();
            text.font=style.font;
            text.fontSharedMaterial=style.fontSharedMaterial;
            text.fontStyle=FontStyles.Bold;
            text.text=Lang.T(labels[i]);
            text.fontSize=26;
            text.alignment=TextAlignmentOptions.Center;
            text.color=active?UiPalette.Ink:UiPalette.TextOnDark;
            text.textWrappingMode=TextWrappingModes.NoWrap;
            text.raycastTarget=false;
            // Only the inactive pill is clickable. It closes the current popup and opens the other
            // one, and switching to Rewards rebuilds the list from the server every time.
            if(!active)
            {
                Button button=tab.gameObject.AddComponent<Button>();
                button.targetGraphic=fill;
                tab.gameObject.AddComponent<UiPressScale>();
                if(rewardsActive)button.onClick.AddListener(()=>{panelListTreasure.SetActive(false);panelInfo.SetActive(true);});
                else button.onClick.AddListener(()=>{panelInfo.SetActive(false);StartCoroutine(openTreasureList());});
            }
        }
    }

    // ---- One wide gold chest on top and two side chests below. Title → pill → key/action
    // reads directly from top to bottom.
    private static RectTransform adopt(Transform t,Transform parent,Vector2 pos,Vector2 size)
    {
        // Moves an existing scene object into a card. worldPositionStays false keeps its local
        // values, and centered anchors and pivot make pos an offset from the parent's center and
        // size an absolute size.
        RectTransform rt=(RectTransform)t;
        rt.SetParent(parent,false);
        rt.pivot=rt.anchorMin=rt.anchorMax=new Vector2(0.5f,0.5f);
        rt.anchoredPosition=pos;rt.sizeDelta=size;rt.localScale=Vector3.one;
        return rt;
    }
    private void buildLayout()
    {
        Transform world=btnBronze.transform.parent;
        TextMeshProUGUI style=btnBronze.GetComponentInChildren<TextMeshProUGUI>(true);
        // These arrays are indexed by tier like cards, with slot 0 unused. Tier names also serve
        // as suffixes for the ImageChest and ImageKey scene objects looked up below.
        string[] tiers={"","Bronze","Silver","Gold"};
        GameObject[] buttons={null,btnBronze,btnSilver,btnGold};
        TextMeshProUGUI[] counts={null,txtBronze,txtSilver,txtGold};
        TextMeshProUGUI[] bonuses={null,txtXBronze,txtXSilver,txtXGold};

        ((RectTransform)world.Find("ImageTitle")).anchoredPosition=new Vector2(0,475);
        RectTransform info=(RectTransform)btnInfo.transform;info.anchoredPosition=new Vector2(284,475);info.sizeDelta=new Vector2(118,64);
        // The separate treasure-list button is hidden; the list is reached only through the
        // Rewards tab in the Guide popup.
        btnListTreasure.SetActive(false);

        Vector2[] positions={Vector2.zero,new Vector2(172,-196),new Vector2(-172,-196),new Vector2(0,200)};
        Vector2[] sizes={Vector2.zero,new Vector2(328,380),new Vector2(328,380),new Vector2(672,380)};
        // Cards are built gold first and each is moved to first sibling, so the final order is
        // bronze, silver, gold ahead of the world's other children. This draws the cards behind
        // the title and info button.
        for(int i=3;i>=1;i--)
        {
            bool center=i==3;Vector2 size=sizes[i];Color tint=UiRarityGlow.StarColor(cardStar[i]);
            RectTransform card=ScrCommon.NewRect("Card"+tiers[i],world,positions[i],size);
            card.SetAsFirstSibling();
            ChestCard c=new ChestCard();c.Card=card;
            c.Group=card.gameObject.AddComponent<CanvasGroup>();
            // Fill and Fx are inset by this amount on each side, so the Border image shows as a
            // ring 10 units wide on the gold card and 6 on the others.
            float inset=center?10f:6f;
            c.Border=ScrCommon.NewImage("Border",card,UiShapes.Round(),tint,Vector2.zero,size,true);
            ScrCommon.NewImage("Fill",card,UiShapes.Round(),UiPalette.CardFill,Vector2.zero,size-new Vector2(inset*2,inset*2),true);
            c.Fx=ScrCommon.NewRect("Fx",card,Vector2.zero,size-new Vector2(inset*2,inset*2));
            // Clips the glow, rays and flash to the card's inner area, so oversized effects such
            // as the 620-unit rays stay inside the border.
            c.Fx.gameObject.AddComponent<RectMask2D>();
            ScrCommon.NewImage("Top",c.Fx,UiShapes.Glow(),new Color(tint.r,tint.g,tint.b,0.22f),
                new Vector2(0,size.y*0.34f),new Vector2(size.x*1.1f,size.y*0.9f),false);
            // The gold card puts its chest on the left half and its text on the right (leftText
            // 148). The side cards stack chest, name, pill and button down their center.
            Vector2 chestAt=center?new Vector2(-172,16):new Vector2(0,82);
            if(center)
            {
                c.Rays=ScrCommon.NewImage("Rays",c.Fx,UiShapes.Rays(),new Color(tint.r,tint.g,tint.b,0.30f),chestAt,new Vector2(620,620),false);
                UiIdleFx.Add(c.Rays.gameObject,UiIdleFx.Mode.Spin,9,0,0);
            }
            c.Glow=ScrCommon.NewImage("Glow",c.Fx,UiShapes.Glow(),new Color(tint.r,tint.g,tint.b,0.35f),chestAt,center?new Vector2(340,340):new Vector2(230,230),false);
            // Fully transparent until flashCard raises its alpha during a reveal.
            c.Flash=ScrCommon.NewImage("Flash",c.Fx,UiShapes.Round(),new Color(1,1,1,0f),Vector2.zero,size,true);
            if(center)
            {
                string[] starNames={"StarA","StarB","StarC"};
                Vector2[] starAt={new Vector2(-292,128),new Vector2(-70,122),new Vector2(-76,-96)};
                float[] starSize={30,22,26};
                for(int s=0;s<3;s++)UiIdleFx.Add(ScrCommon.NewImage(starNames[s],card,UiShapes.Star(),tint,starAt[s],new Vector2(starSize[s],starSize[s]),false).gameObject,UiIdleFx.Mode.Breathe,0.9f,0.5f,s*0.33f);
            }
            // The chest is adopted after the Fx layers and stars and then made last sibling, so it
            // draws above all of them.
            c.Chest=adopt(world.Find("ImageChest"+tiers[i]),card,chestAt,center?new Vector2(280,244):new Vector2(180,158));
            c.Chest.GetComponent<Image>().preserveAspect=true;c.Chest.SetAsLastSibling();

            float leftText=center?148f:0f;
            TextMeshProUGUI name=ScrCommon.NewRect("TextName",card,new Vector2(leftText,center?78f:-22f),new Vector2(center?300:296,ListRowH)).gameObject.AddComponent<TextMeshProUGUI>();
            name.font=style.font;name.fontSharedMaterial=style.fontSharedMaterial;name.fontStyle=FontStyles.Bold;
            name.text=Lang.T(tiers[i]+" Chest");name.fontSize=center?40:30;name.color=tint;name.alignment=TextAlignmentOptions.Center;name.textWrappingMode=TextWrappingModes.NoWrap;name.raycastTarget=false;

            Vector2 pillSize=center?new Vector2(260,72):new Vector2(220,ListHeaderH);
            RectTransform pill=ScrCommon.NewImage("Pill",card,UiShapes.Round(),UiPalette.Shade,new Vector2(leftText,center?-8f:-78f),pillSize,true).rectTransform;
            float iconSize=center?ListHeaderH:44;
            // Places the key icon 16 units inside the pill's left edge. On the gold pill,
            // -130+16+28 gives x -86; on a side pill, -110+16+22 gives -72.
            c.KeyIcon=adopt(world.Find("ImageKey"+tiers[i]),pill,new Vector2(-pillSize.x*0.5f+16+iconSize*0.5f,0),new Vector2(iconSize,iconSize)).GetComponent<Image>();
            c.KeyIcon.preserveAspect=true;
            // The count label fills the rest of the pill to the right of the icon: on gold it is
            // 260-56-40=164 wide, centered at x 36.
            RectTransform countRect=adopt(counts[i].transform,pill,new Vector2(iconSize*0.5f+8,0),new Vector2(pillSize.x-iconSize-40,ListHeaderH));
            counts[i].alignment=TextAlignmentOptions.Left;counts[i].enableAutoSizing=false;
            counts[i].fontSize=center?38:32;counts[i].color=UiPalette.Gold;c.Pill=pill;

            adopt(buttons[i].transform,card,new Vector2(leftText,center?-104f:-146f),center?new Vector2(260,68):new Vector2(232,64));
            c.Btn=buttons[i].GetComponent<Button>();
            c.BtnLabel=buttons[i].GetComponentInChildren<TextMeshProUGUI>(true);
            LocalizedText loc=c.BtnLabel.GetComponent<LocalizedText>();
            // LocalizedText is removed at once, so the label's text is set only by applyCard's
            // Lang.T call.
            if(loc!=null)Object.DestroyImmediate(loc);
            c.BtnLabel.textWrappingMode=TextWrappingModes.NoWrap;
            // The multiplier label sits in the card's upper-right corner at 120x88, the same size
            // showMult gives its overlay art.
            adopt(bonuses[i].transform,card,center?new Vector2(274,142):new Vector2(120,144),new Vector2(120,88));
            cards[i]=c;
        }
        // The three PopRow calls run gold, silver, bronze, with the second argument stepping 0,
        // 0.08, 0.16.
        StartCoroutine(ScrCommon.PopRow(cards[3].Card,0));
        StartCoroutine(ScrCommon.PopRow(cards[2].Card,0.08f));
        StartCoroutine(ScrCommon.PopRow(cards[1].Card,0.16f));
    }
    /// <summary>
    /// Here primary is the highest tier with keys, not the layout's center card: with 2 bronze keys
    /// and none of the others, the bronze card gets the strong glow and the pulses. Idle effects
    /// already on the glow, chest and button art are disabled first, and new ones are added only
    /// for the primary card.
    /// </summary>
    private void applyCard(int k,int keys,int primary)
    {
        // Returns quietly for a tier whose card was never built.
        ChestCard c=cards[k];if(c==null)return;
        bool has=keys>0,center=k==primary;Color tint=UiRarityGlow.StarColor(cardStar[k]);
        c.Group.alpha=has?1f:0.85f;
        c.Border.color=has?tint:UiPalette.Dim;
        c.Chest.GetComponent<Image>().color=has?Color.white:new Color(0.62f,0.62f,0.62f,1);
        c.BtnLabel.text=Lang.T(has?"Open":"No keys");
        c.Btn.GetComponent<Image>().color=center||!has?Color.white:new Color(1,1,1,0.85f);
        UiIdleFx backdrop=c.Glow.GetComponent<UiIdleFx>();if(backdrop!=null)backdrop.enabled=false;
        // Glow alpha is 0.10 with no keys, 0.5 on the primary card, and 0.22 on other cards that
        // have keys.
        c.Glow.color=new Color(tint.r,tint.g,tint.b,!has?0.10f:center?0.5f:0.22f);
        if(center)UiIdleFx.Add(c.Glow.gameObject,UiIdleFx.Mode.Breathe,0.9f,0.35f,0);
        if(c.Rays!=null)c.Rays.color=new Color(tint.r,tint.g,tint.b,has?0.30f:0.08f);

        UiIdleFx chestFx=c.Chest.GetComponent<UiIdleFx>();
        if(chestFx!=null)chestFx.enabled=false;
        if(center)UiIdleFx.Add(c.Chest.gameObject,UiIdleFx.Mode.Pulse,0.7f,0.025f,0);

        GameObject btnImage=c.Btn.transform.GetChild(0).gameObject;UiIdleFx buttonFx=btnImage.GetComponent<UiIdleFx>();
        if(buttonFx!=null)buttonFx.enabled=false;
        if(center)UiIdleFx.Add(btnImage,UiIdleFx.Mode.Pulse,1.2f,0.05f,0);
    }

    // ---- The chest reveal in miniature: the key flies into the chest, the chest
    // shakes and swells, rays kick up and the card flashes + bursts with stars.
    private System.Collections.IEnumerator punchChest(int k)
    {
        // k is the key type from openKey, 1 to 3. The chest's idle effect is switched off so it
        // doesn't fight the scale and rotation set here. applyCard, reached through loadStatus
        // after the reveal, adds one back for the primary card.
        ChestCard c=cards[k];if(c==null)yield break;
        UiIdleFx chestFx=c.Chest.GetComponent<UiIdleFx>();
        if(chestFx!=null)chestFx.enabled=false;
        UiIdleFx raysFx=c.Rays!=null?c.Rays.GetComponent<UiIdleFx>():null;
        // Current ray spin speed. It is ramped up to twelve times this value below and restored at
        // the end.
        float raySpeed=raysFx!=null?raysFx.speed:0;
        Image flyKey=ScrCommon.NewImage("FlyKey",c.Card,c.KeyIcon.sprite,Color.white,Vector2.zero,c.KeyIcon.rectTransform.rect.size,false);
        flyKey.preserveAspect=true;
        Vector3 from=c.KeyIcon.transform.position,to=c.Chest.position;
        // A quarter-second flight. Position uses p*p, so the key starts slowly and speeds into the
        // chest, shrinking to 0.4 scale while turning 140 degrees.
        for(float t=0;t<0.25f;t+=Time.deltaTime)
        {
            float p=t/0.25f;
            flyKey.transform.position=Vector3.Lerp(from,to,p*p);
            flyKey.transform.localScale=Vector3.one*Mathf.Lerp(1,0.4f,p);
            flyKey.transform.localRotation=Quaternion.Euler(0,0,p*140);
            yield return null;
        }
        Destroy(flyKey.gameObject);
        // the punch: swell + rock while the rays ramp up, then the reward bursts
        for(float t=0;t<0.45f;t+=Time.deltaTime)
        {
            // The swell follows a half sine, peaking at 1.18 at p=0.5 and returning to 1 at the
            // end. The rock angle oscillates quickly, with its amplitude growing from 4 to 12
            // degrees.
            float p=t/0.45f,swell=1+0.18f*Mathf.Sin(p*Mathf.PI);
            c.Chest.localScale=new Vector3(swell,swell,1);
            c.Chest.localRotation=Quaternion.Euler(0,0,Mathf.Sin(p*50)*(4+8*p));
            if(raysFx!=null)raysFx.speed=Mathf.Lerp(raySpeed,raySpeed*12,p);
            yield return null;
        }
        // Scale and rotation are reset explicitly because the loop's last frame can stop short of
        // p=1.
        c.Chest.localScale=Vector3.one;c.Chest.localRotation=Quaternion.identity;
        // The flash runs in its own coroutine and this one waits only 0.18 s, so openKey's reveal
        // popup starts while the stars are still flying.
        StartCoroutine(flashCard(c,UiRarityGlow.StarColor(cardStar[k])));
        yield return new WaitForSeconds(0.18f);
        if(raysFx!=null)raysFx.speed=raySpeed;
    }
    private System.Collections.IEnumerator flashCard(ChestCard c,Color tint)
    {
        // Eight stars spawn at the chest: even indexes are gold, odd ones white. Indexes 0, 3 and
        // 6 are 34 units wide, the rest 24.
        Image[] stars=new Image[8];
        for(int s=0;s<8;s++)
        {
            stars[s]=ScrCommon.NewImage("Burst",c.Card,UiShapes.Star(),
                s%2==0?UiPalette.Gold:Color.white,Vector2.zero,Vector2.one*(s%3==0?34f:24f),false);
            stars[s].transform.position=c.Chest.position;
        }
        Vector3 origin=c.Chest.position;
        UiHalo halo=UiHalo.Add(c.Card,UiHalo.Style.Sparkle,Vector2.zero,360f,0.9f);
        halo.Box.position=origin;
        for(float t=0;t<0.5f;t+=Time.deltaTime)
        {
            // Over half a second the halo fades by 1-p². The card flash drops from 0.8 alpha to
            // zero by p=0.5, which is after 0.25 s.
            float p=t/0.5f,fade=1-p*p;
            halo.alpha=0.9f*fade;
            c.Flash.color=new Color(1,1,1,Mathf.Clamp01(1-p*2f)*0.8f);
            for(int s=0;s<8;s++)
            {
                // Stars spread along eight directions 45 degrees apart, offset by 0.3 rad. Their
                // distance eases out to 150 units times the card's lossyScale, because these
                // positions are in world space.
                float ang=s*(Mathf.PI/4f)+0.3f;
                float dist=Mathf.Sin(p*Mathf.PI*0.5f)*150*c.Card.lossyScale.x;
                stars[s].transform.position=origin+new Vector3(Mathf.Cos(ang),Mathf.Sin(ang),0)*dist;
                stars[s].transform.localRotation=Quaternion.Euler(0,0,p*200);
                stars[s].color=new Color(stars[s].color.r,stars[s].color.g,stars[s].color.b,1-p);
            }
            yield return null;
        }
        // Flash and halo are cleared after the loop so nothing is left partly visible.
        c.Flash.color=new Color(1,1,1,0);
        if(halo!=null)Destroy(halo.Box.gameObject);
        for(int s=0;s<8;s++)if(stars[s]!=null)Destroy(stars[s].gameObject);
    }
    // Only multipliers 2/4/8 have art; any other value gives null.
    private static Sprite multSprite(string mult)
    {
        // mult comes straight from the server row as text, so "2", "4" and "8" map to
        // Images/newui/2x, 4x and 8x.
        if(mult!="2"&&mult!="4"&&mult!="8")return null;
        return ScrCommon.LoadSprite("Images/newui/"+mult+"x");
    }
    // Swap a multiplier reward's number label for its art (an overlaid Image that
    // copies the label's rect and pulses); the label is always hidden, the art too when there is none.
    private void showMult(TextMeshProUGUI txt,string mult)
    {
        Image img;
        if(!multImages.TryGetValue(txt,out img))
        {
            // The overlay is created as a sibling just after the label and copies the label's
            // anchors, pivot and position, so it lands in the label's spot.
            GameObject go=new GameObject(txt.name+"Img",typeof(RectTransform),typeof(Image));
            RectTransform r=go.GetComponent<RectTransform>();
            RectTransform tr=txt.rectTransform;
            r.SetParent(tr.parent,false);
            r.SetSiblingIndex(tr.GetSiblingIndex()+1);
            r.anchorMin=tr.anchorMin;r.anchorMax=tr.anchorMax;r.pivot=tr.pivot;
            r.anchoredPosition=tr.anchoredPosition;r.sizeDelta=new Vector2(120,88);
            img=go.GetComponent<Image>();img.preserveAspect=true;img.raycastTarget=false;
            r.localRotation=Quaternion.Euler(0,0,-8); // slight sticker tilt over the card
            // Side cards are 328 wide and the gold card 672, so the 400 threshold shrinks the art
            // to 0.75 only on the side cards.
            r.localScale=Vector3.one*(((RectTransform)tr.parent).rect.width<400f?0.75f:1f); // smaller on narrow cards
            UiIdleFx.Add(go,UiIdleFx.Mode.Pulse,0.8f,0.05f,0);
            multImages[txt]=img;
        }
        Sprite spr=multSprite(mult);
        img.sprite=spr;
        // With no art for the value, for example "1" or an empty field, the overlay is hidden as
        // well and that card shows no multiplier.
        img.gameObject.SetActive(spr!=null);
        txt.gameObject.SetActive(false);
    }

    // ---------------- key status (Bronze / Silver / Gold) ----------------
    private IEnumerator loadStatus()
    {
        DataRow dr=null;
        // A null row leaves every label, button and card as it was.
        yield return Connect.Exec2("EXECUTE dbo.P2KeyStatus",(d)=>dr=d);
        if(dr==null)yield break;

        string bronze=dr["Bronze"].ToString();
        string silver=dr["Silver"].ToString();
        string gold  =dr["Gold"].ToString();
        // Counts are shown exactly as the server sent them, prefixed with x.
        txtBronze.text="x"+bronze;
        txtSilver.text="x"+silver;
        txtGold.text  ="x"+gold;
        showMult(txtXBronze,dr["MultBronze"].ToString());
        showMult(txtXSilver,dr["MultSilver"].ToString());
        showMult(txtXGold,  dr["MultGold"].ToString());

        // A value that doesn't parse as an integer counts as 0, so its button is disabled even
        // though its raw text is still shown.
        int nb=0,ns=0,ng=0;int.TryParse(bronze,out nb);int.TryParse(silver,out ns);int.TryParse(gold,out ng);
        btnBronze.GetComponent<Button>().interactable=nb>0;
        btnSilver.GetComponent<Button>().interactable=ns>0;
        btnGold.GetComponent<Button>().interactable  =ng>0;

        // The highest tier with at least one key wins: 3 bronze, 1 silver, 0 gold gives 2. With no
        // keys at all the result is 0, so no card is treated as primary.
        int primary=ng>0?3:ns>0?2:nb>0?1:0;
        primaryKey=primary;
        applyCard(1,nb,primary);
        applyCard(2,ns,primary);
        applyCard(3,ng,primary);
    }

    // ---------------- open a key ----------------
    private IEnumerator openKey(byte keyType)
    {
        DataRow dr=null;
        // keyType is the tier number 1 to 3, and punchChest also uses it as the index into cards.
        yield return Connect.KeyOpen(keyType,(d)=>dr=d);

        if(dr==null)yield break;
        // Result "1" is success, "2" means not enough keys, and any other value is shown as a
        // general failure.
        string result=dr["Result"].ToString();
        if(result=="1")
        {
            // ---- reveal: the card shakes and smashes, then the reward pops ----
            yield return punchChest(keyType);
            if(dr["IsMultiplier"].ToString()=="1")
            {
                // A multiplier result has no item. The popup shows the 2x, 4x or 8x art, or
                // spMultiplier when TotalMultiplier has no art.
                Sprite art=multSprite(dr["TotalMultiplier"].ToString());
                yield return ScrCommon.PlayReveal(panelReveal,imgRevealBg,imgRevealIcon,txtRevealLabel,
                    art!=null?art:spMultiplier,Lang.T("Next reward multiplied!"),1.2f,UiHalo.Style.Sparkle);
            }
            else
            {
                // Server sends the stored image path.
                Sprite pic=ScrCommon.LoadSprite("Images/"+dr["RewardImg"].ToString());
                // The celebration shows the quantity the server granted.
                string label=ScrCommon.WithQty(ScrCommon.ItemName(dr["RewardName"].ToString()),System.Convert.ToInt64(dr["RewardQty"]));
                yield return ScrCommon.PlayReveal(panelReveal,imgRevealBg,imgRevealIcon,txtRevealLabel,pic,label,1.2f,UiHalo.Style.Sparkle);
            }
            yield return loadStatus();   // key counts changed
        }
        else
        {
            // Failure results show a two-second notice and do not reload the counts.
            yield return notice(Lang.T(result=="2"?"Not enough keys!":"Action failed!"));
        }
    }
    private IEnumerator notice(string text)
    {
        yield return ScrCommon.Notice(panelNotice,txtNotice,text,2f);
    }

    // ---------------- Treasure list: rows rebuilt on each open ----------------
    private TextMeshProUGUI listText(Transform parent,TextMeshProUGUI style,string text,
                                     float size,Color color,TextAlignmentOptions align,Vector2 pos,Vector2 sizeDelta)
    {
        // Builds one bold, non-wrapping label that cuts overflow with an ellipsis and ignores
        // raycasts.
        TextMeshProUGUI t=ScrCommon.NewRect("Text",parent,pos,sizeDelta).gameObject.AddComponent<TextMeshProUGUI>();
        t.font=style.font;t.fontSharedMaterial=style.fontSharedMaterial;t.fontStyle=FontStyles.Bold;
        t.text=text;t.fontSize=size;t.color=color;t.alignment=align;t.textWrappingMode=TextWrappingModes.NoWrap;
        t.overflowMode=TextOverflowModes.Ellipsis;t.raycastTarget=false;
        return t;
    }
    private IEnumerator openTreasureList()
    {
        DataTable dt=null;
        // If the query fails, dt stays null: the old rows are still cleared and an empty panel
        // opens.
        yield return Connect.Exec3("EXECUTE dbo.P3KeyTreasureList",(d)=>dt=d);

        // Clear the rows from the previous open (keep the template at 0).
        for(int i=contentTreasure.childCount-1;i>=1;i--)
            Destroy(contentTreasure.GetChild(i).gameObject);

        TextMeshProUGUI rowStyle=rootTreasureRow.transform.Find("TextTreasure_vi")
            .GetComponent<TextMeshProUGUI>();
        TextMeshProUGUI headStyle=btnBronze.GetComponentInChildren<TextMeshProUGUI>(true);
        TextMeshProUGUI pctStyle=txtBronze;

        // Content is stacked from the top as plain top-stretch rows.
        contentTreasure.anchorMin=new Vector2(0,1);contentTreasure.anchorMax=new Vector2(1,1);
        contentTreasure.pivot=new Vector2(0.5f,1);contentTreasure.anchoredPosition=Vector2.zero;
        // y is the running offset from the top. It starts with 8 units of padding; each header
        // adds 60 (56+4), plus 12 before every section after the first, and each row adds 56
        // (52+4).
        float y=8f;

        if(dt!=null)
        {
            bool vi=Lang.IsVietnamese;
            // Rows are grouped by consecutive KeyType, and a new header starts whenever the value
            // changes. The table must arrive sorted by KeyType, or a tier is split into several
            // sections.
            string currentKey="";
            int stripe=0;
            foreach(DataRow dr in dt.Rows)
            {
                string keyType=dr["KeyType"].ToString();
                if(keyType!=currentKey)
                {
                    // An unparsable or out-of-range KeyType falls back to pool 1 for the color,
                    // icon and title, but the raw string still decides where sections break.
                    int pool;if(!int.TryParse(keyType,out pool)||pool<1||pool>3)pool=1;
                    Color headerColor=UiRarityGlow.StarColor(cardStar[pool]);
                    // Width -24 on stretched anchors makes the header 24 units narrower than the
                    // content, 12 on each side since the pivot is centered.
                    RectTransform header=ScrCommon.NewRect("Header"+pool,contentTreasure,Vector2.zero,new Vector2(-24f,ListHeaderH));
                    header.anchorMin=new Vector2(0,1);header.anchorMax=new Vector2(1,1);
                    // currentKey still holds the previous section's value here, so the 12-unit gap
                    // applies to every header except the first.
                    header.pivot=new Vector2(0.5f,1);header.anchoredPosition=new Vector2(0,-(y+(currentKey==""?0:12)));
                    Image fill=header.gameObject.AddComponent<Image>();
                    fill.sprite=UiShapes.Round();
                    fill.type=Image.Type.Sliced;
                    fill.pixelsPerUnitMultiplier=2;
                    fill.color=UiPalette.CardFill;
                    fill.raycastTarget=false;
                    RectTransform bar=ScrCommon.NewImage("Bar",header,UiShapes.Round(),headerColor,Vector2.zero,new Vector2(8f,40f),true).rectTransform;
                    bar.anchorMin=bar.anchorMax=bar.pivot=new Vector2(0,0.5f);bar.anchoredPosition=new Vector2(8,0);
                    // Reuses the tier's key sprite from its card. If the card or sprite is
                    // missing, the image is disabled.
                    Image keyIcon=ScrCommon.NewImage("Key",header,cards[pool]!=null?cards[pool].KeyIcon.sprite:null,Color.white,new Vector2(-150,0),new Vector2(40,40),false);
                    keyIcon.preserveAspect=true;keyIcon.enabled=keyIcon.sprite!=null;
                    string[] tierNames={"","Bronze Chest","Silver Chest","Gold Chest"};
                    listText(header,headStyle,Lang.T(tierNames[pool]),28,headerColor,TextAlignmentOptions.Left,
                             new Vector2(10,0),new Vector2(260,ListHeaderH));
                    if(currentKey!="")y+=12f;               // breathing room between sections
                    // stripe resets so the first row of each section is striped.
                    y+=ListHeaderH+ListGap;currentKey=keyType;stripe=0;
                }

                RectTransform row=ScrCommon.NewRect("Row",contentTreasure,
                    Vector2.zero,new Vector2(-24f,ListRowH));
                row.anchorMin=new Vector2(0,1);row.anchorMax=new Vector2(1,1);
                row.pivot=new Vector2(0.5f,1);row.anchoredPosition=new Vector2(0,-y);
                // Every other row, starting with the first, gets a background panel.
                if(stripe++%2==0)
                {
                    Image panel=row.gameObject.AddComponent<Image>();
                    panel.sprite=UiShapes.Round();
                    panel.type=Image.Type.Sliced;
                    panel.pixelsPerUnitMultiplier=2;
                    panel.color=UiPalette.Stripe;
                    panel.raycastTarget=false;
                }

                string qty=dr["Quantity"].ToString();
                // ItemName2 is optional: a missing column or a DBNull value passes null to
                // ScrCommon.DbName.
                bool hasV2=dr.Table.Columns.Contains("ItemName2")&&dr["ItemName2"]!=System.DBNull.Value;
                string itemName=dr["ItemName"].ToString();
                // Only the Vietnamese display goes through DbName; other languages show ItemName
                // as stored.
                string displayName=vi?ScrCommon.DbName(itemName,hasV2?dr["ItemName2"]:null):itemName;
                // Quantity "1" shows the bare name; any other value, for example 5, puts "5 X "
                // before the name.
                string content=qty=="1"?displayName:qty+" X "+displayName;
                TextMeshProUGUI item=listText(row,rowStyle,content,24,UiPalette.Ink,TextAlignmentOptions.Left,Vector2.zero,new Vector2(230,44));
                item.fontStyle=FontStyles.Normal;item.rectTransform.anchorMin=item.rectTransform.anchorMax=new Vector2(0,0.5f);
                item.rectTransform.anchoredPosition=new Vector2(16,0);item.rectTransform.pivot=new Vector2(0,0.5f);

                // The chance column is optional per table and per row; rows without it show only
                // the item.
                if(dt.Columns.Contains("Pct")&&dr["Pct"]!=System.DBNull.Value)
                {
                    decimal pct=System.Convert.ToDecimal(dr["Pct"]);
                    // Format 0.# keeps at most one decimal: 33.333 becomes 33.3% and 5 becomes 5%.
                    TextMeshProUGUI chance=listText(row,pctStyle,pct.ToString("0.#")+"%",26,UiPalette.Red,TextAlignmentOptions.Right,
                                                    Vector2.zero,new Vector2(100,44));
                    chance.rectTransform.anchorMin=chance.rectTransform.anchorMax=new Vector2(1,0.5f);
                    chance.fontStyle=FontStyles.Normal;chance.rectTransform.pivot=new Vector2(1,0.5f);
                    chance.rectTransform.anchoredPosition=new Vector2(-16,0);
                }
                y+=ListRowH+ListGap;
            }
        }
        // Adds 8 units of bottom padding. One section with two rows gives y=8+60+56+56=180 and a
        // content height of 188.
        contentTreasure.sizeDelta=new Vector2(0,y+8);
        // The panel is shown only after all rows are built, and also after a failed query with an
        // empty list.
        panelListTreasure.SetActive(true);
    }
}
