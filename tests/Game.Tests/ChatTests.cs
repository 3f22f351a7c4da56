using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The chat over the main screen (SceneChat) and the background poll behind it (ChatClient).</summary>
    public class ChatTests : System.IDisposable
    {
        // A tutorial chapter left open over main would make the next start's new-character guide unload itself.
        public void Dispose() { ScrNewbie.FromMain = false; }

        // The shipped poll: world 101 KonohaFox (2001) and 102 SandWall (2002), a DM 55 from KonohaFox to me (1001).
        static void openChat()
        {
            // Logs in, opens the chat from the ticker button and checks that the world panel came
            // up.
            MainTests.Login();
            Run.Do("click UiChatTicker/btnOpen");
            Assert.Contains("ScrChat/panelSv/", Run.Do("show"));
        }

        static string shown(string path) { return MainTests.Shown(path); }

        /// <summary>
        /// Counts every poll request recorded so far; the backoff test compares this count over
        /// time.
        /// </summary>
        static int polls() { return Run.Paths.Count(p => p == "/api/chat/poll"); }

        /// <summary>
        /// Types into the input field, then presses the Enter button. An empty string types
        /// nothing.
        /// </summary>
        static void say(string text)
        {
            Run.Do("type ScrChat/ipfChat " + text);
            Run.Do("click ScrChat/btnEnter");
        }

        [Fact]
        public void OpenShowsWorldGuildAndPrivateMessages()
        {
            openChat();
            string world = shown("ScrChat/panelSv/txtSv");
            // Names and message text are wrapped in noparse so player text can't inject markup.
            // The name sits inside a link, followed by the time.
            Assert.Contains("<noparse>KonohaFox</noparse></color></b></link> <size=72%><color=#8a6a42>19:42</color></size>  <noparse>Anyone up for the boss at 20:00?</noparse>", world);
            // The link carries the sender's user id, and clicking a name resolves the player from
            // it.
            Assert.Contains("<link=\"2002\">", world);
            // The unread DM 55 puts 1 on the DM badge.
            Assert.Equal("1", shown("ScrChat/badgeDm/txtBadgeDm"));

            Run.Do("click ScrChat/btnGuild");
            string screen = Run.Do("show");
            Assert.Contains(Run.Text("ScrChat/panelGuild/txtGuild", "Join a guild to chat with your guild members."), screen);
            Assert.Contains("object ScrChat/btnFindGuild", screen);
            // Without a guild the guild tab shows a hint and a find-guild button, and the input
            // can't send.
            Assert.Contains("button ScrChat/btnEnter (not interactable)", screen);

            Run.Do("click ScrChat/btnDm");
            Assert.Equal("<noparse>KonohaFox</noparse>", shown("ScrChat/panelDm/panelList/contentList/Row(Clone)/TxtName"));
            Assert.Equal("<noparse>Hi, want to join our guild?</noparse>", shown("ScrChat/panelDm/panelList/contentList/Row(Clone)/TxtPreview"));
            Assert.Equal("1", shown("ScrChat/panelDm/panelList/contentList/Row(Clone)/Badge/TxtCount"));
            // the list alone takes no typing: a thread has to be picked
            Assert.Contains("button ScrChat/btnEnter (not interactable)", Run.Do("show"));
        }

        [Fact]
        public void SendPostsTheMessageAndClearsTheInput()
        {
            openChat();
            say("hello all");
            // World messages go out as type 1 with toUserId 0.
            Assert.Equal("{\"type\":1,\"toUserId\":0,\"text\":\"hello all\"}", Run.Body("/api/chat/send"));
            Assert.Contains("input ScrChat/ipfChat: \"\"", Run.Do("show"));
            // nothing typed: nothing sent; Return sends as the button does
            say("");
            Assert.Single(Run.Paths.Where(p => p == "/api/chat/send"));
            Run.Do("type ScrChat/ipfChat again");
            // Pressing Return sends the same body the button would.
            Run.Do("key Return");
            Assert.Equal("{\"type\":1,\"toUserId\":0,\"text\":\"again\"}", Run.Body("/api/chat/send"));
        }

        [Fact]
        public void RefusedMessagesShowTheServersReason()
        {
            openChat();
            // The entries come in pairs: the server reply, then the notice expected for it. Mute
            // 5400 s is shown as "2h".
            var refusals = new[] {
                "{\"Result\":2}", Lang.T("Message must be 1-120 characters."),
                "{\"Result\":3}", Lang.T("Too fast, please wait!"),
                "{\"Result\":4,\"MuteSeconds\":5400}", Lang.T("You are banned from chatting for") + " 2h",
                "{\"Result\":5}", Lang.T("You are not in a guild."),
                "{\"Result\":6}", Lang.T("Cannot send a private message to this player."),
                "{\"Result\":7}", Lang.T("Do not repeat the same message."),
                "{\"$status\":500}", Lang.T("Connection error, please try again.") };
            // Steps by 2 so that i is the reply and i + 1 is the expected notice.
            for (int i = 0; i < refusals.Length; i += 2)
                using (Run.ServerPath("/api/chat/send", refusals[i]))
                {
                    say("hi");
                    Assert.Equal(refusals[i + 1], shown("ScrChat/panelNotice/txtNotice"));
                    // A refused message stays in the input, so it can be sent again.
                    Assert.Contains("input ScrChat/ipfChat: \"hi\"", Run.Do("show"));
                    // The wait lets the notice clear before the next refusal.
                    Run.Do("wait 2");
                }
        }

        [Fact]
        public void BanNoticeRoundsUpAndKnowsAPermanentBan()
        {
            // Minutes are rounded up: 59 s shows as 1 min, and 3599 s shows as 60 min.
            Assert.Equal(Lang.T("You are banned from chatting for") + " 1 " + Lang.T("min"), ChatClient.ErrorText(4, 59));
            Assert.Equal(Lang.T("You are banned from chatting for") + " 60 " + Lang.T("min"), ChatClient.ErrorText(4, 3599));
            Assert.Equal(Lang.T("You are banned from chatting for") + " 2h", ChatClient.ErrorText(4, 3600));
            // A mute of 31536000 s shows the permanent text with no duration.
            Assert.Equal(Lang.T("You are banned from chatting."), ChatClient.ErrorText(4, 31536000));
        }

        [Fact]
        public void ThreadOpensFromTheListAndMarksItRead()
        {
            openChat();
            Run.Do("click ScrChat/btnDm");
            Run.Do("click ScrChat/panelDm/panelList/contentList/Row(Clone)");
            string screen = Run.Do("show");
            Assert.Contains("ScrChat/panelDm/panelThread/", screen);
            Assert.Equal("<noparse>KonohaFox</noparse>", shown("ScrChat/panelDm/panelThread/txtPeer"));
            Assert.Contains("<noparse>Hi, want to join our guild?</noparse>", shown("ScrChat/panelDm/panelThread/txtThread"));
            Assert.Equal(Lang.T("Block"), shown("ScrChat/panelDm/panelThread/txtBlockPeer"));
            Assert.DoesNotContain("ScrChat/badgeDm/", screen);
            // The last read id, 55, is stored under a key built from the player (1001), type 3 and
            // the peer (2001).
            Assert.Equal(55, PlayerPrefs.GetInt("chat_read_1001_3_2001"));
            say("sure");
            // A thread message goes out as type 3, addressed to the peer.
            Assert.Equal("{\"type\":3,\"toUserId\":2001,\"text\":\"sure\"}", Run.Body("/api/chat/send"));
            Run.Do("click ScrChat/panelDm/panelThread/btnBack");
            Assert.Contains("ScrChat/panelDm/panelList/", Run.Do("show"));
            // With the thread read, the row badge is gone.
            Assert.DoesNotContain("Row(Clone)/Badge", Run.Do("show"));
        }

        [Fact]
        public void NameOpensThePlayersPopup()
        {
            openChat();
            // beside the name (on the time): nothing
            Run.Do("click ScrChat/panelSv/txtSv 200 20");
            Assert.DoesNotContain("ScrChat/panelUser/", Run.Do("show"));
            Run.Do("click ScrChat/panelSv/txtSv 10 20");
            Assert.Contains("ScrChat/panelUser/", Run.Do("show"));
            Assert.Equal("<noparse>KonohaFox</noparse>", shown("ScrChat/panelUser/txtUserName"));
            Assert.Equal(Lang.T("Block"), shown("ScrChat/panelUser/txtUserBlock"));
            Run.Do("click ScrChat/panelUser/btnUserClose");
            Assert.DoesNotContain("ScrChat/panelUser/", Run.Do("show"));
            // Message opens the thread with them
            Run.Do("click ScrChat/panelSv/txtSv 10 20");
            // Message closes the popup and opens the thread with that player.
            Run.Do("click ScrChat/panelUser/btnUserMessage");
            Assert.DoesNotContain("ScrChat/panelUser/", Run.Do("show"));
            Assert.Contains("ScrChat/panelDm/panelThread/", Run.Do("show"));
            Assert.Equal("<noparse>KonohaFox</noparse>", shown("ScrChat/panelDm/panelThread/txtPeer"));
        }

        [Fact]
        public void BlockHidesThePlayerAndUnblockBringsThemBack()
        {
            openChat();
            Run.Do("click ScrChat/panelSv/txtSv 10 20");
            Run.Do("click ScrChat/panelUser/btnUserBlock");
            // The block is sent with block true.
            Assert.Equal("{\"userId\":2001,\"block\":true}", Run.Body("/api/chat/block"));
            Assert.Equal(Lang.T("Player blocked."), shown("ScrChat/panelNotice/txtNotice"));
            // The blocked player's world lines disappear, and so does the DM badge, whose only
            // unread was theirs.
            Assert.DoesNotContain("KonohaFox", shown("ScrChat/panelSv/txtSv"));
            Assert.DoesNotContain("ScrChat/badgeDm/", Run.Do("show"));
            Run.Do("wait 2");
            // their thread, opened by another screen, offers the unblock
            Run.Do("call ScrChat.Open 3 2001 KonohaFox");
            Assert.Equal(Lang.T("Unblock"), shown("ScrChat/panelDm/panelThread/txtBlockPeer"));
            // A reply of Result 0 is treated as a connection error and leaves the block in place.
            using (Run.ServerPath("/api/chat/block", "{\"Result\":0}"))
                Run.Do("click ScrChat/panelDm/panelThread/btnBlockPeer");
            Assert.Equal(Lang.T("Connection error, please try again."), shown("ScrChat/panelNotice/txtNotice"));
            Run.Do("wait 2");
            Run.Do("click ScrChat/panelDm/panelThread/btnBlockPeer");
            // Unblocking sends block false and puts the player's world lines back.
            Assert.Equal("{\"userId\":2001,\"block\":false}", Run.Body("/api/chat/block"));
            Assert.Equal(Lang.T("Player unblocked."), shown("ScrChat/panelNotice/txtNotice"));
            Assert.Equal(Lang.T("Block"), shown("ScrChat/panelDm/panelThread/txtBlockPeer"));
            Run.Do("click ScrChat/btnSv");
            Assert.Contains("KonohaFox", shown("ScrChat/panelSv/txtSv"));
        }

        [Fact]
        public void CloseByButtonOrSwipe()
        {
            openChat();
            // The close button, then a wait for the panel to slide away; the main scene stays
            // active.
            Run.Do("click ScrChat/btnClose");
            Run.Do("wait 1");
            Assert.DoesNotContain("ScrChat/", Run.Do("show"));
            Assert.Equal("SceneMain", Run.Scene);

            Run.Do("click UiChatTicker/btnOpen");
            Run.Do("wait 1");
            // a short swipe springs back
            Run.Do("drag ScrChat/panelSlide -100 0");
            Run.Do("wait 1");
            Assert.Contains("ScrChat/panelSv/", Run.Do("show"));
            // A drag of −300 is long enough to close the chat, while −100 is not.
            Run.Do("drag ScrChat/panelSlide -300 0");
            Run.Do("wait 1");
            Assert.DoesNotContain("ScrChat/", Run.Do("show"));
        }

        [Fact]
        public void PollAddsNewLinesDropsDeletedAndBlockedOnesAndCountsUnread()
        {
            MainTests.Login();
            // The ticker shows the latest world line from the shipped poll.
            Assert.Equal("<b><noparse>SandWall</noparse></b>: <noparse>Count me in!</noparse>", shown("UiChatTicker/txtLine"));
            // 103 new; 104 from 3001 (on the block list); 101 and the DM 55 deleted; a DM to me (56) and one from me (57)
            const string next = "{\"Me\":1001,\"GuildId\":0,\"World\":["
                + "{\"Id\":103,\"UserId\":2003,\"ToUserId\":0,\"Name\":\"MistBlade\",\"ToName\":null,\"Text\":\"New here!\",\"Time\":\"19:45\"},"
                + "{\"Id\":104,\"UserId\":3001,\"ToUserId\":0,\"Name\":\"Spammer\",\"ToName\":null,\"Text\":\"buy gold\",\"Time\":\"19:45\"}],"
                + "\"Guild\":[],\"Dm\":["
                + "{\"Id\":56,\"UserId\":2002,\"ToUserId\":1001,\"Name\":\"SandWall\",\"ToName\":\"LeafGenin\",\"Text\":\"Thanks!\",\"Time\":\"19:46\"},"
                + "{\"Id\":57,\"UserId\":1001,\"ToUserId\":2002,\"Name\":\"LeafGenin\",\"ToName\":\"SandWall\",\"Text\":\"np\",\"Time\":\"19:47\"}],"
                + "\"WorldLast\":104,\"GuildLast\":0,\"DmLast\":57,\"Del\":3,\"Deleted\":[{\"Id\":101,\"Kind\":1},{\"Id\":55,\"Kind\":2}]}";
            // Every poll inside this block gets the reply above.
            using (Run.ServerPath("/api/chat/poll", next))
            {
                // closed, the chat polls every 30 s
                MainTests.Until(() => shown("UiChatTicker/txtLine").Contains("New here!"), 10);
                // The ticker skips lines from blocked users.
                Assert.DoesNotContain("buy gold", shown("UiChatTicker/txtLine"));
                // opened with no channel asked for: the private messages, since one is unread
                Run.Do("call ScrChat.Open 0 0 -");
                Assert.Contains("ScrChat/panelDm/", Run.Do("show"));
                // After the poll, 56 is the one unread DM; 57 is the player's own message and is
                // not counted.
                Assert.Equal("1", shown("ScrChat/badgeDm/txtBadgeDm"));
                Assert.Equal("<noparse>SandWall</noparse>", shown("ScrChat/panelDm/panelList/contentList/Row(Clone)/TxtName"));
                // The preview shows the newest message; the player's own is prefixed with "You".
                Assert.Equal(Lang.T("You") + ": <noparse>np</noparse>", shown("ScrChat/panelDm/panelList/contentList/Row(Clone)/TxtPreview"));
                Assert.Equal("1", shown("ScrChat/panelDm/panelList/contentList/Row(Clone)/Badge/TxtCount"));
                Run.Do("click ScrChat/btnSv");
                string world = shown("ScrChat/panelSv/txtSv");
                Assert.Contains("Count me in!", world);
                Assert.Contains("New here!", world);
                // World message 101, listed in Deleted, is dropped from the text.
                Assert.DoesNotContain("Anyone up", world);
                Assert.DoesNotContain("buy gold", world);
                // open, it polls on from the last ids it holds
                MainTests.Until(() => Run.Body("/api/chat/poll").Contains("\"lastWorld\":104"), 5, "wait 0.1");
                Assert.Equal("{\"lastWorld\":104,\"lastGuild\":-1,\"lastDm\":57,\"lastDel\":3,\"chatClosed\":false}", Run.Body("/api/chat/poll"));
            }
        }

        [Fact]
        public void FailedPollsBackOffOneSecondThenTwo()
        {
            openChat();
            // A reply of "{}" counts as a failed poll.
            using (Run.ServerPath("/api/chat/poll", "{}"))
            {
                int n = polls();
                // Waits for the first failed poll, so that n counts it and the clock starts from
                // it.
                MainTests.Until(() => polls() > n, 3, "wait 0.05");
                n = polls();
                var clock = Stopwatch.StartNew();
                // the waits are 1 s, then 2 s, then 4 s: each check sits half a second or more from a poll
                runUntil(clock, 0.5);
                Assert.Equal(n, polls());
                // Polls are due 1 s and 3 s after the start: none by 0.5 s, one by 2.3 s, and two
                // by 4.5 s, with the next at 7 s.
                runUntil(clock, 2.3);
                Assert.Equal(n + 1, polls());
                runUntil(clock, 4.5);
                Assert.Equal(n + 2, polls());
            }
        }

        /// <summary>
        /// Sleeps 10 ms of real time and advances the game by a 0.05 wait on each step, until the
        /// stopwatch reaches the given second.
        /// </summary>
        static void runUntil(Stopwatch clock, double seconds)
        {
            while (clock.Elapsed.TotalSeconds < seconds) { Thread.Sleep(10); Run.Do("wait 0.05"); }
        }
    }
}
