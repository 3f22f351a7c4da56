/*
 * Drives the mail scene with scripted commands and checks two things: the screen text it renders
 * and the SQL statements sent to the server. Each test opens SceneMail with Run.Open, then clicks,
 * types or calls handlers through Run.Do, and reads the screen back with a "show" command. Social
 * collects the SQL from recorded /api/sql/ requests, so tests can check which stored procedures
 * ran and how often. Run.Procedure, scoped with using, changes the rows a named procedure yields
 * for the length of the block, which lets tests reach the failure, empty and full-slot branches.
 */
using System.Linq;
using System.Text.Json.Nodes;
using GameServer;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>What the social screens' tests share: the SQL the stand-in received.</summary>
    static class Social
    {
        /// <summary>
        /// Rebuilt on every read from Server.Requests. It keeps only requests whose path begins
        /// with /api/sql/, parses each body as JSON and takes its sql member, in request order.
        /// </summary>
        public static string[] Sql
        {
            get { return Server.Requests.Where(r => r.Path.StartsWith("/api/sql/")).Select(r => (string)JsonNode.Parse(r.Body)["sql"]).ToArray(); }
        }

        /// <summary>
        /// Counts only exact whole-string matches, so a statement with parameters appended is not
        /// counted under its bare text. Tests use it to tell how many times the mail list was
        /// loaded.
        /// </summary>
        public static int Count(string sql) { return Sql.Count(s => s == sql); }

        /// <summary>
        /// Asks Unity's scene manager whether a scene with this name is loaded right now. Replay
        /// tests use it to see the replay scene while Run.Scene still names the mail scene.
        /// </summary>
        public static bool Loaded(string scene) { return SceneManager.GetSceneByName(scene).isLoaded; }
    }

    public class SocialTests
    {
        /// <summary>
        /// Path of the cloned system-tab row. Clicking it opens the top row, which in the default
        /// data is mail 501.
        /// </summary>
        const string Row = "ScrMail/tabSystem/panelSystem/itemSystem(Clone)";
        const string Body = "ScrMail/panelDetail/Body";
        /// <summary>
        /// A system mail whose six gift fields are all zero. It is fed in as the second list of
        /// P4Mail_9vs9, the system tab, so its detail offers delete instead of claim.
        /// </summary>
        const string Plain = "{\"Id\": 503, \"Gift1\": 0, \"Gift2\": 0, \"Gift3\": 0, \"Gift4\": 0, \"Gift5\": 0, \"Gift6\": 0, "
            + "\"Content\": \"Welcome\", \"Content2\": null, \"CreatedAt\": \"2026-05-30 08:00\"}";

        /// <summary>
        /// Formats the notice panel's text line the way "show" prints it, with the text in double
        /// quotes.
        /// </summary>
        static string said(string text) { return "text ScrMail/panelNotice/txtNotice: \"" + text + "\""; }
        /// <summary>
        /// Passes the English key through Lang.T first, so the expected text follows the active
        /// language.
        /// </summary>
        static string notice(string english) { return said(Lang.T(english)); }

        [Fact]
        public void MailboxListsGiftMailFirstAndCountsIt()
        {
            Run.Open("SceneMail");
            string screen = Run.Do("show");
            Assert.Contains("EXECUTE dbo.P4Mail_9vs9", Social.Sql);
            // IndexOf returns -1 for a missing row. So a >= 0 together with a < b < c proves that
            // all three rows exist and that 501 and 502 come before 503.
            int a = screen.IndexOf(Row + "/idSystem: \"501\""), b = screen.IndexOf(Row + "/idSystem: \"502\""), c = screen.IndexOf(Row + "/idSystem: \"503\"");
            Assert.True(a >= 0 && a < b && b < c);
            Assert.Contains("text " + Row + "/contentSystem2: \"<noparse>Quà bù bảo trì</noparse>\"", screen);
            Assert.Contains("text " + Row + "/contentSystem2: \"<noparse>Arena top 10 reward</noparse>\"", screen);   // no Content2
            // Counting whole lines equal to the ribbon text checks that exactly two rows carry the
            // gift ribbon, which matches the chip count of 2 below.
            Assert.Equal(2, screen.Split('\n').Count(l => l == Run.Text(Row + "/Ribbon/Text", "Has gift")));
            Assert.Contains("text ScrMail/ChipGift/Dot/Text: \"2\"", screen);
            Assert.Contains("button ScrMail/btnClaimAll", screen);
        }

        [Fact]
        public void OpeningAGiftMailShowsItsGifts()
        {
            Run.Open("SceneMail");
            Run.Do("click " + Row);
            string screen = Run.Do("show");
            // Opening the first row asks for the gifts of mail 501, with the id sent as an
            // N-prefixed string literal.
            Assert.Contains("EXECUTE dbo.P3MailGift @MailId = N'501'", Social.Sql);
            Assert.Contains(Run.Text(Body + "/Ribbon/Text", "System mail"), screen);
            Assert.Contains("text " + Body + "/BodyScroll/Text: \"<noparse>Quà bù bảo trì</noparse>\"", screen);
            Assert.Contains("text " + Body + "/scrollViewGift/contentGift/rootGift(Clone)/TextName_vi: \"Naruto\"", screen);
            Assert.Contains("text " + Body + "/scrollViewGift/contentGift/rootGift(Clone)/Quantity/Text (TMP): \"50K\"", screen);
            Assert.Contains("button " + Body + "/btnClaim", screen);
            // A gift mail offers claim and not delete; delete shows only for a mail without gifts.
            Assert.DoesNotContain(Body + "/btnShowDelete", screen);
            Run.Do("click ScrMail/panelDetail/btnCloseDetail");
            Assert.DoesNotContain("ScrMail/panelDetail", Run.Do("show"));
        }

        [Fact]
        public void ClaimingOneMailTellsWhetherItCameThrough()
        {
            Run.Open("SceneMail");
            Run.Do("click " + Row);
            Run.Do("click " + Body + "/btnClaim");
            string screen = Run.Do("show");
            Assert.Contains(notice("Received"), screen);
            Assert.DoesNotContain("ScrMail/panelDetail", screen);
            Assert.Contains("EXECUTE dbo.P1MailClaim @MailId = N'501'", Social.Sql);
            // Two list loads: one when the scene opened and a reload after the successful claim.
            Assert.Equal(2, Social.Count("EXECUTE dbo.P4Mail_9vs9"));
            // While the claim procedure returns Result 0, the same two clicks must end in the
            // failure notice.
            using (Run.Procedure("P1MailClaim", "[[{\"Result\": 0}]]"))
            {
                Run.Do("click " + Row);
                Run.Do("click " + Body + "/btnClaim");
            }
            Assert.Contains(notice("Failed!"), Run.Do("show"));
        }

        [Fact]
        public void ClaimAllCountsTheMails()
        {
            Run.Open("SceneMail");
            Run.Do("click ScrMail/btnClaimAll");
            // The count comes from the default claim-all result. It sits between two pieces that
            // are translated separately.
            Assert.Contains(said(Lang.T("Claimed gifts from ") + "2" + Lang.T(" mails")), Run.Do("show"));
            Assert.Contains("EXECUTE dbo.P1MailClaimAll", Social.Sql);
            Assert.Equal(2, Social.Count("EXECUTE dbo.P4Mail_9vs9"));
        }

        [Fact]
        public void ClaimAllStates()
        {
            Run.Open("SceneMail");
            // Result 1 with one mail claimed and others full: both messages appear in one notice,
            // joined by a newline.
            using (Run.Procedure("P1MailClaimAll", "[[{\"Result\": 1, \"Claimed\": 1, \"Full\": 2}]]"))
            {
                Run.Do("click ScrMail/btnClaimAll");
                Assert.Contains(said(Lang.T("Claimed gifts from ") + "1" + Lang.T(" mails") + "\n" + Lang.T("Full slot!")), Run.Do("show"));
            }
            // Result 2 with nothing claimed shows only the full-slot message.
            using (Run.Procedure("P1MailClaimAll", "[[{\"Result\": 2, \"Claimed\": 0, \"Full\": 1}]]"))
            {
                Run.Do("click ScrMail/btnClaimAll");
                Assert.Contains(notice("Full slot!"), Run.Do("show"));
            }
            // Result 0 means there was nothing to claim.
            using (Run.Procedure("P1MailClaimAll", "[[{\"Result\": 0, \"Claimed\": 0, \"Full\": 0}]]"))
            {
                Run.Do("click ScrMail/btnClaimAll");
                Assert.Contains(notice("No gifts to claim"), Run.Do("show"));
            }
        }

        [Fact]
        public void EmptyTabsSayNoMailAndHideClaimAll()
        {
            // Four empty lists, one for each tab. The using covers only the opening, because the
            // lists are read at that point.
            using (Run.Procedure("P4Mail_9vs9", "[[], [], [], []]"))
                Run.Open("SceneMail");
            string screen = Run.Do("show");
            Assert.Contains(Run.Text("ScrMail/tabSystem/Text", "No mail"), screen);
            Assert.DoesNotContain("ScrMail/ChipGift/Dot", screen);
            Assert.DoesNotContain("button ScrMail/btnClaimAll", screen);
            // Delete-all stays available with no mail at all, unlike claim-all.
            Assert.Contains("button ScrMail/ButtonDeleteAll", screen);
            Run.Do("click ScrMail/ChipWorldWar");
            Assert.Contains(Run.Text("ScrMail/tabWorldWar/Text", "No mail"), Run.Do("show"));
        }

        [Fact]
        public void MailWithoutGiftsIsDeletedAfterAsking()
        {
            using (Run.Procedure("P4Mail_9vs9", "[[], [" + Plain + "], [], []]"))
            {
                Run.Open("SceneMail");
                Run.Do("click " + Row);
                string screen = Run.Do("show");
                Assert.Contains("button " + Body + "/btnShowDelete", screen);
                // Without gifts, delete replaces claim in the detail panel.
                Assert.DoesNotContain(Body + "/btnClaim", screen);
                Run.Do("click " + Body + "/btnShowDelete");
                Assert.Contains(Run.Text("ScrMail/panelDelete/TextQuestion", "Delete?"), Run.Do("show"));
                Run.Do("click ScrMail/panelDelete/btnReject");
                Assert.DoesNotContain("ScrMail/panelDelete", Run.Do("show"));
                Run.Do("click " + Body + "/btnShowDelete");
                Run.Do("click ScrMail/panelDelete/btnConfirm");
            }
            Assert.Contains(notice("Deleted"), Run.Do("show"));
            // Counted exactly once: the rejected first attempt must not have sent a delete.
            Assert.Equal(1, Social.Count("EXECUTE dbo.P0DeleteMail @MailId = N'503'"));
        }

        [Fact]
        public void DeleteAllAsksFirst()
        {
            Run.Open("SceneMail");
            Run.Do("click ScrMail/ButtonDeleteAll");
            Assert.Contains(Run.Text("ScrMail/panelDelete/TextQuestion", "Delete all mails without gifts?"), Run.Do("show"));
            Run.Do("click ScrMail/panelDelete/btnReject");
            // Rejecting sends nothing; only the confirmed second attempt runs the procedure.
            Assert.DoesNotContain("EXECUTE dbo.P0DeleteMailAll", Social.Sql);
            Run.Do("click ScrMail/ButtonDeleteAll");
            Run.Do("click ScrMail/panelDelete/btnConfirm");
            Assert.Contains(notice("Deleted"), Run.Do("show"));
            Assert.Contains("EXECUTE dbo.P0DeleteMailAll", Social.Sql);
        }

        [Fact]
        public void BattleMailReplaysTheBattle()
        {
            Run.Open("SceneMail");
            Run.Do("click ScrMail/ChipBattle");
            string row = "ScrMail/tabBattle/panelBattle/itemBattle(Clone)";
            string screen = Run.Do("show");
            // The name line joins a translated prefix, the other player's name and a translated
            // suffix.
            Assert.Contains("text " + row + "/nameBattle: \"" + Lang.T("From: ") + "SandWall" + Lang.T(" Attack") + "\"", screen);
            Assert.Contains(Run.Text(row + "/contentBattle", "You lose"), screen);   // Win: the attacker won
            Assert.Contains(Run.Text(row + "/contentBattle", "You win"), screen);
            Run.Do("click " + row + "/ButtonReplay");
            // The replay scene opens alongside the mail scene, and BattleContext.IdGame takes the
            // battle's id, 9001 in the default data.
            Assert.True(Social.Loaded("SceneReplay_9vs9"));
            Assert.Equal(9001, BattleContext.IdGame);
            Assert.Equal("SceneMail", Run.Scene);
        }

        [Fact]
        public void WorldWarMailReplaysOnlyAV9Log()
        {
            Run.Open("SceneMail");
            Run.Do("click ScrMail/ChipWorldWar");
            string row = "ScrMail/tabWorldWar/panelWorldWar/itemWorldWar(Clone)";
            Assert.Contains("text " + row + "/contentWorldWar2: \"<noparse>Đại chiến vòng 1: Konoha vs Suna</noparse>\"", Run.Do("show"));
            // A log starting with V8| must not open the replay. The second click uses the default
            // log and does open it.
            using (Run.Procedure("P2BattleWorldWarLog", "[[{\"Id\": 7001, \"Log\": \"V8|old\"}]]"))
                Run.Do("click " + row + "/ButtonReplay");
            Assert.False(Social.Loaded("SceneReplay_9vs9"));
            Run.Do("click " + row + "/ButtonReplay");
            // Both clicks query the log, so the V8 log is turned down after it is fetched, not
            // before.
            Assert.Equal(2, Social.Count("EXECUTE dbo.P2BattleWorldWarLog @Id = 7001"));
            Assert.True(Social.Loaded("SceneReplay_9vs9"));
            Assert.Equal(7001, BattleContext.IdGame);
        }

        [Fact]
        public void PlayerMailIsAnsweredFromItsRow()
        {
            Run.Open("SceneMail");
            // The player-mail tab's own button is hidden at start; its handler draws the rows.
            Run.Do("call ScrMail.Chat");
            string row = "ScrMail/tabChat/panelChat/itemChat(Clone)";
            Assert.Contains("text " + row + "/nameS1: \"" + Lang.T("From: ") + "<noparse>KonohaFox</noparse>\"", Run.Do("show"));
            // Calls the row's handlers directly in this order: mail id, then item, then detail.
            Run.Do("call ScrMail.setMailId " + row + "/idChat");
            Run.Do("call ScrMail.setItem " + row);
            Run.Do("call ScrMail.showDetail " + row + "/idS1");
            Run.Do("click " + Body + "/btnShowMail");
            Run.Do("click ScrMail/panelMail/btnSendMail");
            // Sending with an empty content must not issue P0SendMail.
            Assert.DoesNotContain(Social.Sql, s => s.StartsWith("EXECUTE dbo.P0SendMail"));
            Run.Do("type ScrMail/panelMail/content Thanks, see you there");
            Run.Do("click ScrMail/panelMail/btnSendMail");
            string screen = Run.Do("show");
            Assert.Contains(notice("Sent"), screen);
            Assert.DoesNotContain("ScrMail/panelMail/", screen);
            // The reply goes to the sender id 2001 taken from the row, with the typed text as its
            // content.
            Assert.Contains("EXECUTE dbo.P0SendMail @S2 = N'2001', @Content = N'Thanks, see you there'", Social.Sql);
        }
    }
}
