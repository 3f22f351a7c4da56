/*
 * Opening goes through the static Open, which parks the request in static fields and either
 * applies it on the live instance or loads the chat scene. Awake registers the instance. Start
 * wires the buttons, subscribes render to ChatClient.OnChanged, applies the pending request and
 * starts the slide-in. All drawing flows through render, which picks panels, input state and
 * badges from channel and openPeer, then rebuilds the text from ChatClient's line lists. Closing
 * slides out and then unloads or replaces the scene, and OnDestroy unsubscribes and clears the
 * instance.
 */
using System;
using System.Collections;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// Online-only chat. World / Guild / DM channels, rendered as one rich-text
// TMP per channel. Sender names are <link> tags so tapping a name opens a
// Message / Block popup.
//
// When loaded additively (SceneChat on top of another scene) it borrows the
// caller's camera and drops its own camera + EventSystem. The slide in/out is
// timed from unscaled time.
public class ScrChat : MonoBehaviour
{
    /// <summary>
    /// True from this scene's Awake until its OnDestroy.
    /// </summary>
    public static bool IsOpen { get { return instance != null; } }

    // channel 0=last used, 1=world, 2=guild, 3=dm; peerId/peerName: open a thread
    public static void Open(int channel = 0, int peerId = 0, string peerName = "")
    {
        // The request is kept in static fields so it survives a scene load. applyPending consumes
        // it right away on a live instance, or from the new scene's Start. A null name is stored
        // as empty.
        pendingChannel = channel;
        pendingPeer = peerId;
        pendingPeerName = peerName == null ? "" : peerName;

        // Already open: the request is applied in place, switching channel or thread without
        // reloading.
        if (instance != null)
        {
            instance.applyPending();
            return;
        }
        // a previous chat scene is still loaded (e.g. mid-unload): ignore
        if (SceneManager.GetSceneByName("SceneChat").isLoaded) return;

        // Loaded additively so the calling scene stays underneath; setupAdditive then adapts the
        // new scene to it.
        SceneManager.LoadScene("SceneChat", LoadSceneMode.Additive);
    }

    public static void Close()
    {
        // Does nothing when chat is not open.
        if (instance != null) instance.close();
    }

    static ScrChat instance;
    static int pendingChannel = 0;
    static int pendingPeer = 0;
    static string pendingPeerName = "";

    public ScrollRect scrollSv;
    public ScrollRect scrollGuild;
    public ScrollRect scrollThread;
    public GameObject btnSv;
    public GameObject btnGuild;
    public GameObject btnDm;
    public GameObject panelSv;
    public GameObject panelGuild;
    public GameObject panelDm;
    public GameObject panelList;
    public GameObject panelThread;
    public GameObject panelUser;
    public GameObject panelNotice;
    public GameObject badgeGuild;
    public GameObject badgeDm;
    public Button btnEnter;
    public Button btnBack;
    public Button btnBlockPeer;
    public Button btnUserMessage;
    public Button btnUserBlock;
    public Button btnUserClose;
    public TMP_InputField ipfChat;
    public TextMeshProUGUI txtSv;
    public TextMeshProUGUI txtGuild;
    public TextMeshProUGUI txtThread;
    public TextMeshProUGUI txtNotice;
    public TextMeshProUGUI txtPeer;
    public TextMeshProUGUI txtBlockPeer;
    public TextMeshProUGUI txtEmptyList;
    public TextMeshProUGUI txtUserName;
    public TextMeshProUGUI txtUserBlock;
    public TextMeshProUGUI txtBadgeGuild;
    public TextMeshProUGUI txtBadgeDm;
    public RectTransform contentList;
    public Image backdrop;
    public Button btnClose;
    public RectTransform panelSlide;
    public GameObject btnFindGuild;

    /// <summary>
    /// 1 world, 2 guild, 3 DM; decides which panel render shows.
    /// </summary>
    int channel = 1;
    /// <summary>
    /// 0 in the DM channel means the conversation list is shown instead of a thread.
    /// </summary>
    int openPeer = 0;
    string openPeerName = "";
    /// <summary>
    /// User chosen in the name popup, read by its Message and Block buttons.
    /// </summary>
    int popupUser = 0;
    string popupName = "";
    /// <summary>
    /// Forces the next draw to scroll to the newest line even if the user had scrolled up.
    /// </summary>
    bool stickNext = true;
    /// <summary>
    /// Re-entry guard for render.
    /// </summary>
    bool rendering = false;

    /// <summary>
    /// Durations are in seconds; OffX is the panel's offscreen x position.
    /// </summary>
    const float SlideIn = 0.28f;
    const float SlideOut = 0.2f;
    const float BackdropAlpha = 0.6f;
    const float OffX = -720f;

    const int MaxInput = 120;
    /// <summary>
    /// Each conversation row takes RowH + RowGap = 96 units of height.
    /// </summary>
    const float RowH = 88f;
    const float RowGap = 8f;
    const string NameColor = "#7a4a22";
    const string MeColor = "#3a6ea8";
    const string TimeColor = "#8a6a42";

    void Awake()
    {
        instance = this;
    }

    void Start()
    {
        // A scene other than the active one means chat was loaded on top of another scene.
        bool additive = gameObject.scene != SceneManager.GetActiveScene();
        if (additive) setupAdditive();

        ipfChat.characterLimit = MaxInput;

        btnSv.GetComponent<Button>().onClick.AddListener(() => show(1));
        btnGuild.GetComponent<Button>().onClick.AddListener(() => show(2));
        btnDm.GetComponent<Button>().onClick.AddListener(() => show(3));
        btnEnter.onClick.AddListener(trySend);
        // Submitting from the keyboard sends only when render has enabled the Enter button for the
        // current channel.
        ipfChat.onSubmit.AddListener((_) => { if (btnEnter.interactable) trySend(); });
        btnBack.onClick.AddListener(() =>
        {
            // Back leaves the thread and returns to the conversation list.
            openPeer = 0;
            stickNext = true;
            render();
        });
        // Passing fromThread as true makes a successful block also close the thread.
        btnBlockPeer.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, toggleBlock(openPeer, true))));
        btnUserMessage.onClick.AddListener(() =>
        {
            panelUser.SetActive(false);
            openThread(popupUser, popupName);
        });
        btnUserBlock.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, toggleBlock(popupUser, false))));
        btnUserClose.onClick.AddListener(() => panelUser.SetActive(false));

        // Name taps in all three texts go to onNameClick. A text without the click component
        // simply doesn't report taps.
        foreach (TextMeshProUGUI t in new TextMeshProUGUI[] { txtSv, txtGuild, txtThread })
        {
            UiChatNameClick nc = t.GetComponent<UiChatNameClick>();
            if (nc != null) nc.OnName += onNameClick;
        }

        if (btnClose != null)
            btnClose.onClick.AddListener(close);
        // Tapping the backdrop closes chat. A Button is added when none exists, with no transition
        // so the dim colour is not tinted.
        if (backdrop != null)
        {
            Button b = backdrop.gameObject.GetComponent<Button>();
            if (b == null) b = backdrop.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(close);
        }
        UiSwipeClose sw = panelSlide != null ? panelSlide.GetComponent<UiSwipeClose>() : null;
        if (sw != null) sw.OnClose += close;

        panelUser.SetActive(false);
        // Every ChatClient change redraws the current view; OnDestroy removes this handler.
        ChatClient.OnChanged += render;
        ChatClient.StartIfNeeded();

        // The pending request is applied after all listeners are in place, then the slide-in
        // starts.
        applyPending();
        StartCoroutine(slideIn());
    }

    void OnDestroy()
    {
        ChatClient.OnChanged -= render;
        // Checks identity so a newer instance registered meanwhile is not cleared.
        if (instance == this) instance = null;
    }

    // stacked on another scene: borrow the caller's camera so the overlay renders,
    // and remove this scene's own camera + EventSystem or the two would fight
    void setupAdditive()
    {
        Canvas canvas = GetComponent<Canvas>();
        Camera cam = ScrCommon.FindCallerCamera(gameObject.scene);
        if (cam != null) canvas.worldCamera = cam;
        // Sorting order 100 draws the chat canvas over canvases with a lower order.
        canvas.sortingOrder = 100;
        // Whole root objects holding a Camera or an EventSystem are destroyed, together with
        // anything under them.
        foreach (GameObject root in gameObject.scene.GetRootGameObjects())
        {
            if (root.GetComponent<Camera>() != null || root.GetComponent<EventSystem>() != null)
                GameObject.Destroy(root);
        }
    }

    // pending request from Open; channel 0 = guild when opened from the guild
    // screen with a guild, else DM with unread messages, else the last channel
    void applyPending()
    {
        // The pending values are copied and then reset, so a request is applied once. A peer takes
        // priority over the channel.
        int ch = pendingChannel;
        int peer = pendingPeer;
        string peerName = pendingPeerName;
        pendingChannel = 0;
        pendingPeer = 0;
        pendingPeerName = "";

        if (peer > 0)
        {
            openThread(peer, peerName);
            return;
        }
        if (ch == 0)
        {
            if (SceneManager.GetActiveScene().name == "SceneGuild" && ChatClient.GuildId > 0)
                ch = 2;
            else if (ChatClient.UnreadDmTotal() > 0)
                ch = 3;
            else
                ch = ChatClient.LastChannel;
        }
        show(ch);
    }

    // the panel slides in from the left with a slight overshoot while the
    // backdrop fades in
    IEnumerator slideIn()
    {
        // Without a slide panel nothing animates and the backdrop keeps its current alpha.
        if (panelSlide == null) yield break;
        Vector2 target = panelSlide.anchoredPosition;
        // t advances by unscaled frame time over 0.28 s, so the slide also runs when
        // Time.timeScale is 0. LerpUnclamped lets the ease overshoot past the target.
        for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / SlideIn)
        {
            panelSlide.anchoredPosition = new Vector2(Mathf.LerpUnclamped(target.x + OffX, target.x, easeOutBack(t)), target.y);
            setBackdrop(t);
            yield return null;
        }
        // Snaps to the exact target and full backdrop, since the loop stops short of t = 1.
        panelSlide.anchoredPosition = target;
        setBackdrop(1f);
    }

    bool closing = false;

    // the panel slides back out to the left while the backdrop fades out,
    // then the scene tears itself down
    void close()
    {
        // Close can fire from the button, the backdrop and a swipe. The flag runs the slide-out
        // only once and is never reset, as the scene is torn down afterward.
        if (closing) return;
        closing = true;
        StartCoroutine(slideOut());
    }

    IEnumerator slideOut()
    {
        panelUser.SetActive(false);
        if (panelSlide != null)
        {
            Vector2 from = panelSlide.anchoredPosition;
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / SlideOut)
            {
                // t*t eases in, and the panel heads for the absolute x of OffX rather than an
                // offset from its start.
                panelSlide.anchoredPosition = new Vector2(Mathf.Lerp(from.x, OffX, t * t), from.y);
                setBackdrop(1f - t);
                yield return null;
            }
        }

        // When stacked on another scene the chat scene is unloaded; when it is the active scene,
        // SceneMain is loaded instead.
        if (gameObject.scene != SceneManager.GetActiveScene())
            SceneManager.UnloadSceneAsync(gameObject.scene);
        else
            SceneManager.LoadScene("SceneMain");
    }

    void setBackdrop(float k)
    {
        if (backdrop == null) return;
        Color c = backdrop.color;
        // Alpha is 0.6 times k clamped to 0..1, so a k of 0.5 gives 0.3.
        c.a = BackdropAlpha * Mathf.Clamp01(k);
        backdrop.color = c;
    }

    static float easeOutBack(float t)
    {
        // With u = t - 1 the curve is 1 + 2.70158u³ + 1.70158u². That gives 0 at t = 0 and 1 at t
        // = 1, but about 1.046 at t = 0.8, which is the overshoot.
        t = Mathf.Clamp01(t) - 1f;
        return 1f + 2.70158f * t * t * t + 1.70158f * t * t;
    }

    // ---------- channel ----------

    void show(int ch)
    {
        channel = ch;
        ChatClient.LastChannel = ch;
        // Leaving the DM channel drops the open thread, so returning shows the list, while showing
        // DM again keeps any open thread. LastChannel lets Open with channel 0 restore this
        // choice.
        if (ch != 3) openPeer = 0;
        stickNext = true;
        render();
    }

    void openThread(int peer, string peerName)
    {
        // An empty name is looked up from the loaded lines and may end up as "?".
        if (string.IsNullOrEmpty(peerName))
            peerName = nameOf(peer);
        channel = 3;
        ChatClient.LastChannel = 3;
        openPeer = peer;
        openPeerName = peerName;
        stickNext = true;
        render();
    }

    // ---------- rendering ----------

    void render()
    {
        // A render requested while one is under way returns at once. The finally block clears the
        // flag even if drawing throws.
        if (rendering) return;
        rendering = true;
        try
        {
            renderChannels();
        }
        finally
        {
            rendering = false;
        }
    }

    void renderChannels()
    {
        // Each tab button is hidden for the channel already shown, and only that channel's panel
        // is active.
        btnSv.SetActive(channel != 1);
        btnGuild.SetActive(channel != 2);
        btnDm.SetActive(channel != 3);

        panelSv.SetActive(channel == 1);
        panelGuild.SetActive(channel == 2);
        panelDm.SetActive(channel == 3);

        bool hasGuild = ChatClient.GuildId > 0;
        if (btnFindGuild != null) btnFindGuild.SetActive(channel == 2 && !hasGuild);

        // Typing is allowed in world chat always, in guild chat only with a guild, and in DMs only
        // inside a thread.
        bool canType = channel == 1
            || (channel == 2 && hasGuild)
            || (channel == 3 && openPeer > 0);
        btnEnter.interactable = canType;
        ipfChat.interactable = canType;  // greyed out while it can't be typed into

        if (channel == 1)
        {
            draw(txtSv, scrollSv, ChatClient.WorldLines, 0);
        }
        else if (channel == 2)
        {
            if (hasGuild)
            {
                // Marking read happens before drawing, so the badge counts read at the end come
                // after it.
                ChatClient.MarkRead(2, 0);
                draw(txtGuild, scrollGuild, ChatClient.GuildLines, 0);
            }
            else
            {
                txtGuild.text = Lang.T("Join a guild to chat with your guild members.");
            }
        }
        else if (openPeer == 0)
        {
            drawList();
        }
        else
        {
            ChatClient.MarkRead(3, openPeer);
            drawThread();
        }

        setBadge(badgeGuild, txtBadgeGuild, ChatClient.UnreadGuild());
        setBadge(badgeDm, txtBadgeDm, ChatClient.UnreadDmTotal());
    }

    static void setBadge(GameObject badge, TextMeshProUGUI txt, int n)
    {
        if (badge == null) return;
        badge.SetActive(n > 0);
        // Counts above 99 show as 99+.
        if (n > 0 && txt != null) txt.text = n > 99 ? "99+" : n.ToString();
    }

    void draw(TextMeshProUGUI txt, ScrollRect sv, System.Collections.Generic.List<ChatLine> lines, int onlyPeer)
    {
        // Sticks to the bottom when forced or when the view is within the lowest 5 %, where 0 is
        // the bottom. Otherwise the reader's scroll position is kept.
        bool stick = stickNext || sv.verticalNormalizedPosition <= 0.05f;
        StringBuilder sb = new StringBuilder();
        foreach (ChatLine l in lines)
        {
            bool isMe = l.UserId == ChatClient.Me;
            // Blocked users' lines are dropped, but never the player's own. With onlyPeer set,
            // only lines of that one conversation remain.
            if (!isMe && ChatClient.Blocked.Contains(l.UserId)) continue;
            if (onlyPeer > 0 && l.PeerId(ChatClient.Me) != onlyPeer) continue;
            // Each sender name is a link whose id is the sender's UserId. Name and message sit in
            // noparse blocks after escaping, so a '<' in user text is shown as text.
            sb.Append("<link=\"").Append(l.UserId).Append("\">")
              .Append("<b><color=").Append(isMe ? MeColor : NameColor).Append("><noparse>")
              .Append(esc(l.Name)).Append("</noparse></color></b></link>")
              .Append(" <size=72%><color=").Append(TimeColor).Append(">").Append(l.Time).Append("</color></size>")
              .Append("  <noparse>").Append(esc(l.Text)).Append("</noparse>\n");
        }
        txt.text = sb.ToString();

        if (stick)
        {
            // Forcing a canvas update makes the new text height count before jumping to the
            // bottom; without it the scroll would use the old content size.
            Canvas.ForceUpdateCanvases();
            sv.normalizedPosition = new Vector2(0f, 0f);
            stickNext = false;
        }
    }

    // a zero-width space after each '<' keeps user text from closing the noparse block
    internal static string esc(string s)
    {
        // For example "a<b" becomes "a<", a zero-width space, then "b"; null becomes empty.
        return s == null ? "" : s.Replace("<", "<\u200B");
    }

    void drawThread()
    {
        panelList.SetActive(false);
        panelThread.SetActive(true);
        txtPeer.text = "<noparse>" + esc(openPeerName) + "</noparse>";
        txtBlockPeer.text = Lang.T(ChatClient.Blocked.Contains(openPeer) ? "Unblock" : "Block");
        draw(txtThread, scrollThread, ChatClient.DmLines, openPeer);
    }

    void drawList()
    {
        panelThread.SetActive(false);
        panelList.SetActive(true);

        // Child 0 is the row template and is kept hidden. Every other row is destroyed and the
        // list is rebuilt on each render.
        GameObject tmpl = contentList.GetChild(0).gameObject;
        tmpl.SetActive(false);
        for (int i = contentList.childCount - 1; i >= 1; i--)
            Destroy(contentList.GetChild(i).gameObject);

        var convos = ChatClient.Conversations();
        txtEmptyList.gameObject.SetActive(convos.Count == 0);
        txtEmptyList.text = Lang.T("No private messages yet. Tap a player's name in World or Guild chat to message them.");

        for (int i = 0; i < convos.Count; i++)
        {
            ChatConversation c = convos[i];
            GameObject row = Instantiate(tmpl, contentList);
            row.SetActive(true);
            // Rows are placed by hand, row i at y = -96i, so the third row sits at -192.
            row.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -i * (RowH + RowGap));

            row.transform.Find("TxtName").GetComponent<TextMeshProUGUI>().text = "<noparse>" + esc(c.PeerName) + "</noparse>";
            string pre = c.Last.UserId == ChatClient.Me ? Lang.T("You") + ": " : "";
            // Previews over 28 characters are cut to the first 28 plus "...", before escaping.
            string body = c.Last.Text.Length > 28 ? c.Last.Text.Substring(0, 28) + "..." : c.Last.Text;
            row.transform.Find("TxtPreview").GetComponent<TextMeshProUGUI>().text = pre + "<noparse>" + esc(body) + "</noparse>";

            Transform badge = row.transform.Find("Badge");
            badge.gameObject.SetActive(c.Unread > 0);
            if (c.Unread > 0)
                badge.Find("TxtCount").GetComponent<TextMeshProUGUI>().text = c.Unread > 99 ? "99+" : c.Unread.ToString();

            // Copied to locals so each row's listener captures its own peer.
            int peer = c.PeerId;
            string peerName = c.PeerName;
            row.GetComponent<Button>().onClick.AddListener(() => openThread(peer, peerName));
        }
        // Content height is 96 per row with a floor of 1, so three conversations give 288.
        contentList.sizeDelta = new Vector2(0f, Mathf.Max(1f, convos.Count * (RowH + RowGap)));
    }

    // ---------- send ----------

    void trySend()
    {
        StartCoroutine(ScrCommon.Guarded(this, send()));
    }

    IEnumerator send()
    {
        string text = ipfChat.text;
        // Blank or whitespace-only input is not sent; other input is trimmed. A peer is passed
        // only in the DM channel.
        if (string.IsNullOrWhiteSpace(text)) yield break;

        int code = 0, mute = 0;
        yield return ChatClient.Send(channel, channel == 3 ? openPeer : 0, text.Trim(),
            (c, m) => { code = c; mute = m; });

        // Code 1 means sent: the input clears and the next draw sticks to the bottom. Any other
        // code shows ChatClient's error text for that code and mute value.
        if (code == 1)
        {
            ipfChat.text = "";
            stickNext = true;
        }
        else
        {
            yield return notice(ChatClient.ErrorText(code, mute));
        }
    }

    IEnumerator notice(string msg)
    {
        yield return ScrCommon.Notice(panelNotice, txtNotice, msg, 2f);
    }

    // ---------- name popup ----------

    void onNameClick(int userId)
    {
        // Taps on ids of 0 or less, or on the player's own name, are ignored.
        if (userId <= 0 || userId == ChatClient.Me) return;
        popupUser = userId;
        popupName = nameOf(userId);
        txtUserName.text = "<noparse>" + esc(popupName) + "</noparse>";
        txtUserBlock.text = Lang.T(ChatClient.Blocked.Contains(userId) ? "Unblock" : "Block");
        panelUser.SetActive(true);
    }

    static string nameOf(int userId)
    {
        // Search order is world, guild, then DMs, where the recipient side also counts. The first
        // match wins, and "?" is returned when the user appears nowhere.
        foreach (ChatLine l in ChatClient.WorldLines) if (l.UserId == userId) return l.Name;
        foreach (ChatLine l in ChatClient.GuildLines) if (l.UserId == userId) return l.Name;
        foreach (ChatLine l in ChatClient.DmLines)
        {
            if (l.UserId == userId) return l.Name;
            if (l.ToUserId == userId) return l.ToName;
        }
        return "?";
    }

    IEnumerator toggleBlock(int userId, bool fromThread)
    {
        if (userId <= 0) yield break;
        // The action is the opposite of the current state: a blocked user gets unblocked.
        bool block = !ChatClient.Blocked.Contains(userId);

        bool ok = false;
        yield return ChatClient.SetBlocked(userId, block, (r) => ok = r);
        // The popup closes whatever the outcome.
        panelUser.SetActive(false);
        if (!ok)
        {
            yield return notice(ChatClient.ErrorText(0, 0));
            yield break;
        }
        // Blocking the open thread's peer returns to the conversation list.
        if (fromThread && block) openPeer = 0;
        stickNext = true;
        render();
        yield return notice(Lang.T(block ? "Player blocked." : "Player unblocked."));
    }
}
