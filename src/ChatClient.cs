using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using UnityEngine;
using ConnectSv;

// One chat brain for guild, world and private chat. It lives on an empty
// GameObject, so unread counts stay live while the chat screen is closed - the
// panel itself only draws what this object holds in memory.
public class ChatClient : MonoBehaviour
{
    public const int World = 1;
    public const int Guild = 2;
    public const int Dm = 3;

    const float BatchDelay = 0.5f;   // collect a burst into one request
    const float IdleDelay  = 30f;    // poll slowly while the window is closed
    const int MaxLines = 200;

    static ChatClient instance;
    Coroutine loop;

    // Bumped by resetState so every coroutine still holding an old value
    // notices it is stale and stops acting on the new account.
    static int generation = 0;

    public static int Me { get; private set; }
    public static int GuildId { get; private set; }

    // False until the first poll lands. The first batch is history and stays
    // silent - no toast storm and no sound when you log in.
    public static bool HasHistory { get; private set; }

    public static readonly List<ChatLine> WorldLines = new List<ChatLine>();
    public static readonly List<ChatLine> GuildLines = new List<ChatLine>();
    public static readonly List<ChatLine> DmLines = new List<ChatLine>();

    // Players the active account has blocked; their lines are hidden.
    public static readonly HashSet<int> Blocked = new HashSet<int>();

    static readonly HashSet<int> idsWorld = new HashSet<int>();
    static readonly HashSet<int> idsGuild = new HashSet<int>();
    static readonly HashSet<int> idsDm    = new HashSet<int>();

    static int lastWorld = -1;
    static int lastGuild = -1;
    static int lastDm = -1;
    static long lastDel = 0;

    public static int LastChannel = World;

    public static event Action OnChanged;
    public static event Action<ChatLine, int> OnNewMessage;   // line, channel

    // Read pointers live in PlayerPrefs, keyed per account so switching
    // accounts on one device does not inherit whatever the previous account
    // had read.
    static readonly Dictionary<string, int> readCache = new Dictionary<string, int>();

    static string readKey(int channel, int peer)
    {
        // Peer is 0 for guild, so one guild pointer per account and one per DM partner.
        return "chat_read_" + Me + "_" + channel + "_" + peer;
    }

    // Consulted by every Unread* call, so the value is cached: PlayerPrefs is
    // a blocking native read.
    static int readUpTo(int channel, int peer = 0)
    {
        string k = readKey(channel, peer);
        int v;
        if (readCache.TryGetValue(k, out v)) return v;
        v = PlayerPrefs.GetInt(k, 0);
        readCache[k] = v;
        return v;
    }

    public static void MarkRead(int channel, int peer = 0)
    {
        // Only this conversation's lines count - opening one member's page
        // must not eat every unread message from the whole guild.
        var lines = channel == Guild ? GuildLines : DmLines;
        // Highest id in this conversation only; unread counting relies on ids rising over time.
        int top = 0;
        foreach (var l in lines)
            if (channel == Guild || l.PeerId(Me) == peer)
                if (l.Id > top) top = l.Id;
        // Pointers only move forward, so marking read never brings back older lines as unread.
        if (top <= readUpTo(channel, peer)) return;
        string k = readKey(channel, peer);
        readCache[k] = top;
        PlayerPrefs.SetInt(k, top);
        if (OnChanged != null) OnChanged();
    }

    // Other people's lines that arrived after the last MarkRead. Own messages
    // never count.
    public static int UnreadGuild()
    {
        int n = 0, top = readUpTo(Guild);
        foreach (var l in GuildLines)
            if (l.Id > top && l.UserId != Me && !Blocked.Contains(l.UserId)) n++;
        return n;
    }

    public static int UnreadDm(int peer)
    {
        int n = 0, top = readUpTo(Dm, peer);
        foreach (var l in DmLines)
            if (l.Id > top && l.UserId != Me && l.UserId == peer && !Blocked.Contains(l.UserId)) n++;
        return n;
    }

    public static int UnreadDmTotal()
    {
        int n = 0;
        foreach (var c in Conversations()) n += c.Unread;
        return n;
    }

    public static int TotalUnread() { return UnreadGuild() + UnreadDmTotal(); }

    // One entry per counterpart, newest message first. A DM always names one
    // player, so the partner is whichever side of the line is not you.
    public static List<ChatConversation> Conversations()
    {
        var byPeer = new Dictionary<int, ChatConversation>();
        foreach (var l in DmLines)
        {
            int peer = l.PeerId(Me);
            // Blocked partners vanish from the list and from UnreadDmTotal.
            if (Blocked.Contains(peer)) continue;   // gone from the hub entirely
            ChatConversation c;
            if (!byPeer.TryGetValue(peer, out c)) byPeer[peer] = c = new ChatConversation { PeerId = peer };
            // Highest id wins, not last-in-list - lines arrive from different polls.
            if (c.Last == null || l.Id > c.Last.Id)
            {
                c.Last = l;
                c.PeerName = l.PeerName(Me);
            }
        }
        var list = new List<ChatConversation>(byPeer.Values);
        foreach (var c in list) c.Unread = UnreadDm(c.PeerId);
        // Newest first by id; every entry has Last set because it was created from a line.
        list.Sort(delegate (ChatConversation a, ChatConversation b) { return b.Last.Id.CompareTo(a.Last.Id); });
        return list;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void resetStatics()
    {
        instance = null;
        resetState();
    }

    // Identity and buffers all live here, so an account switch starts from a
    // clean slate instead of painting one person's private chat on another.
    static void resetState()
    {
        generation++;
        WorldLines.Clear();
        GuildLines.Clear();
        DmLines.Clear();
        Blocked.Clear();
        idsWorld.Clear();
        idsGuild.Clear();
        idsDm.Clear();
        readCache.Clear();
        lastWorld = lastGuild = lastDm = -1;
        lastDel = 0;
        Me = 0;
        GuildId = 0;
        HasHistory = false;
        LastChannel = World;
    }

    public static void StartIfNeeded()
    {
        if (string.IsNullOrEmpty(Session.Token)) return;
        if (instance == null)
        {
            var go = new GameObject("ChatClient");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<ChatClient>();
        }
        if (instance.loop == null)
        {
            // Both coroutines take the current generation, so a later reset makes them quit
            // without touching the new account.
            instance.loop = instance.StartCoroutine(instance.pollLoop(generation));
            instance.StartCoroutine(instance.loadBlocks(generation));
        }
    }

    // Called when the active account is signed out or replaced. The running
    // poll notices the new generation and stops; the next StartIfNeeded
    // starts a fresh one.
    public static void OnSessionCleared()
    {
        // Clearing the handle lets StartIfNeeded launch a new poller while the old one exits on
        // its generation check.
        if (instance != null) instance.loop = null;
        resetState();
        if (OnChanged != null) OnChanged();
    }

    public static IEnumerator SetBlocked(int userId, bool block, Action<bool> done = null)
    {
        DataRow row = null;
        yield return Connect.ChatBlock(userId, block, r => row = r);
        // Only a Result of 1 counts as success; the local block set changes only then.
        bool ok = row != null && I(row["Result"]) == 1;
        if (ok)
        {
            if (block) Blocked.Add(userId);
            else Blocked.Remove(userId);
            if (OnChanged != null) OnChanged();
        }
        if (done != null) done(ok);
    }

    IEnumerator loadBlocks(int gen)
    {
        DataTable dt = null;
        yield return Connect.ChatBlocks(t => dt = t);
        // A reply that lands after an account switch is thrown away so one person's blocks do not
        // carry over.
        if (gen != generation || dt == null) yield break;
        foreach (DataRow r in dt.Rows) Blocked.Add(Convert.ToInt32(r["Id"]));
        if (OnChanged != null) OnChanged();
    }

    IEnumerator pollLoop(int gen)
    {
        float backoff = 1f;
        while (gen == generation && !string.IsNullOrEmpty(Session.Token))
        {
            Dictionary<string, object> res = null;
            yield return Connect.ChatPoll(lastWorld, lastGuild, lastDm, lastDel, !ScrChat.IsOpen,
                r => res = r);
            // Checked right after the network wait, the point where an account switch is most
            // likely to have happened.
            if (gen != generation) yield break;

            if (res == null || !res.ContainsKey("Me"))
            {
                // Network error - back off so a dead server does not get hammered.
                yield return new WaitForSecondsRealtime(backoff);
                // Doubles each failure and caps at 10s: 1, 2, 4, 8, 10, 10...
                backoff = Mathf.Min(backoff * 2f, 10f);
                continue;
            }
            backoff = 1f;
            apply(res);

            // Batch follow-ups, then idle. Closed window idles far slower.
            yield return new WaitForSecondsRealtime(BatchDelay);
            float end = IdleDelay;
            // Opening the chat window or a reset ends the idle wait early, so polling speeds up at
            // once.
            for (float t = BatchDelay; t < end && !ScrChat.IsOpen && gen == generation;
                 t += Time.unscaledDeltaTime)
                yield return null;
        }
        // Only retire the handle this coroutine still owns. If it was
        // abandoned (account switch) a newer poller may already hold it.
        if (gen == generation) loop = null;
    }

    static int I(object o) { return o == null ? 0 : Convert.ToInt32(o); }
    static string S(object o) { return o == null ? "" : o.ToString(); }

    static void apply(Dictionary<string, object> res)
    {
        int me = I(res["Me"]);
        // Me is 0 only before the first successful poll, so that first reply is never treated as a
        // switch.
        if (Me != 0 && Me != me)
        {
            // A different account - forget everything rather than mix two
            // people's ids.
            int keep = generation;
            resetState();
            // Set to the captured value plus one, so this change holds even if resetState had
            // already bumped it.
            generation = keep + 1;
            // Returns without applying the reply; the poller sees the new generation and stops,
            // and the new account starts on the next StartIfNeeded.
            return;
        }
        Me = me;

        // Guild changed identity (joined / left / switched character) - drop
        // the old guild's lines and pointer before adding new ones.
        int gid = I(res["GuildId"]);
        if (gid != GuildId)
        {
            GuildLines.Clear();
            idsGuild.Clear();
            lastGuild = -1;
            GuildId = gid;
        }

        bool changed = false;
        var fresh = new List<KeyValuePair<ChatLine, int>>();
        changed |= addLines(res, "World", WorldLines, idsWorld, World, fresh);
        changed |= addLines(res, "Guild", GuildLines, idsGuild, Guild, fresh);
        changed |= addLines(res, "Dm",    DmLines,    idsDm,    Dm,    fresh);
        lastWorld = I(res["WorldLast"]);
        // Without a guild the pointer stays -1, so joining later fetches the guild from the start.
        lastGuild = gid > 0 ? I(res["GuildLast"]) : -1;
        lastDm = I(res["DmLast"]);
        lastDel = Convert.ToInt64(res["Del"]);

        // Deleted messages are dropped from whichever list holds them; the
        // kind decides which.
        object delObj;
        if (res.TryGetValue("Deleted", out delObj))
        {
            var dels = delObj as List<object>;
            if (dels != null) foreach (object o in dels)
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                int id = I(d["Id"]);
                // Kind 2 is a DM; any other kind is looked up in both world and guild, since the
                // id alone says nothing of which.
                if (I(d["Kind"]) == 2) changed |= removeLine(DmLines, idsDm, id);
                else changed |= removeLine(WorldLines, idsWorld, id)
                             |  removeLine(GuildLines, idsGuild, id);
            }
        }

        bool first = !HasHistory;
        HasHistory = true;
        if (changed || first) { if (OnChanged != null) OnChanged(); }
        // The first batch after login or reset only fills history; notifications start with the
        // second poll.
        if (!first) foreach (var f in fresh)
        {
            // Own lines and lines from blocked senders raise no notification.
            if (f.Key.UserId != Me && !Blocked.Contains(f.Key.UserId) && OnNewMessage != null) OnNewMessage(f.Key, f.Value);
        }
    }

    static bool addLines(Dictionary<string, object> res, string key, List<ChatLine> lines,
                         HashSet<int> ids, int channel, List<KeyValuePair<ChatLine, int>> fresh)
    {
        object o;
        var list = res.TryGetValue(key, out o) ? o as List<object> : null;
        if (list == null || list.Count == 0) return false;
        bool any = false;
        foreach (object item in list)
        {
            var d = item as Dictionary<string, object>;
            if (d == null) continue;
            int id = I(d["Id"]);
            // Duplicates across polls are skipped, so overlapping replies cannot add a line twice.
            if (!ids.Add(id)) continue;   // already held
            var line = new ChatLine
            {
                Id = id, UserId = I(d["UserId"]), ToUserId = I(d["ToUserId"]),
                Name = S(d["Name"]), ToName = S(d["ToName"]),
                Text = S(d["Text"]), Time = S(d["Time"])
            };
            lines.Add(line);
            fresh.Add(new KeyValuePair<ChatLine, int>(line, channel));
            any = true;
        }
        if (any)
        {
            // Sorted by id because lines from separate polls may come out of order; trimming then
            // drops the oldest.
            lines.Sort(delegate (ChatLine a, ChatLine b) { return a.Id.CompareTo(b.Id); });
            while (lines.Count > MaxLines)   // bounded - a long-lived client must not grow forever
            {
                // The id leaves the set as well, so the set always matches the list.
                ids.Remove(lines[0].Id);
                lines.RemoveAt(0);
            }
        }
        return any;
    }

    static bool removeLine(List<ChatLine> lines, HashSet<int> ids, int id)
    {
        if (!ids.Remove(id)) return false;
        lines.RemoveAll(delegate (ChatLine l) { return l.Id == id; });
        return true;
    }

    public static IEnumerator Send(int type, int toUserId, string text, Action<int, int> result)
    {
        DataRow row = null;
        yield return Connect.ChatSend(type, toUserId, text, r => row = r);
        // No reply reports code 0, which ErrorText shows as a connection error.
        if (row == null) { result(0, 0); yield break; }
        result(I(row["Result"]), row.Table.Columns.Contains("MuteSeconds") ? I(row["MuteSeconds"]) : 0);
    }

    public static string ErrorText(int code, int muteSeconds)
    {
        switch (code)
        {
            case 2: return Lang.T("Message must be 1-120 characters.");
            case 3: return Lang.T("Too fast, please wait!");
            case 4:
                // A temp ban is minutes or hours; a permanent ban comes back
                // as a year or more.
                if (muteSeconds >= 31536000) return Lang.T("You are banned from chatting.");
                // Rounds up: 59s shows "1 min", 3600s shows "2h".
                return (muteSeconds >= 3600
                    ? Lang.T("You are banned from chatting for") + " " + (muteSeconds / 3600 + 1) + "h"
                    : Lang.T("You are banned from chatting for") + " " + (muteSeconds / 60 + 1) + " " + Lang.T("min"));
            case 5: return Lang.T("You are not in a guild.");
            case 6: return Lang.T("Cannot send a private message to this player.");
            case 7: return Lang.T("Do not repeat the same message.");
            default: return Lang.T("Connection error, please try again.");
        }
    }
}

public class ChatLine
{
    public int Id;
    public int UserId;
    public int ToUserId;
    public string Name;
    public string ToName;
    public string Text;
    public string Time;

    /// <summary>
    /// Works both ways: for a line you sent the peer is the recipient, for one you received it is
    /// the sender.
    /// </summary>
    public int PeerId(int me) { return UserId == me ? ToUserId : UserId; }
    public string PeerName(int me) { return UserId == me ? ToName : Name; }
}

// A DM thread as the hub sees it: who, the newest line, and how many the
// account has not opened yet.
public class ChatConversation
{
    public int PeerId;
    public string PeerName;
    public ChatLine Last;
    public int Unread;
}
